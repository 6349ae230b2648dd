// Stand-in for Windows.Storage.StorageFile (Windows Runtime): a file of the file system.
using Windows.Storage.Streams;

namespace Windows.Storage;

public sealed class StorageFile
{
    private StorageFile(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public static Task<StorageFile> GetFileFromPathAsync(string path)
        => Task.Run(() => File.Exists(path)
            ? new StorageFile(global::System.IO.Path.GetFullPath(path))
            : throw new FileNotFoundException("The file does not exist.", path));

    internal static StorageFile Create(string path)
    {
        File.Create(path).Dispose();
        return new StorageFile(path);
    }

    public Task<IRandomAccessStreamWithContentType> OpenReadAsync()
        => Task.FromResult<IRandomAccessStreamWithContentType>(new StreamRandomAccessStream(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)));

    /// <summary>
    /// The Windows Runtime honours a read-only accessMode; this stub ignores it and always opens
    /// the file for reading and writing.
    /// </summary>
    public Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        => Task.FromResult<IRandomAccessStream>(new StreamRandomAccessStream(new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)));
}
