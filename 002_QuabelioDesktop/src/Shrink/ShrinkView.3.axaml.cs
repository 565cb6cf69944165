/*
 * Avalonia user control code-behind whose constructor loads its markup.
 */
using Avalonia.Controls;

namespace Quabelio.Desktop.Shrink;

public sealed partial class ShrinkView : UserControl
{
    public ShrinkView()
    {
        // Builds the control tree from the paired AXAML markup.
        InitializeComponent();
    }
}
