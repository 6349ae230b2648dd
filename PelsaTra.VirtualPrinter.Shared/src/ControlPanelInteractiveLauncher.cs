/*
 * Starts the control panel interactively and reports whether a process was started. A packaged
 * process opens its own app through explorer's shell:AppsFolder entry, using the package family
 * name. An unpackaged process searches near its base directory for the bridge executable and runs
 * it with --control-panel. When no executable is found, or any exception occurs, it returns false
 * instead of throwing.
 */
using System.Diagnostics;
using System.IO;

namespace PelsaTra.VirtualPrinter;

public static class ControlPanelInteractiveLauncher
{
    public static bool TryLaunch(string reason)
    {
        try
        {
            var packageFamilyName = AppDataPaths.PackageFamilyName;
            if (!string.IsNullOrWhiteSpace(packageFamilyName))
            {
                // The AppUserModelID joins the family name and the application id App; for
                // example, family name F gives F!App.
                var appUserModelId = $"{packageFamilyName}!App";
                Process.Start(new ProcessStartInfo
                {
                    // Pass the packaged application's AppUserModelID as one
                    // shell:AppsFolder argument to explorer.
                    FileName = "explorer.exe",
                    Arguments = $"shell:AppsFolder\\{appUserModelId}",
                    // No further arguments are passed to the packaged
                    // application.
                    UseShellExecute = true
                });

                return true;
            }

            // Only reached when the process has no package family name.
            var mainAppPath = FindBridgeExecutable();
            if (mainAppPath == null)
            {
                return false;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = mainAppPath,
                WorkingDirectory = Path.GetDirectoryName(mainAppPath) ?? AppContext.BaseDirectory,
                UseShellExecute = true,
                Arguments = "--control-panel"
            });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the base directory, then a PelsaTra.VirtualPrinter.Main subfolder, then a folder of
    /// that name one level up, and returns the first full path that exists or null. A path error on
    /// one candidate only skips that candidate.
    /// </summary>
    private static string? FindBridgeExecutable()
    {
        foreach (var relative in new[]
                 {
                     "PelsaTraBridge.exe",
                     Path.Combine("PelsaTra.VirtualPrinter.Main", "PelsaTraBridge.exe"),
                     Path.Combine("..", "PelsaTra.VirtualPrinter.Main", "PelsaTraBridge.exe")
                 })
        {
            try
            {
                var candidate = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, relative));
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
            }
        }

        return null;
    }
}
