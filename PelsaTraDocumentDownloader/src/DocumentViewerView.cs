/*
 * Shows one document's pages in a virtualized WPF list, loading a preview image first and then a
 * full rasterized render, only for pages near the viewport. Scroll and resize events are debounced
 * by two dispatcher timers. The timers lead to UpdateDesiredRange, which finds a page window from
 * precomputed page positions and calls PumpRenders. PumpRenders starts a bounded number of async
 * loads, and each load calls PumpRenders again on the dispatcher when it ends, so the queue drains
 * one completion at a time. A generation counter and a per-document cancellation source let a
 * refresh discard work still running for the old page list. An LRU list limits how many pages keep
 * an image, and PDF export stops new page work while it runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using PelsaTra.VirtualPrinter.Shared;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// The owner must dispose it to cancel background work and release the rasterizer. BackRequested
/// asks the host to leave the view and is also raised when the first load fails.
/// </summary>
internal sealed class DocumentViewerView : UserControl, IDisposable
{
    /// <summary>
    /// Caps on concurrent preview loads and full renders, counted through the sizes of
    /// _previewLoading and _rendering.
    /// </summary>
    private const int MaxConcurrentPreviewLoads = 4;
    private const int MaxConcurrentRenders = 2;
    /// <summary>
    /// Base number of pages that may hold an image at once. TouchRendered raises this limit to the
    /// size of the desired range when that range is larger.
    /// </summary>
    private const int MaxRenderedPages = 12;
    /// <summary>
    /// Margins in device-independent units around each page surface. The horizontal margin is taken
    /// off twice from the viewport width to get the render width.
    /// </summary>
    private const double HorizontalPageMargin = 18;
    private const double VerticalPageMargin = 12;

    private readonly string _documentId;
    private readonly string _initialTitle;
    /// <summary>
    /// Used by the first PrepareDocument call. If a preview is given, it becomes page 0's image
    /// before any load finishes.
    /// </summary>
    private readonly DocumentProperty _initialProperty;
    private readonly ImageSource? _initialPreview;
    private readonly DocumentServerService _server = new();
    private readonly ViewerPageRasterizer _rasterizer = new();
    private readonly DispatcherTimer _viewportTimer;
    private readonly DispatcherTimer _resizeSettledTimer;
    /// <summary>
    /// The ListBox's item source. An index here equals an index into SortedPages, and the async
    /// loaders rely on that match.
    /// </summary>
    private readonly ObservableCollection<PageViewModel> _pages = new();
    private readonly ListBox _list = new();
    private readonly TextBlock _title = new();
    private readonly TextBlock _meta = new();
    private readonly Button _backButton = new();
    private readonly Button _updateButton = new();
    private readonly Button _downloadButton = new();
    private readonly Grid _overlay = new();
    private readonly TextBlock _overlayText = new();
    private readonly ProgressBar _progress = new();
    /// <summary>
    /// Covers refresh and export for the view's whole life. _documentCancellation below covers page
    /// work for one document and is replaced on a full refresh.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Per-page sets keyed by page index: a preview load is running; a preview load has ended, with
    /// or without success; a render is running; a render threw. A full refresh clears all four
    /// sets.
    /// </summary>
    private readonly HashSet<int> _previewLoading = new();
    private readonly HashSet<int> _previewAttempted = new();
    private readonly HashSet<int> _rendering = new();
    private readonly HashSet<int> _renderFailed = new();
    /// <summary>
    /// Pages that hold an image, oldest touch first. The node map lets TouchRendered move a page to
    /// the end without scanning the list.
    /// </summary>
    private readonly LinkedList<int> _renderLru = new();
    private readonly Dictionary<int, LinkedListNode<int>> _renderLruNodes = new();

    private DownloadedDocument? _document;
    private ScrollViewer? _scrollViewer;
    private SmoothScrollController? _smoothScroll;
    /// <summary>
    /// Estimated page tops and heights in rounded DIPs, built from aspect ratios instead of
    /// realized containers. Range lookups therefore work for pages whose containers don't exist
    /// yet.
    /// </summary>
    private int[] _pageTops = Array.Empty<int>();
    private int[] _pageHeights = Array.Empty<int>();
    private int _contentHeight;
    private CancellationTokenSource _documentCancellation = new();
    /// <summary>
    /// Inclusive page window to load. (0, -1) is empty, so PumpRenders returns at once until
    /// UpdateDesiredRange sets a window.
    /// </summary>
    private (int Start, int End) _desired = (0, -1);
    /// <summary>
    /// Render width in physical pixels, display DPI and content width in DIPs. These defaults apply
    /// until CommitViewportWidth measures the real viewport.
    /// </summary>
    private int _stableTargetPixelWidth = 900;
    private int _stableDisplayDpi = 96;
    private double _stableContentDipWidth = 900;
    private bool _disposed;
    private bool _exporting;
    private bool _refreshing;
    private bool _lastRefreshFailed;
    /// <summary>
    /// Incremented on each full refresh. Async callbacks capture it and drop their results when it
    /// no longer matches.
    /// </summary>
    private int _documentGeneration;

    public DocumentViewerView(
        string documentId,
        string title,
        DocumentProperty property,
        ImageSource? initialPreview)
    {
        _documentId = documentId;
        _initialTitle = title;
        _initialProperty = property;
        _initialPreview = initialPreview;
        Background = WpfTheme.Window;
        // Each ScrollChanged restarts this timer, so UpdateDesiredRange runs once scrolling has
        // been quiet for 40 ms rather than on every scroll event.
        _viewportTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(40),
        };
        _viewportTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire only once per restart.
            _viewportTimer.Stop();
            UpdateDesiredRange();
        };
        // Waits 230 ms after the last SizeChanged, so a drag-resize commits a new width, and
        // triggers re-renders, only once it settles.
        _resizeSettledTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(230),
        };
        _resizeSettledTimer.Tick += (_, _) =>
        {
            _resizeSettledTimer.Stop();
            CommitViewportWidth();
            UpdateDesiredRange();
            PumpRenders();
        };
        BuildUi();
        Loaded += OnLoaded;
        SizeChanged += (_, _) =>
        {
            _resizeSettledTimer.Stop();
            _resizeSettledTimer.Start();
        };
    }

    public event EventHandler? BackRequested;

    /// <summary>
    /// Builds a two-row grid: a toolbar with back, title and action columns, then the page list.
    /// The overlay spans both rows and is added last, so it draws over both.
    /// </summary>
    private void BuildUi()
    {
        var root = new Grid { Background = WpfTheme.Window };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var toolbar = new Grid
        {
            Background = WpfTheme.Header,
            Margin = new Thickness(0),
        };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _backButton.Content = LocalizedText.Get("DocumentViewerView_C6F704D7E2");
        _backButton.Style = WpfTheme.CreateButtonStyle();
        _backButton.Margin = new Thickness(HorizontalPageMargin, 14, 14, 14);
        _backButton.VerticalAlignment = VerticalAlignment.Top;
        _backButton.ToolTip = LocalizedText.Get("DocumentViewerView_7FCED82375");
        _backButton.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        toolbar.Children.Add(_backButton);

        var titlePanel = new StackPanel { Margin = new Thickness(0, 13, HorizontalPageMargin, 11), VerticalAlignment = VerticalAlignment.Center };
        _title.Text = _initialTitle;
        _title.Foreground = WpfTheme.Text;
        _title.FontSize = 18;
        _title.FontWeight = FontWeights.SemiBold;
        _title.TextTrimming = TextTrimming.CharacterEllipsis;
        _meta.Text = LocalizedText.Get("DocumentViewerView_1AB5F0A7A7");
        _meta.Foreground = WpfTheme.Muted;
        _meta.FontSize = 11.5;
        _meta.Margin = new Thickness(0, 3, 0, 0);
        titlePanel.Children.Add(_title);
        titlePanel.Children.Add(_meta);
        Grid.SetColumn(titlePanel, 1);
        toolbar.Children.Add(titlePanel);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(14, 14, HorizontalPageMargin, 14) };
        _updateButton.Content = LocalizedText.Get("DocumentViewerView_3D297F6EAE");
        _updateButton.Style = WpfTheme.CreateButtonStyle();
        _updateButton.Margin = new Thickness(0, 0, 8, 0);
        // Update and Download stay disabled until LoadDocumentImmediately has prepared a document.
        _updateButton.IsEnabled = false;
        _updateButton.ToolTip = LocalizedText.Get("DocumentViewerView_EE08E7EAA2");
        _updateButton.Click += async (_, _) => await RefreshDocumentAsync();
        actions.Children.Add(_updateButton);
        _downloadButton.Content = LocalizedText.Get("DocumentViewerView_691C533590");
        _downloadButton.Style = WpfTheme.CreateButtonStyle(accent: true);
        _downloadButton.IsEnabled = false;
        _downloadButton.ToolTip = LocalizedText.Get("DocumentViewerView_A5E501F23D");
        _downloadButton.Click += async (_, _) => await SavePdfAsync();
        actions.Children.Add(_downloadButton);
        Grid.SetColumn(actions, 2);
        toolbar.Children.Add(actions);
        Grid.SetRow(toolbar, 0);
        root.Children.Add(toolbar);

        _list.Background = WpfTheme.Window;
        _list.BorderThickness = new Thickness(0);
        _list.Padding = new Thickness(0, 6, 0, 6);
        _list.ItemsSource = _pages;
        _list.ItemContainerStyle = WpfTheme.CreateBareListBoxItemStyle();
        // Recycling virtualization keeps only containers near the viewport alive. A cache length
        // of 2 pages keeps some neighbours realized for GetRenderTarget to measure.
        ScrollViewer.SetCanContentScroll(_list, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(_list, ScrollBarVisibility.Visible);
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(_list, ScrollUnit.Item);
        VirtualizingPanel.SetCacheLength(_list, new VirtualizationCacheLength(2));
        VirtualizingPanel.SetCacheLengthUnit(_list, VirtualizationCacheLengthUnit.Page);
        // Each item is a PageSurfaceControl bound to the model's Source, AspectRatio and
        // StatusText. Setting those properties on a PageViewModel updates the visible page.
        var template = new DataTemplate(typeof(PageViewModel));
        var surface = new FrameworkElementFactory(typeof(PageSurfaceControl));
        surface.SetValue(FrameworkElement.MarginProperty, new Thickness(HorizontalPageMargin, VerticalPageMargin, HorizontalPageMargin, VerticalPageMargin));
        surface.SetBinding(PageSurfaceControl.SourceProperty, new System.Windows.Data.Binding("Source"));
        surface.SetBinding(PageSurfaceControl.AspectRatioProperty, new System.Windows.Data.Binding("AspectRatio"));
        surface.SetBinding(PageSurfaceControl.StatusTextProperty, new System.Windows.Data.Binding("StatusText"));
        template.VisualTree = surface;
        _list.ItemTemplate = template;
        Grid.SetRow(_list, 1);
        root.Children.Add(_list);

        _overlay.Visibility = Visibility.Collapsed;
        // An alpha of 238 out of 255 makes the overlay nearly opaque in the window colour.
        _overlay.Background = new SolidColorBrush(Color.FromArgb(238, WpfTheme.WindowColor.R, WpfTheme.WindowColor.G, WpfTheme.WindowColor.B));
        var overlayPanel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Width = 420 };
        _overlayText.Foreground = WpfTheme.Text;
        _overlayText.FontSize = 15;
        _overlayText.FontWeight = FontWeights.SemiBold;
        _overlayText.TextAlignment = TextAlignment.Center;
        _overlayText.Margin = new Thickness(0, 0, 0, 14);
        _progress.Height = 7;
        _progress.Minimum = 0;
        _progress.Maximum = 1;
        overlayPanel.Children.Add(_overlayText);
        overlayPanel.Children.Add(_progress);
        _overlay.Children.Add(overlayPanel);
        Grid.SetRowSpan(_overlay, 2);
        root.Children.Add(_overlay);

        Content = root;
    }

    /// <summary>
    /// An async void handler. Any exception is caught here, so a failed load shows a warning and
    /// raises BackRequested instead of reaching the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            LoadDocumentImmediately();
            // Queued at Loaded priority so the ListBox template, and the ScrollViewer inside it,
            // exist before the search.
            await Dispatcher.InvokeAsync(AttachScrollViewer, DispatcherPriority.Loaded);
            // The order matters: the width sets page heights, the heights set the desired range,
            // and the range drives PumpRenders.
            CommitViewportWidth();
            UpdateDesiredRange();
            PumpRenders();
        }
        catch (Exception ex)
        {
            ModernDialog.Warning(Window.GetWindow(this), LocalizedText.Get("DocumentViewerView_2C94147465"), ex.Message);
            BackRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void LoadDocumentImmediately()
    {
        // Runs synchronously on the UI thread. The title falls back to the constructor's title
        // when the prepared property has none.
        _document = _server.PrepareDocument(_documentId, _initialProperty);
        _title.Text = string.IsNullOrWhiteSpace(_document.Property.Title) ? _initialTitle : _document.Property.Title;
        _meta.Text = LocalizedText.Format(
            "DocumentViewerView_D0801CAF63",
            _document.Property.SortedPages.Count,
            FormatUnix(_document.Property.CreatedTime),
            FormatUnix(_document.Property.UpdatedTime));
        _pages.Clear();
        for (var index = 0; index < _document.Property.SortedPages.Count; index++)
        {
            _pages.Add(new PageViewModel(index, _document.Property.SortedPages[index]));
        }
        // The supplied preview counts as page 0's finished preview attempt. PumpRenders therefore
        // skips a preview load for it and goes straight to a full render, and the page enters the
        // LRU.
        if (_initialPreview != null && _pages.Count > 0)
        {
            _pages[0].Source = _initialPreview;
            _previewAttempted.Add(0);
            TouchRendered(0);
        }
        _updateButton.IsEnabled = true;
        _downloadButton.IsEnabled = true;
    }

    private void AttachScrollViewer()
    {
        // Returns early if already attached. Forcing the template and a layout pass makes the
        // inner ScrollViewer findable. If none is found, the range and width updates stay inert.
        if (_scrollViewer != null)
        {
            return;
        }
        _list.ApplyTemplate();
        _list.UpdateLayout();
        _scrollViewer = WpfVisualTree.FindChild<ScrollViewer>(_list);
        if (_scrollViewer == null)
        {
            return;
        }
        // With deferred scrolling off, content and ScrollChanged follow the thumb while it is
        // dragged, not only on release.
        _scrollViewer.SetValue(ScrollViewer.IsDeferredScrollingEnabledProperty, false);
        _scrollViewer.SetValue(ScrollViewer.PanningModeProperty, PanningMode.VerticalOnly);
        _scrollViewer.ScrollChanged += OnScrollChanged;
        _smoothScroll = new SmoothScrollController(_scrollViewer, false);
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        _viewportTimer.Stop();
        _viewportTimer.Start();
    }

    /// <summary>
    /// Worked example at 150% scaling with an 800-DIP viewport: DPI becomes 144, the viewport is
    /// floor(1200) = 1200 px, the margins are round(27) × 2 = 54 px, the target width is 1146 px,
    /// and the content width is 1146 / 1.5 = 764 DIP. Every width is floored at 220.
    /// </summary>
    private void CommitViewportWidth()
    {
        if (_scrollViewer == null || _pages.Count == 0)
        {
            return;
        }
        // ViewportWidth can be 0 before the first layout pass, so the list's ActualWidth is the
        // fallback.
        var logicalWidth = _scrollViewer.ViewportWidth > 1
            ? _scrollViewer.ViewportWidth
            : Math.Max(1, _list.ActualWidth);
        var dpi = VisualTreeHelper.GetDpi(_scrollViewer);
        _stableDisplayDpi = Math.Max(96, (int)Math.Round(96 * dpi.DpiScaleX));
        var viewportPixelWidth = Math.Max(1, (int)Math.Floor(logicalWidth * dpi.DpiScaleX));
        var marginPixelWidth = Math.Max(0, (int)Math.Round(HorizontalPageMargin * dpi.DpiScaleX)) * 2;
        _stableTargetPixelWidth = Math.Max(220, viewportPixelWidth - marginPixelWidth);
        _stableContentDipWidth = Math.Max(220, _stableTargetPixelWidth / dpi.DpiScaleX);
        RecalculateStablePageLayout();
    }

    /// <summary>
    /// Each page's height is content width ÷ aspect ratio plus both vertical margins. For example,
    /// with a width of 764 and an aspect of 0.75, the slot is 1018.67 + 24 ≈ 1043, the first top is
    /// 6 (the list padding) and the second is round(1048.67) = 1049. Tops are rounded from a
    /// running double, so rounding errors don't add up.
    /// </summary>
    private void RecalculateStablePageLayout()
    {
        _pageTops = new int[_pages.Count];
        _pageHeights = new int[_pages.Count];
        var offset = 6d;
        for (var index = 0; index < _pages.Count; index++)
        {
            // The aspect ratio is floored at 0.05 and the height at 80, so a zero or tiny aspect
            // can't divide by zero or collapse a page.
            var contentHeight = Math.Max(80, _stableContentDipWidth / Math.Max(0.05, _pages[index].AspectRatio));
            _pageTops[index] = (int)Math.Round(offset);
            _pageHeights[index] = (int)Math.Round(contentHeight + VerticalPageMargin * 2);
            offset += contentHeight + VerticalPageMargin * 2;
        }
        // Adds the 6-unit bottom padding and rounds up.
        _contentHeight = (int)Math.Ceiling(offset + 6);
    }

    /// <summary>
    /// The window runs from two viewports above to three below the current offset. For example,
    /// with a viewport of 900 and an offset of 5000, it covers 3200 to 7700, capped at the content
    /// height. The length check skips work while the layout arrays describe a different page list.
    /// </summary>
    private void UpdateDesiredRange()
    {
        if (_scrollViewer == null || _pages.Count == 0 || _pageTops.Length != _pages.Count)
        {
            return;
        }
        var viewport = Math.Max(1, _scrollViewer.ViewportHeight);
        var start = Math.Max(0, _scrollViewer.VerticalOffset - viewport * 2);
        var end = Math.Min(_contentHeight, _scrollViewer.VerticalOffset + viewport * 3);
        var firstPage = FindPageForOffset((int)Math.Floor(start));
        var lastPage = FindPageForOffset((int)Math.Ceiling(end));
        // Keeps the window at least one page long.
        if (lastPage < firstPage)
        {
            lastPage = firstPage;
        }
        _desired = (Math.Max(0, firstPage), Math.Min(_pages.Count - 1, lastPage));
        PumpRenders();
    }

    /// <summary>
    /// A binary search finds the last page whose top is at or before the offset, or 0 if none is.
    /// The forward scan then skips pages that end before the offset. With tops [6, 1049, 2092] and
    /// offset 1500, the search settles on 1, and 1049 + 1043 ≥ 1500 keeps it. Offsets past the end
    /// return the last page.
    /// </summary>
    private int FindPageForOffset(int offset)
    {
        if (_pageTops.Length == 0)
        {
            return 0;
        }
        var left = 0;
        var right = _pageTops.Length - 1;
        var result = 0;
        while (left <= right)
        {
            var middle = left + (right - left) / 2;
            if (_pageTops[middle] <= offset)
            {
                result = middle;
                left = middle + 1;
            }
            else
            {
                right = middle - 1;
            }
        }
        while (result < _pageTops.Length - 1 && _pageTops[result] + _pageHeights[result] < offset)
        {
            result++;
        }
        return result;
    }

    private void PumpRenders()
    {
        // Starts nothing while exporting or after disposal. The export's finally block calls this
        // again to resume.
        if (_document == null || _desired.End < _desired.Start || _disposed || _exporting)
        {
            return;
        }
        // Each task started here captures the current generation to check when it completes.
        var generation = _documentGeneration;

        while (_previewLoading.Count < MaxConcurrentPreviewLoads)
        {
            var previewIndex = -1;
            // Picks the first page in the window that has no image and no preview attempt. The
            // scan repeats after each start because _previewLoading has grown.
            for (var index = _desired.Start; index <= _desired.End; index++)
            {
                if (_pages[index].Source == null
                    && !_previewLoading.Contains(index)
                    && !_previewAttempted.Contains(index))
                {
                    previewIndex = index;
                    break;
                }
            }
            if (previewIndex < 0)
            {
                break;
            }
            _previewLoading.Add(previewIndex);
            // Fire-and-forget: the task handles its own exceptions and calls this method again
            // when it finishes.
            _ = LoadPreviewAsync(previewIndex, generation, _documentCancellation.Token);
        }

        while (_rendering.Count < MaxConcurrentRenders)
        {
            var pageIndex = -1;
            for (var index = _desired.Start; index <= _desired.End; index++)
            {
                var page = _pages[index];
                if (_rendering.Contains(index) || _renderFailed.Contains(index))
                {
                    continue;
                }
                // A final render at 90% or more of the target width is kept. With a target of
                // 1146, renders of 1032 px or wider are not redone after a resize.
                if (page.HasFinal
                    && page.RenderedPixelWidth >= _stableTargetPixelWidth * 0.9d)
                {
                    continue;
                }
                // A page with no image waits until its preview attempt ends, so a preview always
                // gets a chance before the full render.
                if (page.Source == null && !_previewAttempted.Contains(index))
                {
                    continue;
                }
                pageIndex = index;
                break;
            }
            if (pageIndex < 0)
            {
                break;
            }

            var target = GetRenderTarget(pageIndex);
            _rendering.Add(pageIndex);
            _ = RenderPageAsync(pageIndex, target.Width, target.DisplayDpi, generation, _documentCancellation.Token);
        }
    }

    /// <summary>
    /// Prefers the pixel width of the page surface that is actually realized. It falls back to the
    /// stable values when the container isn't generated or hasn't been laid out. For example, an
    /// ActualWidth of 764 at 125% gives 955 px and a DPI of 120.
    /// </summary>
    private (int Width, int DisplayDpi) GetRenderTarget(int index)
    {
        var target = (Width: _stableTargetPixelWidth, DisplayDpi: _stableDisplayDpi);
        if (index < 0 || index >= _pages.Count)
        {
            return target;
        }
        var container = _list.ItemContainerGenerator.ContainerFromIndex(index);
        if (container == null)
        {
            return target;
        }
        var surface = WpfVisualTree.FindChild<PageSurfaceControl>(container);
        if (surface == null || surface.ActualWidth <= 1)
        {
            return target;
        }
        var dpi = VisualTreeHelper.GetDpi(surface);
        var width = Math.Max(220, (int)Math.Round(surface.ActualWidth * dpi.DpiScaleX));
        var displayDpi = Math.Max(96, (int)Math.Round(96 * dpi.DpiScaleX));
        return (width, displayDpi);
    }

    private async Task LoadPreviewAsync(int index, int generation, CancellationToken cancellationToken)
    {
        try
        {
            var document = _document;
            if (document == null)
            {
                return;
            }
            var page = document.Property.SortedPages[index];
            // ConfigureAwait(false) moves the rest off the UI thread. The bitmap is converted
            // before switching back and is disposed when the method exits.
            using var rendered = await _server.LoadPagePreviewAsync(document, page, cancellationToken).ConfigureAwait(false);
            if (rendered == null || _disposed || generation != _documentGeneration)
            {
                return;
            }
            var source = BitmapSourceInterop.FromBitmap(rendered);
            await Dispatcher.InvokeAsync(() =>
            {
                if (_disposed || generation != _documentGeneration || index < 0 || index >= _pages.Count)
                {
                    return;
                }
                // A preview that arrives after the full render is dropped, so it never replaces
                // the sharper image.
                if (!_pages[index].HasFinal)
                {
                    _pages[index].Source = source;
                    TouchRendered(index);
                }
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs after success, failure or cancellation, so each preview attempt is recorded
            // once and is not retried until eviction or refresh. The generation check stops a
            // stale load from altering sets that a refresh has already rebuilt.
            if (!_disposed)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (generation != _documentGeneration)
                    {
                        return;
                    }
                    _previewLoading.Remove(index);
                    _previewAttempted.Add(index);
                    PumpRenders();
                }, DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// Makes sure the page's source files exist, then rasterizes the page at the given width and
    /// DPI on a background continuation.
    /// </summary>
    private async Task RenderPageAsync(int index, int width, int displayDpi, int generation, CancellationToken cancellationToken)
    {
        try
        {
            var document = _document;
            if (document == null)
            {
                return;
            }
            var page = document.Property.SortedPages[index];
            await _server.EnsurePageSourceFilesAsync(document, page, cancellationToken).ConfigureAwait(false);
            using var rendered = await _rasterizer.RenderAsync(document, page, width, displayDpi, cancellationToken).ConfigureAwait(false);
            if (_disposed || generation != _documentGeneration)
            {
                return;
            }
            var source = BitmapSourceInterop.FromBitmap(rendered);
            await Dispatcher.InvokeAsync(() =>
            {
                if (_disposed || generation != _documentGeneration || index < 0 || index >= _pages.Count)
                {
                    return;
                }
                var model = _pages[index];
                model.Source = source;
                model.HasFinal = true;
                // The recorded width is what PumpRenders compares against the target to decide
                // whether to re-render after a resize.
                model.RenderedPixelWidth = width;
                model.StatusText = "";
                TouchRendered(index);
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Only non-cancellation errors land here. The page goes into _renderFailed and is
            // skipped until a refresh clears that set.
            if (!_disposed)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (generation == _documentGeneration)
                    {
                        _renderFailed.Add(index);
                    }
                }, DispatcherPriority.Background);
            }
        }
        finally
        {
            if (!_disposed)
            {
                // Frees the render slot and refills it. This is skipped for a stale generation,
                // because a refresh has already reset _rendering.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (generation != _documentGeneration)
                    {
                        return;
                    }
                    _rendering.Remove(index);
                    PumpRenders();
                }, DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// Moves the page to the most-recent end of the list, then evicts pages until the count fits
    /// the cap.
    /// </summary>
    private void TouchRendered(int index)
    {
        if (_renderLruNodes.TryGetValue(index, out var existing))
        {
            _renderLru.Remove(existing);
        }
        var node = _renderLru.AddLast(index);
        _renderLruNodes[index] = node;
        // The cap grows to the size of the desired range, so a page inside the range is never
        // evicted and queued for loading again.
        while (_renderLru.Count > Math.Max(MaxRenderedPages, _desired.End - _desired.Start + 1))
        {
            LinkedListNode<int>? victim = _renderLru.First;
            // Eviction takes the least recently touched page outside the desired range.
            while (victim != null && victim.Value >= _desired.Start && victim.Value <= _desired.End)
            {
                victim = victim.Next;
            }
            // Every tracked page lies inside the desired range, so nothing can be evicted.
            if (victim == null)
            {
                break;
            }
            _renderLru.Remove(victim);
            _renderLruNodes.Remove(victim.Value);
            var model = _pages[victim.Value];
            // Resets the model to an empty placeholder with a 1-based page number. Removing the
            // page from _previewAttempted lets it load again when it is scrolled back into view.
            model.Source = null;
            model.HasFinal = false;
            model.RenderedPixelWidth = 0;
            model.StatusText = LocalizedText.Format("DocumentViewerView_E19078E7EA", victim.Value + 1);
            _previewAttempted.Remove(victim.Value);
        }
    }

    /// <summary>
    /// Does nothing while a refresh or export is running. Otherwise it disables both buttons and
    /// shows the busy label until the finally block restores them.
    /// </summary>
    private async Task RefreshDocumentAsync()
    {
        if (_document == null || _refreshing || _exporting || _disposed)
        {
            return;
        }
        _refreshing = true;
        _updateButton.IsEnabled = false;
        _downloadButton.IsEnabled = false;
        _updateButton.Content = LocalizedText.Get("DocumentViewerView_B243BBE3E8");
        try
        {
            var entries = await _server.GetDocumentListAsync(_lifetimeCancellation.Token);
            if (_disposed)
            {
                return;
            }
            // Matches the document id by ordinal comparison. A missing entry throws and goes to
            // the warning dialog.
            var entry = entries.FirstOrDefault(item => string.Equals(item.DocumentId, _documentId, StringComparison.Ordinal));
            if (entry == null)
            {
                throw new InvalidOperationException(LocalizedText.Get("DocumentViewerView_DB0BCE8379"));
            }
            var currentVersion = _document.Property.DocumentVersion;
            // For example, a current version of 3 and a listed version of 4 forces a reload. A
            // null listed version never counts as newer.
            var hasNewVersion = entry.DocumentVersion is int value && value > currentVersion;
            var hadRenderFailures = _renderFailed.Count > 0;
            // Nothing is newer, nothing failed before, and no page failed, so there is nothing to
            // refresh.
            if (!hasNewVersion && !_lastRefreshFailed && !hadRenderFailures)
            {
                return;
            }
            if (!hasNewVersion && !_lastRefreshFailed && hadRenderFailures)
            {
                // 只有曾经渲染失败的页：清掉失败记录就地重试，保留用户当前浏览位置。
                _renderFailed.Clear();
                PumpRenders();
                return;
            }
            // Full reload: a newer version, or a previous refresh that failed.
            var parsed = await _server.GetPropertyAsync(_documentId, _lifetimeCancellation.Token);
            if (_disposed)
            {
                return;
            }
            // Cancels old page work and bumps the generation before clearing the sets. Callbacks
            // still running then see a stale generation and leave the new bookkeeping alone.
            _documentCancellation.Cancel();
            _documentCancellation.Dispose();
            _documentCancellation = new CancellationTokenSource();
            _documentGeneration++;
            _previewLoading.Clear();
            _previewAttempted.Clear();
            _rendering.Clear();
            _renderFailed.Clear();
            _renderLru.Clear();
            _renderLruNodes.Clear();
            // The scroll position is saved before the pages are replaced, and later clamped to the
            // new content height.
            var offset = _scrollViewer?.VerticalOffset ?? 0;
            _document = _server.PrepareDocument(_documentId, parsed.Property);
            _title.Text = string.IsNullOrWhiteSpace(_document.Property.Title) ? _initialTitle : _document.Property.Title;
            _meta.Text = LocalizedText.Format(
                "DocumentViewerView_D0801CAF63",
                _document.Property.SortedPages.Count,
                FormatUnix(_document.Property.CreatedTime),
                FormatUnix(_document.Property.UpdatedTime));
            _pages.Clear();
            for (var index = 0; index < _document.Property.SortedPages.Count; index++)
            {
                _pages.Add(new PageViewModel(index, _document.Property.SortedPages[index]));
            }
            CommitViewportWidth();
            // Runs again so the layout matches the new page list even when CommitViewportWidth
            // returned early without a scroll viewer.
            RecalculateStablePageLayout();
            if (_scrollViewer != null)
            {
                var maximum = Math.Max(0, _contentHeight - _scrollViewer.ViewportHeight);
                _scrollViewer.ScrollToVerticalOffset(Math.Min(offset, maximum));
            }
            UpdateDesiredRange();
            PumpRenders();
            // Cleared only after a full reload succeeds. A failed refresh sets it, so the next
            // click reloads even if no newer version exists.
            _lastRefreshFailed = false;
        }
        catch (OperationCanceledException)
        {
        }
        catch (SelromexAuthenticationRequiredException)
        {
            _lastRefreshFailed = true;
            AuthenticationRecovery.EnsureSignedIn();
        }
        catch (Exception ex)
        {
            _lastRefreshFailed = true;
            ModernDialog.Warning(Window.GetWindow(this), LocalizedText.Get("DocumentViewerView_9C08A34BC3"), ex.Message);
        }
        finally
        {
            _refreshing = false;
            _updateButton.Content = LocalizedText.Get("DocumentViewerView_3D297F6EAE");
            // Buttons come back only if no export started meanwhile and the view isn't disposed.
            _updateButton.IsEnabled = !_disposed && _document != null && !_exporting;
            _downloadButton.IsEnabled = !_disposed && _document != null && !_exporting;
        }
    }

    /// <summary>
    /// Asks for a target path, with the sanitized title as the default name, then exports in two
    /// stages under a progress overlay. Setting _exporting stops PumpRenders from starting new page
    /// work, though work already running continues.
    /// </summary>
    private async Task SavePdfAsync()
    {
        if (_document == null || _exporting)
        {
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = LocalizedText.Get("DocumentBrowserView_7EA9ACE6C8"),
            Filter = LocalizedText.Get("DocumentBrowserView_7BC99374DB"),
            AddExtension = true,
            DefaultExt = ".pdf",
            FileName = SafeFileName(_document.Property.Title) + ".pdf",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        _exporting = true;
        _updateButton.IsEnabled = false;
        _downloadButton.IsEnabled = false;
        ShowOverlay(LocalizedText.Get("DocumentViewerView_4D9B600C6C"), indeterminate: true);
        try
        {
            // The Progress instance is created on the UI thread, so its reports update the overlay
            // there. Both export stages use the same reporter.
            var progress = new Progress<(int Current, int Total, string Message)>(value =>
                ShowOverlay(LocalizedText.Get("DocumentViewerView_4D9B600C6C"), false, value.Current, value.Total));
            await _server.EnsureAllExportFilesAsync(_document, progress, _lifetimeCancellation.Token);
            // Resets the bar to 0 out of the page count before writing. Math.Max keeps a document
            // with no pages at a maximum of 1.
            ShowOverlay(LocalizedText.Get("DocumentViewerView_4D9B600C6C"), false, 0, Math.Max(1, _document.Property.SortedPages.Count));
            await VectorPdfWriter.WriteAsync(_document, dialog.FileName, progress, _lifetimeCancellation.Token);
            HideOverlay();
        }
        catch (OperationCanceledException)
        {
            HideOverlay();
        }
        catch (Exception ex)
        {
            HideOverlay();
            ModernDialog.Warning(Window.GetWindow(this), LocalizedText.Get("DocumentBrowserView_5BB90B027B"), ex.Message);
        }
        finally
        {
            _exporting = false;
            // Restores the buttons unless a refresh is still running, then resumes loading.
            _updateButton.IsEnabled = _document != null && !_refreshing;
            _downloadButton.IsEnabled = _document != null && !_refreshing;
            PumpRenders();
        }
    }

    /// <summary>
    /// An indeterminate bar leaves the old value alone. Otherwise the maximum is at least 1 and the
    /// value is clamped into range, so a report of 5 against a total of 0 shows 1 of 1.
    /// </summary>
    private void ShowOverlay(string message, bool indeterminate, int value = 0, int maximum = 1)
    {
        _overlayText.Text = message;
        _progress.IsIndeterminate = indeterminate;
        if (!indeterminate)
        {
            _progress.Maximum = Math.Max(1, maximum);
            _progress.Value = Math.Clamp(value, 0, (int)_progress.Maximum);
        }
        _overlay.Visibility = Visibility.Visible;
    }

    private void HideOverlay()
    {
        _overlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Zero or negative seconds show the localized unknown marker. Values out of range make
    /// FromUnixTimeSeconds throw, and the catch shows the same marker.
    /// </summary>
    private static string FormatUnix(long value)
    {
        if (value <= 0)
        {
            return LocalizedText.Get("Common_UnknownDash");
        }
        try
        {
            var time = DateTimeOffset.FromUnixTimeSeconds(value);
            time = time.ToLocalTime();
            return time.ToString(LocalizedText.Get("DocumentViewer_DateTimeFormat"), CultureInfo.CurrentCulture);
        }
        catch
        {
            return LocalizedText.Get("Common_UnknownDash");
        }
    }

    /// <summary>
    /// An empty title uses a localized default name. Each invalid file-name character becomes an
    /// underscore, so "Q1/Q2: plan" becomes "Q1_Q2_ plan".
    /// </summary>
    private static string SafeFileName(string? value)
    {
        var safe = string.IsNullOrWhiteSpace(value) ? LocalizedText.Get("DocumentBrowserView_10AFA1A3AB") : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(invalid, '_');
        }
        return safe;
    }

    /// <summary>
    /// Only the first call does anything. _disposed is set first so callbacks that complete later
    /// bail out. Both tokens are cancelled before being disposed, and the scroll handler is removed
    /// before the rasterizer is released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _viewportTimer.Stop();
        _resizeSettledTimer.Stop();
        _lifetimeCancellation.Cancel();
        _documentCancellation.Cancel();
        _smoothScroll?.Dispose();
        if (_scrollViewer != null)
        {
            _scrollViewer.ScrollChanged -= OnScrollChanged;
        }
        _rasterizer.Dispose();
        _documentCancellation.Dispose();
        _lifetimeCancellation.Dispose();
        _pages.Clear();
    }
}
