using Quabelio.Desktop.Shell;

namespace Quabelio.Desktop.Shell
{
  public sealed partial class ShellWindow : Avalonia.Controls.Window
  {
  }
}
