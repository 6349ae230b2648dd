/*
 * Opens a custom URI through the shell, choosing the print-ready URI when the flag is passed, and
 * ignores any launch error.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace PelsaTra.VirtualPrinter.PsaBroker;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Any argument matches regardless of case or position.
        var uri = args.Any(arg => arg.Equals("--print-job-ready", StringComparison.OrdinalIgnoreCase))
            ? "pelsatra-print:ready"
            : "pelsatra-control:open";

        try
        {
            // The shell resolves the URI scheme to its registered handler.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
