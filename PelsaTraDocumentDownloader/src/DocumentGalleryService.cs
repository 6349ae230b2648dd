/*
 * Loads gallery tiles in the background and keeps their preview bitmaps bounded. For each tile it
 * fetches the document property, then the first page's thumbnails, and composes a preview.
 * SetDesiredTiles records which tiles the UI wants in priority order and cancels loads for tiles
 * no longer wanted. Pump then starts loads until four are in flight. Each LoadTileAsync reads or
 * downloads thumbnails through an on-disk cache, composes the bitmap on the thread pool, and posts
 * the result to the UI context captured at construction. There, CompleteLoad frees the slot and
 * pumps again. _gate guards the desired, active and suspended state that background continuations
 * read, while the preview LRU is changed outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal sealed class DocumentGalleryService : IDisposable {
    private readonly DocumentServerService _server = new();
    /// <summary>
    /// Captured in the constructor; every tile mutation after a load is posted here.
    /// </summary>
    private readonly SynchronizationContext _uiContext;
    /// <summary>
    /// Tiles currently loading; its count is capped by MaximumConcurrentTileLoads, and a tile stays
    /// here until CompleteLoad runs on the UI context.
    /// </summary>
    private readonly HashSet<GalleryDocumentTile> _activeTiles = new();
    private readonly Dictionary<GalleryDocumentTile, CancellationTokenSource> _activeTileCancellation = new();
    /// <summary>
    /// Head is the least recently used preview and tail the most recent; only tiles holding a
    /// bitmap are kept here.
    /// </summary>
    private readonly LinkedList<GalleryDocumentTile> _previewLru = new();
    /// <summary>
    /// Maps a tile to its list node so it can be moved or removed without scanning the list.
    /// </summary>
    private readonly Dictionary<GalleryDocumentTile, LinkedListNode<GalleryDocumentTile>> _previewLruNodes = new();
    /// <summary>
    /// Order is priority: FindNextDesiredTileUnsafe scans it front to back.
    /// </summary>
    private readonly List<GalleryDocumentTile> _desiredTiles = new();
    /// <summary>
    /// Parent of every per-tile linked source, so cancelling it on dispose cancels all in-flight
    /// loads.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly object _gate = new();

    private const int MaximumConcurrentTileLoads = 4;
    /// <summary>
    /// Once the LRU holds more than this many bitmaps, the oldest tiles that are not desired lose
    /// their preview.
    /// </summary>
    private const int MaximumPreviewBitmaps = 72;
    private const int MaximumGalleryPreviewLongEdge = 768;
    private bool _disposed;
    private bool _suspended;

    public DocumentGalleryService(IReadOnlyList<ServerDocumentEntry> entries)
        : this(entries.Select(static entry => new GalleryDocumentTile(entry)).ToList()) {
    }

    /// <summary>
    /// Throws when no SynchronizationContext is current, because results could not be marshalled
    /// back otherwise.
    /// </summary>
    public DocumentGalleryService(IReadOnlyList<GalleryDocumentTile> tiles) {
        _uiContext = SynchronizationContext.Current ??
            throw new InvalidOperationException(LocalizedText.Get("DocumentGalleryService_67F4D59354"));
        Tiles = tiles.ToList();
        // Tiles that already carry a preview are seeded into the LRU in list order, so earlier
        // tiles are evicted first.
        foreach (var tile in Tiles) {
            if (tile.Preview != null) {
                var node = _previewLru.AddLast(tile);
                _previewLruNodes[tile] = node;
            }
        }
    }

    public List<GalleryDocumentTile> Tiles { get; }

    public event EventHandler<GalleryDocumentTile>? TileChanged;

    public void SetDesiredTiles(IReadOnlyList<GalleryDocumentTile> desiredTiles) {
        if (_disposed) {
            return;
        }

        // Cancel is called after the lock is released, so callbacks run by cancellation do not
        // execute while _gate is held.
        List<CancellationTokenSource> stale;
        lock (_gate) {
            _desiredTiles.Clear();
            _desiredTiles.AddRange(desiredTiles);
            // A set gives constant-time membership checks while filtering active loads.
            var desiredSet = new HashSet<GalleryDocumentTile>(_desiredTiles);
            stale = _activeTileCancellation
                .Where(pair => !desiredSet.Contains(pair.Key))
                .Select(static pair => pair.Value)
                .ToList();
        }

        // A cancelled load keeps its slot until its catch block posts CompleteLoad.
        foreach (var source in stale) {
            source.Cancel();
        }

        Pump();
    }

    /// <summary>
    /// Suspension blocks new loads; in-flight loads continue, but IsDesiredTile reports false, so
    /// they finish as offscreen and return to Idle.
    /// </summary>
    public void SetSuspended(bool suspended) {
        if (_disposed) {
            return;
        }

        lock (_gate) {
            _suspended = suspended;
        }

        if (!suspended) {
            Pump();
        }
    }

    /// <summary>
    /// Moves a tile to the tail so it becomes the last candidate for eviction; tiles without a
    /// bitmap are ignored.
    /// </summary>
    public void TouchPreview(GalleryDocumentTile tile) {
        if (_disposed || tile.Preview == null) {
            return;
        }

        if (_previewLruNodes.TryGetValue(tile, out var node)) {
            _previewLru.Remove(node);
        }

        var fresh = _previewLru.AddLast(tile);
        _previewLruNodes[tile] = fresh;
    }

    private void Pump() {
        if (_disposed) {
            return;
        }

        // Starts loads until the cap is reached, loading is suspended, or no desired tile is Idle.
        while (true) {
            GalleryDocumentTile? next;
            CancellationToken cancellationToken;
            lock (_gate) {
                if (_suspended || _activeTiles.Count >= MaximumConcurrentTileLoads || _desiredTiles.Count == 0) {
                    return;
                }

                next = FindNextDesiredTileUnsafe();
                if (next == null) {
                    return;
                }

                _activeTiles.Add(next);
                var source = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCancellation.Token);
                _activeTileCancellation.Add(next, source);
                cancellationToken = source.Token;
                // Leaving Idle inside the lock keeps the tile from being chosen again. Ready and
                // Failed tiles are never restarted here.
                next.LoadState = TileLoadState.Loading;
            }

            TileChanged?.Invoke(this, next);
            // The task is discarded: LoadTileAsync catches every exception and reports through
            // posted callbacks.
            _ = LoadTileAsync(next, cancellationToken);
        }
    }

    private bool IsDesiredTile(GalleryDocumentTile tile) {
        lock (_gate) {
            return !_suspended && _desiredTiles.Contains(tile);
        }
    }

    /// <summary>
    /// Called only with _gate held. For desired [A Ready, B Idle, C Idle] it returns B.
    /// </summary>
    private GalleryDocumentTile? FindNextDesiredTileUnsafe() {
        foreach (var tile in _desiredTiles) {
            if (_activeTiles.Contains(tile)) {
                continue;
            }

            if (tile.LoadState == TileLoadState.Idle) {
                return tile;
            }
        }

        return null;
    }

    private async Task LoadTileAsync(GalleryDocumentTile tile, CancellationToken cancellationToken) {
        try {
            ParsedDocumentProperty? parsed = null;
            var property = tile.Property;
            // The property is fetched when absent or flagged for refresh. A forced refresh skips
            // the local cache and goes straight to the server.
            if (property == null || tile.NeedsPropertyRefresh) {
                if (!tile.NeedsPropertyRefresh) {
                    parsed = await _server.TryGetCachedPropertyAsync(
                        tile.Entry.DocumentId,
                        tile.SummaryDocumentVersion,
                        cancellationToken).ConfigureAwait(false);
                }

                // A null cache result (a miss) falls through to the server request.
                parsed ??= await _server.GetPropertyAsync(tile.Entry.DocumentId, cancellationToken).ConfigureAwait(false);
                property = parsed.Property;
            }

            // Checked after the property arrives. A tile scrolled away keeps the property but
            // skips thumbnail work.
            if (!IsDesiredTile(tile)) {
                FinishOffscreenLoad(tile, parsed);
                return;
            }

            DocumentPageProperty? firstPage = property.SortedPages.FirstOrDefault();
            Bitmap? preview = null;
            // With no first page or no content thumbnail, preview stays null and the tile still
            // becomes Ready without a bitmap.
            if (firstPage != null && !string.IsNullOrWhiteSpace(firstPage.ContentThumbnailPath)) {
                // The cache directory is keyed by document id and version, so a new version never
                // reads older thumbnails.
                var cacheRoot = DocumentDownloaderCache.GetThumbnailDirectory(tile.Entry.DocumentId, property.DocumentVersion);
                // Path.GetFileName keeps only the file name, so every entry lands directly under
                // content/ or handwrite/ in the cache root.
                var contentCachePath = DocumentDownloaderCache.ResolveSafePath(cacheRoot, "content/" + Path.GetFileName(firstPage.ContentThumbnailPath));
                var handwriteCachePath = string.IsNullOrWhiteSpace(firstPage.HandwriteThumbnailPath)
                    ? null
                    : DocumentDownloaderCache.ResolveSafePath(cacheRoot, "handwrite/" + Path.GetFileName(firstPage.HandwriteThumbnailPath));
                // Both reads start before either is awaited, so they run concurrently.
                var contentTask = ReadOrDownloadAsync(
                    tile.Entry.DocumentId,
                    firstPage.ContentThumbnailPath,
                    contentCachePath,
                    property,
                    cancellationToken);
                var handwriteTask = string.IsNullOrWhiteSpace(firstPage.HandwriteThumbnailPath)
                    ? Task.FromResult<byte[]?>(null)
                    : ReadOptionalThumbnailAsync(
                        tile.Entry.DocumentId,
                        firstPage.HandwriteThumbnailPath,
                        handwriteCachePath!,
                        property,
                        cancellationToken);

                // WhenAll rethrows a failed read. A content failure fails the tile, while a
                // missing handwriting overlay has already become null.
                await Task.WhenAll(contentTask, handwriteTask).ConfigureAwait(false);
                if (!IsDesiredTile(tile)) {
                    FinishOffscreenLoad(tile, parsed);
                    return;
                }

                // Both tasks are complete here; these awaits only unwrap the results.
                var contentBytes = await contentTask.ConfigureAwait(false);
                var handwriteBytes = await handwriteTask.ConfigureAwait(false);
                // Composing runs on the thread pool to keep bitmap work off the UI thread, after a
                // last cancellation check.
                preview = await Task.Run(() => {
                    cancellationToken.ThrowIfCancellationRequested();
                    return ThumbnailComposer.Compose(
                        contentBytes,
                        handwriteBytes,
                        firstPage.HandwriteBlendMode,
                        firstPage.NormalizedRotation,
                        MaximumGalleryPreviewLongEdge);
                }, cancellationToken).ConfigureAwait(false);
            }

            PostToUi(() => {
                // After disposal nothing owns the new bitmap, so it is released here.
                if (_disposed) {
                    preview?.Dispose();
                    return;
                }

                if (parsed != null) {
                    tile.ApplyProperty(parsed.Property);
                }
                tile.MarkPropertyRefreshSucceeded();
                tile.ErrorMessage = null;
                // Re-checked on the UI thread because the desired set may have changed while
                // composing; an undesired tile drops the bitmap and returns to Idle.
                if (!IsDesiredTile(tile)) {
                    preview?.Dispose();
                    tile.LoadState = TileLoadState.Idle;
                }
                else {
                    tile.LoadState = TileLoadState.Ready;
                    ReplacePreview(tile, preview);
                }
                TileChanged?.Invoke(this, tile);
                CompleteLoad(tile);
            });
        }
        catch (OperationCanceledException exception) {
            PostToUi(() => {
                if (!_disposed) {
                    // This tile's own token means it was deselected or the service disposed, so it
                    // goes back to Idle for a later retry. Any other cancellation is reported as a
                    // failure.
                    if (cancellationToken.IsCancellationRequested) {
                        tile.LoadState = TileLoadState.Idle;
                        tile.ErrorMessage = null;
                    }
                    else {
                        tile.MarkPropertyRefreshFailed();
                        tile.LoadState = TileLoadState.Failed;
                        tile.ErrorMessage = CompactError(exception);
                    }

                    TileChanged?.Invoke(this, tile);
                }

                // Runs even after disposal so the slot and its source are always released.
                CompleteLoad(tile);
            });
        }
        catch (Exception exception) {
            PostToUi(() => {
                if (!_disposed) {
                    tile.MarkPropertyRefreshFailed();
                    tile.LoadState = TileLoadState.Failed;
                    tile.ErrorMessage = CompactError(exception);
                    TileChanged?.Invoke(this, tile);
                }

                CompleteLoad(tile);
            });
        }
    }

    /// <summary>
    /// Applies the fetched property and marks the refresh done, so a later load of this tile skips
    /// the property fetch and only loads thumbnails.
    /// </summary>
    private void FinishOffscreenLoad(GalleryDocumentTile tile, ParsedDocumentProperty? parsed) {
        PostToUi(() => {
            if (_disposed) {
                return;
            }

            if (parsed != null) {
                tile.ApplyProperty(parsed.Property);
            }
            tile.MarkPropertyRefreshSucceeded();
            tile.LoadState = TileLoadState.Idle;
            tile.ErrorMessage = null;
            TileChanged?.Invoke(this, tile);
            CompleteLoad(tile);
        });
    }

    /// <summary>
    /// Handwriting overlays are optional presentation content, so a missing
    /// overlay (404) is treated as no overlay.
    /// </summary>
    private async Task<byte[]?> ReadOptionalThumbnailAsync(
        string documentId,
        string relativePath,
        string cachePath,
        DocumentProperty property,
        CancellationToken cancellationToken) {
        // Only NotFound is swallowed; other status codes and errors still propagate and fail the
        // tile.
        try {
            return await ReadOrDownloadAsync(
                documentId,
                relativePath,
                cachePath,
                property,
                cancellationToken).ConfigureAwait(false);
        }
        catch (SelromexApiRequestException exception)
        when (exception.StatusCode == HttpStatusCode.NotFound) {
            return null;
        }
    }

    private async Task<byte[]> ReadOrDownloadAsync(
        string documentId,
        string relativePath,
        string cachePath,
        DocumentProperty property,
        CancellationToken cancellationToken) {
        // A readable cache file is returned without contacting the server.
        if (File.Exists(cachePath)) {
            try {
                return await File.ReadAllBytesAsync(cachePath, cancellationToken).ConfigureAwait(false);
            }
            catch {
                // Treat damaged cache entries as misses, then overwrite them
                // atomically with a fresh download below.
            }
        }

        // A missing entry leaves fileVersion null, and a blank version is also sent as null.
        property.FileVersions.TryGetValue(relativePath, out var fileVersion);
        var bytes = await _server.DownloadFileBytesAsync(
            documentId,
            relativePath,
            string.IsNullOrWhiteSpace(fileVersion) ? null : fileVersion,
            cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        // A unique temporary name keeps concurrent downloads of the same path apart. The overwrite
        // move means readers see either the old file or the complete new one.
        var temporaryPath = cachePath + ".part-" + Guid.NewGuid().ToString("N");
        try {
            await File.WriteAllBytesAsync(temporaryPath, bytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, cachePath, overwrite: true);
        }
        finally {
            // Removes the temporary file when the write or move did not finish, for example on
            // cancellation.
            try {
                if (File.Exists(temporaryPath)) {
                    File.Delete(temporaryPath);
                }
            }
            catch {
                // Keep the original download error as the user-facing result.
            }
        }
        return bytes;
    }

    /// <summary>
    /// Called on the UI context after every load outcome. It frees the slot, disposes the tile's
    /// source and starts the next load.
    /// </summary>
    private void CompleteLoad(GalleryDocumentTile tile) {
        CancellationTokenSource? cancellation;
        lock (_gate) {
            _activeTiles.Remove(tile);
            _activeTileCancellation.Remove(tile, out cancellation);
        }
        cancellation?.Dispose();
        Pump();
    }

    /// <summary>
    /// The old bitmap is disposed only after the tile points at the new one.
    /// </summary>
    private void ReplacePreview(GalleryDocumentTile tile, Bitmap? preview) {
        var old = tile.Preview;
        tile.Preview = preview;
        old?.Dispose();

        if (_previewLruNodes.TryGetValue(tile, out var oldNode)) {
            _previewLru.Remove(oldNode);
            _previewLruNodes.Remove(tile);
        }

        if (preview != null) {
            var node = _previewLru.AddLast(tile);
            _previewLruNodes[tile] = node;
        }

        // Eviction walks from the head, skipping desired tiles. For 73 entries whose head is
        // desired, the second entry is evicted. If every entry is desired, the loop stops and the
        // limit is exceeded.
        while (_previewLru.Count > MaximumPreviewBitmaps) {
            var evictionNode = _previewLru.First;
            while (evictionNode != null && IsDesiredTile(evictionNode.Value)) {
                evictionNode = evictionNode.Next;
            }

            if (evictionNode == null) {
                break;
            }

            _previewLru.Remove(evictionNode);
            _previewLruNodes.Remove(evictionNode.Value);
            evictionNode.Value.Preview?.Dispose();
            evictionNode.Value.Preview = null;
            // An evicted tile returns to Idle so it reloads when it is wanted again.
            evictionNode.Value.LoadState = TileLoadState.Idle;
            TileChanged?.Invoke(this, evictionNode.Value);
        }
    }

    /// <summary>
    /// Post queues the action and returns immediately; it runs later on the captured UI context.
    /// </summary>
    private void PostToUi(Action action) {
        _uiContext.Post(_ => action(), null);
    }

    /// <summary>
    /// Maps an error to short user text: sign-in required, an HTTP status code, or a generic
    /// message.
    /// </summary>
    private static string CompactError(Exception error) {
        if (error is SelromexAuthenticationRequiredException) {
            return LocalizedText.Get("PrintSignInRequiredTitle");
        }

        if (error is SelromexApiRequestException apiError && apiError.StatusCode.HasValue) {
            return LocalizedText.Format("DocumentGalleryService_07B78E4C18", (int)apiError.StatusCode.Value);
        }

        return LocalizedText.Get("DocumentGalleryService_B4DFFCACEF");
    }

    /// <summary>
    /// Releases the service's background work while deliberately preserving
    /// the tile/preview objects for a document handed to an editor.
    /// </summary>
    public void DisposeKeepingTiles() {
        DisposeCore(disposeTiles: false);
    }

    public void Dispose() {
        DisposeCore(disposeTiles: true);
    }

    /// <summary>
    /// Idempotent. Cancelling the lifetime source cancels every linked per-tile source, and posted
    /// callbacks that run later see _disposed.
    /// </summary>
    private void DisposeCore(bool disposeTiles) {
        if (_disposed) {
            return;
        }

        _disposed = true;
        _lifetimeCancellation.Cancel();
        _lifetimeCancellation.Dispose();
        // Tiles are disposed only by Dispose; DisposeKeepingTiles leaves them to their new owner.
        if (disposeTiles) {
            foreach (var tile in Tiles) {
                tile.Dispose();
            }
        }

        _previewLru.Clear();
        _previewLruNodes.Clear();
        lock (_gate) {
            _desiredTiles.Clear();
            _activeTiles.Clear();
            foreach (var source in _activeTileCancellation.Values) {
                source.Dispose();
            }

            _activeTileCancellation.Clear();
        }
    }
}

/// <summary>
/// One document listing from the server. DocumentVersion may be null, and the timestamps default to
/// 0 when absent.
/// </summary>
internal sealed record ServerDocumentEntry(
    string DocumentId,
    int? DocumentVersion,
    string? Title = null,
    long CreatedTime = 0,
    long UpdatedTime = 0,
    long LastViewedTime = 0);
