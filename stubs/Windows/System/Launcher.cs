// Stand-in for Windows.System.Launcher (Windows Runtime), playing the shell and the browser: an
// http(s) address is fetched following its redirects, and a selromex: or pelsatra-downloader:
// address (given, or the one the redirects end on) starts the program that the package registers
// for that scheme, from the package folder, with the address as its argument, as Windows protocol
// activation does.
using System.Diagnostics;

namespace Windows.System;

public static class Launcher
{
    private static readonly Dictionary<string, string> RegisteredPrograms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["selromex"] = "PelsaTraBridge.exe",
        ["pelsatra-downloader"] = "PelsaTraDocumentDownloader.exe"
    };

    /// <summary>
    /// False when a page cannot be fetched or no registered program is there to start.
    /// </summary>
    public static async Task<bool> LaunchUriAsync(Uri uri)
    {
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            for (var redirects = 0; uri.Scheme is "http" or "https"; redirects++)
            {
                using var response = await http.GetAsync(uri).ConfigureAwait(false);
                // A page that does not redirect is shown by the browser, and the launch is done.
                if (response.Headers.Location is not { } location || redirects >= 20)
                {
                    return response.IsSuccessStatusCode;
                }

                uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
            }

            var folder = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
            if (!RegisteredPrograms.TryGetValue(uri.Scheme, out var program) || !File.Exists(Path.Combine(folder, program)))
            {
                return false;
            }

            Process.Start(new ProcessStartInfo(Path.Combine(folder, program), "\"" + uri.OriginalString + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = folder
            })?.Dispose();
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or global::System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
