using System.Windows.Forms;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The WinForms start-up settings that newer SDKs generate from the project: visual styles and
/// GDI text rendering (TextRenderer) for every form the bridge shows.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
