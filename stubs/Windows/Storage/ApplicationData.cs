// Stand-in for Windows.Storage.ApplicationData (Windows Runtime): the package's data folders live
// under the folder named by PELSATRA_PACKAGE_DATA (default: "pelsatra-package" under the user's
// local application data), so tests can point them at a temporary folder.
namespace Windows.Storage;

public sealed class ApplicationData
{
    private ApplicationData()
    {
    }

    public static ApplicationData Current { get; } = new();

    public static string PackageDataRoot
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("PELSATRA_PACKAGE_DATA");
            return string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "pelsatra-package")
                : Path.GetFullPath(configured);
        }
    }

    public StorageFolder LocalFolder => StorageFolder.Ensure(Path.Combine(PackageDataRoot, "LocalState"));

    public StorageFolder LocalCacheFolder => StorageFolder.Ensure(Path.Combine(PackageDataRoot, "LocalCache"));

    public StorageFolder GetPublisherCacheFolder(string folderName)
        => StorageFolder.Ensure(Path.Combine(PackageDataRoot, "PublisherCache", folderName));
}
