namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Pages of the Selromex website that the control panel and the setup guide open in the browser.
/// </summary>
internal static class SelromexUrls
{
    public const string Privacy = "https://www.selromex.example/privacy";
}
