using System.Text.Json.Nodes;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal sealed partial class DocumentServerService
{
    private static readonly TimeSpan InitialThrottleRetryDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Changes the title (and the update time) of the server's current property and raises its
    /// document version by one, keeping every other field and the stored files; the new version is
    /// what tells the other clients, whose caches are keyed by version, that the title changed.
    /// </summary>
    public async Task<ParsedDocumentProperty> RenameDocumentAsync(
        string documentId,
        string title,
        CancellationToken cancellationToken)
    {
        var current = await GetPropertyAsync(documentId, cancellationToken).ConfigureAwait(false);
        var node = JsonNode.Parse(current.CanonicalJson)!.AsObject();
        node["title"] = title;
        node["documentVersion"] = current.Property.DocumentVersion + 1;
        node["updatedTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var renamed = ServerDocumentCodec.ParseProperty(node.ToJsonString());
        await UpdateDocumentPropertyAsync(documentId, renamed.CanonicalJson, cancellationToken).ConfigureAwait(false);
        await CachePropertyBestEffortAsync(documentId, renamed, cancellationToken).ConfigureAwait(false);
        return renamed;
    }

    /// <summary>
    /// Runs a server call again while it is throttled (HTTP 429), waiting 500 ms, 1 s, 2 s, ... with
    /// ±15 % jitter, up to the transfer queue's retry limit; any other failure passes straight on.
    /// </summary>
    private static async Task<T> RetryOnThrottleAsync<T>(
        Func<Task<T>> operation,
        CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await operation().ConfigureAwait(false);
            }
            catch (SelromexApiRequestException exception)
                when (exception.IsThrottled && attempt < SelromexDocumentTransferQueue.MaximumThrottleRetries)
            {
                var delay = InitialThrottleRetryDelay.TotalMilliseconds * Math.Pow(2, attempt) *
                            (0.85 + Random.Shared.NextDouble() * 0.30);
                await Task.Delay(TimeSpan.FromMilliseconds(delay), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
