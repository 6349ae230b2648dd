/*
 * Starts the document downloader program by trying several launch routes in order, and shows one
 * warning dialog if none works. In a packaged process it first tries the protocol URI, then an
 * executable inside the package's install folder, then the full-trust launcher for the parameter
 * group. If all of those fail, or the process is not packaged, it searches folders around the
 * app's base directory. Launch starts the async path without awaiting it, so the caller learns of
 * failure only through the dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

using PelsaTra.VirtualPrinter.Shared;
using Windows.ApplicationModel;
using Windows.Storage;
using System.Linq;

namespace PelsaTra.VirtualPrinter;

internal static class DocumentDownloaderLauncher
{
    private const string ExecutableName = "PelsaTraDocumentDownloader.exe";

    private const string FullTrustParameterGroup = "DocumentDownloader";

    private const string ProtocolUri = "pelsatra-downloader:";

    public static void Launch(IWin32Window? owner = null)
    {
        // The task is discarded; failures inside LaunchAsync are caught by its outer catch and
        // shown as a warning.
        _ = LaunchAsync(owner);
    }

    public static async Task LaunchAsync(IWin32Window? owner = null)
    {
        try
        {
            if (AppDataPaths.IsPackagedProcess)
            {
                try
                {
                    // LaunchUriAsync returns false when nothing was launched, and in that case the
                    // next route is tried.
                    if (await Windows.System.Launcher.LaunchUriAsync(new Uri(ProtocolUri)))
                    {
                        return;
                    }
                }
                catch
                {
                    // Fall through to the packaged executable and mutable installation paths below.
                }

                string? packagedExecutable = FindPackagedExecutable();
                if (packagedExecutable is not null)
                {
                    StartExecutable(packagedExecutable);
                    return;
                }

                try
                {
                    // Success is assumed whenever this call completes without throwing.
                    await Windows.ApplicationModel.FullTrustProcessLauncher.LaunchFullTrustProcessForCurrentAppAsync(FullTrustParameterGroup);
                    return;
                }
                catch
                {
                    // Fall through to the mutable installation layout.
                }
            }

            string? executable = FindExecutable();
            if (executable is null)
            {
                // No executable found is reported with the same warning as an exception, and
                // nothing is thrown.
                ModernDialog.Warning(
                    owner?.Handle ?? IntPtr.Zero,
                    LocalizedText.Get("DocumentDownloaderLauncher_E3045E2EB4"),
                    LocalizedText.Get("DocumentDownloaderLauncher_70CC3B7F69"));
                return;
            }

            StartExecutable(executable);
        }
        catch
        {
            ModernDialog.Warning(
                owner?.Handle ?? IntPtr.Zero,
                LocalizedText.Get("DocumentDownloaderLauncher_E3045E2EB4"),
                LocalizedText.Get("DocumentDownloaderLauncher_70CC3B7F69"));
        }
    }

    private static string? FindPackagedExecutable()
    {
        try
        {
            // Package.Current throws outside a packaged context; the catch then turns that into
            // "not found". Candidates are checked in the order listed, and the first existing file
            // wins.
            string installed = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
            string[] candidates =
            [
                Path.Combine(installed, "PelsaTra.VirtualPrinter.DocumentDownloader", ExecutableName),
                Path.Combine(installed, "PelsaTra.VirtualPrinter.Main", ExecutableName),
                Path.Combine(installed, ExecutableName)
            ];
            return candidates.FirstOrDefault(File.Exists);
        }
        catch
        {
            return null;
        }
    }

    private static void StartExecutable(string executable)
    {
        // The file is started directly rather than through the shell. Its working directory is set
        // to the executable's own folder so relative files beside it resolve, falling back to the
        // base directory.
        Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable) ?? AppContext.BaseDirectory
        });
    }

    private static string? FindExecutable()
    {
        string baseDirectory = AppContext.BaseDirectory;
        // The trailing separator is trimmed so GetParent returns the folder one level up; for
        // "app\bin\" the trimmed "app\bin" gives "app".
        string? parent = Directory.GetParent(baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName;
        string[] candidates =
        [
            Path.Combine(baseDirectory, ExecutableName),
            Path.Combine(baseDirectory, FullTrustParameterGroup, ExecutableName),
            Path.Combine(baseDirectory, "PelsaTra.VirtualPrinter.DocumentDownloader", ExecutableName),
            parent is null ? string.Empty : Path.Combine(parent, "PelsaTra.VirtualPrinter.DocumentDownloader", ExecutableName)
        ];

        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
