using Quabelio.Desktop.Shell;
using Quabelio.Domain.Matters;

namespace Quabelio.Desktop.Shell
{
  public sealed partial class ShellWindow : Avalonia.Controls.Window
  {
  }
}
