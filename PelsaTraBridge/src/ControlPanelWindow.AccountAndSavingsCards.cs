/*
 * Builds the cards for the control panel's account, sign-out, cancellation, document-downloader,
 * usage and savings pages. Every card comes from WpfControlPanelTheme.CardPanel, and its content
 * is added to the stack panel that CardStack returns for it. The savings and usage cards read
 * shared window state: per-document page counts, per-month page counts, the per-page print cost
 * and a flag telling whether savings data has loaded. Savings are pages times the per-page cost,
 * with negative page counts clamped to zero. Button enabled states and optional buttons are
 * decided when a card is built, so a card shows state changes only after it is built again.
 */
using System.Windows;
using System.Windows.Controls;
using PelsaTra.Core;
using Point = System.Windows.Point;
using WpfControls = System.Windows.Controls;
using WpfFontWeights = System.Windows.FontWeights;
using WpfMedia = System.Windows.Media;
using WpfShapes = System.Windows.Shapes;
using WpfTextAlignment = System.Windows.TextAlignment;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace PelsaTra.VirtualPrinter;

internal sealed partial class ControlPanelWindow : Window
{
    /// <summary>
    /// Builds a card with a description paragraph and then five captioned image showcases, stacked
    /// top to bottom in the order written.
    /// </summary>
    private Border CreateSignedOutFeaturesCard()
    {
        // Each showcase pairs a localized caption with two images.
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_611CFCD654"), LocalizedText.Get("ControlPanelWindow_BAEDA6EBA4"));
        var panel = WpfControlPanelTheme.CardStack(card);
        panel.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_935801822F"), margin: 10, fontSize: 12.3));
        panel.Children.Add(WpfControlPanelTheme.FeatureShowcase(
            LocalizedText.Get("ControlPanelWindow_E3A145E80D"),
            new ShowcaseImageSpec("FeaturePrintDialog.jpg", ShowcaseImageStyle.PlainShadow),
            new ShowcaseImageSpec("FeatureWorkflowIllustration.jpg", ShowcaseImageStyle.RoundedShadow)));
        panel.Children.Add(WpfControlPanelTheme.FeatureShowcase(
            LocalizedText.Get("ControlPanelWindow_0B62A0DE4A"),
            new ShowcaseImageSpec("FeaturePrintedDocument.jpg", ShowcaseImageStyle.TabletFramedShadow),
            new ShowcaseImageSpec("FeatureHandwrittenDocument.jpg", ShowcaseImageStyle.TabletFramedShadow)));
        panel.Children.Add(WpfControlPanelTheme.FeatureShowcase(
            LocalizedText.Get("ControlPanelWindow_39A7EBE133"),
            new ShowcaseImageSpec("FeatureDocumentDownloader.jpg", ShowcaseImageStyle.RoundedShadow),
            new ShowcaseImageSpec("FeaturePdfExport.jpg", ShowcaseImageStyle.PlainShadow)));
        panel.Children.Add(WpfControlPanelTheme.FeatureShowcase(
            LocalizedText.Get("ControlPanelWindow_02B8D03CB9"),
            new ShowcaseImageSpec("FeatureAddNotePageMenu.jpg", ShowcaseImageStyle.Default),
            new ShowcaseImageSpec("FeatureMemoPage.jpg", ShowcaseImageStyle.TabletFramedShadow)));
        panel.Children.Add(WpfControlPanelTheme.FeatureShowcase(
            LocalizedText.Get("ControlPanelWindow_4567192192"),
            new ShowcaseImageSpec("FeatureAddImagePageMenu.jpg", ShowcaseImageStyle.Default),
            new ShowcaseImageSpec("FeaturePhotoPage.jpg", ShowcaseImageStyle.TabletFramedShadow)));
        return card;
    }

    /// <summary>
    /// The showIllustration flag only decides whether the screenshot is added; the paragraph and
    /// the open button are always present.
    /// </summary>
    private Border CreateDocumentDownloaderCard(bool showIllustration)
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_AE738BF912"), LocalizedText.Get("ControlPanelWindow_DC7EBB660F"));
        var panel = WpfControlPanelTheme.CardStack(card);
        panel.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_77E180406F"), margin: 10, fontSize: 12.3));
        if (showIllustration)
        {
            var illustration = WpfControlPanelTheme.Screenshot("FeatureAssets", "FeatureDocumentDownloader.jpg");
            // Screenshot can return null, and then the card is built without an image.
            if (illustration is not null)
            {
                panel.Children.Add(illustration);
            }
        }
        var openButton = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_AB2FEAE6FB"), primary: true, width: 310);
        // The button is enabled only while signed in and while the free trial has not expired. The
        // value is read once here, so the button keeps this state until the card is rebuilt.
        openButton.IsEnabled = _state.IsSignedIn && !_state.IsFreeTrialExpired;
        // The launch task is started but not awaited, so the click handler returns at once.
        openButton.Click += (_, _) => DocumentDownloaderLauncher.LaunchAsync();
        panel.Children.Add(openButton);
        return card;
    }
    /// <summary>
    /// The summary and signed-in variants share one layout and differ only in title and heading
    /// level (H2 here, H1 for the signed-in card).
    /// </summary>
    private Border CreateAccountSummaryCard()
    {
        return CreateAccountCard(LocalizedText.Get("ControlPanelWindow_437CD790C9"), WpfCardLevel.H2);
    }

    private Border CreateSignedInAccountCard()
    {
        return CreateAccountCard(LocalizedText.Get("ControlPanelWindow_F8A6EE2E75"), WpfCardLevel.H1);
    }

    /// <summary>
    /// Lays out a provider logo with a bold status line, then a large account icon with the email
    /// address, then a button that opens the external account page. A fourth EULA button is added
    /// only when it is needed.
    /// </summary>
    private Border CreateAccountCard(string title, WpfCardLevel level)
    {
        var card = WpfControlPanelTheme.CardPanel(title, LocalizedText.Get("ControlPanelWindow_ED023B4CAA"), level);
        var panel = WpfControlPanelTheme.CardStack(card);

        var accountGrid = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        // The columns are the 26-unit logo, an 8-unit gap and then the status text in the
        // remaining width. The fixed gap column keeps the text in the same place whether or not a
        // logo is present.
        accountGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        accountGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        accountGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // LoadImage may return null; column 0 then stays empty, and the status text stays in
        // column 2.
        var appleLogo = WpfControlPanelTheme.LoadImage("AccountAssets", "AppleAccountProvider.png", 26, 26);
        if (appleLogo is not null)
        {
            Grid.SetColumn(appleLogo, 0);
            accountGrid.Children.Add(appleLogo);
        }
        var accountStatus = WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_3F34ADDD2A"), bold: true, fontSize: 13.3);
        accountStatus.VerticalAlignment = WpfVerticalAlignment.Center;
        Grid.SetColumn(accountStatus, 2);
        accountGrid.Children.Add(accountStatus);
        panel.Children.Add(accountGrid);

        var emailGrid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        // This is the same three-column pattern at a larger scale: a 50-unit icon, a 16-unit gap,
        // and the email in the remaining width, wrapping when the address is long.
        emailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
        emailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        emailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var accountIcon = WpfControlPanelTheme.WpfMaterialIcon(MaterialNavIcon.AccountCircle, WpfControlPanelTheme.Muted, 50);
        Grid.SetColumn(accountIcon, 0);
        emailGrid.Children.Add(accountIcon);
        // A null, empty or whitespace-only email falls back to a localized placeholder, so the row
        // is never blank.
        var email = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(_state.Email) ? LocalizedText.Get("ControlPanelWindow_6431442A51") : _state.Email,
            FontFamily = new WpfMedia.FontFamily("Yu Gothic UI"),
            FontSize = 25.6,
            FontWeight = WpfFontWeights.Bold,
            Foreground = WpfControlPanelTheme.Text,
            TextWrapping = WpfTextWrapping.Wrap,
            VerticalAlignment = WpfVerticalAlignment.Center
        };
        Grid.SetColumn(email, 2);
        emailGrid.Children.Add(email);
        panel.Children.Add(emailGrid);
        var accountPageButton = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_2F266FD488"), width: 240);
        accountPageButton.Click += (_, _) => OpenExternal("https://account.apple.com/");
        panel.Children.Add(accountPageButton);

        // This check runs each time the card is built. Once the current account's EULA is
        // confirmed, the next rebuild leaves this button out.
        if (!ControlPanelStateStore.HasConfirmedCurrentAccountEula())
        {
            var eulaButton = WpfControlPanelTheme.Button(LocalizedText.Get("Eula_OpenCheck"), width: 280);
            eulaButton.Click += (_, _) => CheckEulaAfterSignInAsync();
            panel.Children.Add(eulaButton);
        }

        return card;
    }
    private Border CreateSignOutCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_F966C9848F"), LocalizedText.Get("ControlPanelWindow_D78B67D17F"));
        // The card title and the button label use the same localized key.
        var button = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_F966C9848F"), width: 280);
        button.Click += (_, _) => SignOut();
        WpfControlPanelTheme.CardStack(card).Children.Add(button);
        return card;
    }

    private Border CreateCancellationCard()
    {
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_F1F2DACF96"), LocalizedText.Get("ControlPanelWindow_46C6D343B0"));
        var panel = WpfControlPanelTheme.CardStack(card);
        panel.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_AFDC68CE99"), bold: true, color: WpfControlPanelTheme.Warning, margin: 10, fontSize: 12.3));
        panel.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_AF70891434"), bold: true, margin: 10, fontSize: 12.3));
        var button = WpfControlPanelTheme.Button(LocalizedText.Get("ControlPanelWindow_F1F2DACF96"), danger: true, width: 280);
        // The button itself is passed to WithdrawAsync, and the handler awaits that call inside an
        // async lambda.
        button.Click += async (_, _) => await WithdrawAsync(button);
        panel.Children.Add(button);
        return card;
    }
    /// <summary>
    /// Shows the lifetime savings total. The monthly trend chart is added only when
    /// includeMonthlyChart is true.
    /// </summary>
    private Border CreateSavingsCard(bool includeMonthlyChart = false)
    {
        // Sums every document's page count, treating negatives as zero. For example, counts 12, -3
        // and 5 give 17 pages, and at a cost of 10 per page the savings shown are 170.
        var totalPages = _serverDocumentPageCounts.Values.Sum(value => Math.Max(0, value));
        var savings = totalPages * _printCostPerPage;
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_7667692817"), LocalizedText.Get("ControlPanelWindow_E5550BB130"));
        var panel = WpfControlPanelTheme.CardStack(card);
        panel.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_64AAC3317A"), bold: true, margin: 12, fontSize: 13.6));
        panel.Children.Add(new TextBlock
        {
            Text = LocalizedText.Format("ControlPanelWindow_3DE6EB4D4C", LocaleMarketProfiles.FormatCurrency(savings)),
            Margin = new Thickness(0, 4, 0, 0),
            FontFamily = new WpfMedia.FontFamily("Yu Gothic UI"),
            FontSize = 29.3,
            FontWeight = WpfFontWeights.Bold,
            Foreground = WpfControlPanelTheme.Accent
        });
        panel.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Format("ControlPanelWindow_4EB385E58F", totalPages), margin: 4, fontSize: 13.3));
        if (includeMonthlyChart)
        {
            panel.Children.Add(CreateMonthlySavingsTrend());
        }

        return card;
    }
    /// <summary>
    /// Draws the monthly savings trend. A fixed axis-label column sits on the left, and a
    /// horizontally scrollable canvas holds one point per month, from the earliest recorded month
    /// through the current one.
    /// </summary>
    private UIElement CreateMonthlySavingsTrend()
    {
        var content = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
        content.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("Savings_TrendTitle"), bold: true, fontSize: 15));

        // With no monthly data, the title is followed by either a loading message or a no-data
        // message, chosen by whether savings data has finished loading.
        if (_monthlySavingsPageCounts.Count == 0)
        {
            content.Children.Add(WpfControlPanelTheme.Paragraph(
                LocalizedText.Get(_savingsDataLoaded ? "Savings_NoMonthlyData" : "Savings_Loading"),
                margin: 8,
                fontSize: 12.3));
            return content;
        }

        var now = DateTime.Now;
        var current = new DateTime(now.Year, now.Month, 1);
        // Months after the current one are ignored. If every key lies in the future,
        // DefaultIfEmpty turns the chart into a single point for the current month.
        var firstMonth = _monthlySavingsPageCounts.Keys.Where(month => month <= current).DefaultIfEmpty(current).Min();
        // Counts the months inclusively. For example, November of one year through February of the
        // next gives 1 × 12 + 2 - 11 + 1 = 4 months.
        var monthCount = (current.Year - firstMonth.Year) * 12 + current.Month - firstMonth.Month + 1;
        var values = new decimal[monthCount];
        for (var i = 0; i < monthCount; i++)
        {
            var month = firstMonth.AddMonths(i);
            // A month without an entry keeps the array default of zero and is drawn on the
            // baseline. A key matches only when it equals the generated month value exactly.
            if (_monthlySavingsPageCounts.TryGetValue(month, out var pages))
            {
                values[i] = Math.Max(0, pages) * _printCostPerPage;
            }
        }

        // The vertical layout uses a 13-unit top margin and 158 units of plot. Month labels sit at
        // 180 inside the 203-unit canvas.
        const double totalPlotHeight = 158;
        // Each month takes a 58-unit slot, plus 16 units of padding overall, so 4 months need 248
        // units. Anything wider than the view is reached by scrolling.
        var plotWidth = monthCount * 58.0 + 16;
        // Because the step is rounded up from a quarter of the highest value, four steps reach at
        // least that value, and no point rises above the top gridline.
        var axisStep = GetSavingsAxisStep(values.Max());
        var axisMaximum = axisStep * 4;
        var plot = new Canvas { Width = plotWidth, Height = 203, Background = WpfMedia.Brushes.Transparent, ClipToBounds = true };
        // The axis labels sit in a separate canvas outside the scroll viewer, so they stay in view
        // while the plot scrolls.
        var labels = new Canvas { Width = 83, Height = 203 };
        for (var index = 0; index <= 4; index++)
        {
            // Index 0 is the baseline at y 171 and index 4 is the top at y 13, with gridlines 39.5
            // units apart.
            var y = 13 + totalPlotHeight * (4 - index) / 4.0;
            var gridline = new WpfShapes.Line { X1 = 0, Y1 = y, X2 = plotWidth, Y2 = y, Stroke = WpfControlPanelTheme.Border, StrokeThickness = 0.8 };
            plot.Children.Add(gridline);
            var label = new TextBlock { Text = LocaleMarketProfiles.FormatCurrency(axisStep * index), Width = 80, TextAlignment = WpfTextAlignment.Right, FontSize = 10.2, Foreground = WpfControlPanelTheme.Muted };
            // Moving the label up by 8 roughly centres its text on the gridline.
            Canvas.SetTop(label, y - 8);
            labels.Children.Add(label);
        }

        var points = new List<Point>(monthCount);
        for (var i = 0; i < monthCount; i++)
        {
            var month = firstMonth.AddMonths(i);
            // The first point sits at x 29, the centre of its 58-unit slot. Its month label spans
            // the whole slot, starting at x - 29.
            var x = 29 + i * 58.0;
            // Each value is scaled against axisMaximum. With a maximum of 800, a saving of 200
            // lands at 13 + 158 × 0.75 = 131.5.
            var y = 13 + totalPlotHeight * (1 - (double)(values[i] / axisMaximum));
            points.Add(new Point(x, y));

            var label = new TextBlock { Text = FormatSavingsChartMonth(month), Width = 58, TextAlignment = WpfTextAlignment.Center, FontSize = 10, Foreground = WpfControlPanelTheme.Muted };
            Canvas.SetLeft(label, x - 29);
            Canvas.SetTop(label, totalPlotHeight + 22);
            plot.Children.Add(label);
        }

        // A solid line joins every month except the latest. This needs at least three points, so
        // that the solid part has two.
        if (points.Count > 2)
        {
            var historicalLine = new WpfShapes.Polyline
            {
                Points = new WpfMedia.PointCollection(points.Take(points.Count - 1)),
                Stroke = WpfControlPanelTheme.Accent,
                StrokeThickness = 2.6,
                StrokeLineJoin = WpfMedia.PenLineJoin.Round
            };
            plot.Children.Add(historicalLine);
        }

        // The segment into the current month is dashed and drawn on its own. With exactly two
        // points it is the only line, and a single month gets just its marker.
        if (points.Count > 1)
        {
            var previous = points[points.Count - 2];
            var latest = points[points.Count - 1];
            var currentLine = new WpfShapes.Line
            {
                X1 = previous.X,
                Y1 = previous.Y,
                X2 = latest.X,
                Y2 = latest.Y,
                Stroke = WpfControlPanelTheme.Accent,
                StrokeThickness = 2.6,
                StrokeDashArray = new WpfMedia.DoubleCollection { 3, 2 },
                StrokeDashCap = WpfMedia.PenLineCap.Round,
                StrokeStartLineCap = WpfMedia.PenLineCap.Round,
                StrokeEndLineCap = WpfMedia.PenLineCap.Round
            };
            plot.Children.Add(currentLine);
        }

        // Markers are added after the lines so they are drawn on top of them.
        for (var i = 0; i < monthCount; i++)
        {
            var month = firstMonth.AddMonths(i);
            var point = points[i];
            // The tooltip shows the month, the raw page count (zero when the month has no entry)
            // and the clamped savings value.
            var marker = new WpfShapes.Ellipse
            {
                Width = 6.5,
                Height = 6.5,
                Fill = WpfControlPanelTheme.Accent,
                Stroke = WpfMedia.Brushes.White,
                StrokeThickness = 1,
                ToolTip = LocalizedText.Format("Savings_MonthTooltip", month.ToString("Y", LocalizedText.CurrentUiCulture), _monthlySavingsPageCounts.TryGetValue(month, out var pages) ? pages : 0, LocaleMarketProfiles.FormatCurrency(values[i]))
            };
            // Offsetting by half of the 6.5-unit size centres each marker on its point.
            Canvas.SetLeft(marker, point.X - marker.Width / 2);
            Canvas.SetTop(marker, point.Y - marker.Height / 2);
            plot.Children.Add(marker);
        }

        // The height is 158 + 65 = 223, which is 20 more than the canvas. Vertical scrolling is
        // disabled, so only horizontal overflow scrolls.
        var plotScrollViewer = new ScrollViewer
        {
            Content = plot,
            Height = totalPlotHeight + 65,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.HorizontalOnly,
            Focusable = false
        };
        // Once the viewer is laid out, it scrolls to the far right so the latest months show
        // first.
        plotScrollViewer.Loaded += (_, _) => plotScrollViewer.ScrollToHorizontalOffset(plotScrollViewer.ScrollableWidth);
        var layout = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(83) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(labels, 0);
        Grid.SetColumn(plotScrollViewer, 1);
        layout.Children.Add(labels);
        layout.Children.Add(plotScrollViewer);
        content.Children.Add(layout);

        return content;
    }
    /// <summary>
    /// Picks a year-first or month-first numeric label by comparing where 'y' and 'M' first appear
    /// in the culture's year-month pattern. If either letter is missing, it uses month first. In
    /// these custom formats '/' is replaced by the culture's date separator.
    /// </summary>
    private static string FormatSavingsChartMonth(DateTime month)
    {
        var culture = LocalizedText.CurrentUiCulture;
        var pattern = culture.DateTimeFormat.YearMonthPattern;
        var yearIndex = pattern.IndexOf('y');
        var monthIndex = pattern.IndexOf('M');
        var yearFirst = yearIndex >= 0 && monthIndex >= 0 && yearIndex < monthIndex;
        return month.ToString(yearFirst ? "yyyy/MM" : "MM/yyyy", culture);
    }

    /// <summary>
    /// Rounds a quarter of the highest value up to 1, 2 or 5 times a power of ten. For example, 730
    /// gives a raw step of 182.5, a magnitude of 100 and a normalized value of 1.825, so the step
    /// is 200 and the axis tops out at 800.
    /// </summary>
    private static decimal GetSavingsAxisStep(decimal highest)
    {
        if (highest <= 0)
        {
            // When nothing has been saved, the locale's price step is used, but never less than
            // 0.01. This keeps the axis maximum above zero, so the later division by it is
            // defined.
            return Math.Max(LocaleMarketProfiles.Current.PrintCostStep, 0.01m);
        }

        var rawStep = (double)(highest / 4);
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
        var normalized = rawStep / magnitude;
        // The boundaries are inclusive: a normalized 5.0 stays 5, while 5.01 becomes 10, which is
        // the next power of ten.
        var niceNormalized = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
        return (decimal)(niceNormalized * magnitude);
    }

    /// <summary>
    /// Returns null when none of the last six months has data, so callers must handle the case
    /// where there is no card.
    /// </summary>
    private Border? CreateMonthlySavingsCards()
    {
        var today = DateTime.Today;
        var current = new DateTime(today.Year, today.Month, 1);
        // Offsets 0 to 5 count backwards from the current month, so tiles appear newest first.
        // Months without data are skipped rather than shown as zero.
        var months = Enumerable.Range(0, 6).Select(offset => current.AddMonths(-offset)).Where(month => _monthlySavingsPageCounts.ContainsKey(month)).ToArray();
        if (months.Length == 0)
        {
            return null;
        }

        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("Savings_MonthCardsTitle"), LocalizedText.Get("Savings_MonthCardsDescription"));
        var content = WpfControlPanelTheme.CardStack(card);
        // Shows two tiles per row. The -5 side margins cancel each tile's 5-unit margin, so the
        // tile edges line up with the rest of the card content.
        var grid = new WpfControls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(-5, 3, -5, 0) };
        foreach (var month in months)
        {
            // Negative page counts are clamped to zero, as in the total and the chart.
            var pages = Math.Max(0, _monthlySavingsPageCounts[month]);
            var savings = pages * _printCostPerPage;
            var item = new StackPanel();
            item.Children.Add(new TextBlock { Text = month.ToString("Y", LocalizedText.CurrentUiCulture), FontSize = 13, FontWeight = WpfFontWeights.SemiBold, Foreground = WpfControlPanelTheme.Text, TextWrapping = WpfTextWrapping.Wrap });
            item.Children.Add(new TextBlock { Text = LocaleMarketProfiles.FormatCurrency(savings), FontSize = 19, FontWeight = WpfFontWeights.Bold, Foreground = WpfControlPanelTheme.Accent, Margin = new Thickness(0, 9, 0, 2) });
            item.Children.Add(new TextBlock { Text = LocalizedText.Format("Savings_MonthPages", pages), FontSize = 12, Foreground = WpfControlPanelTheme.Muted });
            // The current month's tile uses the H1 card background, setting it apart from earlier
            // months.
            grid.Children.Add(new Border
            {
                Background = month == current ? WpfControlPanelTheme.H1Card : WpfControlPanelTheme.Card,
                BorderBrush = WpfControlPanelTheme.Border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(5),
                Padding = new Thickness(12, 10, 8, 13),
                Child = item
            });
        }
        content.Children.Add(grid);
        return card;
    }
    /// <summary>
    /// Uses the same clamped total as the savings card, shown as a large page count followed by a
    /// sentence giving the unit price and the resulting savings.
    /// </summary>
    private Border CreateUsageSummaryCard()
    {
        var totalPages = _serverDocumentPageCounts.Values.Sum(value => Math.Max(0, value));
        var savings = totalPages * _printCostPerPage;
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_AB72C3268A"), LocalizedText.Get("ControlPanelWindow_984061F996"), WpfCardLevel.H1);
        var panel = WpfControlPanelTheme.CardStack(card);
        panel.Children.Add(new TextBlock
        {
            Text = LocalizedText.Format("ControlPanelWindow_01787CD67C", totalPages),
            Margin = new Thickness(0, 12, 0, 0),
            FontSize = 32,
            FontWeight = WpfFontWeights.Bold,
            Foreground = WpfControlPanelTheme.Accent
        });
        panel.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Format("ControlPanelWindow_A6BD1DBEF1", LocaleMarketProfiles.FormatCurrency(_printCostPerPage), LocaleMarketProfiles.FormatCurrency(savings)), margin: 10, fontSize: 12.3));
        return card;
    }
    private Border CreateUsageCalculationCard()
    {
        // The description is formatted with the locale's default per-page cost, not with the
        // currently configured _printCostPerPage.
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("ControlPanelWindow_455D7C4E79"), LocalizedText.Format("ControlPanelWindow_2CC02CA01F", LocaleMarketProfiles.FormatCurrency(LocaleMarketProfiles.Current.DefaultPrintCostPerPage)));
        var panel = WpfControlPanelTheme.CardStack(card);
        panel.Children.Add(WpfControlPanelTheme.Paragraph(LocalizedText.Get("ControlPanelWindow_44322BB12F"), margin: 10, fontSize: 12.3));
        panel.Children.Add(CreateSavingsUnitPriceEditor());
        return card;
    }
}
