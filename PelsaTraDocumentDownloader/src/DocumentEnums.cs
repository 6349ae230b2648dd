namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal enum DocumentSortMode
{
    Name,
    Newest,
    RecentlyViewed
}

internal enum FavoriteNodeKind
{
    Directory,
    Document
}

/// <summary>
/// Idle tiles wait to be picked by the gallery service; Ready and Failed stay until something resets
/// them to Idle.
/// </summary>
internal enum TileLoadState
{
    Idle,
    Loading,
    Ready,
    Failed
}
