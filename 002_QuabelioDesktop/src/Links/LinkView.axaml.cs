using Avalonia.Controls;

namespace Quabelio.Desktop.Links;

public sealed partial class LinkView : UserControl, ILinkHost
{
}
