/*
 * Builds the control panel's license, plan, links, support and driver-update content and runs the
 * actions behind their buttons. Renewing and transferring a license both call the server through
 * ExecuteLicenseApiWithReauthenticationAsync, which retries once after an interactive sign-in.
 * They then update the cached subscription state and redraw the license card through
 * RefreshLicenseKeyCardAsync. Driver-update checks and downloads share the _driverUpdate snapshot
 * and several in-progress flags. These flags keep a second check, a second download or an
 * announcement dialog from starting while another is running, and the code redraws only the Home
 * or Information page. IsLoaded checks drop results that arrive after the window has unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using PelsaTra.Core;
using PelsaTra.VirtualPrinter.Shared;

namespace PelsaTra.VirtualPrinter;

internal sealed partial class ControlPanelWindow : Window
{
    /// <summary>
    /// Fills host with a read-only view of the current license key and transfer and renew buttons,
    /// followed by any key saved by an earlier transfer. The status text is reset to a muted
    /// message on each render. Both button handlers get the same host and status, so a successful
    /// action can redraw this card in place.
    /// </summary>
    private void RenderCurrentLicense(ContentControl host, TextBlock status, SelromexSubscriptionState? subscription, string? currentLicenseKey)
    {
        status.Text = LocalizedText.Get("ControlPanelWindow_C9260E7FDA");
        status.Foreground = WpfControlPanelTheme.Muted;
        var stack = new StackPanel();
        // With no key, a localized placeholder is shown instead, so NormalizeForServer only sees a
        // non-blank key here.
        var normalizedKey = string.IsNullOrWhiteSpace(currentLicenseKey)
            ? LocalizedText.Get("ControlPanelWindow_E9A8FD394F")
            : SelromexLicenseKeyFormat.NormalizeForServer(currentLicenseKey);
        // A read-only TextBox rather than a TextBlock lets the user select and copy the key.
        var licenseText = new TextBox
        {
            Text = normalizedKey,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            Padding = new Thickness(10, 8, 10, 8),
            MinHeight = 40,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.White
        };
        stack.Children.Add(licenseText);
        var transferPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0)
        };
        var transfer = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_9E35E7BB4B"));
        transfer.Margin = new Thickness(0, 0, 8, 0);
        // The handler captures the key passed in at render time, so the buttons act on a changed
        // key only after the card is rendered again.
        transfer.Click += async (_, _) => await TransferLicenseAsync(host, status, transfer, currentLicenseKey);
        transferPanel.Children.Add(transfer);

        var renew = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_E186EE4E52"));
        renew.Margin = new Thickness(0);
        renew.Click += async (_, _) => await RenewLicenseAsync(host, status, renew, subscription, currentLicenseKey);
        transferPanel.Children.Add(renew);

        stack.Children.Add(transferPanel);
        // Appended last so that the transferred-key section sits below the action buttons.
        AppendTransferredLicenseKey(stack);

        host.Content = stack;
    }

    /// <summary>
    /// Adds a separator, heading, explanation and copyable key box only when the state store holds
    /// a non-blank transferred key; otherwise the panel is left unchanged. The key is shown
    /// normalized in the same way as the current key.
    /// </summary>
    private void AppendTransferredLicenseKey(StackPanel panel)
    {
        var transferredKey = ControlPanelStateStore.GetTransferredLicenseKey();
        if (string.IsNullOrWhiteSpace(transferredKey))
        {
            return;
        }

        panel.Children.Add(new Separator { Margin = new Thickness(0, 18, 0, 14) });
        panel.Children.Add(WpfControlPanelTheme.SmallHeading(LocalizedText.Get("ControlPanelWindow_BBB6653380")));
        panel.Children.Add(WpfControlPanelTheme.Paragraph(
            LocalizedText.Get("ControlPanelWindow_EB60C1302F"), color: WpfControlPanelTheme.Muted, margin: 5));
        panel.Children.Add(new TextBox
        {
            Text = SelromexLicenseKeyFormat.NormalizeForServer(transferredKey),
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(10, 8, 10, 8),
            MinHeight = 40,
            Margin = new Thickness(0, 8, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.White
        });
    }

    /// <summary>
    /// Asks for a new key in a modal dialog and rejects keys that are incomplete or equal to the
    /// current one, then registers the key with the server. On success it stores the returned
    /// subscription, resets the volume-license notification history, requests a plan-change push,
    /// clears any saved transferred key and redraws the card. The button shows a busy label and
    /// stays disabled until finally restores it, whatever the outcome.
    /// </summary>
    private async Task RenewLicenseAsync(
        ContentControl host,
        TextBlock status,
        Button renewButton,
        SelromexSubscriptionState? currentSubscription,
        string? currentLicenseKey)
    {
        var dialog = new LicenseRenewalDialog(currentSubscription) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // ShowDialog returns a nullable bool, so both a cancel (false) and a close without a
        // result (null) end here without any message.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var newLicenseKey = dialog.LicenseKey;
        if (!SelromexLicenseKeyFormat.IsComplete(newLicenseKey))
        {
            ModernDialog.Warning(this, LocalizedText.Get("ControlPanelWindow_39D5C62E52"));
            return;
        }

        // Both keys are compared after normalization and without regard to letter case. Two
        // entries whose normalized forms differ only in case therefore count as the same key. The
        // check is skipped when there is no current key.
        if (!string.IsNullOrWhiteSpace(currentLicenseKey)
            && string.Equals(
                SelromexLicenseKeyFormat.NormalizeForServer(currentLicenseKey),
                SelromexLicenseKeyFormat.NormalizeForServer(newLicenseKey),
                StringComparison.OrdinalIgnoreCase))
        {
            ModernDialog.Warning(this, LocalizedText.Get("ControlPanelWindow_8471D4137E"), LocalizedText.Get("ControlPanelWindow_AA8B051675"));
            return;
        }

        var oldText = renewButton.Content;
        renewButton.Content = LocalizedText.Get("ControlPanelWindow_711389BE2E");
        renewButton.IsEnabled = false;
        try
        {
            // Uses the window's license cancellation token when _licenseCancellation exists and
            // falls back to CancellationToken.None when it is null.
            var registeredSubscription = await ExecuteLicenseApiWithReauthenticationAsync(
                token => SelromexApiClient.Shared.RegisterLicenseKeyAsync(newLicenseKey, token),
                _licenseCancellation?.Token ?? System.Threading.CancellationToken.None);
            // The throttle receives the server state together with the current UTC time before the
            // cached field is replaced.
            SubscriptionStateThrottle.UpdateFromServer(registeredSubscription, DateTimeOffset.UtcNow);
            _serverSubscriptionState = registeredSubscription;
            SubscriptionCountdownNotificationStore.ResetVolumeLicenseNotificationHistory();
            // RequestPlanChangePushBestEffortAsync swallows its own failures, so a failed push
            // cannot send a completed registration into the error branches below.
            await RequestPlanChangePushBestEffortAsync(_licenseCancellation?.Token ?? System.Threading.CancellationToken.None);
            // After a successful registration, the key from an earlier transfer is no longer kept
            // or shown.
            ControlPanelStateStore.ClearTransferredLicenseKey();
            ModernDialog.Success(this, LocalizedText.Get("ControlPanelWindow_AC0B961717"), LocalizedText.Get("ControlPanelWindow_47410E2B04"));
            await RefreshLicenseKeyCardAsync(host, status);
            StartSubscriptionRefresh();
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends silently. This includes a declined sign-in, which
            // ExecuteLicenseApiWithReauthenticationAsync turns into OperationCanceledException.
            return;
        }
        catch (SelromexApiRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            // A 400 response gets a fixed localized explanation, and any other failure falls
            // through to show the exception's own message.
            ModernDialog.Warning(this, LocalizedText.Get("ControlPanelWindow_000DC11CA6"), LocalizedText.Get("ControlPanelWindow_AED79B1514"));
        }
        catch (Exception ex)
        {
            ModernDialog.Warning(this, LocalizedText.Get("ControlPanelWindow_000DC11CA6"), ex.Message);
        }
        finally
        {
            // Runs on every path, including cancellation, so the button never stays disabled.
            renewButton.Content = oldText;
            renewButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Transfers the current license away after two confirmations, the second of which is styled as
    /// destructive. The key returned by the server is preferred, with the formatted current key as
    /// the fallback. If both are blank, nothing is saved. A non-blank key is normalized, saved as
    /// the transferred key and shown in the success message.
    /// </summary>
    private async Task TransferLicenseAsync(
        ContentControl host,
        TextBlock status,
        Button transferButton,
        string? currentLicenseKey)
    {
        // Empty when there is no key. It selects the key-less confirmation text and later serves
        // as the fallback key.
        var formattedCurrentKey = string.IsNullOrWhiteSpace(currentLicenseKey) ? string.Empty : SelromexLicenseKeyFormat.NormalizeForServer(currentLicenseKey);
        var detail = string.IsNullOrWhiteSpace(formattedCurrentKey)
            ? LocalizedText.Get("ControlPanelWindow_286957C5A5")
            : LocalizedText.Format("ControlPanelWindow_055039862B", formattedCurrentKey);
        if (!ModernDialog.Confirm(
                this,
                LocalizedText.Get("ControlPanelWindow_9E35E7BB4B"),
                detail,
                LocalizedText.Get("ControlPanelWindow_1F3D18A26A"),
                LocalizedText.Get("Common_Cancel")))
        {
            return;
        }

        if (!ModernDialog.Confirm(
                this,
                LocalizedText.Get("ControlPanelWindow_05B1928544"),
                LocalizedText.Get("ControlPanelWindow_EF23E98B09"),
                LocalizedText.Get("ControlPanelWindow_BC0536BD38"),
                LocalizedText.Get("Common_Cancel"),
                isDestructive: true))
        {
            return;
        }

        var oldText = transferButton.Content;
        transferButton.Content = LocalizedText.Get("ControlPanelWindow_0511C48A40");
        transferButton.IsEnabled = false;
        try
        {
            var response = await ExecuteLicenseApiWithReauthenticationAsync(
                token => SelromexApiClient.Shared.TransferCurrentLicenseAsync(token),
                _licenseCancellation?.Token ?? System.Threading.CancellationToken.None);
            // The throttle and cached server state are emptied rather than updated, because the
            // response is only read for its key.
            SubscriptionStateThrottle.Clear();
            _serverSubscriptionState = null;

            // Trimmed before the blank check, so a server key made only of whitespace falls back
            // to formattedCurrentKey.
            var serverKey = response.LicenseKey?.Trim();
            var transferredKey = !string.IsNullOrWhiteSpace(serverKey) ? serverKey : formattedCurrentKey;
            if (string.IsNullOrWhiteSpace(transferredKey))
            {
                // Clears any key saved by an older transfer, so no stale key is shown.
                ControlPanelStateStore.ClearTransferredLicenseKey();
                ModernDialog.Success(this, LocalizedText.Get("ControlPanelWindow_02A92FB987"), LocalizedText.Get("ControlPanelWindow_626AFC9CE2"));
            }
            else
            {
                var normalizedTransferredKey = SelromexLicenseKeyFormat.NormalizeForServer(transferredKey);
                ControlPanelStateStore.SaveTransferredLicenseKey(normalizedTransferredKey);
                ModernDialog.Success(
                    this,
                    LocalizedText.Get("ControlPanelWindow_02A92FB987"),
                    LocalizedText.Format("ControlPanelWindow_F62B89ECEB", normalizedTransferredKey));
            }

            // Redraws in both branches, so AppendTransferredLicenseKey picks up the key that was
            // just saved, or its absence.
            await RefreshLicenseKeyCardAsync(host, status);
            StartSubscriptionRefresh();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            ModernDialog.Warning(this, LocalizedText.Get("ControlPanelWindow_D29E4D6EFF"), ex.Message);
        }
        finally
        {
            transferButton.Content = oldText;
            transferButton.IsEnabled = true;
        }
    }


    /// <summary>
    /// Asks the server to push a plan-change notice to all devices and never lets a failure escape.
    /// Cancellation is ignored. An authentication error leads to one interactive sign-in and one
    /// retry, and any error from the retry is discarded. Every other error is swallowed for the
    /// reason noted below.
    /// </summary>
    private async Task RequestPlanChangePushBestEffortAsync(System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            await SelromexApiClient.Shared.PushAllDevicesAsync(SelromexPushType.PlanChange, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (SelromexAuthenticationRequiredException)
        {
            // No sign-in when cancellation has been requested. TryReauthenticateForApiOperation
            // also returns false at once when a sign-in is already running.
            if (!cancellationToken.IsCancellationRequested && TryReauthenticateForApiOperation())
            {
                try
                {
                    await SelromexApiClient.Shared.PushAllDevicesAsync(SelromexPushType.PlanChange, cancellationToken);
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
            // License registration is the primary operation. A missing push token
            // or an alert delivery issue must not make purchase completion look failed.
        }
    }

    /// <summary>
    /// Runs operation once. On an authentication-required error it checks for cancellation, runs
    /// the interactive sign-in and then runs operation a second time with the same token. There is
    /// only one retry, so an authentication error from the second run reaches the caller. A failed
    /// or declined sign-in becomes OperationCanceledException, so callers treat it like a user
    /// cancel and show no error. Other exceptions pass through unchanged.
    /// </summary>
    private async Task<T> ExecuteLicenseApiWithReauthenticationAsync<T>(
        Func<System.Threading.CancellationToken, Task<T>> operation,
        System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            return await operation(cancellationToken);
        }
        catch (SelromexAuthenticationRequiredException)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryReauthenticateForApiOperation())
            {
                throw new OperationCanceledException(
                    "Apple sign-in was cancelled.",
                    cancellationToken);
            }
            return await operation(cancellationToken);
        }
    }

    /// <summary>
    /// Runs the blocking sign-in with this window as owner and returns whether it succeeded. The
    /// _appleSignInInProgress flag makes an overlapping call return false instead of opening a
    /// second sign-in, and it also holds back driver-update announcements while set. Exceptions are
    /// shown as a warning and reported as false, and finally always clears the flag.
    /// </summary>
    private bool TryReauthenticateForApiOperation()
    {
        if (_appleSignInInProgress)
        {
            return false;
        }
        _appleSignInInProgress = true;
        try
        {
            return AppleSignInCoordinator.SignInAndAcquireAccessToken(new WpfWin32Window(this));
        }
        catch (Exception ex)
        {
            ModernDialog.Warning(this, LocalizedText.Get("ControlPanelWindow_D4A9582C60"), ex.Message);
            return false;
        }
        finally
        {
            _appleSignInInProgress = false;
        }
    }


    /// <summary>
    /// Builds a card with three plan panels, each priced from the current locale's market profile.
    /// Only the second panel is marked recommended. The second and third panels share two feature
    /// lines that the first lacks.
    /// </summary>
    private Border CreatePlanComparisonCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_90E3087776"), null, WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);
        stack.Children.Add(CreatePlanDetailPanel(
            LocalizedText.Get("ControlPanelWindow_C8F0F93E82"),
            LocalizedText.Format("ControlPanelWindow_9D177FCF02", LocaleMarketProfiles.FormatCurrency(LocaleMarketProfiles.Current.BasicMonthlyPrice)),
            false,
            LocalizedText.Get("ControlPanelWindow_2643F91A86"),
            LocalizedText.Get("ControlPanelWindow_C9CFB7874A"),
            LocalizedText.Get("ControlPanelWindow_DC035EB007")));
        stack.Children.Add(CreatePlanDetailPanel(
            LocalizedText.Get("ControlPanelWindow_B2294E4A1A"),
            LocalizedText.Format("ControlPanelWindow_AEE2FDA4A6", LocaleMarketProfiles.FormatCurrency(LocaleMarketProfiles.Current.StandardMonthlyPrice)),
            true,
            LocalizedText.Get("ControlPanelWindow_2643F91A86"),
            LocalizedText.Get("ControlPanelWindow_3A1DF5CC9E"),
            LocalizedText.Get("ControlPanelWindow_DC035EB007"),
            LocalizedText.Get("ControlPanelWindow_800CCC6D6B"),
            LocalizedText.Get("ControlPanelWindow_63A2553227")));
        stack.Children.Add(CreatePlanDetailPanel(
            LocalizedText.Get("ControlPanelWindow_917A979511"),
            LocalizedText.Format("ControlPanelWindow_F21FCFD1C7", LocaleMarketProfiles.FormatCurrency(LocaleMarketProfiles.Current.PremiumMonthlyPrice)),
            false,
            LocalizedText.Get("ControlPanelWindow_2643F91A86"),
            LocalizedText.Get("ControlPanelWindow_6457708279"),
            LocalizedText.Get("ControlPanelWindow_DC035EB007"),
            LocalizedText.Get("ControlPanelWindow_800CCC6D6B"),
            LocalizedText.Get("ControlPanelWindow_63A2553227")));
        return card;
    }

    /// <summary>
    /// The features are joined with newlines into a single paragraph. A Grid holds the content and
    /// the badge in the same cell, so the badge overlays the top-right corner. The badge file is
    /// chosen by IsJapaneseUi, and if LoadImage returns null the panel is shown without a badge.
    /// </summary>
    private UIElement CreatePlanDetailPanel(string title, string price, bool recommended, params string[] features)
    {
        var panel = new Grid();
        var content = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        content.Children.Add(new TextBlock
        {
            Text = LocalizedText.Format("ControlPanel_PlanTitlePrice", title, price),
            FontSize = 13.6,
            FontWeight = FontWeights.Bold,
            TextAlignment = System.Windows.TextAlignment.Center,
            Foreground = WpfControlPanelTheme.Text
        });
        content.Children.Add(WpfControlPanelTheme.Paragraph(string.Join("\n", features), false, null, 8, 12));
        panel.Children.Add(content);
        if (recommended)
        {
            var badge = WpfControlPanelTheme.LoadImage(
                "PlanAssets",
                IsJapaneseUi ? "RecommendedBadge.ja-JP.png" : "RecommendedBadge.en.png",
                30,
                50);
            if (badge is not null)
            {
                badge.HorizontalAlignment = HorizontalAlignment.Right;
                badge.VerticalAlignment = VerticalAlignment.Top;
                badge.Margin = new Thickness(0, 6, 10, 0);
                panel.Children.Add(badge);
            }
        }
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = WpfControlPanelTheme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 12, 0, 0),
            Child = panel
        };
    }

    /// <summary>
    /// A heading-only card at H1 level with a subtitle and no content stack.
    /// </summary>
    private Border CreateLinksOverviewCard() =>
        WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("ControlPanelWindow_31A6661F46"),
            LocalizedText.Get("ControlPanelWindow_6DD60F894C"),
            WpfCardLevel.H1);

    /// <summary>
    /// The screenshot is chosen by UI language and skipped when it cannot be loaded. The button
    /// opens the site through OpenExternal.
    /// </summary>
    private Border CreateSelromexWebsiteCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_4BFAC5FE45"), LocalizedText.Get("ControlPanelWindow_1B7F6E197E"), WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);
        var image = WpfControlPanelTheme.Screenshot(
            "FeatureAssets",
            IsJapaneseUi ? "SelromexWebsite.jpg" : "SelromexWebsite.en.jpg");
        if (image is not null)
        {
            stack.Children.Add(image);
        }
        var button = WpfControlPanelTheme.Button("https://www.selromex.example/", width: 250);
        button.Click += (_, _) => OpenExternal("https://www.selromex.example/");
        stack.Children.Add(button);
        return card;
    }

    /// <summary>
    /// The button shows the contact address, and clicking it opens a mailto: link through
    /// OpenExternal.
    /// </summary>
    private Border CreateSupportContactCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_C48A876870"), LocalizedText.Get("ControlPanelWindow_2EDBB9FB98"), WpfCardLevel.H2);
        var button = WpfControlPanelTheme.Button("support@selromex.example", width: 260);
        button.Click += (_, _) => OpenExternal("mailto:support@selromex.example");
        WpfControlPanelTheme.CardStack(card).Children.Add(button);
        return card;
    }

    /// <summary>
    /// Three localized paragraphs in a fixed order, each with a margin of 10.
    /// </summary>
    private Border CreateTroubleshootingCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_59EBDA0000"), LocalizedText.Get("ControlPanelWindow_2F210AE7C8"), WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);
        stack.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_FA217D61CC"), margin: 10));
        stack.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_45E117C8C2"), margin: 10));
        stack.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_8FEA8621FB"), margin: 10));
        return card;
    }

    /// <summary>
    /// The title depends on whether the current driver is unsupported. The details come from
    /// AppendDriverUpdateDetails, which reads the same _driverUpdate snapshot.
    /// </summary>
    private Border CreateDriverUpdateCard()
    {
        var unsupported = WindowsDriverUpdateService.IsUnsupported(_driverUpdate);
        var title = LocalizedText.Get(unsupported ? "DriverUpdate_RequiredTitle" : "DriverUpdate_AvailableTitle");
        var card = WpfControlPanelTheme.CardPanel(title, null, WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);
        AppendDriverUpdateDetails(stack);
        return card;
    }

    /// <summary>
    /// Always adds a description. The required-version text uses MinimumVersion, falls back to
    /// LatestVersion when that is null, and appears in the warning color. The method stops there
    /// unless a newer compatible version exists. If the download is not verified, a warning
    /// replaces the button. During a download, a progress note is added and the button is disabled.
    /// </summary>
    private void AppendDriverUpdateDetails(StackPanel stack)
    {
        var unsupported = WindowsDriverUpdateService.IsUnsupported(_driverUpdate);
        var latestVersion = _driverUpdate.LatestVersion ?? string.Empty;
        var description = unsupported
            ? LocalizedText.Format("DriverUpdate_RequiredDescription", _driverUpdate.MinimumVersion ?? latestVersion)
            : LocalizedText.Format("DriverUpdate_AvailableDescription", latestVersion);
        stack.Children.Add(WpfControlPanelTheme.Paragraph(
            description,
            color: unsupported ? WpfControlPanelTheme.Warning : WpfControlPanelTheme.Accent,
            margin: 10));

        if (!WindowsDriverUpdateService.HasNewerCompatibleVersion(_driverUpdate))
        {
            return;
        }

        if (!WindowsDriverUpdateService.HasVerifiedDownload(_driverUpdate))
        {
            stack.Children.Add(WpfControlPanelTheme.Paragraph(
                LocalizedText.Get("DriverUpdate_DownloadUnavailable"),
                color: WpfControlPanelTheme.Warning,
                margin: 10));
            return;
        }

        if (_driverUpdateDownloadInProgress)
        {
            stack.Children.Add(WpfControlPanelTheme.Paragraph(
                LocalizedText.Get("DriverUpdate_Downloading"),
                color: WpfControlPanelTheme.Accent,
                margin: 10));
        }

        var downloadButton = WpfControlPanelTheme.Button(LocalizedText.Get("DriverUpdate_Download"), width: 300);
        downloadButton.IsEnabled = !_driverUpdateDownloadInProgress;
        // DownloadDriverUpdateAsync checks the in-progress flag and the verified download again,
        // so a click on a stale button does nothing.
        downloadButton.Click += async (_, _) => await DownloadDriverUpdateAsync();
        stack.Children.Add(downloadButton);
    }

    /// <summary>
    /// Allows only one check at a time. The next poll time is set to 15 minutes ahead before the
    /// check. A check that throws leaves that value in place, while a successful check moves it to
    /// 24 hours ahead. Errors are reported only for a forced check.
    /// </summary>
    private async Task RefreshDriverUpdateAsync(bool force = false)
    {
        if (_driverUpdateCheckInProgress)
        {
            return;
        }
        _driverUpdateCheckInProgress = true;
        _nextDriverUpdatePollUtc = DateTimeOffset.UtcNow.AddMinutes(15);
        try
        {
            var updated = await WindowsDriverUpdateService.CheckAsync(force);
            // If the window unloaded during the await, the result is dropped and _driverUpdate
            // stays as it was.
            if (!IsLoaded) return;

            var wasUnsupported = WindowsDriverUpdateService.IsUnsupported(_driverUpdate);
            // Compares five fields. For example, a new Sha256 alone counts as a change and
            // triggers a redraw.
            var changed = _driverUpdate.LatestVersion != updated.LatestVersion
                || _driverUpdate.MinimumVersion != updated.MinimumVersion
                || _driverUpdate.DownloadUrl != updated.DownloadUrl
                || _driverUpdate.Sha256 != updated.Sha256
                || _driverUpdate.MinimumSystemVersion != updated.MinimumSystemVersion;
            _driverUpdate = updated;
            _nextDriverUpdatePollUtc = DateTimeOffset.UtcNow.AddHours(24);
            // Redraw only the pages that show update details; never navigate away
            // from another page.
            if (changed
                && (_currentPage == SettingsPage.Home || _currentPage == SettingsPage.Information))
            {
                NavigateTo(_currentPage, true);
            }

            // Warns only on the change into unsupported: an earlier false and a new true shows the
            // dialog, while an already unsupported driver is not warned about again. It returns so
            // that the same check does not also show the availability notice.
            if (WindowsDriverUpdateService.IsUnsupported(updated) && !wasUnsupported)
            {
                ModernDialog.Warning(this, LocalizedText.Get("DriverUpdate_RequiredTitle"),
                    LocalizedText.Format("DriverUpdate_RequiredDescription", updated.MinimumVersion ?? string.Empty));
                return;
            }
            // The claim is tested last. Because of short-circuit evaluation,
            // TryClaimNewVersionNotice is reached only when no sign-in, print reauthentication,
            // setup guide or other announcement is active.
            if (WindowsDriverUpdateService.HasNewerCompatibleVersion(updated)
                && !_driverUpdateAnnouncementInProgress
                && !_appleSignInInProgress
                && !_printReauthRequestInProgress
                && _setupGuide is null
                && WindowsDriverUpdateService.TryClaimNewVersionNotice(updated.LatestVersion))
            {
                // The flag stays set while the modal dialog is open, and finally clears it even if
                // showing the dialog throws.
                _driverUpdateAnnouncementInProgress = true;
                try
                {
                    ModernDialog.Information(this, LocalizedText.Get("DriverUpdate_AvailableTitle"),
                        LocalizedText.Format("DriverUpdate_AvailableDescription", updated.LatestVersion));
                }
                finally
                {
                    _driverUpdateAnnouncementInProgress = false;
                }
            }
        }
        catch (Exception)
        {
            // Background checks fail silently. Only a forced check on a loaded window reports the
            // failure.
            if (force && IsLoaded)
            {
                ModernDialog.Warning(this, LocalizedText.Get("DriverUpdate_CheckFailedTitle"), LocalizedText.Get("DriverUpdate_CheckFailedDescription"));
            }
        }
        finally
        {
            _driverUpdateCheckInProgress = false;
        }
    }

    /// <summary>
    /// Sets the in-progress flag before the confirmation, so repeated clicks return early. The
    /// snapshot in update keeps the version being downloaded fixed even if a refresh replaces
    /// _driverUpdate meanwhile. A declined confirmation still runs finally, which clears the flag
    /// and redraws.
    /// </summary>
    private async Task DownloadDriverUpdateAsync()
    {
        if (_driverUpdateDownloadInProgress || !WindowsDriverUpdateService.HasVerifiedDownload(_driverUpdate))
        {
            return;
        }
        var update = _driverUpdate;
        _driverUpdateDownloadInProgress = true;
        try
        {
            if (!ModernDialog.Confirm(this, LocalizedText.Get("DriverUpdate_Download"),
                    LocalizedText.Format("DriverUpdate_DownloadConfirm", update.LatestVersion ?? string.Empty)))
            {
                return;
            }
            // Redraws before the download starts, so the page shows the downloading note and a
            // disabled button.
            if (_currentPage == SettingsPage.Home || _currentPage == SettingsPage.Information)
            {
                NavigateTo(_currentPage, true);
            }
            var path = await WindowsDriverUpdateService.DownloadAsync(update);
            // If the window has unloaded, the downloaded file is not offered for installation.
            if (!IsLoaded) return;
            if (ModernDialog.Confirm(this, LocalizedText.Get("DriverUpdate_DownloadFinished"),
                    LocalizedText.Get("DriverUpdate_InstallConfirm")))
            {
                // The installer opens only after the user confirms a second time.
                WindowsDriverUpdateService.OpenInstaller(path);
            }
        }
        catch (Exception ex)
        {
            if (IsLoaded)
            {
                ModernDialog.Warning(this, LocalizedText.Get("DriverUpdate_DownloadFailed"), ex.Message);
            }
        }
        finally
        {
            // The flag is cleared before the redraw, so the page shows the button enabled again.
            _driverUpdateDownloadInProgress = false;
            if (IsLoaded && (_currentPage == SettingsPage.Home || _currentPage == SettingsPage.Information))
            {
                NavigateTo(_currentPage, true);
            }
        }
    }
}
