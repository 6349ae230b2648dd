/*
 * Handles a virtual-printer print job: the background task keeps itself alive with a deferral,
 * waits for the session's data event, and saves the job's content, print ticket and metadata into
 * the folder from PublisherCache.Get. OXPS content is also converted to PDF through the workflow
 * converter, PDF is kept as received, and any other type is only stored. Once the data event
 * finishes, CompleteJob reports success or failure to the pipeline and then CompleteTask unhooks
 * the session and releases the deferral. Both completion paths are guarded by one-shot flags
 * because cancellation and the data handler can both try to finish the task.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Background;
using Windows.Graphics.Printing.PrintTicket;
using Windows.Graphics.Printing.Workflow;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PelsaTra.VirtualPrinter.Workflow;

/// <summary>
/// Background task registered as a PrintWorkflowVirtualPrinterTrigger handler.
/// This class receives PrintWorkflowVirtualPrinterDataAvailableEventArgs
/// for either PDF or OXPS, persists metadata into the publisher-local cache folder,
/// and launches the full-trust desktop process.
///
/// For PDF input, the source is already the desired PDF and is persisted as received.
/// For OXPS input, the task asks the workflow pipeline to convert the OXPS to PDF.
/// </summary>
public sealed class PsaVirtualPrinterTask : IBackgroundTask
{
    private BackgroundTaskDeferral? _taskDeferral;
    private PrintWorkflowVirtualPrinterSession? _session;
    /// <summary>
    /// 0 until CompleteTask first runs, then 1; Interlocked.Exchange on it lets only the first
    /// caller do the teardown.
    /// </summary>
    private int _completed;
    /// <summary>
    /// The same one-shot guard for CompleteJob, so the pipeline is given a status only once.
    /// </summary>
    private int _jobCompleted;

    public void Run(IBackgroundTaskInstance task)
    {
        if (task is null) return;

        try
        {
            // The deferral keeps the task alive after Run returns, until CompleteTask releases it.
            _taskDeferral = task.GetDeferral();
            task.Canceled += OnTaskCanceled;

            if (task.TriggerDetails is not PrintWorkflowVirtualPrinterTriggerDetails details)
            {
                CompleteTask();
                return;
            }

            _session = details.VirtualPrinterSession;
            if (_session is null)
            {
                CompleteTask();
                return;
            }

            // The handler is attached before Start so it is already in place when the session
            // begins raising events.
            _session.VirtualPrinterDataAvailable += OnVirtualPrinterDataAvailable;
            _session.Start();
        }
        catch (Exception)
        {
            CompleteTask();
        }
    }

    /// <summary>
    /// This is async void, so every exception must be caught here. The finally block always reports
    /// the job and ends the task, so each run handles a single data event.
    /// </summary>
    private async void OnVirtualPrinterDataAvailable(
        PrintWorkflowVirtualPrinterSession sender,
        PrintWorkflowVirtualPrinterDataAvailableEventArgs e)
    {
        bool succeeded = false;
        string contentType = NormalizeContentType(e.SourceContent.ContentType);
        // The metadata object is created here and then filled in inside CaptureAsync, which
        // changes Status from "capturing" to "captured".
        PrintJobMetadata metadata = CreateMetadata(e.Configuration, contentType);

        try
        {
            // Stays false if CaptureAsync throws, so a thrown exception is reported as a failed
            // job.
            succeeded = await CaptureAsync(e, metadata);
        }
        catch (Exception)
        {
            // Intentionally swallowed: the job is reported as failed below.
        }
        finally
        {
            // The job status is reported before CompleteTask releases the deferral.
            CompleteJob(e, succeeded);
            CompleteTask();
        }
    }

    private void OnTaskCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
    {
        CompleteTask();
    }

    private void CompleteJob(PrintWorkflowVirtualPrinterDataAvailableEventArgs e, bool succeeded)
    {
        if (Interlocked.Exchange(ref _jobCompleted, 1) != 0) return;
        try
        {
            e.CompleteJob(succeeded
                ? PrintWorkflowSubmittedStatus.Succeeded
                : PrintWorkflowSubmittedStatus.Failed);
        }
        catch (Exception)
        {
            // Job already complete/canceled.
        }
    }

    private void CompleteTask()
    {
        // Exchange sets the flag to 1 and returns the old value. A second call, for example a
        // cancel arriving after the handler has finished, sees 1 and returns.
        if (Interlocked.Exchange(ref _completed, 1) != 0) return;

        try
        {
            if (_session is not null)
                _session.VirtualPrinterDataAvailable -= OnVirtualPrinterDataAvailable;
        }
        catch (Exception)
        {
            // Already disposed or unhooked.
        }

        try { _taskDeferral?.Complete(); } catch (Exception) { }
        finally
        {
            // Both fields are cleared in finally so they end up null even if completing the
            // deferral throws.
            _session = null;
            _taskDeferral = null;
        }
    }

    /// <summary>
    /// Returns false when there is no cache folder. Otherwise the capture runs under a file lock in
    /// that folder, and LaunchAsync is passed to LockAsync as its second delegate. All output names
    /// are fixed, so each job overwrites the previous job's files.
    /// </summary>
    private static async Task<bool> CaptureAsync(
        PrintWorkflowVirtualPrinterDataAvailableEventArgs e,
        PrintJobMetadata metadata)
    {
        StorageFolder? dir = PublisherCache.Get();
        if (dir is null) return false;

        string lockPath = Path.Combine(dir.Path, "job.lock");
        using FileLock fileLock = new(lockPath);
        return await fileLock.LockAsync(
            async () =>
            {
                string contentType = NormalizeContentType(e.SourceContent.ContentType);
                metadata.CapturedPdlContentType = contentType;

                // ReplaceExisting discards the previous job's source.pdl.
                StorageFile? sourceFile = await dir.CreateFileAsync("source.pdl", CreationCollisionOption.ReplaceExisting);
                if (sourceFile is null) return false;

                await CopySourceToFileAsync(e, sourceFile);

                WorkflowPrintTicket? printTicket = e.GetJobPrintTicket();
                string? printTicketXml = TryGetPrintTicketXml(printTicket);
                string? pageOrientation = ExtractPageOrientation(printTicketXml);
                if (!string.IsNullOrWhiteSpace(printTicketXml))
                {
                    // The ticket file is written only when there is XML. When it is skipped,
                    // PrintTicketXmlPath below is set to null so no stale file is referenced.
                    await File.WriteAllTextAsync(Path.Combine(dir.Path, "printTicket.xml"), printTicketXml);
                }

                metadata.Status = "captured";
                metadata.CapturedAtUtc = DateTimeOffset.UtcNow;
                metadata.CapturedPdlContentType = contentType;
                metadata.PrintTicketOrientation = pageOrientation;
                metadata.PrintTicketXmlPath = string.IsNullOrWhiteSpace(printTicketXml)
                    ? null
                    : Path.Combine(dir.Path, "printTicket.xml");

                if (IsPdf(contentType))
                {
                    metadata.ProcessingMessage = "PDF pass-through content was received from Windows print pipeline.";
                }
                else if (IsOxps(contentType))
                {
                    // The OXPS is read back from the saved source.pdl rather than from the event
                    // stream.
                    bool converted = await TryConvertOxpsToPdfAsync(e, sourceFile, dir);
                    if (converted)
                    {
                        metadata.PdfPath = Path.Combine(dir.Path, "converted.pdf");
                        metadata.ProcessingMessage = "Converted from OXPS to PDF by PrintWorkflowPdlConverter in the PSA workflow.";
                    }
                    else
                    {
                        // A failed conversion still counts as a successful capture, and PdfPath is
                        // not assigned.
                        metadata.ProcessingMessage = "OXPS was captured, but workflow PDF conversion failed. See workflow.log.";
                    }
                }
                else
                {
                    metadata.ProcessingMessage = $"Captured source content type without workflow conversion: {contentType}.";
                }

                string metadataPath = Path.Combine(dir.Path, "metadata.json");
                await metadata.SaveAsync(metadataPath);
                // Once metadata.json has been saved, the capture reports success whichever
                // content-type branch ran.
                return true;
            },
            () => LaunchAsync(metadata.JobId));
    }

    private static async Task CopySourceToFileAsync(
        PrintWorkflowVirtualPrinterDataAvailableEventArgs e,
        StorageFile destination)
    {
        try
        {
            // The first attempt copies from the content file. Any failure falls through to the
            // direct input stream below, and if that copy also throws, the exception propagates to
            // the handler.
            StorageFile contentFile = await e.SourceContent.GetContentFileAsync();
            using IRandomAccessStreamWithContentType input = await contentFile.OpenReadAsync();
            using IRandomAccessStream output = await destination.OpenAsync(FileAccessMode.ReadWrite);
            // Both copies write from position 0 of the destination.
            await RandomAccessStream.CopyAndCloseAsync(input.GetInputStreamAt(0), output.GetOutputStreamAt(0));
            return;
        }
        catch (Exception)
        {
            // Fall through to direct stream copy.
        }

        using IRandomAccessStream fallbackOutput = await destination.OpenAsync(FileAccessMode.ReadWrite);
        await RandomAccessStream.CopyAndCloseAsync(e.SourceContent.GetInputStream(), fallbackOutput.GetOutputStreamAt(0));
    }

    private static async Task<bool> TryConvertOxpsToPdfAsync(
        PrintWorkflowVirtualPrinterDataAvailableEventArgs e,
        StorageFile oxpsFile,
        StorageFolder outputFolder)
    {
        try
        {
            StorageFile pdfFile = await outputFolder.CreateFileAsync("converted.pdf", CreationCollisionOption.ReplaceExisting);

            using IRandomAccessStreamWithContentType oxpsStream = await oxpsFile.OpenReadAsync();
            using IRandomAccessStream pdfStream = await pdfFile.OpenAsync(FileAccessMode.ReadWrite);

            WorkflowPrintTicket? printTicket = e.GetJobPrintTicket();
            // The job's own print ticket is passed to the XPS-to-PDF converter.
            await e.GetPdlConverter(PrintWorkflowPdlConversionType.XpsToPdf)
                .ConvertPdlAsync(printTicket, oxpsStream.GetInputStreamAt(0), pdfStream.GetOutputStreamAt(0));
            await pdfStream.FlushAsync();
            return true;
        }
        catch (Exception)
        {
            // Any exception here, including one from creating converted.pdf, is reported as false
            // rather than thrown.
            return false;
        }
    }

    private static async Task LaunchAsync(string jobId)
    {
        // Starts the package's full-trust process identified as "Launcher".
        await FullTrustProcessLauncher.LaunchFullTrustProcessForCurrentAppAsync("Launcher");
    }

    private static PrintJobMetadata CreateMetadata(
        PrintWorkflowConfiguration config,
        string contentType)
    {
        return new PrintJobMetadata
        {
            JobTitle = config.JobTitle ?? string.Empty,
            SessionId = config.SessionId ?? string.Empty,
            SourceApplicationName = config.SourceAppDisplayName ?? string.Empty,
            PreferredInputContentType = "application/oxps",
            CapturedPdlContentType = contentType,
            Status = "capturing"
        };
    }

    /// <summary>
    /// A missing ticket or node gives null through the ?. chain, and an exception from GetXml also
    /// gives null.
    /// </summary>
    private static string? TryGetPrintTicketXml(WorkflowPrintTicket? printTicket)
    {
        try
        {
            return printTicket?.XmlNode?.GetXml();
        }
        catch (Exception) { return null; }
    }

    private static string? ExtractPageOrientation(string? printTicketXml)
    {
        // Searches from the first "PageOrientation" up to the next "Feature", or at most 2000
        // characters when there is no later "Feature". For example, a slice containing
        // "psk:Landscape"/></psf:Feature" returns "Landscape".
        if (string.IsNullOrWhiteSpace(printTicketXml)) return null;

        // Small, intentionally crude parser avoids heavyweight XML dependencies in PSA.
        // Looks for Orientation feature sections and recognizes the common tokens.
        int start = printTicketXml.IndexOf("PageOrientation", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return null;

        int end = printTicketXml.IndexOf("Feature", start + "PageOrientation".Length, StringComparison.OrdinalIgnoreCase);
        int searchEnd = end > start ? end : Math.Min(printTicketXml.Length, start + 2000);
        string slice = printTicketXml.Substring(start, Math.Max(0, searchEnd - start));

        // The Reverse tokens are checked first because "Landscape" and "Portrait" are substrings
        // of them. A slice that mentions both orientations returns the landscape value.
        if (slice.IndexOf("ReverseLandscape", StringComparison.OrdinalIgnoreCase) >= 0) return "ReverseLandscape";
        if (slice.IndexOf("Landscape", StringComparison.OrdinalIgnoreCase) >= 0) return "Landscape";
        if (slice.IndexOf("ReversePortrait", StringComparison.OrdinalIgnoreCase) >= 0) return "ReversePortrait";
        if (slice.IndexOf("Portrait", StringComparison.OrdinalIgnoreCase) >= 0) return "Portrait";

        return null;
    }

    private static string NormalizeContentType(string? contentType)
    {
        // An empty or whitespace type becomes application/octet-stream, which matches neither
        // IsPdf nor IsOxps. A value like " Application/PDF " becomes "application/pdf".
        if (string.IsNullOrWhiteSpace(contentType)) return "application/octet-stream";
        return contentType.Trim().ToLowerInvariant();
    }

    private static bool IsPdf(string contentType)
    {
        return string.Equals(contentType, "application/pdf", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOxps(string contentType)
    {
        return string.Equals(contentType, "application/oxps", StringComparison.OrdinalIgnoreCase);
    }
}
