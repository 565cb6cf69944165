using Avalonia.Controls;
using Quabelio.Domain;

namespace Quabelio.Desktop.Shell;

public sealed partial class HomeView : UserControl
{
}
