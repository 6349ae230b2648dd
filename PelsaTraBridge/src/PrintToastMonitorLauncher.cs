/*
 * Starts a hidden, detached copy of the current executable in toast-monitor mode and returns at
 * once, swallowing any failure.
 */
namespace PelsaTra.VirtualPrinter;

internal static class PrintToastMonitorLauncher
{
    public static void EnsureRunning()
    {
        try
        {
            var executablePath = Environment.ProcessPath;
            // If the process path is unavailable, fall back to the bridge executable in the app
            // base directory; if no file exists, nothing starts.
            if (string.IsNullOrWhiteSpace(executablePath))
                executablePath = Path.Combine(AppContext.BaseDirectory, "PelsaTraBridge.exe");
            if (!File.Exists(executablePath)) return;

            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            startInfo.ArgumentList.Add("--toast-monitor");
            // Only the local Process handle is disposed; the child keeps running.
            System.Diagnostics.Process.Start(startInfo)?.Dispose();
        }
        catch (Exception)
        {
        }
    }
}
