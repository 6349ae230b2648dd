/*
 * Shows favorite folders and documents as a grid of clickable tiles. Each FavoriteEntryViewModel
 * wraps one FavoriteNode and, for documents, copies preview, title, meta, state and readiness from
 * a GalleryTileViewModel by listening to its PropertyChanged events until it is disposed. A
 * FavoriteRowViewModel groups entries with a column count. FavoriteRowControl rebuilds itself from
 * that row whenever its DataContext changes, placing one FavoriteEntryTileControl per entry. Each
 * tile is a button that binds to its entry, shows either a preview or a folder icon under a
 * gradient caption, and sizes itself to a fixed aspect ratio.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// The constructor subscribes to the tile's PropertyChanged, so the tile's event keeps this entry
/// referenced until Dispose removes the handler; callers must dispose entries they discard.
/// </summary>
internal sealed class FavoriteEntryViewModel : NotifyBase, IDisposable
{
    private readonly Action<FavoriteEntryViewModel> _open;
    private readonly GalleryTileViewModel? _documentTile;
    private ImageSource? _preview;
    private string _title;
    private string _meta;
    private string _stateText;
    private bool _isReady;

    public FavoriteEntryViewModel(FavoriteNode node, GalleryTileViewModel? documentTile, Action<FavoriteEntryViewModel> open)
    {
        Node = node;
        _documentTile = documentTile;
        _open = open;
        // Initial values are computed before the subscription below, so a tile change that happens
        // between the two steps is only picked up by a later event.
        _title = ResolveTitle();
        _meta = ResolveMeta();
        _stateText = ResolveStateText();
        _preview = documentTile?.Preview;
        // Directories count as ready at once, whatever the tile says; a document without a tile
        // starts not ready and stays so, since nothing ever updates it.
        _isReady = node.IsDirectory || (documentTile?.IsReady ?? false);
        // CanExecute reads live state, so the IsReady setter must raise RaiseCanExecuteChanged for
        // buttons to re-query it.
        OpenCommand = new RelayCommand(() => _open(this), () => IsDirectory || IsReady);
        if (_documentTile is not null)
            _documentTile.PropertyChanged += OnDocumentTilePropertyChanged;
    }

    public FavoriteNode Node { get; }
    public GalleryTileViewModel? DocumentTile => _documentTile;
    public bool IsDirectory => Node.IsDirectory;
    public bool IsDocument => !Node.IsDirectory;
    public ICommand OpenCommand { get; }

    public ImageSource? Preview
    {
        get => _preview;
        private set => Set(ref _preview, value);
    }

    public string Title
    {
        get => _title;
        private set => Set(ref _title, value);
    }

    public string Meta
    {
        get => _meta;
        private set => Set(ref _meta, value);
    }

    public string StateText
    {
        get => _stateText;
        private set
        {
            // HasStateText is derived from StateText and has no setter of its own, so its change
            // has to be announced here, and only when Set reports that the value actually changed.
            if (Set(ref _stateText, value))
                Changed(nameof(HasStateText));
        }
    }

    public bool HasStateText => !string.IsNullOrWhiteSpace(StateText);

    public bool IsReady
    {
        get => _isReady;
        private set
        {
            // Only a real change re-queries the command, so repeated tile events with the same
            // readiness cause no extra UI work.
            if (Set(ref _isReady, value) && OpenCommand is RelayCommand command)
                command.RaiseCanExecuteChanged();
        }
    }

    private void OnDocumentTilePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_documentTile is null)
            return;
        // A null property name means all properties changed, so every branch also runs for null
        // and the whole entry is refreshed.
        if (e.PropertyName is nameof(GalleryTileViewModel.Preview) or null)
            Preview = _documentTile.Preview;
        if (e.PropertyName is nameof(GalleryTileViewModel.Title) or null)
            Title = ResolveTitle();
        if (e.PropertyName is nameof(GalleryTileViewModel.Meta) or null)
            Meta = ResolveMeta();
        if (e.PropertyName is nameof(GalleryTileViewModel.StateText) or null)
            StateText = ResolveStateText();
        if (e.PropertyName is nameof(GalleryTileViewModel.IsReady) or null)
            IsReady = _documentTile.IsReady;
    }

    /// <summary>
    /// Fallback order: trimmed node name, then the tile's title, then a localized text that
    /// includes the document id, then a generic localized text; for example, a name of "  " trims
    /// to empty and the tile title is used.
    /// </summary>
    private string ResolveTitle()
    {
        var name = Node.Name.Trim();
        if (!string.IsNullOrEmpty(name))
            return name;
        if (_documentTile is not null && !string.IsNullOrWhiteSpace(_documentTile.Title))
            return _documentTile.Title;
        return Node.DocumentId is { } id
            ? LocalizedText.Format("FavoriteGalleryControls_C60344A502", id)
            : LocalizedText.Get("FavoriteGalleryControls_427E87E11F");
    }

    /// <summary>
    /// For a directory, the count covers only its direct children, of both kinds. For a document,
    /// the localized fallback is used both when there is no tile and when the tile's Meta is null.
    /// </summary>
    private string ResolveMeta()
    {
        return IsDirectory
            ? LocalizedText.Format("FavoriteGalleryControls_DA9BD02C80", Node.Children.Count)
            : _documentTile?.Meta ?? LocalizedText.Get("FavoriteGalleryControls_6ED44B1418");
    }

    /// <summary>
    /// Directories always get an empty string, which makes HasStateText false and hides the state
    /// line on the tile.
    /// </summary>
    private string ResolveStateText()
    {
        return IsDirectory
            ? ""
            : _documentTile?.StateText ?? LocalizedText.Get("FavoriteGalleryControls_A30AFAD5E7");
    }

    /// <summary>
    /// Detaches from the shared tile; the handler checks for null, so no event after this point
    /// reaches the entry.
    /// </summary>
    public void Dispose()
    {
        if (_documentTile is not null)
            _documentTile.PropertyChanged -= OnDocumentTilePropertyChanged;
    }
}

/// <summary>
/// ColumnCount is clamped to at least 1, so 0 or a negative value becomes 1; Entries may be fewer
/// than the columns.
/// </summary>
internal sealed class FavoriteRowViewModel
{
    public FavoriteRowViewModel(IReadOnlyList<FavoriteEntryViewModel> entries, int columnCount)
    {
        Entries = entries;
        ColumnCount = Math.Max(1, columnCount);
    }

    public IReadOnlyList<FavoriteEntryViewModel> Entries { get; }
    public int ColumnCount { get; }
}

/// <summary>
/// Nothing is reused: every DataContext change clears the grid and creates new tile controls for
/// the current row.
/// </summary>
internal sealed class FavoriteRowControl : Grid
{
    public FavoriteRowControl()
    {
        Margin = new Thickness(14, 7, 14, 7);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        DataContextChanged += (_, _) => Rebuild();
    }

    private void Rebuild()
    {
        Children.Clear();
        ColumnDefinitions.Clear();
        // A context that is not a FavoriteRowViewModel, or a row with no entries, leaves the grid
        // empty.
        if (DataContext is not FavoriteRowViewModel row || row.Entries.Count == 0)
            return;

        // One star column is made per ColumnCount, not per entry, so a short last row keeps the
        // same tile width as full rows; with 3 columns and 2 entries, each tile takes a third and
        // the last column stays empty.
        for (var index = 0; index < row.ColumnCount; index++)
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var index = 0; index < row.Entries.Count; index++)
        {
            // Inner edges get 9 each, so neighbours are 18 apart while the outer edges stay flush.
            // With three entries the margins are (0,0,9,0), (9,0,9,0) and (9,0,0,0); a single
            // entry is both first and last and gets 0 on both sides.
            var tile = new FavoriteEntryTileControl
            {
                DataContext = row.Entries[index],
                Margin = new Thickness(index == 0 ? 0 : 9, 0, index == row.Entries.Count - 1 ? 0 : 9, 0),
            };
            Grid.SetColumn(tile, index);
            Children.Add(tile);
        }
    }
}

internal sealed class FavoriteEntryTileControl : Button
{
    private const double TileAspect = 1.42;

    public FavoriteEntryTileControl()
    {
        Style = WpfTheme.CreateButtonStyle();
        Padding = new Thickness(0);
        MinHeight = 120;
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
        Background = WpfTheme.Panel;
        ToolTip = LocalizedText.Get("FavoriteGalleryControls_3EA99F203E");
        Click += (_, _) =>
        {
            // Checking CanExecute first means clicking a document that is not ready does nothing.
            if (DataContext is FavoriteEntryViewModel viewModel && viewModel.OpenCommand.CanExecute(null))
                viewModel.OpenCommand.Execute(null);
        };

        var root = new Grid
        {
            ClipToBounds = true,
            Background = WpfTheme.Panel,
        };

        // The preview is added after the brand text, so it draws over it; the brand shows through
        // only while Preview is null or the image leaves space uncovered.
        var document = new Grid();
        document.SetBinding(VisibilityProperty, new Binding(nameof(FavoriteEntryViewModel.IsDocument))
        {
            Converter = new BooleanToVisibilityConverter(),
        });
        var brand = new TextBlock
        {
            Text = LocalizedText.Get("AppName"),
            Foreground = new SolidColorBrush(Color.FromRgb(80, 102, 128)),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        document.Children.Add(brand);
        // UniformToFill with top alignment fills the tile and crops the overflow, keeping the top
        // of the page visible.
        var preview = new System.Windows.Controls.Image
        {
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };
        RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.LowQuality);
        preview.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding(nameof(FavoriteEntryViewModel.Preview)));
        document.Children.Add(preview);
        root.Children.Add(document);

        // The document and directory layers share one cell, and only one is visible because
        // IsDocument and IsDirectory are always opposite.
        var directory = new Grid
        {
            Background = WpfTheme.Panel,
        };
        directory.SetBinding(VisibilityProperty, new Binding(nameof(FavoriteEntryViewModel.IsDirectory))
        {
            Converter = new BooleanToVisibilityConverter(),
        });
        directory.Children.Add(CreateFolderIcon());
        root.Children.Add(directory);

        // Runs from fully transparent at the top to nearly opaque dark at the bottom, so the white
        // caption stays readable over any preview; Freeze makes the brush unchangeable.
        var gradient = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1),
        };
        gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.0));
        gradient.GradientStops.Add(new GradientStop(Color.FromArgb(232, 3, 8, 16), 1.0));
        gradient.Freeze();

        var overlay = new Border
        {
            Background = gradient,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Padding = new Thickness(16, 0, 16, 0),
        };
        var textStack = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 10),
        };
        var name = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(FavoriteEntryViewModel.Title)));
        var meta = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(177, 193, 211)),
            FontSize = 10.5,
            Margin = new Thickness(0, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        meta.SetBinding(TextBlock.TextProperty, new Binding(nameof(FavoriteEntryViewModel.Meta)));
        var state = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(144, 205, 237)),
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 5, 0, 0),
        };
        state.SetBinding(TextBlock.TextProperty, new Binding(nameof(FavoriteEntryViewModel.StateText)));
        state.SetBinding(VisibilityProperty, new Binding(nameof(FavoriteEntryViewModel.HasStateText))
        {
            Converter = new BooleanToVisibilityConverter(),
        });
        textStack.Children.Add(name);
        textStack.Children.Add(meta);
        textStack.Children.Add(state);
        overlay.Child = textStack;

        // The overlay height follows the text: the stack's height plus 10 for its bottom margin
        // plus 20 of extra fade, rounded up. For example, 47.3 becomes 78. A zero height, as
        // before the first layout, is ignored so the overlay never collapses.
        textStack.SizeChanged += (_, _) =>
        {
            if (textStack.ActualHeight <= 0)
                return;
            overlay.Height = Math.Ceiling(textStack.ActualHeight + 20 + 10);
        };

        root.Children.Add(overlay);
        Content = root;
    }

    /// <summary>
    /// The geometry is stretched to fill 24×16 and then scaled uniformly by the Viewbox into the
    /// tile, 12 in from each edge. Both parts skip hit testing so clicks fall through to the
    /// button.
    /// </summary>
    private static FrameworkElement CreateFolderIcon()
    {
        var path = new System.Windows.Shapes.Path
        {
            Width = 24,
            Height = 16,
            Stretch = Stretch.Fill,
            Data = Geometry.Parse("M10,4 H2 C0.9,4 0,4.9 0,6 V18 C0,19.1 0.9,20 2,20 H22 C23.1,20 24,19.1 24,18 V8 C24,6.9 23.1,6 22,6 H12 Z"),
            Fill = new SolidColorBrush(Color.FromRgb(248, 216, 126)),
            IsHitTestVisible = false,
        };
        return new Viewbox
        {
            Margin = new Thickness(12),
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            Child = path,
            IsHitTestVisible = false,
        };
    }

    /// <summary>
    /// Infinite width falls back to 320, and the width is never below 220, even when that exceeds
    /// the constraint. Height is width/1.42 but at least 150: 400 gives 281.69, 200 becomes 220 and
    /// gives 154.93, infinite gives 225.35. The child's desired size is ignored.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        var width = double.IsInfinity(constraint.Width) ? 320 : Math.Max(220, constraint.Width);
        var height = Math.Max(150, width / TileAspect);
        base.MeasureOverride(new Size(width, height));
        return new Size(width, height);
    }
}
