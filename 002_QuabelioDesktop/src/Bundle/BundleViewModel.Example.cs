using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleViewModel
{
    /// <summary>
    /// Builds the example matter's bundle in view: its documents taken out of the program, its cover,
    /// and its own folder to build into. The build passes the licence gate like any other.
    /// </summary>
    public async Task TryExampleAsync()
    {
        if (_isBusy)
            return;
        var documents = await Task.Run(ExampleMatter.Extract);
        Reset();
        AddPaths([documents]);
        CoverTop = string.Join(Environment.NewLine, ExampleMatter.CoverTop);
        CoverBottom = string.Join(Environment.NewLine, ExampleMatter.CoverBottom);
        SetOutputFolder(ExampleMatter.OutputFolder);
        await BuildAsync();
    }
}
