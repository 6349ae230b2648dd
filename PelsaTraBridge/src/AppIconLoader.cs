/*
 * Loads AppIcon.ico from the application folder, falling back to the default system application
 * icon when the file is absent.
 */
using System.Drawing;

namespace PelsaTra.VirtualPrinter
{
    internal static class AppIconLoader
    {
        public static Icon Load()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "AppIcon.ico");
            return File.Exists(path) ? new Icon(path) : SystemIcons.Application;
        }
    }
}
