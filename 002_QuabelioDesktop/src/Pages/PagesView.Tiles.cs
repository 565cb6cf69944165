using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Quabelio.Desktop.Pages;

public sealed partial class PagesView : UserControl
{
    /// <summary>What the tile template (TileTemplate.Build) asks of its host: this view, whose handlers its tiles report taps to.</summary>
    private sealed class TileBuilder(PagesView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
