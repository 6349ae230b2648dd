/*
 * Hosts a seven-step setup walkthrough as a WPF user control: a sidebar listing the steps, a
 * header, a scrolling content area and a row of Back, Next and Skip buttons. BuildStep is the
 * single entry point for switching steps: it resets per-step state, fills the shared content panel
 * through one Build…Step method, and then refreshes the sidebar and the buttons. Forward movement
 * on the printing and download steps comes from buttons inside the content, not from Next. The
 * final agreement step asks the server for the account's consent state and may post a new consent
 * before the guide completes. It uses a generation counter so that a server reply arriving after
 * the user has moved on is ignored.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelsaTra.VirtualPrinter.Shared;

namespace PelsaTra.VirtualPrinter
{
    internal sealed partial class WpfSetupGuideView : UserControl
    {
        /// <summary>
        /// Window used as the parent for dialogs and as the route for opening external links.
        /// </summary>
        private readonly ControlPanelWindow _owner;
        /// <summary>
        /// Read only by CompleteGuide, where it stops the success dialog when consent was already
        /// given before the guide opened.
        /// </summary>
        private readonly bool _agreementAlreadyAccepted;
        /// <summary>
        /// Also read only by CompleteGuide; when true, the guide finishes silently and only raises
        /// Completed.
        /// </summary>
        private readonly bool _suppressCompletionDialog;
        private readonly TextBlock _heading = new TextBlock();
        private readonly TextBlock _subheading = new TextBlock();
        private readonly StackPanel _content = new StackPanel();
        private readonly StackPanel _progress = new StackPanel();
        private readonly Button _backButton;
        private readonly Button _nextButton;
        private readonly Button _skipButton;

        /// <summary>
        /// Current step, set only by BuildStep. UpdateProgress and the Back/Next arithmetic use its
        /// integer value as the sidebar index.
        /// </summary>
        private SetupGuideStep _step;
        /// <summary>
        /// Starts from the constructor argument. The Skip handler refreshes it from the token
        /// store, and a successful sign-in sets it. It gates Next on the sign-in step.
        /// </summary>
        private bool _pcSignedIn;
        /// <summary>
        /// Switches the print-result step between its normal content and the troubleshooting list.
        /// BuildStep clears it, so any real step change leaves troubleshooting.
        /// </summary>
        private bool _showTroubleshooting;
        /// <summary>
        /// Exists only while the agreement step is shown. BuildStep nulls it, and the Next checks
        /// test it for null before reading it.
        /// </summary>
        private CheckBox _agreementCheckBox;
        /// <summary>
        /// Set by Skip, or when BuildStep is asked for the agreement step without a token. After a
        /// successful sign-in, the user then goes straight to the agreement instead of the
        /// first-print step.
        /// </summary>
        private bool _skippedToAgreement;
        /// <summary>
        /// True once the server has answered the consent query for the current agreement page. Next
        /// stays disabled until then.
        /// </summary>
        private bool _serverEulaChecked;
        /// <summary>
        /// Whether the server reported consent at revision 1 or higher. If so, Next completes
        /// directly instead of posting consent again.
        /// </summary>
        private bool _serverEulaAgreed;
        /// <summary>
        /// True while a consent query or post for the current generation is awaited. It keeps Next
        /// disabled so the user cannot submit twice.
        /// </summary>
        private bool _eulaRequestInProgress;
        /// <summary>
        /// Incremented by every BuildStep. Each async consent call captures it, and a reply whose
        /// captured value no longer matches is dropped.
        /// </summary>
        private int _eulaRequestGeneration;

        /// <summary>
        /// The buttons must be created before BuildShell, which places them in the action row. The
        /// first BuildStep then fills the content; it can redirect an initial agreement step to
        /// sign-in when no token is stored.
        /// </summary>
        public WpfSetupGuideView(
            ControlPanelWindow owner,
            bool alreadySignedIn,
            bool agreementAlreadyAccepted,
            SetupGuideStep initialStep,
            bool suppressCompletionDialog)
        {
            _owner = owner;
            _pcSignedIn = alreadySignedIn;
            _agreementAlreadyAccepted = agreementAlreadyAccepted;
            _suppressCompletionDialog = suppressCompletionDialog;
            Background = WpfControlPanelTheme.Window;

            _backButton = WpfControlPanelTheme.Button(LocalizedText.Get("WpfSetupGuideView_60A1005BE6"));
            _backButton.Margin = new Thickness(0, 0, 8, 0);
            _backButton.Click += (_, __) => MoveBack();

            _nextButton = WpfControlPanelTheme.Button(LocalizedText.Get("WpfSetupGuideView_E572295BB2"), true);
            _nextButton.Margin = new Thickness(0);
            _nextButton.Click += (_, __) => MoveNext();

            _skipButton = WpfControlPanelTheme.Button(LocalizedText.Get("WpfSetupGuideView_710F77233B"));
            _skipButton.Width = 210;
            _skipButton.Margin = new Thickness(24, 0, 0, 0);
            // Skip jumps to the agreement step. It reloads the token first, because the sign-in
            // state passed in may be stale, and goes through sign-in when no token is available.
            _skipButton.Click += (_, __) =>
            {
                _skippedToAgreement = true;
                _pcSignedIn = AccessTokenStore.Load().Status == AccessTokenLoadStatus.Available;
                BuildStep(_pcSignedIn ? SetupGuideStep.Agreement : SetupGuideStep.PcSignIn);
            };

            // The shell is built once and reused. Later steps only rewrite the heading texts, the
            // content panel children and the button states.
            Content = BuildShell();
            BuildStep(initialStep);
        }

        /// <summary>
        /// Raised by CompleteGuide after the setup-completed flag has been stored.
        /// </summary>
        public event EventHandler Completed;
        /// <summary>
        /// Raised at the end of every BuildStep. Toggling troubleshooting on the print-result step
        /// does not raise it.
        /// </summary>
        public event EventHandler StepChanged;
        public SetupGuideStep CurrentStep { get { return _step; } }

        private UIElement BuildShell()
        {
            Grid root = new Grid();
            root.Background = WpfControlPanelTheme.Window;
            // Two columns: a fixed 236-pixel sidebar and a body that takes the remaining width.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border sidebar = new Border
            {
                Background = WpfControlPanelTheme.Brush(Color.FromRgb(235, 242, 252)),
                BorderBrush = WpfControlPanelTheme.Border,
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(18, 18, 14, 18)
            };
            Grid sidebarGrid = new Grid();
            // Sidebar rows: a 58-pixel title row, then seven 48-pixel rows for the step list, then
            // a filler row, then a 104-pixel row at the bottom for the note.
            sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
            for (int i = 0; i < 7; i++)
            {
                sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
            }
            sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(104) });

            TextBlock appTitle = new TextBlock
            {
                Text = LocalizedText.Get("WpfSetupGuideView_FBC2F23CF1"),
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = WpfControlPanelTheme.Text,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(appTitle, 0);
            sidebarGrid.Children.Add(appTitle);

            // One title per step, in the order the step values count from zero. UpdateProgress
            // relies on this order, because it matches the child index against the step's integer
            // value.
            string[] stepTitles = new string[]
            {
                LocalizedText.Get("ControlPanelWindow_DA95181779"),
                LocalizedText.Get("WpfSetupGuideView_BCA617A7D1"),
                LocalizedText.Get("WpfSetupGuideView_6961245E22"),
                LocalizedText.Get("WpfSetupGuideView_C1ED958A53"),
                LocalizedText.Get("WpfSetupGuideView_54625BBC5C"),
                LocalizedText.Get("WpfSetupGuideView_C9537A5B01"),
                LocalizedText.Get("WpfSetupGuideView_4C128D644C")
            };
            for (int i = 0; i < stepTitles.Length; i++)
            {
                // Each entry is numbered from 1, so the entry at index 0 reads as step 1.
                _progress.Children.Add(new TextBlock
                {
                    Text = LocalizedText.Format("SetupGuide_StepNavigationItem", i + 1, stepTitles[i]),
                    Height = 46,
                    Padding = new Thickness(10, 0, 4, 0),
                    Margin = new Thickness(0, 2, 0, 2),
                    FontSize = 13.4,
                    Foreground = WpfControlPanelTheme.Muted,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            // The step list spans rows 1 to 7, the seven fixed rows reserved for it.
            Grid.SetRow(_progress, 1);
            Grid.SetRowSpan(_progress, 7);
            sidebarGrid.Children.Add(_progress);

            TextBlock note = new TextBlock
            {
                Text = LocalizedText.Get("WpfSetupGuideView_9E12A223A0"),
                Foreground = WpfControlPanelTheme.Muted,
                FontSize = 12.2,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 12, 4, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            // Row 9 is the fixed bottom row. Row 8, the star row, absorbs any spare height, so the
            // note stays anchored at the bottom.
            Grid.SetRow(note, 9);
            sidebarGrid.Children.Add(note);
            sidebar.Child = sidebarGrid;
            root.Children.Add(sidebar);

            // Body rows: an auto-sized header, a star-sized scroll area, and a fixed 58-pixel
            // action row.
            Grid body = new Grid { Margin = new Thickness(28, 20, 28, 16) };
            body.Background = WpfControlPanelTheme.Window;
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });

            StackPanel header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            _heading.FontSize = 24;
            _heading.FontWeight = FontWeights.Bold;
            _heading.Foreground = WpfControlPanelTheme.Text;
            _heading.TextWrapping = TextWrapping.Wrap;
            _heading.Margin = new Thickness(0, 0, 0, 8);
            header.Children.Add(_heading);
            _subheading.FontSize = 12.7;
            _subheading.Foreground = WpfControlPanelTheme.Muted;
            _subheading.Margin = new Thickness(0);
            _subheading.TextWrapping = TextWrapping.Wrap;
            _subheading.LineHeight = 20;
            header.Children.Add(_subheading);
            Grid.SetRow(header, 0);
            body.Children.Add(header);

            _content.HorizontalAlignment = HorizontalAlignment.Stretch;
            _content.Background = Brushes.White;
            // Horizontal scrolling is disabled, so the content is measured at the visible width
            // and wrapping text and the 80% illustration widths follow the window size.
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(24, 20, 24, 30),
                Background = Brushes.White,
                Content = _content
            };
            Grid.SetRow(scroll, 1);
            body.Children.Add(scroll);

            // Skip sits in the auto-sized first column. Back and Next sit in the last column,
            // pushed right by the star column between them.
            Grid actionRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionRow.Children.Add(_skipButton);
            StackPanel navigation = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            _backButton.Width = 132;
            _nextButton.Width = 150;
            navigation.Children.Add(_backButton);
            navigation.Children.Add(_nextButton);
            Grid.SetColumn(navigation, 2);
            actionRow.Children.Add(navigation);
            Grid.SetRow(actionRow, 2);
            body.Children.Add(actionRow);
            Grid.SetColumn(body, 1);
            root.Children.Add(body);
            return root;
        }

        /// <summary>
        /// Asking for the agreement step without an available token lands on sign-in instead. The
        /// skip flag is set so that sign-in returns here afterwards. `_pcSignedIn` is not changed
        /// by this redirect.
        /// </summary>
        private void BuildStep(SetupGuideStep step)
        {
            if (step == SetupGuideStep.Agreement
                && AccessTokenStore.Load().Status != AccessTokenLoadStatus.Available)
            {
                _skippedToAgreement = true;
                step = SetupGuideStep.PcSignIn;
            }

            // Bumping the generation invalidates any consent request still awaited from an earlier
            // page. Clearing the in-progress flag keeps the old request from holding Next disabled
            // on the new page.
            _eulaRequestGeneration++;
            _eulaRequestInProgress = false;
            _step = step;
            _showTroubleshooting = false;
            _agreementCheckBox = null;
            // The content is rebuilt from scratch for every step, so handlers attached to old
            // content controls go away with them.
            _content.Children.Clear();

            switch (step)
            {
                case SetupGuideStep.MobileApp: BuildMobileAppStep(); break;
                case SetupGuideStep.MobileGuide: BuildMobileGuideStep(); break;
                case SetupGuideStep.PcSignIn: BuildPcSignInStep(); break;
                case SetupGuideStep.FirstPrint: BuildFirstPrintStep(); break;
                case SetupGuideStep.PrintResult: BuildPrintResultStep(); break;
                case SetupGuideStep.DocumentDownload: BuildDocumentDownloadStep(); break;
                case SetupGuideStep.Agreement: BuildAgreementStep(); break;
            }

            // Progress and buttons are refreshed after the content is built, because the agreement
            // builder creates the checkbox that UpdateButtons reads.
            UpdateProgress();
            UpdateButtons();
            if (StepChanged != null) StepChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows the mobile app store badge and QR code side by side above a guide illustration.
        /// Assets that fail to load are skipped, leaving their place empty.
        /// </summary>
        private void BuildMobileAppStep()
        {
            _heading.Text = LocalizedText.Get("WpfSetupGuideView_488503D6A6");
            _subheading.Text = LocalizedText.Get("ControlPanelWindow_80237DA692");
            // The badge language follows the thread's UI culture: "ja" picks the Japanese badge at
            // 130.5 wide, anything else the English one at 143.7.
            bool japanese = string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ja", StringComparison.OrdinalIgnoreCase);
            string badgeName = japanese ? "AppStoreBadge.ja-JP.png" : "AppStoreBadge.en.png";
            double badgeWidth = japanese ? 130.5 : 143.7;
            Grid promotionRow = new Grid { Margin = new Thickness(0, 4, 0, 22) };
            promotionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            promotionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            promotionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The badge goes in column 0 and the QR code in column 2, with the fixed 26-pixel
            // column 1 as the gap.
            Button appStore = WpfControlPanelTheme.ImageButton("AppStoreAssets", badgeName, badgeWidth,
                delegate { _owner.OpenExternal("https://apps.apple.com/app/id0000000000"); });
            if (appStore != null)
            {
                appStore.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(appStore, 0);
                promotionRow.Children.Add(appStore);
            }
            Image qr = WpfControlPanelTheme.LoadImage("AppStoreAssets", "AppStoreQr.jpg", 79.2, 79.2);
            if (qr != null)
            {
                qr.Width = 79.2;
                qr.Height = 79.2;
                qr.HorizontalAlignment = HorizontalAlignment.Left;
                qr.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(qr, 2);
                promotionRow.Children.Add(qr);
            }
            _content.Children.Add(promotionRow);

            // The illustration is loaded without a size limit. The host's SizeChanged handler
            // below sets its width to 80% of the available width, so a 600-pixel host gives 480.
            // It re-runs on every resize; the zero check skips the first pass before layout.
            Image illustration = WpfControlPanelTheme.LoadImage("AppStoreAssets", "AppStoreGuideIllustration.jpg", null, null);
            if (illustration != null)
            {
                illustration.HorizontalAlignment = HorizontalAlignment.Center;
                Grid host = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 0) };
                host.SizeChanged += delegate
                {
                    if (host.ActualWidth > 0)
                    {
                        illustration.Width = host.ActualWidth * 0.8;
                    }
                };
                host.Children.Add(illustration);
                _content.Children.Add(host);
            }
        }

        /// <summary>
        /// Lays out a framed screenshot (at most 260 by 452) on the left and a heading, a paragraph
        /// and a highlighted tip box on the right. A fixed 24-pixel column separates them.
        /// </summary>
        private void BuildMobileGuideStep()
        {
            _heading.Text = LocalizedText.Get("WpfSetupGuideView_600CCCAA0A");
            _subheading.Text = LocalizedText.Get("WpfSetupGuideView_22F2035645");
            Grid row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border image = CreateFramedImageElement("GuideAssets", "GuideStep1InitialSetup.jpg", 260, 452);
            if (image != null)
            {
                Grid.SetColumn(image, 0);
                row.Children.Add(image);
            }
            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Stretch };
            text.Children.Add(WpfControlPanelTheme.SmallHeading(LocalizedText.Get("WpfSetupGuideView_BCA617A7D1")));
            text.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("WpfSetupGuideView_C6EFE6D402"), false, null, 6, 12.3));
            text.Children.Add(new Border
            {
                Background = WpfControlPanelTheme.Brush(Color.FromRgb(240, 247, 255)),
                BorderBrush = WpfControlPanelTheme.Brush(Color.FromRgb(200, 223, 247)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 14, 0, 0),
                Padding = new Thickness(12, 10, 12, 10),
                Child = new TextBlock
                {
                    Text = LocalizedText.Get("WpfSetupGuideView_3533618797"),
                    FontFamily = new FontFamily("Yu Gothic UI"),
                    FontSize = 12.3,
                    LineHeight = 19.3,
                    Foreground = WpfControlPanelTheme.Brush(Color.FromRgb(42, 73, 110)),
                    TextWrapping = TextWrapping.Wrap
                }
            });
            Grid.SetColumn(text, 2);
            row.Children.Add(text);
            _content.Children.Add(row);
        }

        /// <summary>
        /// When already signed in, this step shows only a success status and no sign-in button, and
        /// Next is enabled by UpdateButtons.
        /// </summary>
        private void BuildPcSignInStep()
        {
            _heading.Text = LocalizedText.Get("WpfSetupGuideView_6309D8CB84");
            _subheading.Text = LocalizedText.Get("WpfSetupGuideView_9E145EC6F1");
            AddParagraph(_pcSignedIn ? LocalizedText.Get("WpfSetupGuideView_9673D3F048") : LocalizedText.Get("WpfSetupGuideView_391E302EFA"));

            if (_pcSignedIn)
            {
                _content.Children.Add(WpfControlPanelTheme.Status(LocalizedText.Get("WpfSetupGuideView_F497241E32"),
                    WpfControlPanelTheme.Success, WpfControlPanelTheme.Brush(Color.FromRgb(231, 247, 239))));
                return;
            }

            // The sign-in badge language follows the same "ja" UI-culture test as the app store
            // badge.
            bool japanese = string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ja", StringComparison.OrdinalIgnoreCase);
            string badgeName = japanese ? "AppleSignInBadge.ja-JP.png" : "AppleSignInBadge.en.png";
            Button signIn = WpfControlPanelTheme.ImageButton("SignInAssets", badgeName, 280, delegate
            {
                // A false result from the sign-in coordinator leaves the user on this step with no
                // change. It is given the Win32 owner handle so its window can be parented to the
                // control panel.
                if (!AppleSignInCoordinator.SignInAndAcquireAccessToken(_owner.GetWin32Owner())) return;
                _pcSignedIn = true;
                // After sign-in, the guide goes back to the agreement if the user skipped or was
                // redirected there; otherwise it continues with the first print.
                BuildStep(_skippedToAgreement ? SetupGuideStep.Agreement : SetupGuideStep.FirstPrint);
            });
            if (signIn != null) _content.Children.Add(signIn);
            Image illustration = WpfControlPanelTheme.LoadImage("SignInAssets", "PcSignInGuideIllustration.jpg", null, null);
            if (illustration != null)
            {
                illustration.HorizontalAlignment = HorizontalAlignment.Center;
                illustration.Margin = new Thickness(0, 18, 0, 0);
                Grid host = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 0) };
                host.SizeChanged += delegate
                {
                    if (host.ActualWidth > 0)
                    {
                        illustration.Width = host.ActualWidth * 0.8;
                    }
                };
                host.Children.Add(illustration);
                _content.Children.Add(host);
            }
        }

        /// <summary>
        /// Next is hidden on this step. The only way forward is the button that opens the sample
        /// document, which moves on to the print-result step once the editor process has started.
        /// </summary>
        private void BuildFirstPrintStep()
        {
            _heading.Text = LocalizedText.Get("WpfSetupGuideView_67B9382C20");
            _subheading.Text = LocalizedText.Get("WpfSetupGuideView_8560EBB1A5");
            AddParagraph(LocalizedText.Get("WpfSetupGuideView_0ACB8E46A1"));

            Button notepad = WpfControlPanelTheme.Button(LocalizedText.Get("WpfSetupGuideView_35CF5B9D0D"), true);
            notepad.MinWidth = 150;
            notepad.Margin = new Thickness(0, 12, 0, 18);
            notepad.HorizontalAlignment = HorizontalAlignment.Left;
            notepad.Click += delegate { OpenSampleInNotepad(); };
            _content.Children.Add(notepad);

            // Same 80%-of-width scaling as the other illustrations, here for the print menu
            // screenshot.
            Image image = WpfControlPanelTheme.LoadImage("SetupGuideAssets", "NotepadPrintMenu.jpg", null, null);
            if (image != null)
            {
                image.HorizontalAlignment = HorizontalAlignment.Center;
                Grid host = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 0) };
                host.SizeChanged += delegate
                {
                    if (host.ActualWidth > 0)
                    {
                        image.Width = host.ActualWidth * 0.8;
                    }
                };
                host.Children.Add(image);
                _content.Children.Add(host);
            }
        }

        /// <summary>
        /// One step with two views chosen by `_showTroubleshooting`. Only the heading, the
        /// subheading and the content panel change between them.
        /// </summary>
        private void BuildPrintResultStep()
        {
            _heading.Text = _showTroubleshooting ? LocalizedText.Get("ControlPanelWindow_59EBDA0000") : LocalizedText.Get("WpfSetupGuideView_D69B75B238");
            _subheading.Text = _showTroubleshooting ? LocalizedText.Get("ControlPanelWindow_2F210AE7C8") : LocalizedText.Get("WpfSetupGuideView_7F6654AB0E");

            if (_showTroubleshooting)
            {
                BuildTroubleshooting();
                return;
            }

            // Normal view: three guide items with a screenshot capped at 430 by 190 between the
            // second and third. Two buttons follow; one moves to the download step, the other
            // switches to troubleshooting.
            AddGuideItem(LocalizedText.Get("WpfSetupGuideView_5F48BEC445"), LocalizedText.Get("WpfSetupGuideView_4125F5DC8F"));
            AddGuideItem(LocalizedText.Get("WpfSetupGuideView_0ECAB75D82"), LocalizedText.Get("WpfSetupGuideView_660BDE1993"));
            AddImage("SetupGuideAssets", "PrintSendingToast.jpg", 430, 190);
            AddGuideItem(LocalizedText.Get("WpfSetupGuideView_8C04465E75"), LocalizedText.Get("WpfSetupGuideView_1F2243E303"));

            Button next = WpfControlPanelTheme.Button(LocalizedText.Get("WpfSetupGuideView_A42C006F93"), true);
            next.Click += delegate { BuildStep(SetupGuideStep.DocumentDownload); };
            _content.Children.Add(next);
            Button troubleshoot = WpfControlPanelTheme.Button(LocalizedText.Get("WpfSetupGuideView_1C8B8C2AB9"));
            // Switches to troubleshooting in place instead of calling BuildStep. The generation,
            // the current step and the sidebar stay as they are, and BuildStep would also reset
            // the flag just set. The content must be cleared here by hand, since
            // BuildPrintResultStep only adds.
            troubleshoot.Click += delegate
            {
                _showTroubleshooting = true;
                _content.Children.Clear();
                BuildPrintResultStep();
                UpdateButtons();
            };
            _content.Children.Add(troubleshoot);
        }

        /// <summary>
        /// Lists four problem and answer pairs, then a button to write to support and a button that
        /// rebuilds the normal print-result view.
        /// </summary>
        private void BuildTroubleshooting()
        {
            AddTroubleshootingItem(LocalizedText.Get("WpfSetupGuideView_588EA9B21F"), LocalizedText.Get("WpfSetupGuideView_6B486C02B5"));
            AddTroubleshootingItem(LocalizedText.Get("WpfSetupGuideView_9431CF0D68"), LocalizedText.Get("WpfSetupGuideView_A27ABAB998"));
            AddTroubleshootingItem(LocalizedText.Get("WpfSetupGuideView_A8949C3DDD"), LocalizedText.Get("WpfSetupGuideView_47E5BD1CE2"));
            AddTroubleshootingItem(LocalizedText.Get("WpfSetupGuideView_E40410A52E"), LocalizedText.Format("WpfSetupGuideView_5AB6F64095", "support@helpdesk.example"));
            Button mail = WpfControlPanelTheme.Button(LocalizedText.Get("WpfSetupGuideView_6353F822EA"));
            // The mail subject is percent-encoded with Uri.EscapeDataString so spaces and
            // non-ASCII text survive inside the mailto link.
            mail.Click += delegate { _owner.OpenExternal("mailto:support@helpdesk.example?subject=" + Uri.EscapeDataString(LocalizedText.Get("WpfSetupGuideView_1AFA0ECC5E"))); };
            _content.Children.Add(mail);
            Button back = WpfControlPanelTheme.Button(LocalizedText.Get("WpfSetupGuideView_290ACA51B9"), true);
            // Going through BuildStep resets `_showTroubleshooting`, so this returns to the normal
            // view. Back in the shared row does the same through MoveBack.
            back.Click += delegate { BuildStep(SetupGuideStep.PrintResult); };
            _content.Children.Add(back);
        }

        /// <summary>
        /// Describes the document downloader, with a screenshot capped at 760 by 500, a launch
        /// button and a closing guide item placed after the button.
        /// </summary>
        private void BuildDocumentDownloadStep()
        {
            _heading.Text = LocalizedText.Get("WpfSetupGuideView_31B7842E61");
            _subheading.Text = LocalizedText.Get("WpfSetupGuideView_EFE20BF103");
            AddGuideItem(LocalizedText.Get("WpfSetupGuideView_5334A902DC"), LocalizedText.Get("WpfSetupGuideView_2F4B3DC09F"));
            AddGuideItem(LocalizedText.Get("WpfSetupGuideView_D199F66D2A"), LocalizedText.Get("WpfSetupGuideView_2D15890016"));
            AddImage("FeatureAssets", "FeatureDocumentDownloader.jpg", 760, 500);
            Button launch = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_AB2FEAE6FB"), true);
            launch.Click += delegate
            {
                // The launch is started without awaiting it, and the guide moves on to the
                // agreement step at once, whatever the launch outcome.
                DocumentDownloaderLauncher.LaunchAsync(null);
                BuildStep(SetupGuideStep.Agreement);
            };
            _content.Children.Add(launch);
            AddGuideItem(LocalizedText.Get("WpfSetupGuideView_4512E5BBC9"), LocalizedText.Get("WpfSetupGuideView_BEC4A0AC7E"));
        }

        /// <summary>
        /// Builds the consent page with the checkbox disabled, then starts the server query that
        /// later enables it. Next stays disabled until the server has answered and the box is
        /// ticked.
        /// </summary>
        private void BuildAgreementStep()
        {
            _heading.Text = LocalizedText.Get("WpfSetupGuideView_0CF0AB61C6");
            _subheading.Text = LocalizedText.Get("Eula_Checking");
            AddParagraph(LocalizedText.Get("WpfSetupGuideView_D3D444DA8D"));
            // Opens the terms in a dialog and the privacy page externally. Neither button changes
            // any consent state.
            Button terms = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_7C98120A53"));
            terms.Click += delegate { EulaDialog.Show(_owner); };
            _content.Children.Add(terms);
            Button privacy = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_929EA5F4C8"));
            privacy.Click += delegate { _owner.OpenExternal(SelromexUrls.Privacy); };
            _content.Children.Add(privacy);
            _agreementCheckBox = new CheckBox
            {
                Content = LocalizedText.Get("WpfSetupGuideView_3BAB8FBF34"),
                Margin = new Thickness(0, 24, 0, 8),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = WpfControlPanelTheme.Text,
                IsChecked = false,
                IsEnabled = false
            };
            _agreementCheckBox.Checked += delegate { UpdateButtons(); };
            _agreementCheckBox.Unchecked += delegate { UpdateButtons(); };
            _content.Children.Add(_agreementCheckBox);
            // Both server flags are reset before UpdateButtons, so Next cannot be enabled by an
            // answer from a previous visit to this step.
            _serverEulaChecked = false;
            _serverEulaAgreed = false;
            UpdateButtons();
            // Started without awaiting and tagged with the generation just set by BuildStep. A
            // later BuildStep makes its reply stale.
            CheckAgreementForGuideAsync(_eulaRequestGeneration);
        }

        /// <summary>
        /// Queries the server for the account's consent and updates the checkbox, the subheading
        /// and the server flags. A reply is applied only if the generation is unchanged and the
        /// guide is still on the agreement step. Every exception is kept inside the method.
        /// </summary>
        private async Task CheckAgreementForGuideAsync(int generation)
        {
            _eulaRequestInProgress = true;
            _subheading.Text = LocalizedText.Get("Eula_Checking");
            UpdateButtons();

            try
            {
                // No cancellation token is passed. Leaving the step does not stop the request; the
                // generation check after it discards the result instead.
                SelromexEulaAgreement agreement = await SelromexApiClient.Shared.GetEulaAgreementAsync(CancellationToken.None);
                // For example, if the query started at generation 5 and the user pressed Back
                // meanwhile, BuildStep has raised it to 6, so this returns and the finally block
                // leaves the new page's flags alone.
                if (generation != _eulaRequestGeneration || _step != SetupGuideStep.Agreement)
                {
                    return;
                }

                _serverEulaChecked = true;
                // Consent counts only when the server confirms it and the revision is at least 1.
                // A confirmed revision 0 leads to the consent prompt instead.
                _serverEulaAgreed = agreement.IsConfirmed && agreement.Version >= 1;
                // The checkbox is enabled, and reset to unchecked, even when consent already
                // exists, so the user still has to tick it before Next completes.
                _agreementCheckBox.IsChecked = false;
                _agreementCheckBox.IsEnabled = true;
                if (_serverEulaAgreed)
                {
                    ControlPanelStateStore.ConfirmCurrentAccountEula(agreement);
                    _subheading.Text = LocalizedText.Get("WpfSetupGuideView_664BA78650");
                    // A confirmed revision above 1 also triggers the information dialog about the
                    // newer agreement. Revision 1 does not.
                    if (agreement.Version > 1)
                    {
                        ShowNewerAgreement(agreement);
                    }
                }
                else
                {
                    _subheading.Text = LocalizedText.Get("Eula_ConsentPrompt");
                }
            }
            catch (Exception)
            {
                // On failure the checkbox stays disabled, so Next stays disabled. The retry button
                // offers the only way on.
                if (generation != _eulaRequestGeneration || _step != SetupGuideStep.Agreement)
                {
                    return;
                }

                _serverEulaChecked = false;
                _serverEulaAgreed = false;
                _subheading.Text = LocalizedText.Get("Eula_CheckFailed");
                // The retry button rebuilds the whole step, which starts a fresh query under a new
                // generation.
                AddEulaRetryButton();
            }
            finally
            {
                // Only the request of the current generation may clear the in-progress flag. A
                // stale request finishing late must not unlock Next while a newer request is still
                // running.
                if (generation == _eulaRequestGeneration)
                {
                    _eulaRequestInProgress = false;
                    UpdateButtons();
                }
            }
        }

        /// <summary>
        /// Records the user's consent on the server and completes the guide once the server has
        /// confirmed it. Like CheckAgreementForGuideAsync it is called without await, drops a
        /// result whose generation is no longer current, and keeps its exceptions inside.
        /// </summary>
        private async Task SubmitAgreementForGuideAsync()
        {
            // The generation is read rather than bumped. A BuildStep during the post, such as
            // Back, makes this result stale.
            int generation = _eulaRequestGeneration;
            _eulaRequestInProgress = true;
            UpdateButtons();

            try
            {
                SelromexEulaAgreement agreement = await SelromexApiClient.Shared.PostEulaAgreementAsync(1.0, CancellationToken.None);
                // A stale success is dropped without marking completion, even though the server
                // has already recorded the consent.
                if (generation != _eulaRequestGeneration || _step != SetupGuideStep.Agreement)
                {
                    return;
                }

                // Throws when the server did not confirm a revision of 1 or higher, which is
                // reported like any other failure below.
                ControlPanelStateStore.ConfirmCurrentAccountEula(agreement);
                CompleteGuide();
            }
            catch (Exception)
            {
                // Stale failures are swallowed silently. Current ones show a warning and leave the
                // user on the step with the checkbox still ticked, so Next can be pressed again.
                if (generation != _eulaRequestGeneration || _step != SetupGuideStep.Agreement)
                {
                    return;
                }

                ModernDialog.Warning(_owner, LocalizedText.Get("Eula_SaveTitle"), LocalizedText.Get("Eula_SaveFailed"));
            }
            finally
            {
                if (generation == _eulaRequestGeneration)
                {
                    _eulaRequestInProgress = false;
                    UpdateButtons();
                }
            }
        }

        private void AddEulaRetryButton()
        {
            // Guards against adding the button after the page has changed.
            if (_step != SetupGuideStep.Agreement)
            {
                return;
            }

            Button retry = WpfControlPanelTheme.Button(LocalizedText.Get("Eula_Retry"), true);
            retry.Margin = new Thickness(0, 12, 0, 0);
            retry.Click += delegate { BuildStep(SetupGuideStep.Agreement); };
            _content.Children.Add(retry);
        }

        /// <summary>
        /// Reports the agreement revision and the consent time in the user's local time, using the
        /// current culture's short date and time pattern ("g"). A missing time is shown as "-".
        /// </summary>
        private void ShowNewerAgreement(SelromexEulaAgreement agreement)
        {
            string agreedAt = agreement.AgreedAt.HasValue
                ? agreement.AgreedAt.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                : "-";
            ModernDialog.Information(_owner, LocalizedText.Get("Eula_NewerTitle"),
                LocalizedText.Format("Eula_NewerMessage", agreement.Version, agreedAt));
        }

        /// <summary>
        /// Back does nothing on the first step. From the troubleshooting view it returns to the
        /// normal print-result view instead of the previous step.
        /// </summary>
        private void MoveBack()
        {
            if (_step == SetupGuideStep.MobileApp) return;
            if (_step == SetupGuideStep.PrintResult && _showTroubleshooting)
            {
                BuildStep(SetupGuideStep.PrintResult);
                return;
            }
            // Otherwise it moves to the step whose value is one lower, for example from the
            // agreement back to the download step, or from sign-in back to the mobile guide.
            BuildStep((SetupGuideStep)((int)_step - 1));
        }

        /// <summary>
        /// Next handles the agreement step on its own, refuses to leave sign-in until the user is
        /// signed in, and does nothing on the three steps whose content buttons drive navigation.
        /// All other steps advance by one.
        /// </summary>
        private void MoveNext()
        {
            if (_step == SetupGuideStep.Agreement)
            {
                // Mirrors the enable rule in UpdateButtons. Even if the button were somehow
                // clicked, it does nothing unless the box is ticked, the server has answered and
                // no request is running.
                if (_agreementCheckBox == null || _agreementCheckBox.IsChecked != true || !_serverEulaChecked || _eulaRequestInProgress)
                {
                    return;
                }
                // Existing server consent skips the post and completes directly. Otherwise the
                // consent is posted first, and completion waits for the server's confirmation.
                if (_serverEulaAgreed)
                {
                    CompleteGuide();
                }
                else
                {
                    SubmitAgreementForGuideAsync();
                }
                return;
            }
            if (_step == SetupGuideStep.PcSignIn && !_pcSignedIn) return;
            if (_step == SetupGuideStep.FirstPrint
                || _step == SetupGuideStep.PrintResult
                || _step == SetupGuideStep.DocumentDownload) return;
            BuildStep((SetupGuideStep)((int)_step + 1));
        }

        private void UpdateProgress()
        {
            for (int i = 0; i < _progress.Children.Count; i++)
            {
                TextBlock item = _progress.Children[i] as TextBlock;
                if (item == null) continue;
                // Entries before the current step are marked done, the current one is highlighted,
                // and later ones are muted. With a step value of 3, entries 0 to 2 are done, entry
                // 3 is current and entries 4 to 6 are muted.
                bool current = i == (int)_step;
                bool done = i < (int)_step;
                item.Background = current ? WpfControlPanelTheme.Brush(Color.FromRgb(218, 232, 250)) : Brushes.Transparent;
                item.Foreground = current ? WpfControlPanelTheme.Accent : (done ? WpfControlPanelTheme.Success : WpfControlPanelTheme.Muted);
                item.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        /// <summary>
        /// Recomputes every button from the current step and flags. It is called after each step
        /// build, after checkbox toggles and around each consent request.
        /// </summary>
        private void UpdateButtons()
        {
            _backButton.IsEnabled = _step != SetupGuideStep.MobileApp;
            // Next is collapsed on the first-print, print-result and download steps, where buttons
            // in the content move the guide forward.
            _nextButton.Visibility = _step == SetupGuideStep.FirstPrint
                || _step == SetupGuideStep.PrintResult
                || _step == SetupGuideStep.DocumentDownload ? Visibility.Collapsed : Visibility.Visible;
            _nextButton.Content = _step == SetupGuideStep.Agreement ? LocalizedText.Get("WpfSetupGuideView_02A04F039B") : LocalizedText.Get("WpfSetupGuideView_E572295BB2");
            // By default Next is enabled everywhere except sign-in before the user has signed in.
            _nextButton.IsEnabled = _step != SetupGuideStep.PcSignIn || _pcSignedIn;
            if (_step == SetupGuideStep.Agreement)
            {
                // The agreement step replaces that default with the stricter rule: no request
                // running, the server has answered, and the box is ticked.
                _nextButton.IsEnabled = !_eulaRequestInProgress
                    && _serverEulaChecked
                    && _agreementCheckBox != null
                    && _agreementCheckBox.IsChecked == true;
            }
            // Skip is hidden on the agreement step, since that is where it leads.
            _skipButton.Visibility = _step == SetupGuideStep.Agreement ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Finishes the guide only when the state store holds a confirmed consent for the current
        /// account. Otherwise it returns silently and raises nothing.
        /// </summary>
        private void CompleteGuide()
        {
            if (!ControlPanelStateStore.HasConfirmedCurrentAccountEula())
            {
                return;
            }
            ControlPanelStateStore.MarkSetupGuideCompleted();
            // The success dialog appears only for a user who had not accepted before and when the
            // caller did not ask for silence.
            if (!_agreementAlreadyAccepted && !_suppressCompletionDialog)
            {
                ModernDialog.Success(_owner, LocalizedText.Get("WpfSetupGuideView_B8BFC28F94"), LocalizedText.Get("WpfSetupGuideView_F67FB33155"));
            }
            if (Completed != null) Completed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes a sample text file to a temporary folder, opens it in Notepad and moves to the
        /// print-result step. Any failure shows an error dialog with the exception message, and the
        /// guide stays on the first-print step.
        /// </summary>
        private void OpenSampleInNotepad()
        {
            try
            {
                string folder = Path.Combine(Path.GetTempPath(), "Selromex");
                Directory.CreateDirectory(folder);
                // The file name itself is localized in the current app language. Only the file
                // contents follow the ja/en choice made below.
                string file = Path.Combine(folder, LocalizedText.Get("WpfSetupGuideView_1E0A16A214"));
                // Use the sample in the user's chosen app language (ja / en) rather
                // than the OS display language, defaulting to English.
                bool sampleJapanese = string.Equals(LocalizedText.CurrentUiCulture.TwoLetterISOLanguageName, "ja", StringComparison.OrdinalIgnoreCase);
                // The sample text is built from four resource strings in that culture.
                // File.WriteAllText overwrites any earlier copy of the file.
                CultureInfo sampleCulture = sampleJapanese ? CultureInfo.GetCultureInfo("ja-JP") : CultureInfo.GetCultureInfo("en-US");
                File.WriteAllText(file,
                    LocalizedText.Get("WpfSetupGuideView_D7CF7F484E", sampleCulture) +
                    LocalizedText.Get("WpfSetupGuideView_00648C7338", sampleCulture) +
                    LocalizedText.Get("WpfSetupGuideView_A0C0D38C10", sampleCulture) +
                    LocalizedText.Get("WpfSetupGuideView_BD68A8216F", sampleCulture));
                // The path is quoted so that a temporary folder containing spaces reaches Notepad
                // as one argument.
                ProcessStartInfo info = new ProcessStartInfo("notepad.exe", "\"" + file + "\"");
                info.UseShellExecute = true;
                Process.Start(info);
                // The step changes only after Process.Start has returned without throwing.
                BuildStep(SetupGuideStep.PrintResult);
            }
            catch (Exception ex)
            {
                ModernDialog.Error(_owner, LocalizedText.Get("WpfSetupGuideView_76588F3664"), ex.Message);
            }
        }

        /// <summary>
        /// Adds a wrapping paragraph to the content panel, with the font size shared by the guide
        /// texts.
        /// </summary>
        private void AddParagraph(string text)
        {
            _content.Children.Add(WpfControlPanelTheme.Paragraph(text, false, null, 10, 12.3));
        }

        /// <summary>
        /// Adds a title in a light shaded band, followed by its description. The description's
        /// 12-pixel side margins line it up with the band's inner padding.
        /// </summary>
        private void AddGuideItem(string title, string description)
        {
            Border row = new Border
            {
                Background = WpfControlPanelTheme.Brush(Color.FromRgb(248, 250, 253)),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 2, 0, 5),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            row.Child = new TextBlock { Text = title, FontFamily = new FontFamily("Yu Gothic UI"), FontSize = 13.2, FontWeight = FontWeights.Bold, Foreground = WpfControlPanelTheme.Brush(Color.FromRgb(25, 36, 52)), TextWrapping = TextWrapping.Wrap };
            _content.Children.Add(row);
            _content.Children.Add(new TextBlock { Text = description, FontFamily = new FontFamily("Yu Gothic UI"), FontSize = 12.3, Foreground = WpfControlPanelTheme.Brush(Color.FromRgb(72, 84, 103)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 0, 12, 14) });
        }

        /// <summary>
        /// Same title and description pair as AddGuideItem, but without the band and without
        /// indenting the description.
        /// </summary>
        private void AddTroubleshootingItem(string title, string description)
        {
            _content.Children.Add(new TextBlock { Text = title, FontFamily = new FontFamily("Yu Gothic UI"), FontSize = 13.3, FontWeight = FontWeights.Bold, Foreground = WpfControlPanelTheme.Brush(Color.FromRgb(25, 36, 52)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 5) });
            _content.Children.Add(new TextBlock { Text = description, FontFamily = new FontFamily("Yu Gothic UI"), FontSize = 12.3, Foreground = WpfControlPanelTheme.Brush(Color.FromRgb(72, 84, 103)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
        }

        /// <summary>
        /// Adds a size-capped screenshot with bottom spacing. It adds nothing when the image file
        /// is missing or fails to load.
        /// </summary>
        private void AddImage(string folder, string fileName, double maximumWidth, double maximumHeight)
        {
            Image image = CreateImageElement(folder, fileName, maximumWidth, maximumHeight);
            if (image == null) return;
            image.Margin = new Thickness(0, 0, 0, 18);
            _content.Children.Add(image);
        }

        /// <summary>
        /// Wraps a guide screenshot in a rounded frame with a drop shadow.
        /// </summary>
        private Border CreateFramedImageElement(string folder, string fileName, double maximumWidth, double maximumHeight)
        {
            // Returns null when the image cannot be loaded, and the caller then leaves its column
            // empty.
            Image image = CreateImageElement(folder, fileName, maximumWidth, maximumHeight);
            if (image == null) return null;
            // ClipToBounds on a Border clips to its square bounds, not its rounded corners. The
            // image therefore also gets its own rounded clip of radius 19, matching this border.
            Border imageClip = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(19)
            };
            imageClip.Child = image;
            imageClip.ClipToBounds = true;
            // The clip needs the laid-out size, which is zero until layout. It is set on Loaded
            // and set again on every SizeChanged so it follows the actual size.
            image.Loaded += (_, __) =>
            {
                if (image.ActualWidth > 0 && image.ActualHeight > 0)
                {
                    image.Clip = new RectangleGeometry(new Rect(0, 0, image.ActualWidth, image.ActualHeight), 19.0, 19.0);
                }
            };
            image.SizeChanged += (_, __) =>
            {
                if (image.ActualWidth > 0 && image.ActualHeight > 0)
                {
                    image.Clip = new RectangleGeometry(new Rect(0, 0, image.ActualWidth, image.ActualHeight), 19.0, 19.0);
                }
            };
            // Outer dark frame with a radius of 22 and 5 pixels of padding around the clipped
            // image. The shadow direction of 270 puts a soft shadow just below the frame.
            return new Border
            {
                Background = WpfControlPanelTheme.Brush(Color.FromRgb(64, 68, 76)),
                BorderBrush = WpfControlPanelTheme.Brush(Color.FromRgb(64, 68, 76)),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(22),
                Padding = new Thickness(5),
                Margin = new Thickness(0, 0, 0, 0),
                SnapsToDevicePixels = true,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 14,
                    ShadowDepth = 2,
                    Direction = 270,
                    Opacity = 0.16,
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
                },
                Child = imageClip
            };
        }

        /// <summary>
        /// Loads a bitmap from a folder next to the application's base directory and wraps it in an
        /// Image capped at the given size. Uniform stretch keeps the aspect ratio inside those
        /// limits. A missing file or any load error yields null, so each caller must check for
        /// null.
        /// </summary>
        internal static Image CreateImageElement(string folder, string fileName, double maximumWidth, double maximumHeight)
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, folder, fileName);
                if (!File.Exists(path)) return null;
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards. Freeze makes the bitmap immutable so it can be shared.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(Path.GetFullPath(path));
                bitmap.EndInit();
                bitmap.Freeze();
                return new Image
                {
                    Source = bitmap,
                    MaxWidth = maximumWidth,
                    MaxHeight = maximumHeight,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    SnapsToDevicePixels = true
                };
            }
            catch (Exception) { return null; }
        }
    }
}
