using System.Reflection;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Knows this build's driver version and tells the server about it.
/// </summary>
public static class WindowsDriverUpdateService
{
    public static Version CurrentVersion { get; } =
        typeof(WindowsDriverUpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    public static string ClientVersionHeaderValue => "windows/" + CurrentVersion;
}
