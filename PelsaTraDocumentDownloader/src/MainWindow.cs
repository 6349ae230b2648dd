/*
 * Shows the user's documents as a tile gallery or as favourites folders, and swaps in a viewer for
 * one document. On load it fetches the document list and favourite tree from the server and
 * reconciles them into gallery tiles keyed by document id, each with one view model kept in
 * _viewModels. The sort index orders those view models by the chosen mode and search text, and
 * RebuildRows cuts that order into rows of _columnCount tiles. Scrolling, resizing, tab switches
 * and rebuilds all end in UpdateDesiredTiles, which tells the gallery service which tiles to load.
 * Tile changes flow back through OnTileChanged into the metadata cache and the sort index; the
 * cache is saved after missing metadata loads, after a delete and on close.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelsaTra.VirtualPrinter.Shared;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// The document library: the user's documents as rows of tiles (sorted by name, newest or recently
/// viewed, filtered by the search box), the favourites folders, and the viewer of one document,
/// which takes the window's place until its back button is pressed. Rename and delete go to the
/// server and are then pushed to the user's other devices.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// UpdateColumnCount fits as many tiles of at least this width into a row as the list width
    /// allows, and never fewer than one.
    /// </summary>
    private const double MinimumTileWidth = 260;

    private readonly DocumentServerService _server = new();
    private readonly DocumentMetadataIndexCache _metadataCache = new();
    private readonly DocumentSortIndex _sortIndex = new();
    /// <summary>
    /// One view model per tile, kept across refreshes so a kept tile keeps its view model;
    /// ShowFavoriteDirectory also looks tiles up by document id through these values.
    /// </summary>
    private readonly Dictionary<GalleryDocumentTile, GalleryTileViewModel> _viewModels = new();
    /// <summary>
    /// Bound to the gallery list; each row holds up to _columnCount tiles, and the whole set is
    /// swapped at once by ReplaceAll.
    /// </summary>
    private readonly RangeObservableCollection<GalleryRowViewModel> _rows = new();
    private readonly RangeObservableCollection<FavoriteRowViewModel> _favoriteRows = new();
    /// <summary>
    /// Entries of the favourites folder on show; they are disposed and refilled each time a folder
    /// is shown.
    /// </summary>
    private readonly List<FavoriteEntryViewModel> _favoriteEntries = new();
    /// <summary>
    /// Cancelled when the window closes, which signals every server call started here to stop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Grid _library = new();
    private readonly ListBox _galleryList = new();
    private readonly DockPanel _favoritesPanel = new();
    private readonly ListBox _favoriteList = new();
    private readonly TextBlock _favoritePath = new();
    private readonly Button _favoriteUp = new();
    private readonly Button _galleryTab = new();
    private readonly Button _favoritesTab = new();
    private readonly TextBox _search = new();
    private readonly ComboBox _sort = new();
    private readonly TextBlock _status = new();
    /// <summary>
    /// Null until the first refresh creates it; each later refresh replaces it with a new service.
    /// </summary>
    private DocumentGalleryService? _gallery;
    /// <summary>
    /// Found only once the window has loaded; while null, UpdateDesiredTiles treats offset and
    /// viewport as zero.
    /// </summary>
    private ScrollViewer? _galleryScroll;
    /// <summary>
    /// Replaced on every refresh; an empty tree stands in when the server returns none.
    /// </summary>
    private FavoriteTree _favoriteTree = new();
    /// <summary>
    /// Reset to the folder actually shown, so it falls back to the root when this folder leaves the
    /// tree.
    /// </summary>
    private string _favoriteDirectoryId = FavoriteTree.RootDirectoryId;
    private DocumentViewerView? _viewer;
    /// <summary>
    /// Starts at 3 and is recomputed from the list width on each size change.
    /// </summary>
    private int _columnCount = 3;
    private bool _showingFavorites;
    /// <summary>
    /// True while RefreshAsync runs, so a refresh click during one is ignored.
    /// </summary>
    private bool _refreshing;

    public MainWindow()
    {
        Title = LocalizedText.Get("AppName");
        Width = 1180;
        Height = 820;
        MinWidth = 640;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = WpfTheme.Window;
        Foreground = WpfTheme.Text;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
        UseLayoutRounding = true;
        BuildUi();
        // The library grid is the first content; OpenDocument replaces it with the viewer and
        // CloseViewer puts it back.
        Content = _library;
        Loaded += async (_, _) =>
        {
            // The list's scroll viewer exists once the window is loaded; its scrolling decides which
            // tiles load.
            _galleryScroll = WpfVisualTree.FindChild<ScrollViewer>(_galleryList);
            if (_galleryScroll is not null)
                _galleryScroll.ScrollChanged += (_, _) => UpdateDesiredTiles();
            await RefreshAsync();
        };
        // Cancelling first signals pending server work to stop before the viewer and gallery are
        // disposed and the metadata index is written out.
        Closed += (_, _) =>
        {
            _lifetime.Cancel();
            _viewer?.Dispose();
            _gallery?.Dispose();
            _metadataCache.Save();
        };
    }

    /// <summary>
    /// The mode lives in each sort item's Tag; with no selection it falls back to Newest.
    /// </summary>
    private DocumentSortMode SortMode =>
        (_sort.SelectedItem as ComboBoxItem)?.Tag is DocumentSortMode mode ? mode : DocumentSortMode.Newest;

    /// <summary>
    /// Three grid rows: toolbar, status text, and a star row where the gallery list and the
    /// favourites panel share one cell, one of them collapsed.
    /// </summary>
    private void BuildUi()
    {
        _library.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _library.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _library.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var toolbar = new WrapPanel { Background = WpfTheme.Header };
        toolbar.Children.Add(new TextBlock
        {
            Text = LocalizedText.Get("AppName"),
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = WpfTheme.Text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 12, 18, 12),
        });
        toolbar.Children.Add(ToolbarButton(_galleryTab, "MainWindow_AllDocuments", () => ShowFavorites(false)));
        toolbar.Children.Add(ToolbarButton(_favoritesTab, "MainWindow_Favorites", () => ShowFavorites(true)));
        _search.Width = 240;
        _search.Margin = new Thickness(10, 12, 6, 12);
        _search.Padding = new Thickness(8, 5, 8, 5);
        _search.Background = WpfTheme.Panel;
        _search.Foreground = WpfTheme.Text;
        _search.BorderBrush = WpfTheme.BorderBrush;
        _search.CaretBrush = System.Windows.Media.Brushes.White;
        _search.ToolTip = LocalizedText.Get("MainWindow_Search");
        // Each keystroke re-filters and rebuilds the rows.
        _search.TextChanged += (_, _) => RebuildRows();
        toolbar.Children.Add(_search);
        foreach (var (key, mode) in new[]
                 {
                     ("MainWindow_SortNewest", DocumentSortMode.Newest),
                     ("MainWindow_SortByName", DocumentSortMode.Name),
                     ("MainWindow_SortRecentlyViewed", DocumentSortMode.RecentlyViewed),
                 })
        {
            _sort.Items.Add(new ComboBoxItem { Content = LocalizedText.Get(key), Tag = mode });
        }

        // Index 0 is Newest, so the sort starts there; SortMode reads the choice back from the
        // Tag.
        _sort.SelectedIndex = 0;
        _sort.MinWidth = 150;
        _sort.Margin = new Thickness(6, 12, 6, 12);
        _sort.SelectionChanged += (_, _) => RebuildRows();
        toolbar.Children.Add(_sort);
        // The task is discarded; RefreshAsync catches its own errors and returns at once while
        // another refresh runs.
        toolbar.Children.Add(ToolbarButton(new Button(), "MainWindow_Refresh", () => _ = RefreshAsync()));
        _library.Children.Add(toolbar);

        _status.Foreground = WpfTheme.Muted;
        _status.Margin = new Thickness(18, 8, 18, 0);
        _status.TextWrapping = TextWrapping.Wrap;
        Grid.SetRow(_status, 1);
        _library.Children.Add(_status);

        ConfigureList(_galleryList, _rows, typeof(GalleryRowControl));
        // Resizing can change how many tiles fit in a row.
        _galleryList.SizeChanged += (_, _) => UpdateColumnCount();
        Grid.SetRow(_galleryList, 2);
        _library.Children.Add(_galleryList);

        var favoritesBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 10, 18, 4) };
        favoritesBar.Children.Add(ToolbarButton(_favoriteUp, "MainWindow_FavoritesUp", () =>
        {
            // Going up opens the second last node of the path to the current folder; with one node
            // or fewer nothing happens.
            var path = _favoriteTree.PathTo(_favoriteDirectoryId);
            if (path.Count > 1)
                ShowFavoriteDirectory(path[path.Count - 2].Id);
        }));
        _favoritePath.Foreground = WpfTheme.Text;
        _favoritePath.VerticalAlignment = VerticalAlignment.Center;
        _favoritePath.Margin = new Thickness(12, 0, 0, 0);
        favoritesBar.Children.Add(_favoritePath);
        DockPanel.SetDock(favoritesBar, Dock.Top);
        _favoritesPanel.Children.Add(favoritesBar);
        ConfigureList(_favoriteList, _favoriteRows, typeof(FavoriteRowControl));
        _favoritesPanel.Children.Add(_favoriteList);
        _favoritesPanel.Visibility = Visibility.Collapsed;
        Grid.SetRow(_favoritesPanel, 2);
        _library.Children.Add(_favoritesPanel);
        // Starts on the all-documents tab, which also sets both tab buttons' styles.
        ShowFavorites(false);
    }

    /// <summary>
    /// Fills in a button it is given, so a caller can keep a field for it or pass a new one.
    /// </summary>
    private static Button ToolbarButton(Button button, string key, Action click)
    {
        button.Content = LocalizedText.Get(key);
        button.Style = WpfTheme.CreateButtonStyle();
        button.Margin = new Thickness(6, 12, 6, 12);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A virtualizing list of rows whose template is the given row control.
    /// </summary>
    private static void ConfigureList(ListBox list, IEnumerable rows, Type rowControl)
    {
        list.Background = WpfTheme.Window;
        list.BorderThickness = new Thickness(0);
        list.ItemsSource = rows;
        list.ItemContainerStyle = WpfTheme.CreateBareListBoxItemStyle();
        // The factory builds one row control per item, and WPF makes the row view model its
        // DataContext.
        list.ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(rowControl) };
        // With horizontal scrolling off, rows are held to the list width instead of extending past
        // it.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Recycling reuses row controls as rows scroll in and out of view.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
    }

    private async Task RefreshAsync()
    {
        // Guards against overlapping refreshes; finally clears the flag whatever the outcome.
        if (_refreshing)
            return;

        _refreshing = true;
        _status.Text = LocalizedText.Get("MainWindow_Loading");
        try
        {
            var entries = await _server.GetDocumentListAsync(_lifetime.Token);
            // A null tree becomes an empty one, so later lookups need no null checks.
            _favoriteTree = await _server.GetFavoriteTreeAsync(_lifetime.Token) ?? new FavoriteTree();
            // Tiles appear before the slow part: fetching the properties the cache could not
            // supply.
            var missing = ApplyEntries(entries);
            _status.Text = entries.Count == 0 ? LocalizedText.Get("MainWindow_NoDocuments") : "";
            // Awaited inside the guard, so no new refresh starts until each missing property has
            // loaded or failed.
            await LoadMissingMetadataAsync(missing);
        }
        catch (OperationCanceledException)
        {
        }
        catch (SelromexAuthenticationRequiredException)
        {
            // Sign-in required shows its title in the status line and starts sign-in recovery.
            _status.Text = LocalizedText.Get("PrintSignInRequiredTitle");
            AuthenticationRecovery.EnsureSignedIn();
        }
        catch (Exception exception)
        {
            // Other failures show their message; the tiles from the previous refresh stay.
            _status.Text = exception.Message;
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Builds or reconciles the gallery's tiles from the server list and returns the tiles whose
    /// title and times neither the metadata index cache nor an unchanged version can supply.
    /// </summary>
    private List<GalleryDocumentTile> ApplyEntries(IReadOnlyList<ServerDocumentEntry> entries)
    {
        var missing = new List<GalleryDocumentTile>();
        // First refresh: every tile is new, and only those the cache cannot fill go on the missing
        // list.
        if (_gallery is null)
        {
            _gallery = new DocumentGalleryService(entries);
            missing.AddRange(_gallery.Tiles.Where(tile => !_metadataCache.TryApply(tile)));
        }
        else
        {
            // Existing tiles by document id, ordinal; each id still on the server is removed from
            // this map, so what remains are documents gone from the server.
            var known = _gallery.Tiles.ToDictionary(tile => tile.Entry.DocumentId, StringComparer.Ordinal);
            var tiles = new List<GalleryDocumentTile>();
            foreach (var entry in entries)
            {
                if (known.Remove(entry.DocumentId, out var tile))
                {
                    // A kept tile joins the missing list when ReconcileServerEntry returns true.
                    if (tile.ReconcileServerEntry(entry))
                        missing.Add(tile);
                }
                else
                {
                    tile = new GalleryDocumentTile(entry);
                    if (!_metadataCache.TryApply(tile))
                        missing.Add(tile);
                }

                // Tiles follow the order of the server list.
                tiles.Add(tile);
            }

            // Documents gone from the server leave with their previews; the kept tiles move to a
            // new service with their previews.
            foreach (var gone in known.Values)
            {
                _viewModels.Remove(gone);
                gone.Dispose();
            }

            // The old service goes while its tiles live on in the new one built from the kept and
            // new tiles.
            _gallery.DisposeKeepingTiles();
            _gallery = new DocumentGalleryService(tiles);
        }

        // Attached in both branches, since every refresh makes a new service.
        _gallery.TileChanged += OnTileChanged;
        // Drops cache entries for documents no longer in the list.
        _metadataCache.Prune(entries.Select(static entry => entry.DocumentId).ToArray());
        // Kept tiles refresh their existing view model; new tiles get one wired to open, rename
        // and delete.
        foreach (var tile in _gallery.Tiles)
        {
            if (_viewModels.TryGetValue(tile, out var viewModel))
                viewModel.Refresh();
            else
                _viewModels[tile] = new GalleryTileViewModel(tile, OpenDocument, RenameDocument, DeleteDocument);
        }

        // The sort index is rebuilt from the current view models before rows are cut, and the
        // favourites view is redrawn so its entries point at current view models.
        _sortIndex.Reset(_gallery.Tiles.Select(tile => _viewModels[tile]));
        RebuildRows();
        ShowFavoriteDirectory(_favoriteDirectoryId);
        return missing;
    }

    /// <summary>
    /// Fetches the properties the index cache could not supply, four at a time, so that every
    /// document sorts and is found by its title and times, not only the ones on screen.
    /// </summary>
    private async Task LoadMissingMetadataAsync(IReadOnlyList<GalleryDocumentTile> tiles)
    {
        // At most four property requests run at once; an empty list finishes at once and still
        // saves the cache.
        using var slots = new SemaphoreSlim(4, 4);
        await Task.WhenAll(tiles.Select(async tile =>
        {
            // Cancellation while waiting throws before the try, so no slot is released that was
            // not taken, and the exception reaches RefreshAsync, which ignores it.
            await slots.WaitAsync(_lifetime.Token);
            try
            {
                var parsed = await _server.GetPropertyAsync(tile.Entry.DocumentId, _lifetime.Token);
                tile.ApplyProperty(parsed.Property);
                _metadataCache.Update(tile, parsed.Property);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Failures other than cancellation mark the tile failed in the cache; cancellation
                // passes on, skipping UpdateTile and the save.
                _metadataCache.MarkFailed(tile);
            }
            finally
            {
                slots.Release();
            }

            // Runs after both success and failure, once the slot is freed.
            UpdateTile(tile);
        }));
        // The index is written once after all fetches rather than per tile.
        _metadataCache.Save();
    }

    private void OnTileChanged(object? sender, GalleryDocumentTile tile)
    {
        // A ready tile with a property updates the cache and a failed one is marked; any other
        // state only refreshes the tile's view.
        if (tile.LoadState == TileLoadState.Ready && tile.Property is not null)
            _metadataCache.Update(tile, tile.Property);
        else if (tile.LoadState == TileLoadState.Failed)
            _metadataCache.MarkFailed(tile);
        UpdateTile(tile);
    }

    private void UpdateTile(GalleryDocumentTile tile)
    {
        // A tile with no view model, such as one just deleted, is ignored.
        if (!_viewModels.TryGetValue(tile, out var viewModel))
            return;

        viewModel.Refresh();
        // The sort index takes the tile's new title and times before the order is compared with
        // the rows.
        _sortIndex.AddOrUpdate(viewModel);
        // The rows are rebuilt only when the tile's title or times moved it.
        if (!_sortIndex.GetOrdered(SortMode, _search.Text).SequenceEqual(_rows.SelectMany(static row => row.Tiles)))
            RebuildRows();
    }

    private void RebuildRows()
    {
        // With 7 tiles and 3 columns the rows start at 0, 3 and 6 and hold 3, 3 and 1 tiles; each
        // row also gets the column count.
        var ordered = _sortIndex.GetOrdered(SortMode, _search.Text);
        var rows = new List<GalleryRowViewModel>();
        for (var start = 0; start < ordered.Count; start += _columnCount)
            rows.Add(new GalleryRowViewModel(ordered.Skip(start).Take(_columnCount).ToArray(), _columnCount));
        _rows.ReplaceAll(rows);
        // The rows changed, so the set of tiles to load is recomputed.
        UpdateDesiredTiles();
    }

    /// <summary>
    /// A list 820 wide gives (820 - 28) / 260, about 3.05, so 3 columns; below 288 the division
    /// gives 0 and the floor of 1 applies.
    /// </summary>
    private void UpdateColumnCount()
    {
        // 28 is the rows' left and right margin.
        var count = Math.Max(1, (int)((_galleryList.ActualWidth - 28) / MinimumTileWidth));
        // SizeChanged also fires on height changes, which leave the count alone and skip the
        // rebuild.
        if (count == _columnCount)
            return;

        _columnCount = count;
        RebuildRows();
        // The favourites rows use the same column count.
        ShowFavoriteDirectory(_favoriteDirectoryId);
    }

    /// <summary>
    /// Tells the gallery service which tiles to load: the rows in view and one row either side, or
    /// the documents of the open favourites folder.
    /// </summary>
    private void UpdateDesiredTiles()
    {
        // Nothing to load before the first refresh creates the service.
        if (_gallery is null)
            return;

        IEnumerable<GalleryTileViewModel?> desired;
        if (_showingFavorites)
        {
            // Entries built without a tile, folders or documents missing from the gallery, give
            // null and are dropped by OfType below.
            desired = _favoriteEntries.Select(static entry => entry.DocumentTile);
        }
        else
        {
            // The list scrolls by item, so its offset and viewport count rows.
            var first = Math.Max(0, (int)(_galleryScroll?.VerticalOffset ?? 0) - 1);
            var count = (int)Math.Ceiling(_galleryScroll?.ViewportHeight ?? 0) + 3;
            desired = _rows.Skip(first).Take(count).SelectMany(static row => row.Tiles);
        }

        // ToList hands the service a fixed list rather than a query over collections that change
        // later.
        _gallery.SetDesiredTiles(desired.OfType<GalleryTileViewModel>().Select(static viewModel => viewModel.Tile).ToList());
    }

    /// <summary>
    /// Only one list is visible; search and sort work on the gallery only; the active tab gets the
    /// accent style; loading follows the visible tab.
    /// </summary>
    private void ShowFavorites(bool favorites)
    {
        _showingFavorites = favorites;
        _galleryList.Visibility = favorites ? Visibility.Collapsed : Visibility.Visible;
        _favoritesPanel.Visibility = favorites ? Visibility.Visible : Visibility.Collapsed;
        _search.IsEnabled = !favorites;
        _sort.IsEnabled = !favorites;
        _galleryTab.Style = WpfTheme.CreateButtonStyle(accent: !favorites);
        _favoritesTab.Style = WpfTheme.CreateButtonStyle(accent: favorites);
        UpdateDesiredTiles();
    }

    private void ShowFavoriteDirectory(string directoryId)
    {
        // A folder removed on another device falls back to the root.
        var directory = _favoriteTree.FindDirectory(directoryId) ?? _favoriteTree.Root;
        _favoriteDirectoryId = directory.Id;
        // Old entries are disposed before the list is refilled.
        foreach (var entry in _favoriteEntries)
            entry.Dispose();
        _favoriteEntries.Clear();

        // View models by document id text, compared ordinally as in ApplyEntries.
        var tilesById = _viewModels.Values.ToDictionary(static viewModel => viewModel.Tile.Entry.DocumentId, StringComparer.Ordinal);
        foreach (var node in directory.Children)
        {
            GalleryTileViewModel? tile = null;
            // Nodes carry a numeric id and tiles its text, so 42 is formatted invariantly as "42"
            // to match; a favourite whose document is not in the gallery gets a null tile.
            if (node.DocumentId is long documentId)
                tilesById.TryGetValue(documentId.ToString(CultureInfo.InvariantCulture), out tile);
            _favoriteEntries.Add(new FavoriteEntryViewModel(node, tile, OpenFavorite));
        }

        var rows = new List<FavoriteRowViewModel>();
        // Cut into rows the same way as the gallery rows.
        for (var start = 0; start < _favoriteEntries.Count; start += _columnCount)
            rows.Add(new FavoriteRowViewModel(_favoriteEntries.Skip(start).Take(_columnCount).ToArray(), _columnCount));
        _favoriteRows.ReplaceAll(rows);

        var path = _favoriteTree.PathTo(directory.Id);
        // A node with a blank name shows the Favorites label in the path.
        _favoritePath.Text = string.Join(
            " / ",
            path.Select(static node => string.IsNullOrWhiteSpace(node.Name) ? LocalizedText.Get("MainWindow_Favorites") : node.Name));
        // Up is enabled only when the path has more than one node.
        _favoriteUp.IsEnabled = path.Count > 1;
        // The folder's documents become the tiles to load while the favourites tab shows.
        UpdateDesiredTiles();
    }

    private void OpenFavorite(FavoriteEntryViewModel entry)
    {
        // Folders open in place; a document entry opens only when it has a gallery tile.
        if (entry.IsDirectory)
            ShowFavoriteDirectory(entry.Node.Id);
        else if (entry.DocumentTile is { } tile)
            OpenDocument(tile);
    }

    private void OpenDocument(GalleryTileViewModel viewModel)
    {
        // One viewer at a time, and only for a tile whose property has loaded; otherwise the click
        // does nothing.
        if (_viewer is not null || viewModel.Tile.Property is not { } property)
            return;

        // The gallery stops loading while the viewer is open; its tiles and previews stay for the
        // way back.
        _gallery?.SetSuspended(true);
        // The viewer gets the tile's id, title, property and current preview.
        _viewer = new DocumentViewerView(viewModel.Tile.Entry.DocumentId, viewModel.Title, property, viewModel.Preview);
        _viewer.BackRequested += (_, _) => CloseViewer();
        Content = _viewer;
    }

    private void CloseViewer()
    {
        // Undoes OpenDocument: dispose the viewer, restore the library, then resume the gallery.
        _viewer?.Dispose();
        _viewer = null;
        Content = _library;
        _gallery?.SetSuspended(false);
    }

    /// <summary>
    /// Server failures are caught here: cancellation is silent, sign-in required starts recovery,
    /// and others show a warning.
    /// </summary>
    private async void RenameDocument(GalleryTileViewModel viewModel)
    {
        var dialog = new RenameDocumentDialog(this, viewModel.Title);
        // Cancelling the dialog or keeping the same name sends nothing.
        if (dialog.ShowDialog() != true || dialog.DocumentName == viewModel.Title)
            return;

        try
        {
            var renamed = await _server.RenameDocumentAsync(viewModel.Tile.Entry.DocumentId, dialog.DocumentName, _lifetime.Token);
            // The server returns the renamed property, which replaces the tile's, updates the
            // cache and may move the tile in the order before other devices are told.
            viewModel.Tile.ApplyProperty(renamed.Property);
            _metadataCache.Update(viewModel.Tile, renamed.Property);
            UpdateTile(viewModel.Tile);
            await PushDocumentChangeAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (SelromexAuthenticationRequiredException)
        {
            AuthenticationRecovery.EnsureSignedIn();
        }
        catch (Exception exception)
        {
            ModernDialog.Warning(this, LocalizedText.Get("MainWindow_RenameFailed"), exception.Message);
        }
    }

    private async void DeleteDocument(GalleryTileViewModel viewModel)
    {
        if (!ModernDialog.Confirm(
                this,
                LocalizedText.Get("MainWindow_DeleteTitle"),
                viewModel.Title,
                LocalizedText.Get("GalleryTileControl_Delete"),
                isDestructive: true))
            return;

        var tile = viewModel.Tile;
        // Local state changes only after the server delete succeeds; a failure returns with the
        // library as it was.
        try
        {
            await _server.DeleteDocumentAsync(tile.Entry.DocumentId, _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (SelromexAuthenticationRequiredException)
        {
            AuthenticationRecovery.EnsureSignedIn();
            return;
        }
        catch (Exception exception)
        {
            ModernDialog.Warning(this, LocalizedText.Get("MainWindow_DeleteFailed"), exception.Message);
            return;
        }

        // Once the server has let the document go, it leaves the disk cache, the metadata index,
        // the gallery and the favourites view.
        DocumentDownloaderCache.DeleteDocument(tile.Entry.DocumentId);
        _metadataCache.Remove(tile.Entry.DocumentId);
        // Saved at once rather than at close.
        _metadataCache.Save();
        _gallery?.Tiles.Remove(tile);
        _viewModels.Remove(tile);
        _sortIndex.Remove(viewModel);
        // Disposed only after it has left every collection.
        tile.Dispose();
        RebuildRows();
        // Rebuilt so a favourite for this document no longer points at the removed view model.
        ShowFavoriteDirectory(_favoriteDirectoryId);
        await PushDocumentChangeAsync();
    }

    /// <summary>
    /// Tells the user's other devices that the library changed; a failed push changes nothing here.
    /// </summary>
    private async Task PushDocumentChangeAsync()
    {
        try
        {
            // No token is passed, so the push is not tied to the window's lifetime.
            await _server.PushAllDevicesAsync(SelromexPushType.DocumentChange);
        }
        catch (Exception)
        {
        }
    }
}
