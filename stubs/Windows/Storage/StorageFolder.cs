// Stand-in for Windows.Storage.StorageFolder (Windows Runtime): a folder of the file system.
namespace Windows.Storage;

public sealed class StorageFolder
{
    private StorageFolder(string path)
    {
        Path = path;
    }

    public string Path { get; }

    internal static StorageFolder Ensure(string path)
    {
        Directory.CreateDirectory(path);
        return new StorageFolder(path);
    }

    /// <summary>Creates the file anew, empty (CreationCollisionOption.ReplaceExisting is the only option used).</summary>
    public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        => Task.Run(() => StorageFile.Create(global::System.IO.Path.Combine(Path, desiredName)));
}
