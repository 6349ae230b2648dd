// Stand-in for Windows.Graphics.Printing.Workflow.PrintWorkflowPdlConverter (Windows Runtime): the
// print system's OXPS-to-PDF converter, handing on to xpstopdf (Debian's libgxps-utils).
using System.Diagnostics;
using Windows.Graphics.Printing.PrintTicket;
using Windows.Storage.Streams;

namespace Windows.Graphics.Printing.Workflow;

public sealed class PrintWorkflowPdlConverter
{
    internal PrintWorkflowPdlConverter()
    {
    }

    /// <summary>
    /// The print ticket is ignored here, whereas the Windows Runtime converter takes it into
    /// account.
    /// </summary>
    public async Task ConvertPdlAsync(WorkflowPrintTicket? printTicket, IInputStream inputStream, IOutputStream outputStream)
    {
        string folder = Path.Combine(Path.GetTempPath(), "xpstopdf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string oxps = Path.Combine(folder, "in.oxps");
            string pdf = Path.Combine(folder, "out.pdf");
            using (FileStream file = File.Create(oxps))
            {
                await inputStream.AsStreamForRead().CopyToAsync(file);
            }

            using (Process process = Process.Start(new ProcessStartInfo("xpstopdf")
            {
                Arguments = $"\"{oxps}\" \"{pdf}\"",
                UseShellExecute = false,
                RedirectStandardError = true,
            })!)
            {
                string error = await process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("xpstopdf failed: " + error.Trim());
            }

            using FileStream converted = File.OpenRead(pdf);
            await converted.CopyToAsync(outputStream.AsStreamForWrite());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
