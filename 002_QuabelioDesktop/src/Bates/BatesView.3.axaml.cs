/*
 * Loads the view's markup-defined controls, then routes drag-and-drop drop events to OnDrop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Quabelio.Domain.Bates;
using Quabelio.Engines;
using Quabelio.Desktop.Library;
using Quabelio.Desktop.Options;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Bates;

public sealed partial class BatesView : UserControl, IBatesHost
{
    public BatesView()
    {
        InitializeComponent();

        // Bubbling drops raised inside this control also reach OnDrop.
        AddHandler(DragDrop.DropEvent, OnDrop);
    }
}
