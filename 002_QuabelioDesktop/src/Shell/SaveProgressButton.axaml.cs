/*
 * Avalonia user control whose content is defined entirely by its paired AXAML markup, which the
 * constructor loads.
 */
using Avalonia.Controls;
using System.Runtime.CompilerServices;

namespace Quabelio.Desktop.Shell;

public sealed partial class SaveProgressButton : UserControl
{
    public SaveProgressButton() { InitializeComponent(); }
}
