using Avalonia.Controls;

namespace Quabelio.Desktop.Pages;

public sealed partial class PagesView : UserControl
{
}
