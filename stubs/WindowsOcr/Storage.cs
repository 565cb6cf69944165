// A stand-in for Windows' Windows.Storage.StorageFile, as far as the text-recognition stand-in (read with
// tesseract) opens pictures: a file found by its path and opened for reading.
using Windows.Storage.Streams;

namespace Windows.Storage;

public enum FileAccessMode
{
    Read,
    ReadWrite,
}

public sealed class StorageFile
{
    private readonly string _path;

    private StorageFile(string path) => _path = path;

    /// <summary>The file at a full path; like Windows, a missing file fails here.</summary>
    public static Task<StorageFile> GetFileFromPathAsync(string path)
    {
        if (!System.IO.Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("The path must be a full path: " + path, nameof(path));
        }

        return File.Exists(path)
            ? Task.FromResult(new StorageFile(path))
            : throw new FileNotFoundException("The file cannot be found.", path);
    }

    public Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
    {
        FileStream stream = accessMode == FileAccessMode.Read
            ? new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read)
            : new FileStream(_path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        return Task.FromResult<IRandomAccessStream>(new FileRandomAccessStream(_path, stream));
    }
}
