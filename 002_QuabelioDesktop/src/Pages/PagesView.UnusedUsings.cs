using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Quabelio.Domain;

namespace Quabelio.Desktop.Pages;

public sealed partial class PagesView : UserControl
{}
