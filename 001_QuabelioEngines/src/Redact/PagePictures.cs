using Quabelio.Engines.Pdf;
using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Redact;

/// <summary>
/// Holds each page's picture for the length of one redaction, and removes
/// them when the work is finished or given up.
/// </summary>
internal sealed class PagePictures : IDisposable
{
    private readonly string _folder = Scratch.PathFor("redact-pages");
    private readonly SortedDictionary<int, (string Path, double Width, double Height)> _pages = [];

    /// <summary>
    /// The folder is created before any picture is written; creating one that already exists is not
    /// an error.
    /// </summary>
    public PagePictures() => Directory.CreateDirectory(_folder);

    /// <summary>The folder the pictures are kept in.</summary>
    internal string Folder => _folder;

    /// <summary>The pages that have a picture, in document order.</summary>
    public IReadOnlyCollection<int> Pages => _pages.Keys;

    /// <summary>Writes a page's picture to disk and notes where it is.</summary>
    public void Add(int page, RenderedPage picture)
    {
        // The page number is padded to five digits, so the file names sort in page order and
        // adding a page twice overwrites its earlier picture.
        string path = Path.Combine(_folder, $"page-{page:D5}.png");
        File.WriteAllBytes(path, PngWriter.Encode(picture));
        // The size is kept in points, not pixels, so that callers can scale boxes on the picture
        // back to the page.
        _pages[page] = (path, picture.WidthPoints, picture.HeightPoints);
    }

    /// <summary>Gets the picture of a page and its size, when it was rendered.</summary>
    public bool TryGet(int page, out (string Path, double Width, double Height) picture)
        => _pages.TryGetValue(page, out picture);

    /// <summary>Removes the folder, whatever happened.</summary>
    public void Dispose()
    {
        // Only I/O and access errors are swallowed, so a file still open elsewhere never stops the
        // work from ending.
        try
        {
            Directory.Delete(_folder, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
