using Avalonia.Controls;
using Quabelio.Desktop.ViewModels;
using Quabelio.Domain;

namespace Quabelio.Desktop.Shell;

public sealed partial class HomeView : UserControl
{
}
