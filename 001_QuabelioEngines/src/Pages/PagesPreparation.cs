/*
 * Pairs sources with a prepared bundle that this object disposes; a null bundle yields an empty
 * WorkFolder.
 */
using Quabelio.Engines.Bundle;

namespace Quabelio.Engines.Pages;

public sealed class PagesPreparation(IReadOnlyList<PagesSource> sources, PreparedBundle converted) : IDisposable
{
    public IReadOnlyList<PagesSource> Sources { get; } = sources;

    public string WorkFolder => converted?.WorkFolder ?? string.Empty;

    public void Dispose() => converted?.Dispose();
}
