/*
 * Runs one captured print job from the command line through to upload: it parses the arguments,
 * loads or creates job metadata, and passes four gates in turn (driver version, sign-in,
 * agreement, subscription), any of which can end the job before anything is written. It then
 * copies the print data into a per-job directory, gets a PDF (supplied or converted), normalizes
 * pages, builds the upload package, and uploads it, saving metadata.json at each major status
 * change. A single PrintToastProgressReporter is shared by every stage, and the progress constants
 * split the 0–99 range into preparing, per-page thumbnail and upload bands. Sign-in and agreement
 * prompts are serialized across processes with session-local named mutexes, and helper processes
 * are started from the same executable with flag arguments.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PelsaTra.VirtualPrinter;

internal static class JobProcessor
{
    /// <summary>
    /// Progress bands: 10–16 covers receiving, conversion, normalization and packaging start; 17–83
    /// tracks thumbnail pages; 84–99 tracks upload. The bands must stay contiguous and ascending so
    /// the toast never moves backwards between stages.
    /// </summary>
    private const int PreparingProgressMaximum = 16;
    private const int PageProgressMinimum = 17;
    private const int PageProgressMaximum = 83;
    private const int UploadProgressMinimum = 84;
    private const int UploadProgressMaximum = 99;

    /// <summary>
    /// Control returns early without a job directory when a gate fails. Otherwise it always ends in
    /// toastProgress.Fail or toastProgress.Complete. Exceptions thrown before the upload try block
    /// propagate to the caller.
    /// </summary>
    public static void Process(string[] args)
    {
        var parsedArgs = Args.Parse(args);
        // The input path may come from --input or the first bare argument. Either way it must name
        // an existing file.
        if (string.IsNullOrWhiteSpace(parsedArgs.InputPath) || !File.Exists(parsedArgs.InputPath))
        {
            throw new FileNotFoundException("Input print data was not found.", parsedArgs.InputPath);
        }

        // A missing metadata argument, or a load that yields null, both give default metadata, so
        // later code never sees null.
        var metadata = string.IsNullOrWhiteSpace(parsedArgs.MetadataPath)
            ? new PrintJobMetadata()
            : PrintJobMetadata.LoadAsync(parsedArgs.MetadataPath).GetAwaiter().GetResult() ?? new PrintJobMetadata();
        if (string.IsNullOrWhiteSpace(metadata.JobId))
        {
            // The "N" format gives 32 hex digits with no hyphens. This id names the job directory
            // and is passed to every helper process.
            metadata.JobId = Guid.NewGuid().ToString("N");
        }

        // The gates run in a fixed order: driver support, sign-in, agreement, then subscription.
        // The subscription check needs a server call, so it runs after sign-in has produced a
        // token.
        if (!EnsureWindowsDriverVersionSupported(metadata.JobId))
        {
            return;
        }

        if (!EnsureSignedInForPrint(metadata.JobId))
        {
            return;
        }

        if (!EnsureAgreementAcceptedForPrint(metadata.JobId, metadata))
        {
            return;
        }

        if (!EnsureSubscriptionAllowsPrint(metadata.JobId))
        {
            return;
        }

        // The countdown UI is started without waiting and its failure is ignored, so it never
        // blocks processing.
        LaunchPrintSubscriptionCountdownUi(metadata.JobId);

        metadata.Status = "processing";
        var toastProgress = new PrintToastProgressReporter(metadata);
        // The values 10, 11, 12 and 13–15 used in this preparing stage are literals. They sit
        // below PreparingProgressMaximum (16), which the packaging stage uses.
        toastProgress.Report("bridge-starting", LocalizedText.PrintReceivingMessage, 10, null, null, true);

        var jobDirectory = LocalJobStore.CreateJobDirectory(metadata.JobId);
        // The detected format supplies both the saved file's extension and the content type
        // recorded in metadata. It also chooses the failure status if conversion fails.
        var pdlFormat = PdlFormatDetector.Detect(parsedArgs.InputPath);
        toastProgress.Report("saving-pdl", LocalizedText.PrintReceivingMessage, 11, null, null, true);
        var savedPdlPath = Path.Combine(jobDirectory, $"input{pdlFormat.Extension}");
        var outputPdfPath = Path.Combine(jobDirectory, "output.pdf");
        var metadataPath = Path.Combine(jobDirectory, "metadata.json");
        var printTicketXmlPath = Path.Combine(jobDirectory, "printTicket.xml");

        // The print data is copied into the job directory before conversion, so conversion and
        // later stages read the job's own copy rather than the caller's file.
        File.Copy(parsedArgs.InputPath, savedPdlPath, overwrite: true);
        // The print ticket is optional. PrintTicketXmlPath is only set when a ticket file was
        // actually copied.
        if (!string.IsNullOrWhiteSpace(parsedArgs.PrintTicketPath) && File.Exists(parsedArgs.PrintTicketPath))
        {
            File.Copy(parsedArgs.PrintTicketPath, printTicketXmlPath, overwrite: true);
            metadata.PrintTicketXmlPath = printTicketXmlPath;
        }
        metadata.CapturedPdlPath = savedPdlPath;
        metadata.CapturedPdlContentType = pdlFormat.ContentType;
        metadata.Status = "saved-local";

        toastProgress.Report("creating-pdf", LocalizedText.PrintConvertingMessage, 12, null, null, true);
        PdfConversionResult conversion;
        // A PDF supplied with --converted-pdf is used as-is, and PdfConverter is only called when
        // none exists.
        if (!string.IsNullOrWhiteSpace(parsedArgs.ConvertedPdfPath) && File.Exists(parsedArgs.ConvertedPdfPath))
        {
            File.Copy(parsedArgs.ConvertedPdfPath, outputPdfPath, overwrite: true);
            conversion = PdfConversionResult.Success(outputPdfPath, LocalizedText.Get("JobProcessor_PdfConvertedFromOxps"));
        }
        else
        {
            conversion = PdfConverter.TryCreatePdf(savedPdlPath, pdlFormat, outputPdfPath);
        }

        PelsaTraPackageResult? packageResult = null;
        var finalMessage = LocalizedText.PrintCompletedMessage;
        var shouldNotifyFailure = false;
        if (conversion.Succeeded)
        {
            metadata.PdfPath = conversion.PdfPath;
            metadata.Status = "pdf-ready";
            metadata.ProcessingMessage = conversion.Message;

            // Normalization failures are swallowed. The unmodified PDF is then packaged, and the
            // status stays "pdf-ready" with no normalization fields set.
            try
            {
                toastProgress.Report("normalizing-pages", LocalizedText.PrintNormalizingMessage, 13, null, null, true);
                var normalization = PdfOrientationNormalizer.NormalizeAsync(
                    conversion.PdfPath,
                    savedPdlPath,
                    pdlFormat,
                    metadata,
                    (currentPage, totalPages) =>
                    {
                        // Maps page progress into 13–15. For example, page 1 of 2 gives 13 +
                        // round(0.5 × 2) = 14. With zero total pages the value stays at 13, and
                        // Math.Min keeps it at or below 15.
                        var value = totalPages <= 0
                            ? 13
                            : 13 + (int)Math.Round(currentPage / (double)totalPages * 2d);
                        // Only the first and last page callbacks are forced, so intermediate
                        // updates can be throttled by the reporter.
                        toastProgress.Report(
                            "normalizing-pages",
                            LocalizedText.PrintNormalizingMessage,
                            Math.Min(value, 15),
                            null,
                            null,
                            force: currentPage == 0 || currentPage == totalPages);
                    }).GetAwaiter().GetResult();
                // Applied covers either kind of change, while OrientationApplied and
                // LogicalPageCropApplied record each kind separately in metadata.
                if (normalization.Applied)
                {
                    if (normalization.OrientationApplied)
                    {
                        metadata.PdfLandscapeNormalizationApplied = true;
                        // A rotation of 0 degrees is stored as null rather than 0.
                        metadata.PdfLandscapeNormalizationRotateDegrees = normalization.RotateDegrees == 0 ? null : normalization.RotateDegrees;
                        metadata.PdfOrientationNormalizationPageIndexes = normalization.PageIndexes.ToArray();
                        metadata.PdfOrientationNormalizationMode = normalization.Mode;
                    }

                    if (normalization.LogicalPageCropApplied)
                    {
                        metadata.PdfLogicalPageCropApplied = true;
                        metadata.PdfLogicalPageCropPageIndexes = normalization.LogicalPageCropPageIndexes.ToArray();
                        metadata.PdfLogicalPageCropMode = normalization.LogicalPageCropMode;
                    }

                    metadata.ProcessingMessage = $"{metadata.ProcessingMessage} {normalization.Message}";
                }
            }
            catch (Exception)
            {
            }

            // The value PreparingProgressMaximum (16) marks the end of the preparing band just
            // before thumbnails start moving into 17–83.
            toastProgress.Report("packaging", LocalizedText.PrintPackagingMessage, PreparingProgressMaximum, null, null, true);
            try
            {
                // The builder's progress callbacks are translated by ReportPackageProgress into
                // the thumbnail band.
                packageResult = PelsaTraPackageBuilder.BuildAsync(
                    jobDirectory,
                    conversion.PdfPath,
                    metadata,
                    packageProgress => ReportPackageProgress(toastProgress, packageProgress)).GetAwaiter().GetResult();
                metadata.PageCount = packageResult.PageCount;
                // The thumbnail path is only recorded when at least one page exists. It points to
                // thumbnail/0.png under the package's document root.
                metadata.ThumbnailPath = packageResult.PageCount > 0
                    ? Path.Combine(packageResult.DocumentRootDirectory, "thumbnail", "0.png")
                    : null;
                metadata.PelsaTraDocumentId = packageResult.DocumentId.ToString();
                metadata.PelsaTraDocumentRootDirectory = packageResult.DocumentRootDirectory;
                metadata.PelsaTraPropertiesJsonPath = packageResult.PropertiesJsonPath;
                // The archive path is cleared because the upload uses the document root directory
                // and its referenced files instead.
                metadata.PelsaTraArchivePath = null;
                metadata.PelsaTraContentPdfPath = packageResult.ContentPdfPath;
                metadata.Status = "ready-to-upload";
                metadata.ProcessingMessage = $"{metadata.ProcessingMessage} PelsaTra upload data was created.";
                finalMessage = LocalizedText.PrintCompletedMessage;
            }
            catch (Exception)
            {
                // A packaging failure keeps the PDF but marks the job failed. The job directory is
                // not deleted on this path.
                metadata.Status = "pdf-ready-package-failed";
                metadata.ProcessingMessage = $"{metadata.ProcessingMessage} PelsaTra package creation failed.";
                finalMessage = LocalizedText.PrintFailedMessage;
                shouldNotifyFailure = true;
            }
        }
        else
        {
            metadata.PdfPath = null;
            // The failure status depends on format: OXPS gives a conversion failure, PostScript
            // gives pending, and any other format stays "saved-local". The captured print data
            // remains in the job directory.
            metadata.Status = pdlFormat == PdlFormat.Oxps
                ? "saved-local-pdf-conversion-failed"
                : pdlFormat == PdlFormat.PostScript
                    ? "saved-local-pdf-pending"
                    : "saved-local";
            metadata.ProcessingMessage = conversion.Message;
            finalMessage = $"{LocalizedText.PrintFailedMessage} {conversion.Message}";
            shouldNotifyFailure = true;
        }

        // Metadata is saved here for every outcome of conversion and packaging, before any failure
        // notice or upload attempt.
        metadata.SaveAsync(metadataPath).GetAwaiter().GetResult();

        if (shouldNotifyFailure)
        {
            // Failure paths save a second time so the completion time is persisted. The job
            // directory is kept, together with its data.
            metadata.CompletedAtUtc = DateTimeOffset.UtcNow;
            metadata.SaveAsync(metadataPath).GetAwaiter().GetResult();
            toastProgress.Fail(finalMessage);
            return;
        }

        // Upload needs the package's document id, root directory and file list, so it cannot
        // proceed without a package result.
        if (packageResult is null)
        {
            metadata.Status = "upload-data-missing";
            metadata.CompletedAtUtc = DateTimeOffset.UtcNow;
            metadata.SaveAsync(metadataPath).GetAwaiter().GetResult();
            var failure = LocalizedText.Format("JobProcessor_E4972F7542", LocalizedText.PrintFailedMessage);
            toastProgress.Fail(failure);
            return;
        }

        // Any exception not handled inside this block leads to the catch below, which marks the
        // job discarded and deletes the job directory.
        try
        {
            metadata.Status = "uploading";
            // Status "uploading" is saved before transfer, so an interrupted process leaves that
            // status on disk.
            metadata.SaveAsync(metadataPath).GetAwaiter().GetResult();
            // The properties JSON is read as UTF-8 without expecting a byte order mark and is sent
            // as a string alongside the referenced files.
            var propertiesJson = File.ReadAllText(packageResult.PropertiesJsonPath, new UTF8Encoding(false));
            var uploadQueue = new SelromexDocumentTransferQueue(null);
            toastProgress.Report("uploading", LocalizedText.PrintUploadingMessage, UploadProgressMinimum, null, null, true);
            // The loop allows exactly one reauthentication. An authentication failure on attempt 0
            // triggers sign-in and a retry, while any failure on attempt 1, or a
            // non-authentication failure on attempt 0, escapes to the outer catch.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    uploadQueue.UploadDocumentAsync(
                        packageResult.DocumentId,
                        propertiesJson,
                        packageResult.DocumentRootDirectory,
                        packageResult.ReferencedRelativePaths,
                        progress =>
                        {
                            // Maps file transfer into 84–99. For example, 3 of 4 files gives 84 +
                            // round(0.75 × 15) = 84 + 11 = 95. A zero total count gives fraction
                            // 0, and the clamp keeps the value in band.
                            var transferFraction = progress.TotalCount <= 0
                                ? 0d
                                : progress.CompletedCount / (double)progress.TotalCount;
                            var uploadValue = UploadProgressMinimum +
                                             (int)Math.Round(transferFraction * (UploadProgressMaximum - UploadProgressMinimum));
                            toastProgress.Report(
                                "uploading",
                                LocalizedText.PrintUploadingMessage,
                                Math.Clamp(uploadValue, UploadProgressMinimum, UploadProgressMaximum),
                                null,
                                null,
                                force: progress.CompletedCount == 0 || progress.CompletedCount >= progress.TotalCount);
                        }).GetAwaiter().GetResult();
                    break;
                }
                catch (Exception exception) when (attempt == 0 && ContainsAuthenticationRequired(exception))
                {
                    // The toast switches to the sign-in title while the user signs in, then
                    // returns to the uploading message on success.
                    toastProgress.Report(
                        "reauthenticating",
                        LocalizedText.PrintSignInRequiredTitle,
                        UploadProgressMinimum,
                        null,
                        null,
                        force: true);
                    if (!EnsureSignedInForPrint(metadata.JobId))
                    {
                        // When reauthentication is declined, the job is recorded as cancelled and
                        // the directory is removed, so the upload data is discarded rather than
                        // kept for retry.
                        metadata.Status = "upload-cancelled-authentication";
                        metadata.ProcessingMessage = "Apple reauthentication was cancelled.";
                        metadata.CompletedAtUtc = DateTimeOffset.UtcNow;
                        try
                        {
                            metadata.SaveAsync(metadataPath).GetAwaiter().GetResult();
                        }
                        catch (Exception)
                        {
                        }

                        toastProgress.Fail(LocalizedText.PrintUploadFailedDiscardedMessage);
                        DeleteJobDirectoryBestEffort(jobDirectory);
                        return;
                    }

                    toastProgress.Report(
                        "uploading",
                        LocalizedText.PrintUploadingMessage,
                        UploadProgressMinimum,
                        null,
                        null,
                        force: true);
                }
            }
            // Pushing the document-change notice to devices is secondary. An authentication
            // failure gets one sign-in and retry, and every other failure is ignored, so the job
            // still counts as uploaded.
            try
            {
                SelromexApiClient.Shared.PushAllDevicesAsync(SelromexPushType.DocumentChange).GetAwaiter().GetResult();
            }
            catch (Exception exception) when (ContainsAuthenticationRequired(exception))
            {
                if (EnsureSignedInForPrint(metadata.JobId))
                {
                    try
                    {
                        SelromexApiClient.Shared.PushAllDevicesAsync(SelromexPushType.DocumentChange).GetAwaiter().GetResult();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            // The first-print-succeeded flag is only set after a completed upload.
            ControlPanelStateStore.MarkFirstPrintSucceeded();
            metadata.Status = "uploaded";
            metadata.ProcessingMessage = $"{metadata.ProcessingMessage} Uploaded to Selromex server.";
            metadata.CompletedAtUtc = DateTimeOffset.UtcNow;
            // Final metadata is saved and then deleted along with the job directory, so nothing
            // remains locally after a successful upload.
            metadata.SaveAsync(metadataPath).GetAwaiter().GetResult();
            toastProgress.Report("uploading", LocalizedText.PrintUploadingMessage, UploadProgressMaximum, null, null, true);
            toastProgress.Complete();
            DeleteJobDirectoryBestEffort(jobDirectory);
        }
        catch (Exception)
        {
            // Reached for any upload failure, including a second authentication failure. Saving is
            // best effort because the directory is deleted right after.
            metadata.Status = "upload-failed-discarded";
            metadata.ProcessingMessage = "Document upload failed.";
            metadata.CompletedAtUtc = DateTimeOffset.UtcNow;
            try
            {
                metadata.SaveAsync(metadataPath).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }

            toastProgress.Fail(LocalizedText.PrintUploadFailedDiscardedMessage);
            DeleteJobDirectoryBestEffort(jobDirectory);
        }
    }

    /// <summary>
    /// Walks the exception tree depth-first, looking through every AggregateException inner
    /// exception and any InnerException chain. This matters because sync-over-async calls may wrap
    /// the authentication exception.
    /// </summary>
    private static bool ContainsAuthenticationRequired(Exception exception)
    {
        if (exception is SelromexAuthenticationRequiredException)
        {
            return true;
        }

        if (exception is AggregateException aggregateException)
        {
            foreach (var inner in aggregateException.InnerExceptions)
            {
                if (ContainsAuthenticationRequired(inner))
                {
                    return true;
                }
            }
        }

        return exception.InnerException is not null && ContainsAuthenticationRequired(exception.InnerException);
    }

    /// <summary>
    /// Returns true immediately when a stored token is available. Otherwise it runs the interactive
    /// sign-in and re-checks the token store, because the sign-in flow returning true alone is not
    /// taken as proof.
    /// </summary>
    private static bool EnsureSignedInForPrint(string jobId)
    {
        // A "Local\" mutex is per session. Concurrent print jobs in the same session wait here, so
        // only one sign-in prompt runs at a time, and later jobs see the token the first one
        // stored.
        using var gate = new Mutex(initiallyOwned: false, @"Local\PelsaTra.VirtualPrinter.PrintSignInGate");
        var acquired = false;
        try
        {
            try
            {
                gate.WaitOne();
                acquired = true;
            }
            catch (AbandonedMutexException)
            {
                acquired = true;
            }

            var stored = AccessTokenStore.Load();
            if (stored.Status == AccessTokenLoadStatus.Available)
            {
                return true;
            }

            if (!RunPrintControlPanelSignInAndWait(jobId))
            {
                return false;
            }

            var loaded = AccessTokenStore.Load();
            return loaded.Status == AccessTokenLoadStatus.Available;
        }
        finally
        {
            // ReleaseMutex is only called when ownership was obtained, because releasing an
            // unowned mutex throws.
            if (acquired)
            {
                gate.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Passes when both setup guide completion and current-account EULA confirmation are stored.
    /// The cheap check runs before the mutex so already-accepted jobs never wait on it.
    /// </summary>
    private static bool EnsureAgreementAcceptedForPrint(string jobId, PrintJobMetadata metadata)
    {
        if (ControlPanelStateStore.HasCompletedSetupGuide() &&
            ControlPanelStateStore.HasConfirmedCurrentAccountEula())
        {
            return true;
        }

        // A job whose title contains the base file name of a localized resource value counts as
        // the setup guide's own print. During an active initial setup guide session it bypasses
        // the agreement, so the guide can print itself.
        var setupGuideBaseName = Path.GetFileNameWithoutExtension(LocalizedText.Get("WpfSetupGuideView_1E0A16A214"));
        var isCurrentSetupGuidePrint = !string.IsNullOrWhiteSpace(setupGuideBaseName) &&
                                       !string.IsNullOrWhiteSpace(metadata.JobTitle) &&
                                       metadata.JobTitle.Contains(setupGuideBaseName, StringComparison.OrdinalIgnoreCase);
        if (ControlPanelStateStore.IsInitialSetupGuideSessionActive() && isCurrentSetupGuidePrint)
        {
            return true;
        }

        // The state is checked again after acquiring the mutex, because another job's agreement UI
        // may have completed while this one waited.
        using var gate = new Mutex(initiallyOwned: false, @"Local\PelsaTra.VirtualPrinter.PrintAgreementGate");
        var acquired = false;
        try
        {
            try
            {
                gate.WaitOne();
                acquired = true;
            }
            catch (AbandonedMutexException)
            {
                acquired = true;
            }

            if (ControlPanelStateStore.HasCompletedSetupGuide() &&
                ControlPanelStateStore.HasConfirmedCurrentAccountEula())
            {
                return true;
            }

            // The agreement UI is awaited by process exit only. Acceptance is judged from the
            // stored state afterwards, so closing the UI without accepting returns false.
            if (!RunPrintAgreementUiAndWait(jobId))
            {
                return false;
            }

            return ControlPanelStateStore.HasCompletedSetupGuide() &&
                   ControlPanelStateStore.HasConfirmedCurrentAccountEula();
        }
        finally
        {
            if (acquired)
            {
                gate.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Blocks printing only when the free trial has ended. Errors other than a first authentication
    /// failure let the print continue.
    /// </summary>
    private static bool EnsureSubscriptionAllowsPrint(string jobId)
    {
        // At most two attempts: an authentication failure on the first runs sign-in and loops once
        // more. On the second attempt the authentication exception falls to the general catch and
        // returns true.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var state = SubscriptionStateThrottle.GetForFeatureGateAsync().GetAwaiter().GetResult();
                if (SubscriptionAccessPolicy.IsFreeTrialEnded(state, DateTimeOffset.Now))
                {
                    // The control panel is shown for the ended trial, and the job stops without
                    // creating a job directory.
                    ControlPanelInteractiveLauncher.TryLaunch("print-free-trial-ended");
                    return false;
                }

                return true;
            }
            catch (SelromexAuthenticationRequiredException) when (attempt == 0)
            {
                if (!RunPrintControlPanelSignInAndWait(jobId))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return true;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns false and shows the control panel when stored or freshly checked state marks the
    /// driver unsupported. Otherwise the job continues.
    /// </summary>
    private static bool EnsureWindowsDriverVersionSupported(string jobId)
    {
        var state = WindowsDriverUpdateService.ReadState();
        // The update check runs only when the stored state says one is due. A failed check falls
        // back to re-reading stored state.
        if (WindowsDriverUpdateService.IsCheckDue(state, DateTimeOffset.UtcNow))
        {
            try
            {
                state = WindowsDriverUpdateService.CheckAsync(throwIfUnavailable: false).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                state = WindowsDriverUpdateService.ReadState();
            }
        }

        if (!WindowsDriverUpdateService.IsUnsupported(state))
        {
            return true;
        }

        // TryClaimRequiredNotice decides whether this process shows the update-required notice.
        // The control panel launch below happens either way.
        if (WindowsDriverUpdateService.TryClaimRequiredNotice())
        {
            try
            {
                // The current process path is used, falling back to the bridge executable in the
                // application base directory. The notice process is started without waiting and
                // launch errors are ignored.
                var executablePath = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
                {
                    executablePath = Path.Combine(AppContext.BaseDirectory, "PelsaTraBridge.exe");
                }

                if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = executablePath,
                        WorkingDirectory = AppContext.BaseDirectory,
                        UseShellExecute = false
                    };
                    startInfo.ArgumentList.Add("--print-update-required");
                    startInfo.ArgumentList.Add("--trace-job-id");
                    startInfo.ArgumentList.Add(jobId);
                    // Disposing the Process only releases this side's handle. The started process
                    // keeps running.
                    using var process = System.Diagnostics.Process.Start(startInfo);
                }
            }
            catch (Exception)
            {
            }
        }

        ControlPanelInteractiveLauncher.TryLaunch("unsupported-windows-driver-version");
        return false;
    }

    /// <summary>
    /// Starts the countdown UI as a separate visible process and returns immediately. Any failure,
    /// including a missing executable, is silently skipped.
    /// </summary>
    private static void LaunchPrintSubscriptionCountdownUi(string jobId)
    {
        try
        {
            var executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                executablePath = Path.Combine(AppContext.BaseDirectory, "PelsaTraBridge.exe");
            }

            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                return;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = false
            };
            startInfo.ArgumentList.Add("--print-subscription-countdown");
            startInfo.ArgumentList.Add("--trace-job-id");
            startInfo.ArgumentList.Add(jobId);

            using var process = System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns true once the agreement process exits, whatever its exit code. It returns false only
    /// when the executable is missing or the process could not be started.
    /// </summary>
    private static bool RunPrintAgreementUiAndWait(string jobId)
    {
        try
        {
            var executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                executablePath = Path.Combine(AppContext.BaseDirectory, "PelsaTraBridge.exe");
            }

            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                return false;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = false
            };
            startInfo.ArgumentList.Add("--print-agreement-required");
            startInfo.ArgumentList.Add("--trace-job-id");
            startInfo.ArgumentList.Add(jobId);

            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            // This blocks the print job for as long as the agreement window stays open.
            process.WaitForExit();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Asks the control panel to reauthenticate, opening it if needed, then polls every 150 ms for
    /// up to 4 minutes. It returns true only when a token becomes available.
    /// </summary>
    private static bool RunPrintControlPanelSignInAndWait(string jobId)
    {
        try
        {
            // Whether the panel was already open decides if a launch is needed and if the
            // 15-second startup deadline applies.
            var controlPanelWasOpen = ControlPanelPrintReauthBroker.IsControlPanelOpen();
            ControlPanelPrintReauthBroker.RequestReauthentication();

            // The panel is launched only if it was closed both before and after the request. A
            // failed launch ends the wait at once.
            if (!controlPanelWasOpen &&
                !ControlPanelPrintReauthBroker.IsControlPanelOpen() &&
                !LaunchControlPanelForPrintReauthentication(jobId))
            {
                return false;
            }

            var deadline = DateTimeOffset.UtcNow.AddMinutes(4);
            var initialControlPanelDeadline = DateTimeOffset.UtcNow.AddSeconds(15);
            while (DateTimeOffset.UtcNow < deadline)
            {
                // The token is checked before request completion, so a request that finishes with
                // a stored token still returns true.
                var loaded = AccessTokenStore.Load();
                if (loaded.Status == AccessTokenLoadStatus.Available)
                {
                    return true;
                }

                // A completed request with no token means sign-in ended without success, for
                // example when cancelled.
                if (ControlPanelPrintReauthBroker.IsReauthenticationRequestCompleted())
                {
                    return false;
                }

                // A panel this method launched must appear within 15 seconds. Otherwise waiting
                // stops early instead of running the full 4 minutes.
                if (!controlPanelWasOpen && DateTimeOffset.UtcNow >= initialControlPanelDeadline && !ControlPanelPrintReauthBroker.IsControlPanelOpen())
                {
                    return false;
                }

                System.Threading.Thread.Sleep(150);
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// A true result only means a start was issued. The caller's polling decides whether the panel
    /// actually opened.
    /// </summary>
    private static bool LaunchControlPanelForPrintReauthentication(string jobId)
    {
        try
        {
            var packageFamilyName = AppDataPaths.PackageFamilyName;
            if (!string.IsNullOrWhiteSpace(packageFamilyName))
            {
                // With a package family name present, the app is opened through explorer's
                // shell:AppsFolder using the "<family>!App" application id.
                var aumid = $"{packageFamilyName}!App";
                var packagedStartInfo = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"shell:AppsFolder\\{aumid}",
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(packagedStartInfo);
                return true;
            }

            // Without package identity, the bridge executable is started with --control-panel,
            // using the same path fallback as the other launchers.
            var executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                executablePath = Path.Combine(AppContext.BaseDirectory, "PelsaTraBridge.exe");
            }

            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                return false;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = true,
                Arguments = "--control-panel"
            };
            System.Diagnostics.Process.Start(startInfo);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns -1 when the process's session id cannot be read, instead of throwing.
    /// </summary>
    private static int TryGetSessionId(System.Diagnostics.Process process)
    {
        try
        {
            return process.SessionId;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Deletes the job directory recursively, retrying only IO and access errors. Any other failure
    /// ends the attempt silently, and the directory may remain.
    /// </summary>
    private static void DeleteJobDirectoryBestEffort(string jobDirectory)
    {
        try
        {
            if (!Directory.Exists(jobDirectory))
            {
                return;
            }

            // There are up to four tries, with waits of 150, 300, 450 and 600 ms after each
            // failure (1.5 s at most).
            for (var attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    Directory.Delete(jobDirectory, recursive: true);
                    return;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    Thread.Sleep(150 * (attempt + 1));
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Maps package-builder stages onto the toast. Copying stays at 16, thumbnails move through
    /// 17–83, and writing properties sits at 83. Unrecognized stages report nothing.
    /// </summary>
    private static void ReportPackageProgress(PrintToastProgressReporter toastProgress, PelsaTraPackageProgress packageProgress)
    {
        switch (packageProgress.Stage)
        {
            case "copy-content":
                toastProgress.Report("packaging-content", LocalizedText.PrintPackagingMessage, PreparingProgressMaximum);
                break;
            case "thumbnail":
                // Negative totals become 0, and the current page is clamped into 0..total. When
                // total is 0, completed is forced to 0.
                var total = Math.Max(0, packageProgress.TotalPages);
                var completed = Math.Clamp(packageProgress.CurrentPage, 0, total == 0 ? 0 : total);
                // For example, 5 of 10 pages gives 17 + round(0.5 × 66) = 50. No pages, or zero
                // completed, stays at 16.
                var packageValue = total <= 0 || completed <= 0
                    ? PreparingProgressMaximum
                    : PageProgressMinimum + (int)Math.Round(completed / (double)total * (PageProgressMaximum - PageProgressMinimum));
                // Page counts are passed so the toast can show "completed of total". Only the
                // first and last pages are forced.
                toastProgress.Report(
                    "creating-thumbnails",
                    LocalizedText.PrintThumbnailMessage,
                    packageValue,
                    completed,
                    total,
                    force: completed == 0 || completed == total);
                break;
            case "properties":
                toastProgress.Report("writing-properties", LocalizedText.PrintPackagingMessage, PageProgressMaximum);
                break;
        }
    }

    /// <summary>
    /// Holds the four paths read from the job's command line. Each path defaults to the empty
    /// string, never null.
    /// </summary>
    private sealed class Args
    {
        /// <summary>
        /// For example, ["--input", "a.spl", "b"] gives input "a.spl" and ignores "b". ["a.spl"]
        /// also gives input "a.spl".
        /// </summary>
        public static Args Parse(string[] args)
        {
            var inputPath = string.Empty;
            var metadataPath = string.Empty;
            var convertedPdfPath = string.Empty;
            var printTicketPath = string.Empty;

            for (var index = 0; index < args.Length; index++)
            {
                switch (args[index])
                {
                    // A flag takes the next argument only when one exists. The index is advanced
                    // past the consumed value.
                    case "--input" when index + 1 < args.Length:
                        inputPath = args[++index];
                        break;
                    case "--metadata" when index + 1 < args.Length:
                        metadataPath = args[++index];
                        break;
                    case "--converted-pdf" when index + 1 < args.Length:
                        convertedPdfPath = args[++index];
                        break;
                    case "--print-ticket" when index + 1 < args.Length:
                        printTicketPath = args[++index];
                        break;
                    // Any other token, including a flag with no following value, becomes the input
                    // path only if none has been set yet. Later tokens are ignored.
                    default:
                        if (string.IsNullOrEmpty(inputPath))
                        {
                            inputPath = args[index];
                        }
                        break;
                }
            }

            return new Args
            {
                InputPath = inputPath,
                MetadataPath = metadataPath,
                ConvertedPdfPath = convertedPdfPath,
                PrintTicketPath = printTicketPath
            };
        }

        public string InputPath { get; init; } = string.Empty;

        public string MetadataPath { get; init; } = string.Empty;

        public string ConvertedPdfPath { get; init; } = string.Empty;

        public string PrintTicketPath { get; init; } = string.Empty;
    }
}
