/*
 * Fetches document lists, favorites and per-document properties from the server API, and mirrors
 * document files into a local cache on disk with one folder per document version. Concurrent
 * property requests for the same document share one fetch, and the result is written back as
 * property.json for later version-checked reads. Concurrent requests for the same cached file
 * share one download keyed by destination path. Each download is throttled by an interactive or a
 * bulk semaphore, written to a temporary file and then moved into place. Viewer methods load
 * thumbnails and one page's source files, while export methods gather every page's files and fetch
 * raster handwriting only where the vector file is missing or invalid.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Text;
using System.Threading.Tasks;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal sealed partial class DocumentServerService
{
    /// <summary>
    /// Client shared with the rest of the program; every server call in this class goes through it.
    /// </summary>
    private readonly SelromexApiClient _api = SelromexApiClient.Shared;
    /// <summary>
    /// Allows at most four downloads at once from viewer actions (thumbnails and page sources); a
    /// slot is held only while DownloadToCacheCoreAsync runs, so files already cached never wait on
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _interactiveDownloadSemaphore = new(4, 4);
    /// <summary>
    /// Separate pool of six for export downloads; because the two pools are distinct, up to ten
    /// cached-file downloads can run at the same time.
    /// </summary>
    private readonly SemaphoreSlim _bulkDownloadSemaphore = new(6, 6);
    /// <summary>
    /// Per-instance map from a full destination path to its running download; keys ignore case, so
    /// two spellings of one path share an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<string>> _inflightDownloads = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static, so it is shared by all instances; keys are compared ordinally, so document ids
    /// differing only in case get separate fetches.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<ParsedDocumentProperty>> InflightPropertyRequests = new(StringComparer.Ordinal);

    /// <summary>
    /// Fetches the raw list JSON and hands it to the codec; nothing here is cached or retried.
    /// </summary>
    public async Task<IReadOnlyList<ServerDocumentEntry>> GetDocumentListAsync(
        CancellationToken cancellationToken)
    {
        var listJson = await _api.GetDocumentsAsync(cancellationToken).ConfigureAwait(false);
        return ServerDocumentCodec.ParseDocumentList(listJson);
    }

    /// <summary>
    /// The result may be null, as whatever the codec returns for the body is passed through.
    /// </summary>
    public async Task<FavoriteTree?> GetFavoriteTreeAsync(
        CancellationToken cancellationToken)
    {
        var body = await _api.GetFavoriteAsync(cancellationToken).ConfigureAwait(false);
        return FavoriteServerCodec.Parse(body);
    }

    /// <summary>
    /// Concurrent callers for one id await a single FetchPropertyCoreAsync task. For example, if
    /// two callers ask for "A" together, the second receives the first's task. The fetch runs
    /// without the caller's token, so cancelling only ends this caller's wait.
    /// </summary>
    public async Task<ParsedDocumentProperty> GetPropertyAsync(
        string documentId,
        CancellationToken cancellationToken)
    {
        // ConcurrentDictionary.GetOrAdd may run the factory more than once under a race; only one
        // task is stored, but the other fetch still runs and writes its own cache file.
        var task = InflightPropertyRequests.GetOrAdd(
            documentId,
            _ => FetchPropertyCoreAsync(documentId));
        try
        {
            // On cancellation WaitAsync throws OperationCanceledException here while the shared
            // fetch keeps running.
            return await task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The entry is removed once the fetch completes, whether or not any caller still waits,
            // so a cancelled waiter leaves it in place for callers still waiting. Once removed, the
            // next call starts a fresh request rather than reusing an old result.
            _ = task.ContinueWith(
                _ => InflightPropertyRequests.TryRemove(documentId, out _),
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Uses CancellationToken.None throughout because the task is shared by callers with different
    /// tokens. The response passes through the throttle-retry wrapper and is parsed. It is then
    /// saved as property.json under its own version before returning, so a later
    /// TryGetCachedPropertyAsync for that version can find it.
    /// </summary>
    private async Task<ParsedDocumentProperty> FetchPropertyCoreAsync(string documentId)
    {
        var body = await RetryOnThrottleAsync(
            () => _api.GetDocumentPropertyAsync(documentId, CancellationToken.None),
            CancellationToken.None).ConfigureAwait(false);
        var parsed = ServerDocumentCodec.ParseProperty(body);
        await CachePropertyBestEffortAsync(documentId, parsed).ConfigureAwait(false);
        return parsed;
    }

    /// <summary>
    /// Returns null when no version is given, when the file is absent or unreadable or does not
    /// parse, or when its stored version differs; only cancellation propagates to the caller.
    /// </summary>
    public async Task<ParsedDocumentProperty?> TryGetCachedPropertyAsync(
        string documentId,
        int? expectedDocumentVersion,
        CancellationToken cancellationToken)
    {
        if (expectedDocumentVersion is null)
        {
            return null;
        }

        try
        {
            var cachePath = Path.Combine(
                DocumentDownloaderCache.GetDocumentVersionCacheDirectory(
                    documentId,
                    expectedDocumentVersion.Value),
                "property.json");
            if (!File.Exists(cachePath))
            {
                return null;
            }

            var json = await File
                .ReadAllTextAsync(cachePath, cancellationToken)
                .ConfigureAwait(false);
            var parsed = ServerDocumentCodec.ParseProperty(json);
            // Rejects a file whose content names another version: expecting 5 while the stored
            // property says 4 yields null, which callers treat as a cache miss.
            return parsed.Property.DocumentVersion == expectedDocumentVersion.Value
                ? parsed
                : null;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation is not swallowed below as an ordinary cache miss.
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The folder comes from the parsed property's own version, so each version keeps its own
    /// property.json. The text is written as UTF-8 without a byte order mark, replacing any earlier
    /// file.
    /// </summary>
    public async Task CachePropertyBestEffortAsync(
        string documentId,
        ParsedDocumentProperty parsed,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var cachePath = Path.Combine(
                DocumentDownloaderCache.GetDocumentVersionCacheDirectory(
                    documentId,
                    parsed.Property.DocumentVersion),
                "property.json");
            await File
                .WriteAllTextAsync(cachePath, parsed.CanonicalJson, new UTF8Encoding(false), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // 一覧 property.json の補助キャッシュなので、失敗してもビューア表示は継続する。
        }
    }

    /// <summary>
    /// Forwards to the API client with no retry or throttling, and leaves any cached property.json
    /// as it is.
    /// </summary>
    public Task UpdateDocumentPropertyAsync(
        string documentId,
        string propertyJson,
        CancellationToken cancellationToken)
    {
        return _api.UpdateDocumentPropertyAsync(documentId, propertyJson, cancellationToken);
    }

    public Task DeleteDocumentAsync(
        string documentId,
        CancellationToken cancellationToken)
    {
        return _api.DeleteDocumentAsync(documentId, cancellationToken);
    }

    public Task PushAllDevicesAsync(
        SelromexPushType pushType,
        CancellationToken cancellationToken = default)
    {
        return _api.PushAllDevicesAsync(pushType, cancellationToken);
    }

    /// <summary>
    /// Returns the file contents in memory only: nothing is written to the cache, and calls are
    /// neither deduplicated nor semaphore-limited. Only the throttle-retry wrapper applies, after
    /// the relative path is encoded into a file id.
    /// </summary>
    public async Task<byte[]> DownloadFileBytesAsync(
        string documentId,
        string relativePath,
        string? versionId,
        CancellationToken cancellationToken)
    {
        var fileId = SelromexFileIdCodec.Encode(relativePath);
        return await RetryOnThrottleAsync(
            () => _api.DownloadDocumentFileBytesAsync(
                documentId,
                fileId,
                versionId,
                cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads nothing; it only builds the descriptor whose RootDirectory is where page source
    /// and export files are later written.
    /// </summary>
    public DownloadedDocument PrepareDocument(
        string documentId,
        DocumentProperty property)
    {
        var root = DocumentDownloaderCache.GetDocumentVersionDirectoryRemovingOthers(
            documentId,
            property.DocumentVersion);
        return new DownloadedDocument
        {
            DocumentId = documentId,
            Property = property,
            RootDirectory = root,
        };
    }

    /// <summary>
    /// Returns null when the page has no content thumbnail. The content thumbnail is required, so a
    /// 404 on it propagates. The handwriting thumbnail is optional, so a 404 on it becomes null and
    /// the page composes from content alone. Thumbnails are cached under the thumbnail directory,
    /// not under RootDirectory.
    /// </summary>
    public async Task<System.Drawing.Bitmap?> LoadPagePreviewAsync(
        DownloadedDocument document,
        DocumentPageProperty page,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(page.ContentThumbnailPath))
        {
            return null;
        }

        var thumbRoot = DocumentDownloaderCache.GetThumbnailDirectory(
            document.DocumentId,
            document.Property.DocumentVersion);
        var contentPath = DocumentDownloaderCache.ResolveSafePath(
            thumbRoot,
            page.ContentThumbnailPath);
        // The task is started without awaiting, so the content and handwriting downloads proceed
        // concurrently.
        var contentTask = ReadOrDownloadCachedBytesAsync(
            document.DocumentId,
            page.ContentThumbnailPath,
            contentPath,
            ResolveFileVersion(document.Property, page.ContentThumbnailPath),
            true,
            cancellationToken);

        Task<byte[]?> handwriteTask;
        if (string.IsNullOrWhiteSpace(page.HandwriteThumbnailPath))
        {
            handwriteTask = Task.FromResult<byte[]?>(null);
        }
        else
        {
            var handwritePath = DocumentDownloaderCache.ResolveSafePath(
                thumbRoot,
                page.HandwriteThumbnailPath);
            handwriteTask = ReadOrDownloadCachedBytesAsync(
                document.DocumentId,
                page.HandwriteThumbnailPath,
                handwritePath,
                ResolveFileVersion(document.Property, page.HandwriteThumbnailPath),
                false,
                cancellationToken);
        }

        // Waiting on both first means a failure in one does not leave the other unobserved; the
        // two awaits below only read results that are already finished.
        await Task.WhenAll(contentTask, handwriteTask).ConfigureAwait(false);
        var content = await contentTask.ConfigureAwait(false);
        var handwrite = await handwriteTask.ConfigureAwait(false);
        return ThumbnailComposer.Compose(
            content,
            handwrite,
            page.HandwriteBlendMode,
            page.NormalizedRotation,
            0);
    }

    /// <summary>
    /// Order matters: the required content file comes first and any failure on it stops the method.
    /// The optional handwriting vector follows. Only then is the vector read from disk to decide
    /// whether the raster ink is needed.
    /// </summary>
    public async Task EnsurePageSourceFilesAsync(
        DownloadedDocument document,
        DocumentPageProperty page,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(page.ContentPath))
        {
            // クリック表示に必要な本文原稿。取得できない場合は操作を失敗とする。
            await EnsureCachedFileAsync(
                    document.DocumentId,
                    page.ContentPath,
                    DocumentDownloaderCache.ResolveSafePath(document.RootDirectory, page.ContentPath),
                    ResolveFileVersion(document.Property, page.ContentPath),
                    _interactiveDownloadSemaphore,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(page.HandwritePath))
        {
            // 手書きベクターは任意補助データ。404でも本文表示を止めない。
            await TryEnsureCachedFileAsync(
                    document.DocumentId,
                    page.HandwritePath,
                    DocumentDownloaderCache.ResolveSafePath(document.RootDirectory, page.HandwritePath),
                    ResolveFileVersion(document.Property, page.HandwritePath),
                    _interactiveDownloadSemaphore,
                    false,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // The vector file is read from disk after the attempt above. If the handwriting download
        // failed or was skipped, the raster ink below stands in for it.
        var vector = LoadPageHandwriteVector(document, page);
        // For example, a page with no handwriting path reports MissingOrInvalid, so its raster
        // path is fetched if one is set.
        if (vector.Status == HandwriteVectorFileStatus.MissingOrInvalid &&
            !string.IsNullOrWhiteSpace(page.HandwriteRasterPath))
        {
            // ベクターが無い・不正なページだけPNGで補う。PNGも任意。
            await TryEnsureCachedFileAsync(
                    document.DocumentId,
                    page.HandwriteRasterPath,
                    DocumentDownloaderCache.ResolveSafePath(document.RootDirectory, page.HandwriteRasterPath),
                    ResolveFileVersion(document.Property, page.HandwriteRasterPath),
                    _interactiveDownloadSemaphore,
                    false,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Works in two phases. First every distinct content and handwriting path across all pages is
    /// downloaded in parallel on the bulk pool. Then, with the vectors now on disk, raster ink is
    /// fetched for pages whose vector is missing or invalid. Progress reports are emitted at each
    /// step and once more at the end.
    /// </summary>
    public async Task EnsureAllExportFilesAsync(
        DownloadedDocument document,
        IProgress<(int Completed, int Total, string Message)>? progress,
        CancellationToken cancellationToken)
    {
        // A true value marks a required content file and false an optional handwriting file.
        // Content wins in either order: if page 1 lists X as handwriting and page 2 lists X as
        // content, the later assignment sets it to true, while content listed first blocks the
        // handwriting entry through ContainsKey.
        var primaryPaths = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var page in document.Property.SortedPages)
        {
            if (!string.IsNullOrWhiteSpace(page.ContentPath))
            {
                primaryPaths[page.ContentPath] = true;
            }

            if (!string.IsNullOrWhiteSpace(page.HandwritePath) &&
                !primaryPaths.ContainsKey(page.HandwritePath))
            {
                primaryPaths[page.HandwritePath] = false;
            }
        }

        int completed = 0;
        // Kept at least 1 so progress never reports a zero total when no page has files; the
        // message still shows the real count.
        int total = Math.Max(1, primaryPaths.Count);
        progress?.Report(
            (
                0,
                total,
                LocalizedText.Format(
                    "DocumentServerService_7BD332FE06",
                    primaryPaths.Count)));

        // Starts every download at once and relies on the bulk semaphore for the limit of six.
        // WhenAll waits for all of them before rethrowing a failure, such as a required file
        // failing with 404.
        await Task.WhenAll(
                primaryPaths.Select(async item =>
                {
                    var destination = DocumentDownloaderCache.ResolveSafePath(
                        document.RootDirectory,
                        item.Key);
                    if (item.Value)
                    {
                        await EnsureCachedFileAsync(
                                document.DocumentId,
                                item.Key,
                                destination,
                                ResolveFileVersion(document.Property, item.Key),
                                _bulkDownloadSemaphore,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        await TryEnsureCachedFileAsync(
                                document.DocumentId,
                                item.Key,
                                destination,
                                ResolveFileVersion(document.Property, item.Key),
                                _bulkDownloadSemaphore,
                                false,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                    // The lambdas finish on different threads, so the shared counter is
                    // incremented atomically.
                    var current = Interlocked.Increment(ref completed);
                    progress?.Report(
                        (
                            current,
                            total,
                            LocalizedText.Format(
                                "DocumentServerService_59FD4BD724",
                                current,
                                primaryPaths.Count)));
                }))
            .ConfigureAwait(false);

        // Runs only after the first phase, so handwriting files just downloaded are what
        // LoadPageHandwriteVector reads for each page.
        var fallbackRasterPaths = document.Property.SortedPages
            .Where(page =>
                LoadPageHandwriteVector(document, page).Status == HandwriteVectorFileStatus.MissingOrInvalid &&
                !string.IsNullOrWhiteSpace(page.HandwriteRasterPath))
            .Select(page => page.HandwriteRasterPath!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (fallbackRasterPaths.Length > 0)
        {
            // Earlier files form the base of the count. For example, 10 primary files and 3
            // rasters give a total of 13, and progress continues from 10 up to 13.
            var baseCompleted = completed;
            total = Math.Max(1, primaryPaths.Count + fallbackRasterPaths.Length);
            progress?.Report(
                (
                    baseCompleted,
                    total,
                    LocalizedText.Format(
                        "DocumentServerService_4AEF05A43C",
                        fallbackRasterPaths.Length)));
            int fallbackCompleted = 0;
            await Task.WhenAll(
                    fallbackRasterPaths.Select(async path =>
                    {
                        await TryEnsureCachedFileAsync(
                                document.DocumentId,
                                path,
                                DocumentDownloaderCache.ResolveSafePath(document.RootDirectory, path),
                                ResolveFileVersion(document.Property, path),
                                _bulkDownloadSemaphore,
                                false,
                                cancellationToken)
                            .ConfigureAwait(false);
                        var current = Interlocked.Increment(ref fallbackCompleted);
                        progress?.Report(
                            (
                                baseCompleted + current,
                                total,
                                LocalizedText.Format(
                                    "DocumentServerService_7C89034D35",
                                    current,
                                    fallbackRasterPaths.Length)));
                    }))
                .ConfigureAwait(false);
        }

        // The final report sets completed equal to total to mark the work as done.
        progress?.Report(
            (
                Math.Max(1, total),
                Math.Max(1, total),
                LocalizedText.Get("DocumentServerService_9F73E44D1D")));
    }

    /// <summary>
    /// Reports a starting step first. It then gets the property through the shared, deduplicated
    /// fetch and builds the version directory. It writes property.json into the document root
    /// before downloading all export files, and fails if any required file cannot be fetched.
    /// </summary>
    public async Task<DownloadedDocument> DownloadFullDocumentAsync(
        string documentId,
        IProgress<(int Completed, int Total, string Message)>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report((0, 1, LocalizedText.Get("DocumentServerService_86CB64F310")));
        var parsed = await GetPropertyAsync(documentId, cancellationToken).ConfigureAwait(false);
        var document = PrepareDocument(documentId, parsed.Property);
        await File.WriteAllTextAsync(
                Path.Combine(document.RootDirectory, "property.json"),
                parsed.CanonicalJson,
                new UTF8Encoding(false),
                cancellationToken)
            .ConfigureAwait(false);
        await EnsureAllExportFilesAsync(document, progress, cancellationToken).ConfigureAwait(false);
        return document;
    }

    private static HandwriteVectorFileResult LoadPageHandwriteVector(
        DownloadedDocument document,
        DocumentPageProperty page)
    {
        // A page with no handwriting path reports missing, so its raster ink is fetched instead.
        if (string.IsNullOrWhiteSpace(page.HandwritePath))
        {
            return new HandwriteVectorFileResult(
                HandwriteVectorFileStatus.MissingOrInvalid,
                null);
        }

        // The status loaded from the file on disk decides whether the raster fallback is used.
        return HandwriteVectorFile.Load(document.ResolvePath(page.HandwritePath));
    }

    /// <summary>
    /// Returns true when the file is present or was downloaded. It returns false only for a 404
    /// when required is false; other errors, and any 404 on a required file, propagate.
    /// </summary>
    private async Task<bool> TryEnsureCachedFileAsync(
        string documentId,
        string relativePath,
        string destinationPath,
        string? versionId,
        SemaphoreSlim throttle,
        bool required,
        CancellationToken cancellationToken)
    {
        try
        {
            await EnsureCachedFileAsync(
                    documentId,
                    relativePath,
                    destinationPath,
                    versionId,
                    throttle,
                    cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (SelromexApiRequestException exception) when (
            !required &&
            exception.StatusCode == HttpStatusCode.NotFound)
        {
            // version／手書きPNGが存在しないだけのページがあるため、
            // 必須原稿以外の404は非致命にする。
            return false;
        }
    }

    /// <summary>
    /// An existing non-empty cache file is returned directly, and a zero-length file is treated as
    /// absent. A read error falls through to a download, after which the file is read back from
    /// disk.
    /// </summary>
    private async Task<byte[]?> ReadOrDownloadCachedBytesAsync(
        string documentId,
        string relativePath,
        string cachePath,
        string? versionId,
        bool required,
        CancellationToken cancellationToken)
    {
        if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
        {
            try
            {
                return await File.ReadAllBytesAsync(cachePath, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // キャッシュ読み取り失敗時はダウンロードにフォールバックする。
            }
        }

        try
        {
            await EnsureCachedFileAsync(
                    documentId,
                    relativePath,
                    cachePath,
                    versionId,
                    _interactiveDownloadSemaphore,
                    cancellationToken)
                .ConfigureAwait(false);
            return await File.ReadAllBytesAsync(cachePath, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (SelromexApiRequestException exception) when (
            !required &&
            exception.StatusCode == HttpStatusCode.NotFound)
        {
            // 手書きPNG未登録などの正常なページは、本文だけで表示する。
            return null;
        }
    }

    /// <summary>
    /// A zero-length file counts as missing and is downloaded again; the result is the destination
    /// path.
    /// </summary>
    private async Task<string> EnsureCachedFileAsync(
        string documentId,
        string relativePath,
        string destinationPath,
        string? versionId,
        SemaphoreSlim throttle,
        CancellationToken cancellationToken)
    {
        if (File.Exists(destinationPath))
        {
            var info = new FileInfo(destinationPath);
            if (info.Length > 0)
            {
                return destinationPath;
            }
        }

        var key = Path.GetFullPath(destinationPath);
        // Callers asking for the same destination file at the same time share one download. The
        // key is the full path, compared ignoring case, so different spellings of one file
        // collapse into a single entry. The shared download runs with no cancellation token, so
        // one caller cancelling cannot fail the download for the others.
        var task = _inflightDownloads.GetOrAdd(
            key,
            _ => DownloadToCacheCoreAsync(
                documentId,
                relativePath,
                destinationPath,
                versionId,
                throttle,
                CancellationToken.None));

        try
        {
            // WaitAsync only stops this caller from waiting.
            return await task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Removes the entry when this caller's wait ends, whether it succeeded, failed or was
            // cancelled. The reference check leaves alone a newer task that another caller may
            // have stored under the same key.
            if (_inflightDownloads.TryGetValue(key, out var current) &&
                ReferenceEquals(current, task))
            {
                _inflightDownloads.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Checks the destination again after acquiring a slot, because another download of the same
    /// file may have finished while this one waited. The slot is held for the whole download,
    /// including retries.
    /// </summary>
    private async Task<string> DownloadToCacheCoreAsync(
        string documentId,
        string relativePath,
        string destinationPath,
        string? versionId,
        SemaphoreSlim throttle,
        CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so Release runs only once a slot has actually been
        // acquired.
        await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(destinationPath))
            {
                var info = new FileInfo(destinationPath);
                if (info.Length > 0)
                {
                    return destinationPath;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            // The random suffix gives each attempt its own temporary file, so two downloads aimed
            // at one destination never write into the same partial file.
            var temporaryPath = destinationPath + ".part-" + Guid.NewGuid().ToString("N");
            try
            {
                var fileId = SelromexFileIdCodec.Encode(relativePath);
                await RetryOnThrottleAsync(
                    () => _api.DownloadDocumentFileAsync(
                        documentId,
                        fileId,
                        temporaryPath,
                        versionId,
                        cancellationToken),
                    cancellationToken).ConfigureAwait(false);

                // The file appears under its final name only after a complete download; overwrite
                // is true so that a leftover empty file at the destination is replaced.
                File.Move(temporaryPath, destinationPath, true);
                return destinationPath;
            }
            finally
            {
                // After a successful move the temporary file no longer exists; on failure the
                // partial file is removed here.
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                    // 一時ファイル削除失敗は致命的ではない。
                }
            }
        }
        finally
        {
            throttle.Release();
        }
    }

    /// <summary>
    /// Returns null when the property lists no version for the path or lists a blank one, and the
    /// API call then receives a null version id.
    /// </summary>
    private static string? ResolveFileVersion(
        DocumentProperty property,
        string relativePath)
    {
        return property.FileVersions.TryGetValue(relativePath, out var versionId) &&
               !string.IsNullOrWhiteSpace(versionId)
            ? versionId
            : null;
    }

    /// <summary>
    /// Adapts an operation that returns no value to the value-returning overload by returning true
    /// and discarding it.
    /// </summary>
    private static async Task RetryOnThrottleAsync(
        Func<Task> operation,
        CancellationToken cancellationToken)
    {
        await RetryOnThrottleAsync(
                async () =>
                {
                    await operation().ConfigureAwait(false);
                    return true;
                },
                cancellationToken)
            .ConfigureAwait(false);
    }
}
