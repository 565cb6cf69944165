/*
 * Handles file choices from a menu: the no-file entry unlinks, while any other path is read,
 * merged into the link and applied to the view.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Quabelio.Domain;
using Quabelio.Domain.Persistence;
using Quabelio.Engines.Abstractions;

namespace Quabelio.Desktop.Links;

/// <summary>
/// A link row with a built-in chooser for the linked PDF file.
/// </summary>
public sealed partial class LinkView : UserControl, ILinkHost
{
    public LinkView()
    {
        InitializeComponent();
    }

    private void SelectFile(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: FileChoice choice }) return;
        // The NoFile entry returns before reading, so no model is applied.
        if (choice.Path == QuabelioModel.NoFile) { Link.Unlink(); return; }
        ApplyModel(Link.Merge(Read(choice.Path)));
    }
}
