/*
 * Hosts the control panel: a navigation column on the left and a page host on the right, with
 * pages built from the environment state that is resolved in the constructor. Pages are cached per
 * page. A forced navigation rebuilds one page, and a switch between wide and narrow layout clears
 * them all. On load it attaches application activation events, starts a one-second timer for
 * pending activation and reauthentication requests and a five-second timer that refreshes the
 * environment and polls for driver updates when one is due, and starts the subscription, savings
 * and driver update refreshes. Closing stops the timers, detaches the events, cancels pending
 * requests, unregisters session notifications and disposes the presence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using PelsaTra.Core;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The control panel: a navigation column on the left and the selected page on the right, with
/// the setup guide laid over both while it runs. Pages are built from the current state and
/// cached until that state changes.
/// </summary>
internal sealed partial class ControlPanelWindow : Window
{
    /// <summary>
    /// Win32 values for WM_POWERBROADCAST, PBT_APMRESUMEAUTOMATIC and WM_WTSSESSION_CHANGE.
    /// NotifyForThisSession is the flag passed to WTSRegisterSessionNotification to ask for the
    /// current session's events only.
    /// </summary>
    private const int WmPowerBroadcast = 0x0218;
    private const int PbtApmResumeAutomatic = 0x0012;
    private const int WmWtsSessionChange = 0x02B1;
    private const int NotifyForThisSession = 0;

    /// <summary>
    /// The order of this array sets the order of the navigation rows. Every page here has a title
    /// in PageTitle and a builder in RenderPage.
    /// </summary>
    private static readonly (SettingsPage Page, MaterialNavIcon Icon)[] NavigationItems =
    {
        (SettingsPage.Home, MaterialNavIcon.Home),
        (SettingsPage.Plan, MaterialNavIcon.CreditCard),
        (SettingsPage.Usage, MaterialNavIcon.Assessment),
        (SettingsPage.Account, MaterialNavIcon.AccountCircle),
        (SettingsPage.Guide, MaterialNavIcon.Description),
        (SettingsPage.Links, MaterialNavIcon.OpenInNew),
        (SettingsPage.Information, MaterialNavIcon.Info),
    };

    private readonly IDisposable _presence;
    private readonly bool _startSetupGuide;
    private readonly SetupGuideStep _setupGuideStartStep;
    private readonly bool _closeAfterSetupGuideCompletion;
    private readonly bool _promptForSignInOnLoad;
    private readonly bool _closeAfterPromptSignInFailure;
    private readonly bool _foregroundBeforePromptSignIn;
    private readonly Grid _root = new();
    private readonly ContentControl _pageHost = new();
    /// <summary>
    /// Built page views keyed by page. Entries stay until they are overwritten by a rebuild or the
    /// whole cache is cleared on a layout switch.
    /// </summary>
    private readonly Dictionary<SettingsPage, UIElement> _pageCache = new();
    /// <summary>
    /// The navigation row border for each page, kept so that ShowPage can highlight the selected
    /// one.
    /// </summary>
    private readonly Dictionary<SettingsPage, Border> _navigationItems = new();
    /// <summary>
    /// Both timers are created stopped. They start in OnLoaded and stop in OnClosed.
    /// </summary>
    private readonly DispatcherTimer _requestTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _environmentTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private IntPtr _windowHandle;

    private SettingsMockScenario _scenario;
    private SettingsMockState _state;
    private SettingsPage _currentPage = SettingsPage.Home;
    private bool _needsHorizontalScroll;
    private WpfSetupGuideView? _setupGuide;
    private IDisposable? _initialSetupPrintSession;
    private SelromexSubscriptionState? _serverSubscriptionState;
    private CancellationTokenSource? _subscriptionCancellation;
    private CancellationTokenSource? _savingsCancellation;
    private CancellationTokenSource? _licenseCancellation;
    private IReadOnlyDictionary<long, int> _serverDocumentPageCounts = new Dictionary<long, int>();
    private IReadOnlyDictionary<DateTime, long> _monthlySavingsPageCounts = new Dictionary<DateTime, long>();
    private bool _savingsDataLoaded;
    private decimal _printCostPerPage;
    private int _savingsCycleAnchorDay;
    private WindowsDriverUpdateState _driverUpdate;
    /// <summary>
    /// MinValue means the first environment tick is already past the due time, so it polls at once.
    /// </summary>
    private DateTimeOffset _nextDriverUpdatePollUtc = DateTimeOffset.MinValue;
    private bool _driverUpdateCheckInProgress;
    private bool _driverUpdateDownloadInProgress;
    private bool _driverUpdateAnnouncementInProgress;
    private bool _appleSignInInProgress;
    private bool _printReauthRequestInProgress;
    private bool _subscriptionCountdownDialogInProgress;
    private bool _foregroundActivationMonitoringEnabled;
    private bool _wasApplicationDeactivated;
    private bool _foregroundAuthenticationRecoveryInProgress;
    private bool _eulaCheckInProgress;
    private int _eulaCheckGeneration;
    private string _informationEulaStatus = LocalizedText.Get("Eula_Checking");
    private TextBlock? _informationEulaStatusText;
    private CancellationTokenSource? _informationEulaCancellation;
    private int _informationEulaGeneration;
    private string? _informationEulaAccountIdentity;

    /// <summary>
    /// Takes over the single-instance presence from Program and disposes it when the window closes.
    /// </summary>
    public ControlPanelWindow(
        IDisposable presence,
        bool startSetupGuide,
        SetupGuideStep setupGuideStartStep,
        bool closeAfterSetupGuideCompletion,
        bool promptForSignInOnLoad,
        bool closeAfterPromptSignInFailure,
        bool foregroundBeforePromptSignIn)
    {
        _presence = presence;
        _startSetupGuide = startSetupGuide;
        _setupGuideStartStep = setupGuideStartStep;
        _closeAfterSetupGuideCompletion = closeAfterSetupGuideCompletion;
        _promptForSignInOnLoad = promptForSignInOnLoad;
        _closeAfterPromptSignInFailure = closeAfterPromptSignInFailure;
        _foregroundBeforePromptSignIn = foregroundBeforePromptSignIn;

        // The first environment resolve runs synchronously on the UI thread so the Home page can
        // be built before the window shows. Later resolves go through LoadMockStateAsync.
        var snapshot = ControlPanelEnvironmentState.Resolve();
        _scenario = snapshot.Scenario;
        _state = snapshot.State;
        _driverUpdate = WindowsDriverUpdateService.ReadState();
        // A saved price counts only for the market it was saved in, because it is a number in that
        // market's currency.
        var preferences = LoadSavingsPreferences();
        // For example, a price saved under one region code is ignored after the current region
        // changes, and the new market's default price is used instead.
        _printCostPerPage = preferences is not null && preferences.MarketCode == LocaleMarketProfiles.Current.RegionCode
            ? preferences.PrintCostPerPage
            : LocaleMarketProfiles.Current.DefaultPrintCostPerPage;
        // The anchor day is kept from the saved preferences whichever market they were saved in.
        // It defaults to 1 when nothing was saved.
        _savingsCycleAnchorDay = preferences?.SavingsCycleAnchorDay ?? 1;

        Width = 1180;
        Height = 800;
        MinWidth = 760;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = WpfControlPanelTheme.Window;
        // A fixed 232-unit navigation column, with the page host taking the rest of the width.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(BuildNavigationColumn());
        Grid.SetColumn(_pageHost, 1);
        _root.Children.Add(_pageHost);
        Content = _root;

        _pageHost.SizeChanged += OnPageHostSizeChanged;
        _requestTimer.Tick += (_, _) =>
        {
            HandlePendingActivationRequest();
            HandlePendingPrintReauthenticationRequest();
        };
        _environmentTimer.Tick += (_, _) =>
        {
            RefreshEnvironment();
            if (DateTimeOffset.UtcNow >= _nextDriverUpdatePollUtc)
            {
                _ = RefreshDriverUpdateAsync();
            }
        };
        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        Closed += OnClosed;
        // Builds the Home page right away with the wide layout. The page is rebuilt if the first
        // size change reports a narrow page host.
        NavigateTo(SettingsPage.Home);
    }

    /// <summary>
    /// Tests the UI language, not the Windows region. For example, a Japanese UI on any region
    /// gives true.
    /// </summary>
    private static bool IsJapaneseUi =>
        string.Equals(LocalizedText.CurrentUiCulture.TwoLetterISOLanguageName, "ja", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Home is also the fallback for any page value not listed.
    /// </summary>
    private static string PageTitle(SettingsPage page) => page switch
    {
        SettingsPage.Plan => LocalizedText.Get("ControlPanel_PagePlan"),
        SettingsPage.Usage => LocalizedText.Get("ControlPanel_PageUsage"),
        SettingsPage.Account => LocalizedText.Get("ControlPanel_PageAccount"),
        SettingsPage.Guide => LocalizedText.Get("ControlPanel_PageGuide"),
        SettingsPage.Links => LocalizedText.Get("ControlPanel_PageLinks"),
        SettingsPage.Information => LocalizedText.Get("ControlPanel_PageInformation"),
        _ => LocalizedText.Get("ControlPanel_PageHome"),
    };

    private UIElement BuildNavigationColumn()
    {
        var column = new StackPanel { Margin = new Thickness(12, 18, 12, 12) };
        column.Children.Add(new TextBlock
        {
            Text = LocalizedText.PrinterName,
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = WpfControlPanelTheme.Text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 0, 18)
        });
        foreach (var (page, icon) in NavigationItems)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(WpfControlPanelTheme.WpfMaterialIcon(icon, WpfControlPanelTheme.Muted, 22));
            row.Children.Add(new TextBlock
            {
                Text = PageTitle(page),
                FontSize = 14,
                Foreground = WpfControlPanelTheme.Text,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            });
            var item = new Border
            {
                Child = row,
                Padding = new Thickness(10, 9, 10, 9),
                Margin = new Thickness(0, 0, 0, 4),
                CornerRadius = new CornerRadius(8),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand
            };
            // Each row's handler captures its own page from the loop, so a click navigates to that
            // row's page through the cache.
            item.MouseLeftButtonUp += (_, _) => NavigateTo(page);
            _navigationItems[page] = item;
            column.Children.Add(item);
        }

        return new Border
        {
            Background = WpfControlPanelTheme.Card,
            BorderBrush = WpfControlPanelTheme.Border,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = column
        };
    }

    /// <summary>
    /// Shows a page, from the cache when it has one; force rebuilds it from the current state.
    /// </summary>
    private void NavigateTo(SettingsPage page, bool force = false)
    {
        // Without force, a cached view is reused as it was built, even if _state has changed
        // since.
        if (!force && _pageCache.TryGetValue(page, out var cached))
        {
            ShowPage(page, cached, PageTitle(page));
            return;
        }

        RenderPage(page, PageTitle(page));
    }

    private void RenderPage(SettingsPage page, string title)
    {
        var view = page switch
        {
            SettingsPage.Plan => BuildPlanPage(),
            SettingsPage.Usage => BuildUsagePage(),
            SettingsPage.Account => BuildAccountPage(),
            SettingsPage.Guide => BuildGuidePage(),
            SettingsPage.Links => BuildLinksPage(),
            SettingsPage.Information => BuildInformationPage(),
            _ => BuildHomePage(),
        };
        // A rebuilt view replaces the cached one, so later non-forced visits show the new build.
        _pageCache[page] = view;
        ShowPage(page, view, title);
    }

    private void ShowPage(SettingsPage page, UIElement view, string title)
    {
        // Leaving the Information page drops its agreement request; showing it asks again.
        if (page != SettingsPage.Information)
        {
            CancelInformationEulaRefresh();
        }

        _currentPage = page;
        _pageHost.Content = view;
        // The window title reads as the page title, a dash and then the printer name.
        Title = title + " - " + LocalizedText.PrinterName;
        foreach (var item in _navigationItems)
        {
            item.Value.Background = item.Key == page
                ? WpfControlPanelTheme.Brush(System.Windows.Media.Color.FromRgb(218, 232, 250))
                : System.Windows.Media.Brushes.Transparent;
        }

        // The agreement refresh starts on every visit to Information, including visits served from
        // the cache.
        if (page == SettingsPage.Information)
        {
            _ = RefreshInformationEulaAsync();
        }
    }

    /// <summary>
    /// The first card follows the scenario: printer missing, signed out, no first print yet, no
    /// library use yet, or everything done; the printer card and any driver update follow.
    /// </summary>
    private UIElement BuildHomePage()
    {
        var board = new LegacyPageBoard(_needsHorizontalScroll);
        // The scenario chooses the first cards. The just-installed and no-first-print scenarios
        // share the test print card, and any scenario not listed gets the full plan, account,
        // savings and downloader set.
        switch (_scenario)
        {
            case SettingsMockScenario.PrinterLogUnavailable:
                board.AddLeft(CreatePrinterMissingStatusCard());
                board.AddRight(CreatePrinterMissingGuideCard());
                break;
            case SettingsMockScenario.NotLoggedIn:
                board.AddLeft(CreateSignedOutStatusCard());
                board.AddRight(CreateAppleSignInCard());
                break;
            case SettingsMockScenario.JustInstalledSignedIn:
            case SettingsMockScenario.NoFirstPrint:
                board.AddLeft(CreateTestPrintStatusCard());
                break;
            case SettingsMockScenario.NoDocumentDownloader:
                board.AddLeft(CreateTestPrintSucceededStatusCard());
                break;
            default:
                board.AddLeft(CreateCurrentPlanStatusCard());
                board.AddRight(CreateAccountSummaryCard());
                board.AddSingle(CreateSavingsCard());
                board.AddSingle(CreateDocumentDownloaderCard(true));
                break;
        }

        // The printer driver card comes after the scenario cards on every Home build. The update
        // card is added only when the installed driver is unsupported or a newer compatible
        // version exists.
        board.AddSingle(CreatePrinterDriverCard());
        if (WindowsDriverUpdateService.IsUnsupported(_driverUpdate) ||
            WindowsDriverUpdateService.HasNewerCompatibleVersion(_driverUpdate))
        {
            board.AddSingle(CreateDriverUpdateCard());
        }
        return board.View;
    }

    private UIElement BuildUsagePage()
    {
        var board = new LegacyPageBoard(_needsHorizontalScroll);
        board.AddLeft(CreateUsageSummaryCard());
        board.AddRight(CreateSavingsCard(includeMonthlyChart: true));
        // The month cards are left out while no month in the last six has data.
        var monthlyCards = CreateMonthlySavingsCards();
        if (monthlyCards is not null)
        {
            board.AddSingle(monthlyCards);
        }
        board.AddSingle(CreateUsageCalculationCard());
        return board.View;
    }

    private UIElement BuildAccountPage()
    {
        var board = new LegacyPageBoard(_needsHorizontalScroll);
        // Signed-out users see the same sign-in pair as the signed-out Home page and none of the
        // account cards.
        if (!_state.IsSignedIn)
        {
            board.AddLeft(CreateSignedOutStatusCard());
            board.AddRight(CreateAppleSignInCard());
            return board.View;
        }

        board.AddLeft(CreateSignedInAccountCard());
        board.AddLeft(CreateStorageCard());
        board.AddRight(CreateSignOutCard());
        board.AddRight(CreateCancellationCard());
        return board.View;
    }

    /// <summary>
    /// Rebuilds the pages in the horizontally scrolling layout once the page area is narrower than
    /// the two fixed columns, and back when it is wide enough again.
    /// </summary>
    private void OnPageHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The threshold is strict. A page host 941.9 wide switches to scrolling, and one 942 wide
        // does not.
        var compact = e.NewSize.Width < 942;
        // Only a change in the layout mode causes a rebuild. Ordinary resizes within one mode
        // return here.
        if (compact == _needsHorizontalScroll)
        {
            return;
        }

        _needsHorizontalScroll = compact;
        // Every cached page was built with the old layout flag, so all are dropped. Only the
        // current page is rebuilt now, and the others are rebuilt when they are next visited.
        _pageCache.Clear();
        NavigateTo(_currentPage, force: true);
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The native handle exists only from SourceInitialized on, so both the message hook and
        // the session registration wait until here.
        _windowHandle = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(_windowHandle)?.AddHook(WindowMessageHook);
        // Session unlock messages reach the hook only after this registration.
        WTSRegisterSessionNotification(_windowHandle, NotifyForThisSession);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (System.Windows.Application.Current is { } application)
        {
            application.Activated += OnApplicationActivated;
            application.Deactivated += OnApplicationDeactivated;
        }
        // Timers and activation tracking start only once the window is loaded, so requests and
        // environment refreshes never act on a window that is not yet shown.
        _foregroundActivationMonitoringEnabled = true;
        _requestTimer.Start();
        _environmentTimer.Start();

        if (_startSetupGuide)
        {
            StartSetupGuide(_setupGuideStartStep);
        }

        if (_promptForSignInOnLoad)
        {
            _ = PromptForPrintReauthenticationOnLoadAsync();
        }
        else
        {
            // Queued at ContextIdle so startup recovery runs after the dispatcher has finished
            // higher-priority work such as the first layout and render. It runs only when no
            // sign-in prompt was requested.
            Dispatcher.BeginInvoke(RecoverAuthenticationAtStartup, DispatcherPriority.ContextIdle);
        }

        StartSubscriptionRefresh();
        StartSavingsRefresh();
        _ = RefreshDriverUpdateAsync();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Timers are stopped first so no tick can start new work while the window is being torn
        // down.
        _requestTimer.Stop();
        _environmentTimer.Stop();
        if (System.Windows.Application.Current is { } application)
        {
            // Application outlives the window, so these handlers are removed to keep it from
            // calling into a closed window.
            application.Activated -= OnApplicationActivated;
            application.Deactivated -= OnApplicationDeactivated;
        }

        _subscriptionCancellation?.Cancel();
        _savingsCancellation?.Cancel();
        _licenseCancellation?.Cancel();
        CancelInformationEulaRefresh();
        EndInitialSetupPrintSession();
        WTSUnRegisterSessionNotification(_windowHandle);
        // The presence is disposed last, after all other teardown.
        _presence.Dispose();
    }

    /// <summary>
    /// The environment with the cached server subscription applied, as RefreshEnvironment builds
    /// it, read off the UI thread because the printer and token lookups can be slow.
    /// </summary>
    private async Task<SettingsMockState> LoadMockStateAsync()
    {
        // The resolve runs on the thread pool. Awaited from the UI thread, the code after it runs
        // back on the UI thread, where _scenario is updated as a side effect.
        var snapshot = await Task.Run(ControlPanelEnvironmentState.Resolve);
        _scenario = snapshot.Scenario;
        // Without a cached server subscription, the locally resolved state is returned unchanged.
        return _serverSubscriptionState is { } subscription
            ? snapshot.State.WithServerSubscription(subscription, DateTimeOffset.Now)
            : snapshot.State;
    }

    /// <summary>
    /// The arrows step from the value being typed when it reads as a number, otherwise from the
    /// saved one, and never go below zero.
    /// </summary>
    private void AdjustSavingsUnitPrice(TextBox editor, decimal delta)
    {
        // For example, typed text "0.5" with a delta of -1 gives max(0, -0.5) = 0. Typed text
        // "abc" steps from the saved price instead.
        var baseline = TryParseUnitPrice(editor.Text, out var typed) ? typed : _printCostPerPage;
        SetSavingsUnitPrice(Math.Max(0, baseline + delta));
        // The editor is always rewritten from the saved value, which is the rounded result when
        // the price changed.
        editor.Text = FormatUnitPriceEditorValue(_printCostPerPage);
    }

    /// <summary>
    /// Text that is not a number, or a negative one, is dropped, and the saved value is shown
    /// again.
    /// </summary>
    private void CommitSavingsUnitPriceEditor(TextBox editor)
    {
        // A failed parse or a negative number leaves the saved price as it was. The rewrite below
        // then replaces the typed text.
        if (TryParseUnitPrice(editor.Text, out var value) && value >= 0)
        {
            SetSavingsUnitPrice(value);
        }
        editor.Text = FormatUnitPriceEditorValue(_printCostPerPage);
    }

    private void SetSavingsUnitPrice(decimal value)
    {
        // Rounded to the market's decimals, so the saved value is the one the editor shows.
        value = Math.Round(value, LocaleMarketProfiles.Current.CurrencyDecimalDigits);
        // An unchanged price after rounding skips both the save and the refresh.
        if (value == _printCostPerPage)
        {
            return;
        }

        _printCostPerPage = value;
        SaveSavingsPreferences();
        RefreshSavingsPresentation();
    }

    private static bool TryParseUnitPrice(string text, out decimal value) =>
        decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    [DllImport("wtsapi32.dll")]
    private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

    [DllImport("wtsapi32.dll")]
    private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);
}
