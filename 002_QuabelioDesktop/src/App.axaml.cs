using Avalonia;

namespace Quabelio.Desktop;

public sealed partial class App : Application
{
}
