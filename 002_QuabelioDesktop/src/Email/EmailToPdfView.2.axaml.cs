using Avalonia.Controls;

namespace Quabelio.Desktop.Email;

public sealed partial class EmailToPdfView : UserControl
{
}
