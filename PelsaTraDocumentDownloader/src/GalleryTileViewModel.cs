using System.Drawing;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// The bindable face of one gallery tile. The WPF preview is kept in an object field and made
/// only when the tile holds a bitmap, so sorting and searching tiles never loads WPF.
/// </summary>
internal sealed class GalleryTileViewModel : NotifyBase
{
    private Bitmap? _previewBitmap;
    private object? _preview;
    private string _title = "";
    private string _meta = "";
    private string _stateText = "";
    private bool _isReady;

    public GalleryTileViewModel(
        GalleryDocumentTile tile,
        Action<GalleryTileViewModel> open,
        Action<GalleryTileViewModel> rename,
        Action<GalleryTileViewModel> delete)
    {
        Tile = tile;
        // Opening and renaming need the loaded property; deleting needs only the id.
        OpenCommand = new RelayCommand(() => open(this), () => IsReady);
        RenameCommand = new RelayCommand(() => rename(this), () => IsReady);
        DeleteCommand = new RelayCommand(() => delete(this));
        Refresh();
    }

    public GalleryDocumentTile Tile { get; }
    public ICommand OpenCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand DeleteCommand { get; }

    public ImageSource? Preview => (ImageSource?)_preview;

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
        private set => Set(ref _stateText, value);
    }

    public bool IsReady
    {
        get => _isReady;
        private set
        {
            if (!Set(ref _isReady, value))
                return;
            ((RelayCommand)OpenCommand).RaiseCanExecuteChanged();
            ((RelayCommand)RenameCommand).RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Reads the tile again after the gallery service changed it. The bitmap is copied only when the
    /// tile holds a different one, so the copy outlives the service disposing an evicted bitmap.
    /// </summary>
    public void Refresh()
    {
        Title = Tile.DisplayTitle;
        Meta = Tile.Property is { } property
            ? LocalizedText.Format("GalleryTileViewModel_Meta", property.PageCount, FormatDate(property.CreatedTime))
            : "";
        StateText = Tile.LoadState switch
        {
            TileLoadState.Loading => LocalizedText.Get("GalleryTileViewModel_Loading"),
            TileLoadState.Failed => Tile.ErrorMessage ?? "",
            _ => "",
        };
        IsReady = Tile.Property is not null;
        if (!ReferenceEquals(_previewBitmap, Tile.Preview))
            UpdatePreview();
    }

    private void UpdatePreview()
    {
        _previewBitmap = Tile.Preview;
        _preview = _previewBitmap is null ? null : BitmapSourceInterop.FromBitmap(_previewBitmap);
        Changed(nameof(Preview));
    }

    private static string FormatDate(long unixSeconds)
    {
        // Missing times and times outside DateTimeOffset's range show as unknown.
        if (unixSeconds <= 0)
            return LocalizedText.Get("Common_UnknownDash");
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return LocalizedText.Get("Common_UnknownDash");
        }
    }
}

internal sealed class GalleryRowViewModel
{
    public GalleryRowViewModel(IReadOnlyList<GalleryTileViewModel> tiles, int columnCount)
    {
        Tiles = tiles;
        // At least one column, as in the favourites rows.
        ColumnCount = Math.Max(1, columnCount);
    }

    public IReadOnlyList<GalleryTileViewModel> Tiles { get; }
    public int ColumnCount { get; }
}
