// Stand-in for Windows.ApplicationModel.FullTrustProcessLauncher (Windows Runtime): starts the
// package's full-trust process, PelsaTraLauncher.exe, with the arguments of the parameter group
// the package manifest declares.
using System.Diagnostics;

namespace Windows.ApplicationModel;

public static class FullTrustProcessLauncher
{
    public static Task LaunchFullTrustProcessForCurrentAppAsync(string parameterGroupId)
    {
        string arguments = parameterGroupId switch
        {
            "Launcher" => string.Empty,
            "DocumentDownloader" => "--document-downloader",
            _ => throw new ArgumentException("The package declares no such parameter group.", nameof(parameterGroupId)),
        };
        string folder = Package.Current.InstalledLocation.Path;
        Process.Start(new ProcessStartInfo(Path.Combine(folder, "PelsaTraLauncher.exe"), arguments)
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
        })?.Dispose();
        return Task.CompletedTask;
    }
}
