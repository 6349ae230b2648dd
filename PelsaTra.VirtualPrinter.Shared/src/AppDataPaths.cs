/*
 * Resolves the per-user base directory for the app's data. It picks a package-private LocalCache
 * folder when the process has package identity, and the local application data folder otherwise.
 * The package family name is queried once through the Win32 GetCurrentPackageFamilyName call and
 * cached for the process lifetime, and its presence also decides IsPackagedProcess. Every read of
 * LocalCacheLocalRoot or PelsaTraRoot recomputes the path and creates the directory, whereas
 * LogsRoot and PrintJobsRoot create only their parent.
 */
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace PelsaTra.VirtualPrinter;

public static class AppDataPaths
{
    /// <summary>
    /// Lazy runs the native lookup once per process on first use and shares its result across
    /// threads.
    /// </summary>
    private static readonly Lazy<string?> CurrentPackageFamilyName = new(TryGetCurrentPackageFamilyName);

    /// <summary>
    /// Win32 result codes are returned directly by GetCurrentPackageFamilyName, which is declared
    /// without setting the last error.
    /// </summary>
    private const int ErrorSuccess = 0;
    private const int ErrorInsufficientBuffer = 122;
    private const int AppModelErrorNoPackage = 15700;

    [DllImport(
        "kernel32.dll",
        CharSet = CharSet.Unicode,
        SetLastError = false)]
    private static extern int GetCurrentPackageFamilyName(
        ref uint packageFamilyNameLength,
        StringBuilder? packageFamilyName);

    public static string? PackageFamilyName => CurrentPackageFamilyName.Value;

    public static bool IsPackagedProcess => !string.IsNullOrWhiteSpace(PackageFamilyName);

    /// <summary>
    /// Returns the LocalCache\Local directory used by PelsaTra.  Packaged processes resolve it from
    /// the package family name rather than from Windows.Storage.ApplicationData.Current, so every
    /// process of the same package reaches the same private directory.
    /// </summary>
    public static string LocalCacheLocalRoot
    {
        get
        {
            // For example, family name F gives LocalApplicationData\Packages\F\LocalCache\Local.
            var packageFamilyName = PackageFamilyName;
            if (!string.IsNullOrWhiteSpace(packageFamilyName))
            {
                // The known local-application-data root and the
                // deterministic package family name identify the
                // package-private directory without depending on the
                // install location of the application registration.
                var localApplicationData = GetLocalApplicationDataDirectory();
                var localCacheLocalRoot = Path.Combine(
                    localApplicationData,
                    "Packages",
                    packageFamilyName,
                    "LocalCache",
                    "Local");
                Directory.CreateDirectory(localCacheLocalRoot);
                return localCacheLocalRoot;
            }

            // Reached only without a family name; any exception from the WinRT ApplicationData
            // call falls through to the unpackaged path.
            try
            {
                var localCacheLocalRoot = Path.Combine(
                    Windows.Storage.ApplicationData.Current.LocalCacheFolder.Path,
                    "Local");
                Directory.CreateDirectory(localCacheLocalRoot);
                return localCacheLocalRoot;
            }
            catch
            {
                // Processes without a package identity fall back to the
                // local application data directory itself.
                var localApplicationData = GetLocalApplicationDataDirectory();
                // Unpackaged data goes directly under local application data, for example
                // %LOCALAPPDATA%\PelsaTra.
                Directory.CreateDirectory(localApplicationData);
                return localApplicationData;
            }
        }
    }

    public static string PelsaTraRoot
    {
        get
        {
            var pelsaTraRoot = Path.Combine(LocalCacheLocalRoot, "PelsaTra");
            Directory.CreateDirectory(pelsaTraRoot);
            return pelsaTraRoot;
        }
    }

    public static string LogsRoot => Path.Combine(PelsaTraRoot, "Logs");

    public static string PrintJobsRoot => Path.Combine(PelsaTraRoot, "PrintJobs");

    /// <summary>
    /// Prefers the LocalApplicationData special folder, then UserProfile\AppData\Local, and throws
    /// only when neither can be resolved.
    /// </summary>
    private static string GetLocalApplicationDataDirectory()
    {
        var value = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(value))
        {
            return Path.GetFullPath(value);
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            return Path.Combine(userProfile, "AppData", "Local");
        }

        throw new InvalidOperationException("Windows local application data directory was not available.");
    }

    /// <summary>
    /// Two-call pattern: the first call passes a zero length and no buffer to learn the required
    /// size, and the second fills a buffer of that size. No package, any other result code or any
    /// exception all yield null.
    /// </summary>
    private static string? TryGetCurrentPackageFamilyName()
    {
        try
        {
            var length = 0u;
            var result = GetCurrentPackageFamilyName(ref length, null);
            if (result == AppModelErrorNoPackage)
            {
                return null;
            }

            if (result != ErrorInsufficientBuffer || length == 0)
            {
                return null;
            }

            // checked turns a length too large for int into an exception, which the catch maps to
            // null.
            var buffer = new StringBuilder(checked((int)length));
            result = GetCurrentPackageFamilyName(ref length, buffer);
            if (result != ErrorSuccess)
            {
                return null;
            }

            // The reported length includes the terminating null character, so trailing nulls are
            // trimmed.
            var name = buffer.ToString().TrimEnd('\0');
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }
}
