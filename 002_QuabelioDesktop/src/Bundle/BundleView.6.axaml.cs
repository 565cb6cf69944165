/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    public BundleView()
    {
        // Builds the child controls declared in the paired markup file.
        InitializeComponent();
    }
}
