/*
 * Entry point of the bridge process: Main picks one mode from the command-line flags and returns
 * once it is done. Before any mode it resolves an optional trace job id, from --trace-job-id or
 * from the job id in the --metadata file, and deletes two legacy files; each of these steps
 * swallows its own errors. Flags are checked in a fixed order, so the first matching flag wins.
 * Prompt modes show dialogs owned by a tiny, nearly transparent form on the screen of the captured
 * foreground window, and control-panel modes first clear a stale job.lock. When no UI mode
 * applies, the arguments go to JobProcessor, and a failure there becomes an error toast status
 * instead of an exception.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelsaTra.VirtualPrinter.Shared;

namespace PelsaTra.VirtualPrinter;

internal static class Program
{
    /// <summary>
    /// The WinForms dialogs and the WPF Application below need a single-threaded apartment on the
    /// main thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // A handled protocol activation ends the process before any cleanup or flag parsing.
        if (AppleSignInProtocolActivation.TryHandle(args))
        {
            return;
        }

        // Resolved once and passed to every prompt; null when neither source yields an id.
        var traceJobId = TryGetArgumentValue(args, "--trace-job-id") ??
                         TryGetMetadataJobId(args);
        // Both deletions run on every start, whatever the mode, and neither lets an exception out
        // of Main.
        DeleteLegacySavingsHistoryBestEffort();
        DeleteLegacyDebugAuthOverrideBestEffort();

        // Flags match case-insensitively at any position in args; when several are present, the
        // order of these checks decides which one runs.
        if (args.Any(argument => argument.Equals("--toast-monitor", StringComparison.OrdinalIgnoreCase)))
        {
            PrintToastMonitor.Run();
            return;
        }

        if (args.Any(argument => argument.Equals("--print-update-required", StringComparison.OrdinalIgnoreCase)))
        {
            ShowPrintUpdateRequired(traceJobId);
            return;
        }

        if (args.Any(argument => argument.Equals("--print-subscription-countdown", StringComparison.OrdinalIgnoreCase)))
        {
            ShowPrintSubscriptionCountdown(traceJobId);
            return;
        }

        if (args.Any(argument => argument.Equals("--print-reauth-control-panel", StringComparison.OrdinalIgnoreCase)))
        {
            // Opens the control panel at the mobile-app step, prompts for sign-in on load, brings
            // the window forward first and closes it if sign-in fails.
            CleanupStaleCacheLock();
            RunControlPanelWpf(
                false,
                SetupGuideStep.MobileApp,
                false,
                true,
                true,
                true);
            return;
        }

        if (args.Any(argument => argument.Equals("--print-signin-required", StringComparison.OrdinalIgnoreCase)))
        {
            // With no stored token, no prompt is shown.
            if (AccessTokenStore.Load().Status == AccessTokenLoadStatus.Missing)
            {
                return;
            }

            try
            {
                // A zero handle means no foreground window was captured, so the screen under the
                // cursor is used instead.
                var foregroundWindowHandle = ForegroundDialogPlacement.CaptureForegroundWindow(traceJobId);
                var activeScreen = foregroundWindowHandle == IntPtr.Zero
                    ? Screen.FromPoint(Cursor.Position)
                    : Screen.FromHandle(foregroundWindowHandle);

                // A 1x1, almost fully transparent form without a taskbar entry sits at the working
                // area's bottom-right corner and owns the dialog, tying it to that screen without
                // a visible host window.
                using var foregroundOwner = new Form
                {
                    Text = string.Empty,
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    TopMost = false,
                    Opacity = 0.01,
                    Size = new Size(1, 1),
                    Location = new Point(
                        activeScreen.WorkingArea.Right - 1,
                        activeScreen.WorkingArea.Bottom - 1)
                };
                // Show creates the owner's handle, and DoEvents pumps pending messages before the
                // modal dialog is attached to it.
                foregroundOwner.Show();
                Application.DoEvents();

                using var dialog = new PrintSignInRequiredForm(
                    traceJobId,
                    foregroundWindowHandle,
                    foregroundOwner.Handle);
                dialog.ShowDialog(foregroundOwner);
                foregroundOwner.Close();
            }
            catch (Exception)
            {
                // A prompt failure must not turn Print into an unsuccessful job.
            }

            // The token store is loaded again whether the prompt succeeded or threw, and the
            // result is not used.
            AccessTokenStore.Load();
            return;
        }

        if (args.Any(argument => argument.Equals("--print-agreement-required", StringComparison.OrdinalIgnoreCase)))
        {
            // The prompt is skipped only when the setup guide is completed and the current
            // account's EULA is confirmed.
            if (ControlPanelStateStore.HasCompletedSetupGuide() &&
                ControlPanelStateStore.HasConfirmedCurrentAccountEula())
            {
                return;
            }

            try
            {
                var foregroundWindowHandle = ForegroundDialogPlacement.CaptureForegroundWindow(traceJobId);
                var activeScreen = foregroundWindowHandle == IntPtr.Zero
                    ? Screen.FromPoint(Cursor.Position)
                    : Screen.FromHandle(foregroundWindowHandle);

                using var foregroundOwner = new Form
                {
                    Text = string.Empty,
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    TopMost = false,
                    Opacity = 0.01,
                    Size = new Size(1, 1),
                    Location = new Point(
                        activeScreen.WorkingArea.Right - 1,
                        activeScreen.WorkingArea.Bottom - 1)
                };
                foregroundOwner.Show();
                Application.DoEvents();
                using var dialog = new PrintAgreementRequiredForm(traceJobId, foregroundWindowHandle);
                var dialogResult = dialog.ShowDialog(foregroundOwner);
                foregroundOwner.Close();
                // Any result other than OK, including closing the dialog, returns without opening
                // the control panel.
                if (dialogResult != DialogResult.OK)
                {
                    return;
                }
                // After agreement, the setup guide opens at the Agreement step and the window
                // closes once setup completes.
                RunControlPanelWpf(
                    true,
                    SetupGuideStep.Agreement,
                    true,
                    false,
                    false,
                    false);
            }
            catch (Exception)
            {
                // A prompt failure must not turn Print into an unsuccessful job.
            }

            return;
        }

        if (args.Any(argument => argument.Equals("--document-downloader", StringComparison.OrdinalIgnoreCase)))
        {
            CleanupStaleCacheLock();
            // Blocks the main thread on the async launch so Main does not return before it
            // finishes.
            DocumentDownloaderLauncher.LaunchAsync().GetAwaiter().GetResult();
            return;
        }

        // Reached only when no earlier flag matched: --setup-guide forces the guide, and a launch
        // without --input opens it while setup is incomplete.
        if (ShouldOpenSetupGuide(args) ||
            ShouldAutoOpenInitialSetupGuide(args))
        {
            CleanupStaleCacheLock();
            RunControlPanelWpf(true);
            return;
        }

        // Any launch without --input ends here, so JobProcessor only runs for --input without
        // --control-panel or --settings.
        if (ShouldOpenControlPanel(args))
        {
            CleanupStaleCacheLock();
            RunControlPanelWpf();
            return;
        }

        try
        {
            JobProcessor.Process(args);
        }
        catch (Exception)
        {
            // The status is written synchronously and marked completed, at 100 percent and as an
            // error, so it reads as a finished failure; the exception is not rethrown.
            PrintToastStatusStore.TryWriteAsync(new PrintToastStatus
            {
                Stage = "bridge-failed",
                Message = LocalizedText.PrintFailedMessage,
                ProgressPercent = 100,
                IsCompleted = true,
                IsError = true
            }).GetAwaiter().GetResult();
            PrintToastMonitorLauncher.EnsureRunning();
        }
    }

    /// <summary>
    /// Warns only when the stored driver state is unsupported; unlike the sign-in and agreement
    /// prompts, the owner form here is TopMost, and every error is swallowed.
    /// </summary>
    private static void ShowPrintUpdateRequired(string? traceJobId)
    {
        try
        {
            var state = WindowsDriverUpdateService.ReadState();
            if (!WindowsDriverUpdateService.IsUnsupported(state))
            {
                return;
            }

            var foregroundWindowHandle = ForegroundDialogPlacement.CaptureForegroundWindow(traceJobId);
            var activeScreen = foregroundWindowHandle == IntPtr.Zero
                ? Screen.FromPoint(Cursor.Position)
                : Screen.FromHandle(foregroundWindowHandle);

            using var foregroundOwner = new Form
            {
                Text = string.Empty,
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                TopMost = true,
                Opacity = 0.01,
                Size = new Size(1, 1),
                Location = new Point(
                    activeScreen.WorkingArea.Right - 1,
                    activeScreen.WorkingArea.Bottom - 1)
            };
            foregroundOwner.Show();
            Application.DoEvents();
            // A null MinimumVersion is formatted as an empty string.
            ModernDialog.WarningTopMost(
                foregroundOwner.Handle,
                LocalizedText.Get("DriverUpdate_RequiredTitle"),
                LocalizedText.Format("DriverUpdate_RequiredDescription", state.MinimumVersion ?? string.Empty),
                LocalizedText.Ok);
            foregroundOwner.Close();
        }
        catch (Exception)
        {
            // A notification failure must not turn Print into an unsuccessful job.
        }
    }

    /// <summary>
    /// Shows a countdown only when a notification is claimed for the current local time and is not
    /// null; otherwise no window is created.
    /// </summary>
    private static void ShowPrintSubscriptionCountdown(string? traceJobId)
    {
        try
        {
            var state = SubscriptionStateThrottle.GetForFeatureGateAsync().GetAwaiter().GetResult();
            if (!SubscriptionCountdownNotificationStore.TryClaimNotification(
                    state,
                    DateTimeOffset.Now,
                    out var notification) || notification is null)
            {
                return;
            }

            var foregroundWindowHandle = ForegroundDialogPlacement.CaptureForegroundWindow(traceJobId);
            var activeScreen = foregroundWindowHandle == IntPtr.Zero
                ? Screen.FromPoint(Cursor.Position)
                : Screen.FromHandle(foregroundWindowHandle);

            using var owner = new Form
            {
                Text = string.Empty,
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                TopMost = true,
                Opacity = 0.01,
                Size = new Size(1, 1),
                Location = new Point(
                    activeScreen.WorkingArea.Right - 1,
                    activeScreen.WorkingArea.Bottom - 1)
            };
            owner.Show();
            Application.DoEvents();
            ModernDialog.WarningTopMost(
                owner.Handle,
                notification.Title,
                notification.Message,
                LocalizedText.Ok);
            owner.Close();
        }
        catch (SelromexAuthenticationRequiredException)
        {
            // A hard Print block has its own reauthentication notification.
        }
        catch (Exception)
        {
            // A reminder must not turn Print into a failed job.
        }
    }

    private static void RunControlPanelWpf(
        bool startSetupGuide = false,
        SetupGuideStep setupGuideStartStep = SetupGuideStep.MobileApp,
        bool closeAfterSetupGuideCompletion = false,
        bool promptForSignInOnLoad = false,
        bool closeAfterPromptSignInFailure = false,
        bool foregroundBeforePromptSignIn = false)
    {
        // Only one control panel holds the presence. When it is held elsewhere, this process
        // forwards a reauthentication request if sign-in was asked for, then an activation
        // request, and exits without UI.
        var presence = ControlPanelPrintReauthBroker.TryAcquirePresence();
        if (presence is null)
        {
            if (promptForSignInOnLoad)
            {
                ControlPanelPrintReauthBroker.RequestReauthentication();
            }
            ControlPanelPrintReauthBroker.RequestActivation();
            return;
        }

        // setupCompleted turns true once the window has been built with the presence; only a
        // failure before that point makes this method dispose the presence.
        var setupCompleted = false;
        try
        {
            var application = new System.Windows.Application();
            // Closing the main window ends Run and with it Main.
            application.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            var window = new ControlPanelWindow(
                presence,
                startSetupGuide,
                setupGuideStartStep,
                closeAfterSetupGuideCompletion,
                promptForSignInOnLoad,
                closeAfterPromptSignInFailure,
                foregroundBeforePromptSignIn);
            setupCompleted = true;
            application.Run(window);
        }
        finally
        {
            if (!setupCompleted)
            {
                presence.Dispose();
            }
        }
    }

    private static string? TryGetArgumentValue(string[] args, string name)
    {
        // Stops one short of the end so a matched name always has a following value, and the first
        // match wins; e.g. [--trace-job-id, 42] gives 42, while a trailing --trace-job-id gives
        // null.
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (args[index].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }

        return null;
    }

    /// <summary>
    /// Any failure while reading the metadata gives null, so a broken metadata file does not stop
    /// startup.
    /// </summary>
    private static string? TryGetMetadataJobId(string[] args)
    {
        try
        {
            var metadataPath = TryGetArgumentValue(args, "--metadata");
            if (string.IsNullOrWhiteSpace(metadataPath) || !File.Exists(metadataPath))
            {
                return null;
            }

            var metadata = PrintJobMetadata.LoadAsync(metadataPath).GetAwaiter().GetResult();
            return metadata?.JobId;
        }
        catch
        {
            return null;
        }
    }

    private static bool ShouldOpenSetupGuide(string[] args)
    {
        return args.Any(argument => argument.Equals("--setup-guide", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when setup is unfinished and the launch has no --input.
    /// </summary>
    private static bool ShouldAutoOpenInitialSetupGuide(string[] args)
    {
        if (ControlPanelStateStore.HasCompletedSetupGuide())
        {
            return false;
        }

        return !args.Any(argument => argument.Equals("--input", StringComparison.OrdinalIgnoreCase));
    }

    private static bool ShouldOpenControlPanel(string[] args)
    {
        if (!args.Any(argument =>
                argument.Equals("--input", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return args.Any(argument =>
            argument.Equals("--control-panel", StringComparison.OrdinalIgnoreCase) ||
            argument.Equals("--settings", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Deletes the legacy page-count history files on startup.
    /// </summary>
    private static void DeleteLegacySavingsHistoryBestEffort()
    {
        try
        {
            // The pattern matches any top-level name starting with document-page-counts.json, and
            // each delete is tried on its own, so one locked file does not stop the others from
            // being removed.
            foreach (var filePath in Directory.EnumerateFiles(
                AppDataPaths.PelsaTraRoot,
                "document-page-counts.json*",
                SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception)
                {
                    // Do not block cleanup when a single file is locked.
                }
            }
        }
        catch (Exception)
        {
            // Do not block startup if cleanup cannot enumerate the folder.
        }
    }

    private static void DeleteLegacyDebugAuthOverrideBestEffort()
    {
        try
        {
            var markerPath = Path.Combine(
                AppDataPaths.PelsaTraRoot,
                "debug-force-print-signed-out.marker");
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
            }
        }
        catch (Exception)
        {
            // Never block startup.
        }
    }

    /// <summary>
    /// Deletes job.lock in the publisher cache folder before a UI mode starts; any error, including
    /// one from getting the cache, is ignored.
    /// </summary>
    private static void CleanupStaleCacheLock()
    {
        try
        {
            var cache = PublisherCache.Get();
            var lockPath = Path.Combine(cache.Path, "job.lock");
            if (File.Exists(lockPath))
            {
                File.Delete(lockPath);
            }
        }
        catch
        {
            // Ignore: best-effort cleanup.
        }
    }
}
