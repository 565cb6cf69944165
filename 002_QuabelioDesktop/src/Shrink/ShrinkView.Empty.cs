using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Quabelio.Desktop.Shrink;

public sealed partial class ShrinkView : UserControl
{
}
