namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Records that the user has opened the document library, as a marker file in the PelsaTra data
/// folder, so that the control panel (another process) can tell.
/// </summary>
public static class DocumentDownloaderUsageStore
{
    private static string MarkerPath => Path.Combine(
        AppDataPaths.PelsaTraRoot,
        "document-downloader-opened");

    public static bool HasOpened() => File.Exists(MarkerPath);

    public static void MarkOpened()
    {
        try
        {
            File.WriteAllText(MarkerPath, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception)
        {
            // A failed record must never keep the library from opening.
        }
    }
}
