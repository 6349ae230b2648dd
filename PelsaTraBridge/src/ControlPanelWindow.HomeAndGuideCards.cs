/*
 * Builds the Plan, Links, Guide and Information pages, plus the cards used on the Home, Account
 * and Guide pages, from the window's current _state and _scenario. Each page builder makes a new
 * LegacyPageBoard with the current horizontal-scroll flag, adds cards to it and returns its View.
 * State is read only at build time, so a card keeps what it showed until its page is rebuilt. Most
 * cards follow one pattern: CardPanel returns the Border, and CardStack gives the panel that
 * badges, paragraphs, images and buttons are appended to. Images are optional: when a loader
 * returns null, the element is left out, and for the sign-in badge a text button takes its place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace PelsaTra.VirtualPrinter;

internal sealed partial class ControlPanelWindow : Window
{
    /// <summary>
    /// A signed-out user gets a single sign-in request card and nothing else. A signed-in user gets
    /// the license status first and then cards chosen by license kind. A volume license, paid or
    /// free user each sees a different set of cards.
    /// </summary>
    private UIElement BuildPlanPage()
    {
        var board = new LegacyPageBoard(_needsHorizontalScroll);

        if (!_state.IsSignedIn)
        {
            // The signed-out branch builds its card inline rather than calling
            // CreateSignedOutStatusCard, because it uses a different detail text and adds a button
            // that jumps to the Account page.
            var request = WpfControlPanelTheme.CardPanel(
                LocalizedText.Get("PrintSignInRequiredTitle"),
                LocalizedText.Get("ControlPanelWindow_A3172D1B4E"),
                WpfCardLevel.H1);
            var stack = WpfControlPanelTheme.CardStack(request);
            stack.Children.Add(WpfControlPanelTheme.Status(
                LocalizedText.Get("ControlPanelWindow_FBAF315452"),
                WpfControlPanelTheme.Warning,
                WpfControlPanelTheme.Brush(Color.FromRgb(255, 245, 225))));
            var openAccount = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_F56EB48976"), true, false, 220);
            openAccount.Click += (_, _) => NavigateTo(SettingsPage.Account);
            stack.Children.Add(openAccount);
            // The early return stops the plan cards below from showing anything to a user who is
            // not signed in.
            board.AddSingle(request);
            return board.View;
        }

        board.AddSingle(CreateLicenseStatusCard());

        // For a volume license, the management card is only noted here and added to the right
        // column after the features card, so it follows the shared cards instead of coming before
        // them.
        var showsLicenseManagement = false;
        if (_state.IsVolumeLicense)
        {
            showsLicenseManagement = true;
        }
        else if (_state.IsPaid)
        {
            board.AddLeft(CreateAppStoreManagementCard());
            board.AddRight(CreateUpgradeCard());
            board.AddRight(CreatePlanCancellationCard());
        }
        else
        {
            board.AddLeft(CreatePlanChoiceCard());
        }

        // `is not > 0` is true for null, zero and negative values. A trial with 3 days left
        // therefore hides the comparison, while a missing trial count or 0 days shows it. A paid
        // user always sees it.
        if (_state.IsPaid || _state.TrialDaysRemaining is not > 0)
        {
            board.AddSingle(CreatePlanComparisonCard());
        }

        board.AddSingle(CreateSignedOutFeaturesCard());

        if (showsLicenseManagement)
        {
            board.AddRight(CreateVolumeLicenseCard());
        }
        // The license key card is added on every signed-in path, whatever the license kind.
        board.AddRight(CreateLicenseKeyCard());
        return board.View;
    }

    /// <summary>
    /// Two rows of paired cards, with the overview and website in the first row and the mobile app
    /// and support contact in the second.
    /// </summary>
    private UIElement BuildLinksPage()
    {
        var board = new LegacyPageBoard(_needsHorizontalScroll);
        board.AddTwo(
            CreateLinksOverviewCard(),
            CreateSelromexWebsiteCard());
        board.AddTwo(
            CreateMobileAppCard(),
            CreateSupportContactCard());
        return board.View;
    }

    /// <summary>
    /// The heading card, summary and troubleshooting go into the left column and the mobile
    /// onboarding steps into the right. The left cards keep their call order.
    /// </summary>
    private UIElement BuildGuidePage()
    {
        var board = new LegacyPageBoard(_needsHorizontalScroll);
        board.AddLeft(WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("ControlPanelWindow_C25CE8EA37"),
            LocalizedText.Get("ControlPanelWindow_7690016ADF"),
            WpfCardLevel.H1));
        board.AddLeft(CreateGuideSummaryCard());
        board.AddRight(CreateMobileOnboardingGuideCard());
        board.AddLeft(CreateTroubleshootingCard());
        return board.View;
    }

    private UIElement BuildInformationPage()
    {
        var board = new LegacyPageBoard(_needsHorizontalScroll);
        board.AddLeft(CreateInformationListCard());
        board.AddTwo(CreateTermsCard(), CreatePrivacyCard());
        board.AddSingle(CreateOpenSourceLicenseCard());
        // This tests the Windows region, not the UI language that IsJapaneseUi checks, so a
        // Japanese-region machine running an English UI still gets this card.
        if (WindowsRegionSettings.IsJapan)
        {
            board.AddSingle(CreateCommercialTransactionsCard());
        }
        return board.View;
    }

    /// <summary>
    /// This is the same look as the signed-out card on the Plan page but with no navigation button,
    /// because it sits next to the sign-in card on the Home and Account pages.
    /// </summary>
    private Border CreateSignedOutStatusCard()
    {
        var card = WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("PrintSignInRequiredTitle"),
            LocalizedText.Get("ControlPanelWindow_EA37A49837"),
            WpfCardLevel.H1);
        var stack = WpfControlPanelTheme.CardStack(card);
        // Warning status badges are paired with the pale warm background (255, 245, 225)
        // throughout this file. Accent badges use (232, 241, 255) and Success badges use (231,
        // 247, 237).
        stack.Children.Add(WpfControlPanelTheme.Status(
            LocalizedText.Get("ControlPanelWindow_FBAF315452"),
            WpfControlPanelTheme.Warning,
            WpfControlPanelTheme.Brush(Color.FromRgb(255, 245, 225))));
        return card;
    }

    private Border CreatePrinterMissingStatusCard()
    {
        var card = WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("ControlPanelWindow_59C293A9E2"),
            LocalizedText.Get("ControlPanelWindow_80B63F98F1"),
            WpfCardLevel.H1);
        var stack = WpfControlPanelTheme.CardStack(card);
        stack.Children.Add(WpfControlPanelTheme.Status(
            LocalizedText.Get("ControlPanelWindow_AC9E337145"),
            WpfControlPanelTheme.Warning,
            WpfControlPanelTheme.Brush(Color.FromRgb(255, 245, 225))));
        return card;
    }

    /// <summary>
    /// The Home card for a signed-in user who has not printed yet. The illustration is appended
    /// only when its asset loads.
    /// </summary>
    private Border CreateTestPrintStatusCard()
    {
        var card = WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("ControlPanelWindow_79C632BB59"),
            LocalizedText.Get("ControlPanelWindow_AF8082B45C"),
            WpfCardLevel.H1);
        var stack = WpfControlPanelTheme.CardStack(card);
        stack.Children.Add(WpfControlPanelTheme.Status(
            LocalizedText.Get("ControlPanelWindow_DD4B76F2BA"),
            WpfControlPanelTheme.Accent,
            WpfControlPanelTheme.Brush(Color.FromRgb(232, 241, 255))));

        var illustration = WpfControlPanelTheme.LoadImage(
            "AppStoreAssets",
            "AppleSignInIllustration.png");
        if (illustration is not null)
        {
            // Stretch makes the illustration fill the card's width, below the status badge and
            // separated from it by the 10-unit top margin.
            illustration.HorizontalAlignment = HorizontalAlignment.Stretch;
            illustration.Margin = new(0, 10, 0, 0);
            stack.Children.Add(illustration);
        }
        return card;
    }

    /// <summary>
    /// The Home card shown once a test print has worked but the downloader has not been used. It
    /// offers a screenshot, a link to the Guide page and a launch button.
    /// </summary>
    private Border CreateTestPrintSucceededStatusCard()
    {
        var card = WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("ControlPanelWindow_8EF956A69F"),
            LocalizedText.Get("ControlPanelWindow_AD9C7BC2ED"),
            WpfCardLevel.H1);
        var stack = WpfControlPanelTheme.CardStack(card);
        stack.Children.Add(WpfControlPanelTheme.Status(
            LocalizedText.Get("ControlPanelWindow_4F2E5CF7C3"),
            WpfControlPanelTheme.Success,
            WpfControlPanelTheme.Brush(Color.FromRgb(231, 247, 237))));

        var screenshot = WpfControlPanelTheme.Screenshot(
            "FeatureAssets",
            "FeatureDocumentDownloader.jpg");
        if (screenshot is not null)
        {
            stack.Children.Add(screenshot);
        }

        var guideButton = WpfControlPanelTheme.Button(
            LocalizedText.Get("ControlPanelWindow_4C999D1AE2"),
            false,
            false,
            240);
        guideButton.Click += (_, _) => NavigateTo(SettingsPage.Guide);
        stack.Children.Add(guideButton);

        var downloaderButton = WpfControlPanelTheme.Button(
            LocalizedText.Get("ControlPanelWindow_AB2FEAE6FB"),
            false,
            false,
            300);
        // The button stays visible but disabled when signed out or when the free trial has
        // expired, so the user still sees what is offered.
        downloaderButton.IsEnabled = _state.IsSignedIn && !_state.IsFreeTrialExpired;
        // The launch task is not awaited, so the click handler returns at once.
        downloaderButton.Click += (_, _) => DocumentDownloaderLauncher.LaunchAsync();
        stack.Children.Add(downloaderButton);
        return card;
    }

    /// <summary>
    /// The branch order matters. A signed-in user whose server subscription state has not arrived
    /// yet gets the first, pending card even if _state says paid. Only after that are paid, trial
    /// days above zero, and everything else tried in turn.
    /// </summary>
    private Border CreateCurrentPlanStatusCard()
    {
        string title;
        string detail;
        string badge;
        Brush? badgeForeground;
        Brush badgeBackground;

        if (_state.IsSignedIn && !_state.HasServerSubscriptionState)
        {
            title = LocalizedText.Get("ControlPanelWindow_744FEAA5F9");
            detail = LocalizedText.Get("ControlPanelWindow_AA2079D735");
            badge = LocalizedText.Get("ControlPanelWindow_BAE748A174");
            badgeForeground = WpfControlPanelTheme.Accent;
            badgeBackground = WpfControlPanelTheme.Brush(Color.FromRgb(232, 241, 255));
        }
        else if (_state.IsPaid)
        {
            title = _state.LicenseTitle;
            // A volume license shows its own detail text, while other paid plans share one fixed
            // localized detail.
            detail = _state.IsVolumeLicense
                ? _state.LicenseDetail
                : LocalizedText.Get("ControlPanelWindow_F50736F1D7");
            badge = LocalizedText.Get("ControlPanelWindow_313CA306C8");
            badgeForeground = WpfControlPanelTheme.Success;
            badgeBackground = WpfControlPanelTheme.Brush(Color.FromRgb(231, 247, 237));
        }
        else if (_state.TrialDaysRemaining is > 0)
        {
            // Trial days are formatted into the title. For example, 5 remaining days fills the
            // format's placeholder with 5.
            title = LocalizedText.Format("ControlPanelWindow_CBF7464DAA", _state.TrialDaysRemaining);
            detail = LocalizedText.Get("ControlPanelWindow_0B9A1C9CF5");
            badge = LocalizedText.Get("ControlPanelWindow_313CA306C8");
            badgeForeground = WpfControlPanelTheme.Success;
            badgeBackground = WpfControlPanelTheme.Brush(Color.FromRgb(231, 247, 237));
        }
        else
        {
            title = _state.LicenseTitle;
            detail = _state.LicenseDetail;
            // This fallback covers no trial days left or a null trial count without a paid plan.
            // It uses the license texts from _state and a white-on-warning badge.
            badge = LocalizedText.Get("ControlPanelWindow_230F1AC269");
            badgeForeground = Brushes.White;
            badgeBackground = WpfControlPanelTheme.Warning;
        }

        var card = WpfControlPanelTheme.CardPanel(
            title,
            detail,
            WpfCardLevel.H1);

        // The expired-trial tint is applied after the branch, so it recolours the whole card
        // whichever title was chosen.
        if (_state.IsFreeTrialExpired)
        {
            card.Background = WpfControlPanelTheme.Brush(Color.FromRgb(255, 245, 225));
        }

        var stack = WpfControlPanelTheme.CardStack(card);
        stack.Children.Add(WpfControlPanelTheme.Status(badge, badgeForeground, badgeBackground));
        return card;
    }

    /// <summary>
    /// Shows the printer queue with a three-way status and a test print button. The status and the
    /// button both depend on whether the printer is installed and whether the user is signed in.
    /// </summary>
    private Border CreatePrinterDriverCard()
    {
        var card = WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("ControlPanelWindow_B914902D85"),
            LocalizedText.Get("ControlPanelWindow_80A2CD0F84"),
            WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);

        // The columns are a fixed 104-unit icon column, an 18-unit gap and a text column that
        // takes the rest of the width.
        var resourceRow = new System.Windows.Controls.Grid
        {
            Margin = new(0, 14, 0, 0),
        };
        resourceRow.ColumnDefinitions.Add(new() { Width = new(104) });
        resourceRow.ColumnDefinitions.Add(new() { Width = new(18) });
        resourceRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        var productIcon = WpfControlPanelTheme.LoadImage(
            string.Empty,
            "PrinterProductIcon.master.png",
            84,
            84);
        // Width and Height are set again after loading, so the icon occupies exactly 84 by 84 in
        // column 0 whatever size the loader returned.
        if (productIcon is not null)
        {
            productIcon.Width = 84;
            productIcon.Height = 84;
            productIcon.Margin = new(0, 4, 14, 8);
            productIcon.HorizontalAlignment = HorizontalAlignment.Left;
            productIcon.VerticalAlignment = VerticalAlignment.Top;
            System.Windows.Controls.Grid.SetColumn(productIcon, 0);
            resourceRow.Children.Add(productIcon);
        }

        var queuePanel = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        queuePanel.Children.Add(WpfControlPanelTheme.Paragraph(
            LocalizedText.Get("ControlPanelWindow_0A8F0C2C96"),
            false,
            WpfControlPanelTheme.Muted,
            0,
            11.6));
        queuePanel.Children.Add(WpfControlPanelTheme.Paragraph(
            _state.PrinterQueueName,
            true,
            null,
            2,
            13));
        // The badge text, its colour and its background are each picked by the same test. Not
        // installed gives a warning. Installed and signed in gives success. Installed but signed
        // out gives the sign-in text in accent.
        queuePanel.Children.Add(WpfControlPanelTheme.Status(
            !_state.IsPrinterInstalled
                ? LocalizedText.Get("ControlPanelWindow_B8546AEA50")
                : _state.IsSignedIn
                    ? LocalizedText.Get("ControlPanelWindow_313CA306C8")
                    : LocalizedText.Get("PrintSignInRequiredTitle"),
            !_state.IsPrinterInstalled
                ? WpfControlPanelTheme.Warning
                : _state.IsSignedIn
                    ? WpfControlPanelTheme.Success
                    : WpfControlPanelTheme.Accent,
            WpfControlPanelTheme.Brush(!_state.IsPrinterInstalled
                ? Color.FromRgb(255, 245, 225)
                : _state.IsSignedIn
                    ? Color.FromRgb(231, 247, 237)
                    : Color.FromRgb(232, 241, 255))));
        System.Windows.Controls.Grid.SetColumn(queuePanel, 2);
        resourceRow.Children.Add(queuePanel);
        stack.Children.Add(resourceRow);

        var testPrintButton = WpfControlPanelTheme.Button(
            LocalizedText.Get("ControlPanelWindow_D416172827"),
            _scenario == SettingsMockScenario.JustInstalledSignedIn,
            false,
            240);
        // A test print needs both the installed queue and a signed-in account. Either one missing
        // disables the button.
        testPrintButton.IsEnabled = _state.IsPrinterInstalled && _state.IsSignedIn;
        // An async lambda on Click means any exception from RunTestPrintAsync surfaces on the
        // dispatcher rather than being returned to a caller.
        testPrintButton.Click += async (_, _) => await RunTestPrintAsync();
        stack.Children.Add(testPrintButton);
        return card;
    }

    /// <summary>
    /// Two paragraphs under a heading with no detail line, shown beside the printer-missing status
    /// card on the Home page.
    /// </summary>
    private Border CreatePrinterMissingGuideCard()
    {
        var card = WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("ControlPanelWindow_758880BC6D"),
            null,
            WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);
        stack.Children.Add(WpfControlPanelTheme.Paragraph(
            LocalizedText.Get("ControlPanelWindow_C266A4F1AB"),
            false,
            null,
            10,
            12.3));
        stack.Children.Add(WpfControlPanelTheme.Paragraph(
            LocalizedText.Get("ControlPanelWindow_FB0E39A445"),
            false,
            null,
            10,
            12.3));
        return card;
    }

    /// <summary>
    /// Sign-in card with an illustration sized to the card and a sign-in button. The localized
    /// image badge is preferred, and a plain button is the fallback.
    /// </summary>
    private Border CreateAppleSignInCard()
    {
        var card = WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("AppleSignIn_620C75A015"),
            LocalizedText.Get("ControlPanelWindow_54883F9C49"),
            WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);
        var illustration = WpfControlPanelTheme.LoadImage(
            "SignInAssets",
            "PcSignInGuideIllustration.jpg");
        if (illustration is not null)
        {
            illustration.HorizontalAlignment = HorizontalAlignment.Center;
            illustration.Margin = new(0, 10, 0, 0);
            var illustrationHost = new System.Windows.Controls.Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new(0, 0, 0, 0),
            };
            // The illustration is held at 80% of the host's current width and follows it on every
            // resize. For a host 500 wide that gives 400. The zero check skips layout passes
            // before the host has a width.
            illustrationHost.SizeChanged += (_, _) =>
            {
                if (illustrationHost.ActualWidth > 0)
                {
                    illustration.Width = illustrationHost.ActualWidth * 0.8;
                }
            };
            illustrationHost.Children.Add(illustration);
            stack.Children.Add(illustrationHost);
        }

        // The badge image follows the UI language, not the Windows region.
        var fileName = IsJapaneseUi
            ? "AppleSignInBadge.ja-JP.png"
            : "AppleSignInBadge.en.png";
        var appleSignInButton = WpfControlPanelTheme.ImageButton(
            "SignInAssets",
            fileName,
            280,
            () => SignInWithApple());
        // The early return keeps the image badge and the fallback button from both showing. The
        // fallback runs only when the badge asset did not load.
        if (appleSignInButton is not null)
        {
            stack.Children.Add(appleSignInButton);
            return card;
        }

        var fallbackButton = WpfControlPanelTheme.Button(
            LocalizedText.Get("AppleSignIn_620C75A015"),
            true,
            false,
            280);
        fallbackButton.Click += (_, _) => SignInWithApple();
        stack.Children.Add(fallbackButton);
        return card;
    }

    /// <summary>
    /// Shows the store badge and a QR code side by side, with a guide illustration below them that
    /// scales to the card's width.
    /// </summary>
    private Border CreateMobileAppCard()
    {
        var card = WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("ControlPanelWindow_DA95181779"),
            LocalizedText.Get("ControlPanelWindow_80237DA692"),
            WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);

        var badgeFileName = IsJapaneseUi
            ? "AppStoreBadge.ja-JP.png"
            : "AppStoreBadge.en.png";
        // The two language badges get different widths, 130.5 for Japanese and 143.7 otherwise, so
        // each badge artwork is drawn at its own size.
        var badgeWidth = IsJapaneseUi ? 130.5d : 143.7d;
        // Auto-sized badge and QR columns with a fixed 26-unit gap. Left alignment keeps the row
        // from stretching, and the 42-unit left margin indents it.
        var storeRow = new System.Windows.Controls.Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(42, 4, 0, 18),
        };
        storeRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        storeRow.ColumnDefinitions.Add(new() { Width = new(26) });
        storeRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // The click opens the store page through OpenExternal. If the badge asset does not load,
        // the QR code is still placed in column 2.
        var appStoreButton = WpfControlPanelTheme.ImageButton(
            "AppStoreAssets",
            badgeFileName,
            badgeWidth,
            () => OpenExternal("https://apps.apple.com/app/idAPP_STORE_APP_ID"));
        if (appStoreButton is not null)
        {
            appStoreButton.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(appStoreButton, 0);
            storeRow.Children.Add(appStoreButton);
        }

        var appStoreQr = WpfControlPanelTheme.LoadImage(
            "AppStoreAssets",
            "AppStoreQr.jpg",
            79.2,
            79.2);
        if (appStoreQr is not null)
        {
            // The size is set again after loading so the QR code keeps a fixed 79.2 by 79.2 square
            // in column 2.
            appStoreQr.Width = 79.2;
            appStoreQr.Height = 79.2;
            appStoreQr.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(appStoreQr, 2);
            storeRow.Children.Add(appStoreQr);
        }
        stack.Children.Add(storeRow);

        var screenshot = WpfControlPanelTheme.LoadImage(
            "AppStoreAssets",
            "AppStoreGuideIllustration.jpg");
        if (screenshot is not null)
        {
            screenshot.HorizontalAlignment = HorizontalAlignment.Center;
            screenshot.Stretch = Stretch.Uniform;
            var screenshotHost = new System.Windows.Controls.Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new(0, 0, 0, 0),
            };
            // Like the sign-in illustration, the screenshot's width tracks 80% of the host's
            // width. Uniform stretch keeps its aspect ratio while it scales.
            screenshotHost.SizeChanged += (_, _) =>
            {
                if (screenshotHost.ActualWidth > 0)
                {
                    screenshot.Width = screenshotHost.ActualWidth * 0.8;
                }
            };
            screenshotHost.Children.Add(screenshot);
            stack.Children.Add(screenshotHost);
        }

        return card;
    }

    /// <summary>
    /// An intro paragraph followed by three numbered screenshot steps. Each step is a
    /// screenshot-and-text row from CreateGuideScreenshotStep, taken from the default guide asset
    /// folder.
    /// </summary>
    private Border CreateMobileOnboardingGuideCard()
    {
        var card = WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("ControlPanelWindow_5B0C61C0E5"),
            LocalizedText.Get("ControlPanelWindow_0DF9175EE9"),
            WpfCardLevel.H2);

        var stack = WpfControlPanelTheme.CardStack(card);
        stack.Children.Add(WpfControlPanelTheme.Paragraph(
            LocalizedText.Get("ControlPanelWindow_07D78C4620"),
            false,
            null,
            10,
            12.3));
        stack.Children.Add(CreateGuideScreenshotStep(
            "GuideStep1InitialSetup.jpg",
            LocalizedText.Get("ControlPanelWindow_D8992CE22B"),
            LocalizedText.Get("ControlPanelWindow_C920552D3D")));
        stack.Children.Add(CreateGuideScreenshotStep(
            "GuideStep2OpenGuideMenu.jpg",
            LocalizedText.Get("ControlPanelWindow_B2994D8F6B"),
            LocalizedText.Get("ControlPanelWindow_54DA307E71")));
        stack.Children.Add(CreateGuideScreenshotStep(
            "GuideStep3SelectInitialGuide.jpg",
            LocalizedText.Get("ControlPanelWindow_B5BB4BF1F8"),
            LocalizedText.Get("ControlPanelWindow_1A6BED938D")));
        return card;
    }

    /// <summary>
    /// Overload that fills in the default guide asset folder.
    /// </summary>
    private UIElement CreateGuideScreenshotStep(
        string fileName,
        string heading,
        string description) =>
        CreateGuideScreenshotStep("GuideAssets", fileName, heading, description);

    /// <summary>
    /// One guide row, with a framed phone screenshot on the left and a heading and description on
    /// the right.
    /// </summary>
    private UIElement CreateGuideScreenshotStep(
        string folder,
        string fileName,
        string heading,
        string description)
    {
        var row = new System.Windows.Controls.Grid
        {
            Margin = new(0, 14, 0, 0),
        };
        // The 184-unit first column matches the maximum width passed to CreateGuideScreenshotFrame
        // below.
        row.ColumnDefinitions.Add(new() { Width = new(184) });
        row.ColumnDefinitions.Add(new() { Width = new(18) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        var screenshot = CreateGuideScreenshotFrame(folder, fileName, 184, 400);
        // When the screenshot is missing, the row still shows its text in column 2 and leaves the
        // first column empty.
        if (screenshot is not null)
        {
            System.Windows.Controls.Grid.SetColumn(screenshot, 0);
            row.Children.Add(screenshot);
        }

        var textPanel = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(4, 12, 0, 0),
        };
        textPanel.Children.Add(WpfControlPanelTheme.SmallHeading(heading));
        textPanel.Children.Add(WpfControlPanelTheme.Paragraph(
            description,
            false,
            null,
            4,
            12.3));
        System.Windows.Controls.Grid.SetColumn(textPanel, 2);
        row.Children.Add(textPanel);
        return row;
    }

    /// <summary>
    /// Overload that fills in the default guide asset folder.
    /// </summary>
    private Border? CreateGuideScreenshotFrame(
        string fileName,
        double maximumWidth,
        double maximumHeight) =>
        CreateGuideScreenshotFrame("GuideAssets", fileName, maximumWidth, maximumHeight);

    /// <summary>
    /// Wraps a loaded image in a rounded white clip and a dark bezel with a drop shadow, so it
    /// looks like a device screen. It returns null when the image does not load, and callers skip
    /// the frame in that case.
    /// </summary>
    private Border? CreateGuideScreenshotFrame(
        string folder,
        string fileName,
        double maximumWidth,
        double maximumHeight)
    {
        var image = WpfControlPanelTheme.LoadImage(
            folder,
            fileName,
            maximumWidth,
            maximumHeight);
        if (image is null)
        {
            return null;
        }

        // The inner border's 19-unit corner radius matches the clip geometry below. The outer
        // bezel uses 22, which leaves room for its padding and outline around the rounded screen.
        var screenClip = new Border
        {
            Background = Brushes.White,
            CornerRadius = new(19),
            Child = image,
            ClipToBounds = true,
        };
        // Keeps the image clipped to rounded corners at its current size. Clipping the Border
        // alone would not round the image's own corners.
        void ApplyScreenClip()
        {
            // Before layout has given the image a size, it is sized to fit within MaxWidth and
            // MaxHeight while keeping its aspect ratio. For example, a 368 by 800 source with
            // bounds 184 by 400 gives a scale of min(0.5, 0.5) = 0.5, which is 184 by 400. A 1000
            // by 1000 source gives min(0.184, 0.4) = 0.184, which is 184 by 184.
            if ((image.ActualWidth <= 0 || image.ActualHeight <= 0)
                && image.Source is ImageSource source
                && source.Width > 0
                && source.Height > 0)
            {
                var boundedWidth = image.MaxWidth;
                var boundedHeight = image.MaxHeight;
                var scale = Math.Min(
                    boundedWidth / source.Width,
                    boundedHeight / source.Height);
                // Math.Max keeps each side at least 1 unit, so a very small scale cannot produce a
                // zero size.
                image.Width = Math.Max(1, source.Width * scale);
                image.Height = Math.Max(1, source.Height * scale);
            }

            // The measured size is preferred. Before measurement, the explicit size set above is
            // used. When neither is positive, no clip is set.
            var width = image.ActualWidth > 0 ? image.ActualWidth : image.Width;
            var height = image.ActualHeight > 0 ? image.ActualHeight : image.Height;
            if (width > 0 && height > 0)
            {
                image.Clip = new RectangleGeometry(new(0, 0, width, height), 19, 19);
            }
        }
        // The clip is rebuilt on Loaded and on every SizeChanged, so it never keeps an old size
        // after the image resizes.
        image.Loaded += (_, _) => ApplyScreenClip();
        image.SizeChanged += (_, _) => ApplyScreenClip();

        // The framed image has its own 5 pixel device border inside a two point outer border.
        var bezel = WpfControlPanelTheme.Brush(Color.FromRgb(64, 68, 76));
        // The Performance rendering bias trades shadow quality for speed. That matters here
        // because several framed screenshots can be on screen at once.
        return new Border
        {
            Background = bezel,
            BorderBrush = bezel,
            BorderThickness = new(2),
            CornerRadius = new(22),
            Padding = new(5),
            Margin = new(0, 0, 0, 0),
            SnapsToDevicePixels = true,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 14,
                ShadowDepth = 2,
                Direction = 270,
                Opacity = 0.16,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance,
            },
            Child = screenClip,
        };
    }

    /// <summary>
    /// Guide summary card whose only action starts the setup guide at its mobile app step.
    /// </summary>
    private Border CreateGuideSummaryCard()
    {
        var card = WpfControlPanelTheme.CardPanel(
            LocalizedText.Get("ControlPanelWindow_758880BC6D"),
            LocalizedText.Get("ControlPanelWindow_4FD32209BE"),
            WpfCardLevel.H2);
        var stack = WpfControlPanelTheme.CardStack(card);

        var setupButton = WpfControlPanelTheme.Button(
            LocalizedText.Get("ControlPanelWindow_4DB8C34F82"),
            false,
            false,
            330);
        setupButton.Click += (_, _) => StartSetupGuide(SetupGuideStep.MobileApp);
        stack.Children.Add(setupButton);
        return card;
    }
}
