// A stand-in for Windows' Windows.Storage.Streams stream types, as the text-recognition stand-in (read
// with tesseract) passes an opened picture file on to its decoder.
namespace Windows.Storage.Streams;

public interface IRandomAccessStream : IDisposable;

/// <summary>An opened file; the decoder reads from the stream and hands the file's path to tesseract.</summary>
public sealed class FileRandomAccessStream : IRandomAccessStream
{
    internal FileRandomAccessStream(string path, FileStream stream)
    {
        Path = path;
        Stream = stream;
    }

    internal string Path { get; }

    internal FileStream Stream { get; }

    public void Dispose() => Stream.Dispose();
}
