/*
 * Uploads the files of one captured document, then writes the document's property JSON, which
 * records a version ID for each file. UploadDocumentAsync first validates the referenced paths and
 * resolves them into upload entries. It then runs one task per file, at most eight at a time, and
 * each task stores the version ID it gets back in a shared concurrent dictionary that starts from
 * the metadata's existing fileVersions. Failures are reported together only after every file task
 * ends, so the property write that follows runs only if every file succeeded. Both kinds of
 * request go through the throttle-retry loop.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Persists a captured Selromex / HBPrint-style output package. Files are uploaded
/// against the document_files endpoint with cached-version optimistic locking,
/// concurrently up to <see cref="MaximumConcurrentFileTransfers"/>. The document
/// property write stays serial and happens last. HTTP 429 responses are retried
/// with exponential backoff.
/// </summary>
public sealed class SelromexDocumentTransferQueue
{
    public const int MaximumConcurrentFileTransfers = 8;
    public const int MaximumThrottleRetries = 5;

    private static readonly TimeSpan InitialThrottleRetryDelay = TimeSpan.FromMilliseconds(500);

    private readonly SelromexApiClient _apiClient;

    public SelromexDocumentTransferQueue(SelromexApiClient? apiClient = null)
    {
        // A null argument falls back to the shared client instance.
        _apiClient = apiClient ?? SelromexApiClient.Shared;
    }

    public async Task UploadDocumentAsync(
        long documentId,
        string propertyJson,
        string documentRootDirectory,
        IReadOnlyCollection<string> referencedRelativePaths,
        Action<SelromexDocumentUploadProgress>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(propertyJson);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentRootDirectory);
        ArgumentNullException.ThrowIfNull(referencedRelativePaths);

        JsonObject metadata = ParseMetadataObject(propertyJson);
        List<UploadFileTodo> files = BuildFileTodoList(documentRootDirectory, referencedRelativePaths);
        // Seeded from the incoming metadata, so entries for files not uploaded this time are kept.
        // Each file's stored version is sent with its upload as the expected current version and
        // is then overwritten with the version the server returns.
        var capturedVersions = new ConcurrentDictionary<string, string>(
            ReadFileVersions(metadata), StringComparer.Ordinal);
        string documentIdText = documentId.ToString(CultureInfo.InvariantCulture);

        // One unit per file plus one for the property write. For three files, progress reads 0/4,
        // then 1/4 to 3/4 as uploads finish, then 4/4 after the write.
        int totalUnits = files.Count + 1;
        int completedUnits = 0;
        var progressGate = new object();
        void Progress(string message)
        {
            // The lock serializes callbacks with the increments made by file tasks, so a callback
            // never sees the count change while it runs.
            lock (progressGate)
            {
                onProgress?.Invoke(new SelromexDocumentUploadProgress(completedUnits, totalUnits, message));
            }
        }

        if (files.Count > 0)
        {
            Progress(LocalizedText.Format("SelromexDocumentTransferQueue_9ED868AA31", MaximumConcurrentFileTransfers));
            using SemaphoreSlim concurrency = new(MaximumConcurrentFileTransfers, MaximumConcurrentFileTransfers);
            var failures = new ConcurrentQueue<(UploadFileTodo File, Exception Exception)>();
            var tasks = new List<Task>(files.Count);
            foreach (UploadFileTodo file in files)
            {
                tasks.Add(Task.Run(async () =>
                {
                    // Cancellation here happens before the try block, so the slot is not released
                    // and the exception surfaces from Task.WhenAll rather than through the failure
                    // queue.
                    await concurrency.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // A missing entry leaves currentVersionId null, and null is what gets
                        // passed for a file with no recorded version.
                        capturedVersions.TryGetValue(file.RelativePath, out string? currentVersionId);
                        string? newVersionId = null;
                        await RunWithThrottleRetryAsync(
                            $"PUT {file.RelativePath}",
                            async token =>
                            {
                                string uploadedVersionId = await _apiClient.UploadDocumentFileAsync(
                                    documentIdText,
                                    file.FileId,
                                    file.LocalPath,
                                    currentVersionId,
                                    _ => { },
                                    token).ConfigureAwait(false);
                                // Stored in a captured local because RunWithThrottleRetryAsync
                                // returns no value.
                                newVersionId = uploadedVersionId;
                            },
                            cancellationToken).ConfigureAwait(false);

                        // A blank version ID could not be written to fileVersions, so this file is
                        // treated as failed.
                        if (string.IsNullOrWhiteSpace(newVersionId))
                        {
                            throw new SelromexDocumentUploadException(
                                LocalizedText.Format("SelromexDocumentTransferQueue_57EB6D1FC4", file.RelativePath),
                                null);
                        }

                        capturedVersions[file.RelativePath] = newVersionId!;
                        lock (progressGate)
                        {
                            int done = ++completedUnits;
                            onProgress?.Invoke(new SelromexDocumentUploadProgress(
                                done,
                                totalUnits,
                                LocalizedText.Format("SelromexDocumentTransferQueue_7F30BA7D90", done, files.Count)));
                        }
                    }
                    catch (Exception exception)
                    {
                        // Catching here keeps one failed file from stopping the others. Every task
                        // runs to the end, and all failures are counted afterwards.
                        failures.Enqueue((file, exception));
                    }
                    finally
                    {
                        concurrency.Release();
                    }
                }, cancellationToken));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);

            if (!failures.IsEmpty)
            {
                // The peeked entry is the first failure enqueued in time, not the first file in
                // sorted order. It becomes the inner exception, and its message is reused in the
                // summary.
                failures.TryPeek(out (UploadFileTodo File, Exception Exception) firstFailure);
                int failureCount = failures.Count;
                string firstRelativePath = firstFailure.File?.RelativePath ?? "<unknown>";
                string firstMessage = firstFailure.Exception?.Message ?? LocalizedText.Get("SelromexDocumentTransferQueue_5D6CC51110");
                throw new SelromexDocumentUploadException(
                    failureCount == 1
                        ? LocalizedText.Format("SelromexDocumentTransferQueue_5D0CA294E0", firstRelativePath, firstMessage)
                        : LocalizedText.Format("SelromexDocumentTransferQueue_90D2D8A83E", failureCount, firstRelativePath, firstMessage),
                    firstFailure.Exception);
            }
        }

        // Metadata is written last with the captured versions so it matches
        // exactly the file versions just confirmed above.
        var fileVersionsObject = new JsonObject();
        // Ordinal key order keeps the written fileVersions object stable no matter which order the
        // tasks finished in.
        foreach (KeyValuePair<string, string> kvp in capturedVersions.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            fileVersionsObject[kvp.Key] = kvp.Value;
        }

        metadata["fileVersions"] = fileVersionsObject;
        // A missing, zero, negative or unreadable documentVersion becomes 1. A valid value such as
        // 3 is kept unchanged.
        int documentVersion = Math.Max(1, ReadPositiveInt(metadata["documentVersion"]) ?? 1);
        metadata["documentVersion"] = documentVersion;
        string metadataJson = metadata.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

        Progress(LocalizedText.Get("SelromexDocumentTransferQueue_403D9057BB"));
        await RunWithThrottleRetryAsync(
            $"PUT /documents/{documentIdText}",
            token => _apiClient.UpdateDocumentPropertyAsync(documentIdText, metadataJson, token),
            cancellationToken).ConfigureAwait(false);
        // Counted only after the write succeeds, so the last report shows the full total, for
        // example 4/4.
        lock (progressGate)
        {
            completedUnits++;
        }

        Progress(LocalizedText.Get("SelromexDocumentTransferQueue_AA6EF80BEC"));
    }

    private static JsonObject ParseMetadataObject(string propertyJson)
    {
        try
        {
            // Text that parses but is not an object, such as an array or the literal null, is
            // rejected, as is malformed text.
            return JsonNode.Parse(propertyJson) as JsonObject
                ?? throw new SelromexDocumentUploadException(LocalizedText.Get("SelromexApiClient_5131A5961C"), null);
        }
        catch (JsonException exception)
        {
            throw new SelromexDocumentUploadException(LocalizedText.Get("SelromexApiClient_79AAF2F799"), exception);
        }
    }

    private static Dictionary<string, string> ReadFileVersions(JsonObject metadata)
    {
        Dictionary<string, string> fileVersions = new(StringComparer.Ordinal);
        // A missing or non-object fileVersions yields an empty map, meaning no earlier versions
        // are known.
        if (metadata["fileVersions"] is not JsonObject fileVersionsObject)
        {
            return fileVersions;
        }

        foreach (KeyValuePair<string, JsonNode?> entry in fileVersionsObject)
        {
            // Only string values with non-blank keys and IDs are kept. Numbers, nested objects and
            // blank entries are dropped without error.
            if (entry.Value is JsonValue value && value.TryGetValue<string>(out string? versionId)
                && !string.IsNullOrWhiteSpace(entry.Key) && !string.IsNullOrWhiteSpace(versionId))
            {
                fileVersions[entry.Key] = versionId!;
            }
        }

        return fileVersions;
    }

    private static int? ReadPositiveInt(JsonNode? node)
    {
        if (node is null)
        {
            return null;
        }

        try
        {
            // GetValue<int> reads numeric JSON and throws for other shapes. The catch then parses
            // the node's text instead, and anything not positive still yields null.
            int value = node.GetValue<int>();
            return value > 0 ? value : null;
        }
        catch
        {
            return int.TryParse(node.ToString(), out int value) && value > 0 ? value : null;
        }
    }

    /// <summary>
    /// Runs an HTTP operation, retrying when the request is throttled with exponential
    /// backoff (500 ms, 1 s, 2 s, ... with ±15 % jitter) up to
    /// <see cref="MaximumThrottleRetries"/> times before giving up.
    /// </summary>
    private static async Task RunWithThrottleRetryAsync(
        string label,
        Func<CancellationToken, Task> action,
        CancellationToken cancellationToken)
    {
        int attempt = 0;
        while (true)
        {
            try
            {
                await action(cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (SelromexApiRequestException exception)
                when (exception.IsThrottled && attempt < MaximumThrottleRetries)
            {
                // The base delay doubles per attempt: 500, 1000, 2000, 4000 and 8000 ms for
                // attempts 0 to 4.
                double baseDelayMilliseconds = InitialThrottleRetryDelay.TotalMilliseconds * Math.Pow(2, attempt);
                // The factor lies in [0.85, 1.15), so attempt 2's 2000 ms becomes 1700 to 2300 ms.
                // This spreads out retries from file tasks throttled at the same moment.
                double jitter = 0.85 + (Random.Shared.NextDouble() * 0.30);
                await Task.Delay(TimeSpan.FromMilliseconds(baseDelayMilliseconds * jitter), cancellationToken)
                    .ConfigureAwait(false);
                attempt++;
            }
        }
    }

    private static List<UploadFileTodo> BuildFileTodoList(
        string documentRootDirectory,
        IReadOnlyCollection<string> referencedRelativePaths)
    {
        string root = Path.GetFullPath(documentRootDirectory);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException(LocalizedText.Format("SelromexDocumentTransferQueue_5F956FB3B5", root));
        }

        // The trailing separator makes the prefix test reject a sibling that shares the root's
        // name as a prefix, such as docs2 beside docs.
        string rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        List<UploadFileTodo> todos = new(referencedRelativePaths.Count);
        HashSet<string> seenRelative = new(StringComparer.Ordinal);
        HashSet<string> seenExternal = new(StringComparer.Ordinal);
        foreach (string rawPath in referencedRelativePaths)
        {
            string relativePath = NormalizeRelativePath(rawPath);
            // Paths that are equal after normalization, such as "a\b" and "a/b", are uploaded
            // once.
            if (!seenRelative.Add(relativePath))
            {
                continue;
            }

            string fullPath = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            // This check works alongside the dot-segment check in NormalizeRelativePath. On
            // Windows, a drive-qualified input such as "C:/x" makes Path.Combine drop the root,
            // and the result is rejected here.
            if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(LocalizedText.Format("SelromexDocumentTransferQueue_32573FA3FC", relativePath));
            }

            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException(LocalizedText.Format("SelromexDocumentTransferQueue_62BE646643", relativePath), fullPath);
            }

            string externalFileId = SelromexFileIdCodec.Encode(relativePath);
            // Two relative paths that encode to the same file ID would address the same server
            // file, so the whole list is rejected.
            if (!seenExternal.Add(externalFileId))
            {
                throw new InvalidDataException(LocalizedText.Format("SelromexDocumentTransferQueue_9B146AC062", externalFileId));
            }

            todos.Add(new UploadFileTodo(relativePath, externalFileId, fullPath));
        }

        // Sorting by current culture sets the order in which tasks are started. It does not change
        // which files are uploaded.
        todos.Sort((left, right) => StringComparer.CurrentCulture.Compare(left.RelativePath, right.RelativePath));
        return todos;
    }

    private static string NormalizeRelativePath(string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            throw new InvalidDataException(LocalizedText.Get("SelromexDocumentTransferQueue_46ABC3F47C"));
        }

        // Backslashes become separators before trimming, so " \a" is rejected as rooted just like
        // "/a".
        string normalized = rawPath.Replace('\\', '/').Trim();
        if (normalized.StartsWith("/", StringComparison.Ordinal))
        {
            throw new InvalidDataException(LocalizedText.Format("SelromexDocumentTransferQueue_C94A679ED4", rawPath));
        }

        // Empty segments are dropped, so "a//b/" becomes "a/b", which is also the form used as the
        // fileVersions key.
        string[] parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            throw new InvalidDataException(LocalizedText.Format("SelromexDocumentTransferQueue_10242C555E", rawPath));
        }

        foreach (string part in parts)
        {
            // Rejecting "." and ".." segments keeps every accepted path inside the root before any
            // file-system call is made.
            if (part == "." || part == "..")
            {
                throw new InvalidDataException(LocalizedText.Format("SelromexDocumentTransferQueue_10242C555E", rawPath));
            }
        }

        return string.Join('/', parts);
    }

    /// <summary>
    /// RelativePath is the normalized slash form used as the fileVersions key. FileId is its
    /// encoded form sent to the endpoint. LocalPath is the absolute path read for upload.
    /// </summary>
    private sealed record UploadFileTodo(string RelativePath, string FileId, string LocalPath);
}
