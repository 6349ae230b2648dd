/*
 * Builds the savings, storage, plan and license sections of the control panel as WPF elements, and
 * keeps the local savings preferences on disk. The unit-price editor and its stepper pass edits to
 * AdjustSavingsUnitPrice and CommitSavingsUnitPriceEditor. LoadSavingsPreferences and
 * SaveSavingsPreferences store the price, market code and cycle anchor day in a JSON file, and
 * RefreshSavingsPresentation drops cached pages so they rebuild. Most card builders read the
 * shared _state snapshot once and format localized text from it. The license-key card loads on its
 * first Loaded event: RefreshLicenseKeyCardAsync cancels any earlier load through the shared
 * _licenseCancellation source, then renders either the current license or an entry form whose send
 * button registers a key, updates _serverSubscriptionState and _state, and renders the plan page
 * again.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PelsaTra.Core;

namespace PelsaTra.VirtualPrinter;

internal sealed partial class ControlPanelWindow : Window
{
    /// <summary>
    /// Builds a caption and then one horizontal row holding a right-aligned price box, an up/down
    /// stepper and a currency label. The box starts from _printCostPerPage, and edits reach the
    /// stored price only through AdjustSavingsUnitPrice and CommitSavingsUnitPriceEditor.
    /// </summary>
    private UIElement CreateSavingsUnitPriceEditor()
    {
        var root = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        root.Children.Add(WpfControlPanelTheme.Paragraph(
            LocalizedText.Get("ControlPanelWindow_A9DAE94150"),
            true,
            null,
            0,
            12.3));

        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var editor = new TextBox
        {
            Text = FormatUnitPriceEditorValue(_printCostPerPage),
            Width = 104,
            Height = 38,
            Padding = new Thickness(10, 5, 10, 5),
            FontFamily = new FontFamily("Yu Gothic UI"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = WpfControlPanelTheme.Text,
            Background = Brushes.White,
            BorderBrush = WpfControlPanelTheme.Border,
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = LocalizedText.Get("ControlPanelWindow_8FDF4D47CD")
        };

        // Two star-sized rows split the 38-unit height evenly, so each arrow button gets 19 units.
        var stepper = new Grid { Width = 30, Height = 38, Margin = new Thickness(4, 0, 0, 0) };
        stepper.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        stepper.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // The market profile is read once here, so the step captured by both buttons stays fixed
        // for the life of this editor.
        var market = LocaleMarketProfiles.Current;

        // Local factory shared by both arrows; each button closes over the same editor and its own
        // signed delta, so a step of 10 gives +10 on the top row and -10 on the bottom row.
        Button MakeButton(string content, decimal delta, int row)
        {
            var button = new Button
            {
                Content = content,
                FontFamily = new FontFamily("Yu Gothic UI"),
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = WpfControlPanelTheme.Text,
                Background = Brushes.White,
                BorderBrush = WpfControlPanelTheme.Border,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand
            };
            button.Click += (_, _) => AdjustSavingsUnitPrice(editor, delta);
            Grid.SetRow(button, row);
            return button;
        }

        stepper.Children.Add(MakeButton("▲", market.PrintCostStep, 0));
        stepper.Children.Add(MakeButton("▼", -market.PrintCostStep, 1));

        // Any focus loss, including a click elsewhere, commits whatever was typed.
        editor.LostKeyboardFocus += (_, _) => CommitSavingsUnitPriceEditor(editor);
        editor.KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                // Enter commits and then drops focus; marking the key handled stops it from
                // reaching parent elements.
                case Key.Enter:
                    CommitSavingsUnitPriceEditor(editor);
                    Keyboard.ClearFocus();
                    e.Handled = true;
                    break;
                // Escape puts the last stored price back into the box before focus is cleared, so
                // the commit that runs on focus loss sees the stored value rather than the
                // discarded edit.
                case Key.Escape:
                    editor.Text = FormatUnitPriceEditorValue(_printCostPerPage);
                    Keyboard.ClearFocus();
                    e.Handled = true;
                    break;
            }
        };

        // The label comes from a localized format that receives the currency symbol.
        var unitLabel = new TextBlock
        {
            Text = LocalizedText.Format("ControlPanelWindow_95012DC270", LocaleMarketProfiles.CurrencySymbol),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Yu Gothic UI"),
            FontSize = 12.3,
            Foreground = WpfControlPanelTheme.Muted
        };

        // Children are added in visual order: box, stepper, label.
        controls.Children.Add(editor);
        controls.Children.Add(stepper);
        controls.Children.Add(unitLabel);
        root.Children.Add(controls);
        return root;
    }

    /// <summary>
    /// Shows used versus limit storage as text, plus a progress bar from 0 to 1 driven by _state.
    /// </summary>
    private System.Windows.Controls.Border CreateStorageCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_A3C2F8B528"), LocalizedText.Get("ControlPanelWindow_5F2AE0D536"), WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);

        // Clamping keeps the bar within its ends; for example 1.3 becomes 1 and -0.2 becomes 0.
        var ratio = Math.Clamp(_state.StorageRatio, 0, 1);
        // A positive limit is formatted as a size. Without one, the text depends on whether server
        // subscription state exists and is one of two localized messages.
        var limitText = _state.StorageLimitBytes > 0
            ? FormatBytes(_state.StorageLimitBytes)
            : _state.HasServerSubscriptionState
                ? LocalizedText.Get("ControlPanelWindow_3F90915143")
                : LocalizedText.Get("ControlPanelWindow_BAE748A174");
        stack.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Format("ControlPanel_StorageUsageFormat", FormatBytes(_state.StorageUsedBytes), limitText), true, null, 10, 12.3));

        // At 0.9 or more the bar uses the warning brush, so 0.92 shows warning and 0.89 stays
        // accent.
        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Value = ratio,
            Height = 12,
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = ratio >= 0.9 ? WpfControlPanelTheme.Warning : WpfControlPanelTheme.Accent
        };
        stack.Children.Add(progress);

        return card;
    }

    /// <summary>
    /// The path is recomputed on every access, so each load or save repeats the package-identity
    /// check.
    /// </summary>
    private static string SavingsPreferencesPath
    {
        get
        {
            // ApplicationData.Current throws when the process has no package identity. The catch
            // then places the file under the user's LocalApplicationData in a PelsaTra folder.
            try
            {
                return Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "control-panel-savings-settings.json");
            }
            catch
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PelsaTra",
                    "control-panel-savings-settings.json");
            }
        }
    }

    /// <summary>
    /// Returns null when the file is absent, cannot be read or does not deserialize. A file holding
    /// the JSON literal null also yields null, so callers must treat null as no saved preferences.
    /// </summary>
    private static SavingsPreferences? LoadSavingsPreferences()
    {
        try
        {
            var path = SavingsPreferencesPath;
            return File.Exists(path)
                ? JsonSerializer.Deserialize<SavingsPreferences>(File.ReadAllText(path))
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the current market region code, unit price and cycle anchor day as indented JSON,
    /// replacing the whole file each time.
    /// </summary>
    private void SaveSavingsPreferences()
    {
        try
        {
            var path = SavingsPreferencesPath;
            // Creating the directory first matters for the fallback location, whose PelsaTra
            // folder may not exist yet; CreateDirectory does nothing when the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.Serialize(new SavingsPreferences
            {
                MarketCode = LocaleMarketProfiles.Current.RegionCode,
                PrintCostPerPage = _printCostPerPage,
                SavingsCycleAnchorDay = _savingsCycleAnchorDay
            }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        catch (Exception)
        {
            // Local preferences must not block the control panel.
        }
    }

    /// <summary>
    /// Drops the cached Home and Usage pages so the next visit rebuilds them with current savings
    /// values.
    /// </summary>
    private void RefreshSavingsPresentation()
    {
        _pageCache.Remove(SettingsPage.Home);
        _pageCache.Remove(SettingsPage.Usage);
        if (_currentPage == SettingsPage.Home || _currentPage == SettingsPage.Usage)
        {
            // When one of those pages is showing, it is rebuilt through a call queued at
            // Background priority. The rebuild therefore runs after the current input handler
            // returns, rather than replacing the page while its controls are still handling the
            // event.
            Dispatcher.BeginInvoke(new Action(() => NavigateTo(_currentPage, force: true)), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Used both for the initial text and for the Escape restore, so the editor always shows the
    /// market's number format.
    /// </summary>
    private static string FormatUnitPriceEditorValue(decimal value)
    {
        return LocaleMarketProfiles.FormatPrintCostNumber(value);
    }

    /// <summary>
    /// Zero and negative sizes get a dedicated string. Below 1 GiB (1,073,741,824 bytes) the value
    /// is shown in megabytes, otherwise in gigabytes, both as doubles. For example, 524,288,000
    /// bytes formats 500.0 as megabytes and 3,221,225,472 bytes formats 3.0 as gigabytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
        {
            return LocalizedText.Get("Storage_ZeroMegabytes");
        }

        return bytes < 1024L * 1024 * 1024
            ? LocalizedText.Format("Storage_Megabytes", bytes / (1024.0 * 1024.0))
            : LocalizedText.Format("Storage_Gigabytes", bytes / (1024.0 * 1024.0 * 1024.0));
    }

    /// <summary>
    /// Lists three plan panels priced from the current market profile, two screenshot steps, a
    /// sentence with an inline link and, if its image loads, a clickable logo.
    /// </summary>
    private System.Windows.Controls.Border CreatePlanChoiceCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_5E44649937"), null, WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);

        stack.Children.Add(CreatePlanDetailPanel(
            LocalizedText.Get("ControlPanelWindow_C8F0F93E82"),
            LocalizedText.Format("ControlPanelWindow_9D177FCF02", LocaleMarketProfiles.FormatCurrency(LocaleMarketProfiles.Current.BasicMonthlyPrice)),
            false,
            LocalizedText.Get("ControlPanelWindow_2643F91A86"),
            LocalizedText.Get("ControlPanelWindow_C9CFB7874A"),
            LocalizedText.Get("ControlPanelWindow_DC035EB007")));
        // Only this second panel passes true as the third argument. It also carries two more
        // feature lines than the first panel.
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
        stack.Children.Add(CreateGuideScreenshotStep("PlanAssets", "PlanSubscribeAccount.jpg", LocalizedText.Get("ControlPanelWindow_DA08F5E66F"), LocalizedText.Get("ControlPanelWindow_5E47ED9923")));
        stack.Children.Add(CreateGuideScreenshotStep("PlanAssets", "PlanSubscribeButton.jpg", LocalizedText.Get("ControlPanel_PlanSubscribeAccountHeading"), LocalizedText.Get("ControlPanel_PlanSubscribeTapDescription")));

        // The link sentence is built from three inlines (localized lead text, the hyperlink,
        // localized trailing text), so translations can place words on both sides of the link.
        var linkText = new System.Windows.Controls.TextBlock
        {
            Margin = new Thickness(0, 12, 0, 0),
            FontFamily = new FontFamily("Yu Gothic UI"),
            FontSize = 13.3,
            Foreground = WpfControlPanelTheme.Muted,
            TextWrapping = TextWrapping.Wrap
        };
        linkText.Inlines.Add(new Run(LocalizedText.Get("ControlPanelWindow_493C295B29")));

        var link = new Hyperlink(new Run("http://www.vendor-site.example"))
        {
            Foreground = WpfControlPanelTheme.Accent,
            Cursor = Cursors.Hand
        };
        link.Click += (_, _) => OpenExternal("http://www.vendor-site.example");
        linkText.Inlines.Add(link);
        linkText.Inlines.Add(new Run(LocalizedText.Get("ControlPanelWindow_0634543E3D")));
        stack.Children.Add(linkText);

        // The logo file follows the UI language: one image for the Japanese UI and a separate one
        // otherwise.
        var webLogoFile = IsJapaneseUi ? "WebLogo.jpg" : "WebLogo.en.jpg";
        var webLogo = WpfControlPanelTheme.LoadImage("GuideAssets", webLogoFile, 230, 80);
        // LoadImage can return null, in which case the logo and its click handler are left out.
        if (webLogo is not null)
        {
            webLogo.Margin = new Thickness(0, 10, 0, 0);
            webLogo.Cursor = Cursors.Hand;
            webLogo.ToolTip = "https://www.vendor-site.example/";
            webLogo.MouseLeftButtonUp += (_, _) => OpenExternal("https://www.vendor-site.example/");
            stack.Children.Add(webLogo);
        }

        return card;
    }

    /// <summary>
    /// Status colors: a signed-in user without server subscription state takes precedence and gets
    /// accent. Otherwise a paid account or one with trial days remaining gets success, and
    /// everything else gets warning.
    /// </summary>
    private System.Windows.Controls.Border CreateLicenseStatusCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_127D372723"), _state.LicenseDetail, WpfCardLevel.H1);
        var stack = WpfControlPanelTheme.CardStack(card);
        // Parsed as (not paid and trial days above zero) or paid. A null trial count fails the
        // pattern, so an unpaid account with no count is not ready.
        var accountIsReady = !_state.IsPaid && _state.TrialDaysRemaining is > 0 || _state.IsPaid;
        var noCurrentPlan = _state.IsSignedIn && !_state.HasServerSubscriptionState;

        stack.Children.Add(WpfControlPanelTheme.Status(
            _state.LicenseTitle,
            noCurrentPlan
                ? WpfControlPanelTheme.Accent
                : accountIsReady
                    ? WpfControlPanelTheme.Success
                    : WpfControlPanelTheme.Warning,
            noCurrentPlan
                ? WpfControlPanelTheme.Brush(Color.FromRgb(232, 241, 255))
                : accountIsReady
                    ? WpfControlPanelTheme.Brush(Color.FromRgb(231, 247, 237))
                    : WpfControlPanelTheme.Brush(Color.FromRgb(255, 245, 225))));

        // The trial heading and paragraph appear unless the free trial has expired.
        if (!_state.IsFreeTrialExpired)
        {
            stack.Children.Add(WpfControlPanelTheme.SmallHeading(LocalizedText.Get("ControlPanelWindow_9ABDB0A7B3")));
            stack.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_D4D0DC99BF"), false, null, 2, 12.3));
        }

        return card;
    }

    private System.Windows.Controls.Border CreateAppStoreManagementCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_6D2342A39F"), null, WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);
        stack.Children.Add(WpfControlPanelTheme.SmallHeading(LocalizedText.Get("ControlPanelWindow_DD950F93FB")));
        // The formatted paragraph embeds the current license title from _state.
        stack.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Format("ControlPanelWindow_99C4C53977", _state.LicenseTitle), false, null, 2, 12.3));
        stack.Children.Add(WpfControlPanelTheme.SmallHeading(LocalizedText.Get("ControlPanelWindow_F0EC9BF00E")));
        stack.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_61F9B19496"), false, null, 2, 12.3));
        return card;
    }

    /// <summary>
    /// Shows the next renewal date through a localized format when _state has one, or a fallback
    /// message otherwise, followed by a muted note.
    /// </summary>
    private System.Windows.Controls.Border CreateVolumeLicenseCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_1BFA56F6A6"), LocalizedText.Get("ControlPanelWindow_D1B6301435"), WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);
        var nextPurchaseText = _state.NextRenewalDate is DateTime nextPurchaseDate
            ? LocalizedText.Format("ControlPanelWindow_C551C2440D", nextPurchaseDate)
            : LocalizedText.Get("ControlPanelWindow_C42530929C");
        stack.Children.Add(WpfControlPanelTheme.Paragraph(nextPurchaseText, true, null, 2, 12.3));
        stack.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_EA60A88683"), false, WpfControlPanelTheme.Muted, 10, 12.3));
        return card;
    }

    private System.Windows.Controls.Border CreateUpgradeCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_1944BA28CD"), LocalizedText.Get("ControlPanelWindow_F408186FFB"), WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);
        stack.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_0A94C94CB9"), false, null, 10, 12.3));
        return card;
    }

    private System.Windows.Controls.Border CreatePlanCancellationCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_1424943E6B"), LocalizedText.Get("ControlPanelWindow_7AF8DCB48E"), WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);
        stack.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_98A29631F9"), false, null, 10, 12.3));
        stack.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_5CA18348F4"), false, WpfControlPanelTheme.Warning, 6, 12.3));
        return card;
    }

    /// <summary>
    /// The card first shows a loading status and an empty host. The real content is fetched when
    /// the card is first loaded into the visual tree.
    /// </summary>
    private System.Windows.Controls.Border CreateLicenseKeyCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_7213F722C8"), null, WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);
        var status = WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_E573741ACD"), false, WpfControlPanelTheme.Muted, 2, 12.3);
        stack.Children.Add(status);
        var host = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 10, 0, 0)
        };
        stack.Children.Add(host);

        // Loaded can fire again when the card leaves and re-enters the tree. This captured flag
        // limits the automatic fetch to the first time; later reloads come only from the retry
        // button.
        var loaded = false;
        card.Loaded += async (_, _) =>
        {
            if (loaded)
            {
                return;
            }

            loaded = true;
            await RefreshLicenseKeyCardAsync(host, status);
        };
        return card;
    }

    /// <summary>
    /// Each call cancels and disposes the previous load's token source and creates its own, so only
    /// the latest call renders. It resets the status and clears the host before any await.
    /// </summary>
    private async Task RefreshLicenseKeyCardAsync(ContentControl host, System.Windows.Controls.TextBlock status)
    {
        _licenseCancellation?.Cancel();
        _licenseCancellation?.Dispose();
        _licenseCancellation = new CancellationTokenSource();
        var cancellationToken = _licenseCancellation.Token;
        status.Text = LocalizedText.Get("ControlPanelWindow_E573741ACD");
        status.Foreground = WpfControlPanelTheme.Muted;
        host.Content = null;

        try
        {
            // A cached server subscription skips the request; otherwise the state is fetched
            // through the reauthentication wrapper with this call's token.
            var subscription = _serverSubscriptionState is { } cachedSubscription
                ? cachedSubscription
                : await ExecuteLicenseApiWithReauthenticationAsync(
                    token => SubscriptionStateThrottle.GetForFeatureGateAsync(token),
                    cancellationToken);
            // Checked after each await so that a load superseded by a newer call stops before it
            // touches the shared host and status.
            cancellationToken.ThrowIfCancellationRequested();

            // Subscriptions that are licenses and not none show the current license. All others
            // show the key entry form, passing the subscription flag that RenderLicenseKeyEntry
            // uses to disable the form.
            if (subscription.IsLicense && !subscription.IsNone)
            {
                // A request error while reading the current key leaves currentKey null, and the
                // license is still rendered rather than the whole card turning into an error.
                string? currentKey = null;
                try
                {
                    currentKey = await ExecuteLicenseApiWithReauthenticationAsync(
                        token => SelromexApiClient.Shared.GetCurrentLicenseKeyAsync(token),
                        cancellationToken);
                }
                catch (SelromexApiRequestException)
                {
                }

                cancellationToken.ThrowIfCancellationRequested();
                RenderCurrentLicense(host, status, subscription, currentKey);
            }
            else
            {
                RenderLicenseKeyEntry(host, status, subscription.HasActiveAppleSubscription);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation of this call's own token means a newer call took over, so nothing is
            // shown. Any other cancellation, not raised through this token, is shown as a warning
            // with a retry button.
            if (!cancellationToken.IsCancellationRequested)
            {
                status.Text = LocalizedText.Get("ControlPanelWindow_4DE23492BA");
                status.Foreground = WpfControlPanelTheme.Warning;
                RenderLicenseRetryButton(host, status);
            }
        }
        catch (SelromexAuthenticationRequiredException)
        {
            // Authentication failures get their own message, still with a retry button.
            status.Text = LocalizedText.Get("SelromexApiClient_7E032F18FF");
            status.Foreground = WpfControlPanelTheme.Warning;
            RenderLicenseRetryButton(host, status);
        }
        catch (Exception)
        {
            // Any other failure falls back to a generic warning with retry.
            status.Text = LocalizedText.Get("ControlPanelWindow_07A7C9025C");
            status.Foreground = WpfControlPanelTheme.Warning;
            RenderLicenseRetryButton(host, status);
        }
    }

    /// <summary>
    /// Replaces the host content with a button that reruns the whole load, which cancels any load
    /// still in flight.
    /// </summary>
    private void RenderLicenseRetryButton(System.Windows.Controls.ContentControl host, System.Windows.Controls.TextBlock status)
    {
        var retry = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_B1D07F36CD"), false, false, 180);
        retry.Click += async (_, _) => await RefreshLicenseKeyCardAsync(host, status);
        host.Content = retry;
    }

    /// <summary>
    /// Builds a key text box with an overlaid placeholder and a send button in a three-column grid:
    /// a star column for the input, a 10-unit gap and a fixed 124-unit column for the button. The
    /// status line reflects whether entry is disabled.
    /// </summary>
    private void RenderLicenseKeyEntry(System.Windows.Controls.ContentControl host, System.Windows.Controls.TextBlock status, bool disableForAppleSubscription)
    {
        status.Text = disableForAppleSubscription
            ? LocalizedText.Get("ControlPanelWindow_96D2035BBC")
            : LocalizedText.Get("ControlPanelWindow_C2CF9DD653");
        status.Foreground = disableForAppleSubscription ? WpfControlPanelTheme.Warning : WpfControlPanelTheme.Muted;

        var container = new StackPanel();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });

        var inputHost = new Grid();
        var input = new TextBox
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            Padding = new Thickness(10, 8, 10, 8),
            MinHeight = 40,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "XXXX-XXXX-XXXX-XXXX"
        };
        // IsHitTestVisible false lets clicks pass through the placeholder to the text box beneath
        // it.
        var placeholder = new TextBlock
        {
            Text = "XXXX-XXXX-XXXX-XXXX",
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            Foreground = WpfControlPanelTheme.Muted,
            Opacity = 0.62,
            Margin = new Thickness(11, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        inputHost.Children.Add(input);
        inputHost.Children.Add(placeholder);
        Grid.SetColumn(inputHost, 0);
        grid.Children.Add(inputHost);

        var send = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_58AA796142"), true, false, double.NaN);
        send.Margin = new Thickness(0);
        // Send starts disabled and is enabled only when the text-changed handler finds a complete
        // key.
        send.IsEnabled = false;
        Grid.SetColumn(send, 2);
        grid.Children.Add(send);

        // Captured per form: previousText tells a deletion from typing, and formatting stops
        // reentry.
        var previousText = string.Empty;
        var formatting = false;
        // Setting input.Text inside this handler raises TextChanged again; the formatting flag
        // makes that nested call return at once.
        input.TextChanged += (_, _) =>
        {
            if (formatting)
            {
                return;
            }

            formatting = true;
            // Text shorter than the previous formatted value is passed to the formatter as a
            // deletion. The caret is then forced to the end of the text.
            var formatted = SelromexLicenseKeyFormat.Format(input.Text, input.Text.Length < previousText.Length);
            input.Text = formatted;
            input.CaretIndex = input.Text.Length;
            previousText = formatted;
            placeholder.Visibility = string.IsNullOrEmpty(formatted) ? Visibility.Visible : Visibility.Collapsed;
            var repaired = SelromexLicenseKeyFormat.IsComplete(formatted);
            var repairedKey = SelromexLicenseKeyFormat.NormalizeForServer(formatted);
            send.IsEnabled = repaired;
            // A complete key is replaced in the box by its server-normalized form, and the
            // placeholder stays hidden.
            if (repaired)
            {
                input.Text = repairedKey;
                input.CaretIndex = input.Text.Length;
                previousText = repairedKey;
                placeholder.Visibility = Visibility.Collapsed;
            }
            formatting = false;
        };

        // Disabled mode turns off both controls and dims the whole grid to 0.42 opacity.
        if (disableForAppleSubscription)
        {
            input.IsEnabled = false;
            send.IsEnabled = false;
            grid.Opacity = 0.42;
        }

        // The click handler re-checks that the key is complete and locks the form. It then
        // registers the normalized key using the token of the current license load, or
        // CancellationToken.None when no source exists.
        send.Click += async (_, _) =>
        {
            if (!SelromexLicenseKeyFormat.IsComplete(input.Text))
            {
                return;
            }

            send.IsEnabled = false;
            input.IsEnabled = false;
            status.Text = LocalizedText.Get("ControlPanelWindow_4E85E94A5B");
            status.Foreground = WpfControlPanelTheme.Muted;
            try
            {
                var subscription = await ExecuteLicenseApiWithReauthenticationAsync(
                    token => SelromexApiClient.Shared.RegisterLicenseKeyAsync(SelromexLicenseKeyFormat.NormalizeForServer(input.Text), token),
                    _licenseCancellation?.Token ?? CancellationToken.None);
                // A null or none result re-enables the input with a warning. Send stays disabled
                // until the text changes again and forms a complete key.
                if (subscription is null || subscription.IsNone)
                {
                    status.Text = LocalizedText.Get("ControlPanelWindow_14A041D994");
                    status.Foreground = WpfControlPanelTheme.Warning;
                    input.IsEnabled = true;
                    return;
                }

                // On success, the new subscription becomes the cached state that
                // RefreshLicenseKeyCardAsync reads first. _state is then reloaded and the plan
                // page is rendered again.
                _serverSubscriptionState = subscription;
                _state = await LoadMockStateAsync();
                RenderPage(SettingsPage.Plan, "プラン");
            }
            catch (Exception)
            {
                // Any exception, including cancellation, restores the input with a warning; send
                // stays disabled, as in the not-registered case.
                status.Text = LocalizedText.Get("ControlPanelWindow_8CA3ED0E4A");
                status.Foreground = WpfControlPanelTheme.Warning;
                input.IsEnabled = true;
            }
        };

        container.Children.Add(grid);
        // AppendTransferredLicenseKey adds its content below the form before the container is
        // placed in the host.
        AppendTransferredLicenseKey(container);
        host.Content = container;
    }
}
