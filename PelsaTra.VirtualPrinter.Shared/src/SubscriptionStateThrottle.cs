/*
 * Keeps a disk cache of the last subscription check that granted access, one file per API
 * environment. Feature gates can then skip a server call for up to 24 hours.
 * GetForFeatureGateAsync uses the cache when it is fresh and still grants access; otherwise it
 * asks the server, and UpdateFromServer rewrites or deletes the cache to match. Only states that
 * grant access are stored. A stale, malformed or no-longer-usable cache is deleted whenever it is
 * read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelsaTra.VirtualPrinter;

public static class SubscriptionStateThrottle
{
    private static readonly TimeSpan PositiveCacheLifetime = TimeSpan.FromHours(24);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static string CacheDirectory => Path.Combine(
        AppDataPaths.PelsaTraRoot,
        "Subscription");

    /// <summary>
    /// The environment key in the file name keeps cached states from different API environments
    /// apart.
    /// </summary>
    private static string CachePath => Path.Combine(
        CacheDirectory,
        $"active-subscription-cache.{SelromexApiConfiguration.EnvironmentKey}.json");

    public static async Task<SelromexSubscriptionState> GetForFeatureGateAsync(
        CancellationToken cancellationToken = default)
    {
        if (TryLoadFreshUsableState(DateTimeOffset.UtcNow, out var cached) &&
            cached is not null)
        {
            return cached;
        }

        return await RefreshFromServerAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<SelromexSubscriptionState> RefreshFromServerAsync(
        CancellationToken cancellationToken = default)
    {
        // Server errors and cancellation propagate to the caller and leave the cache unchanged.
        var subscription = await SelromexApiClient.Shared.GetSubscriptionAsync(
            cancellationToken).ConfigureAwait(false);
        UpdateFromServer(subscription, DateTimeOffset.UtcNow);
        return subscription;
    }

    public static void UpdateFromServer(
        SelromexSubscriptionState subscription,
        DateTimeOffset checkedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(subscription);

        // Losing access deletes the cache, so the next gate call queries the server instead of
        // reusing an older positive result.
        if (!SubscriptionAccessPolicy.HasUsableAccess(subscription, checkedAtUtc))
        {
            Clear();
            return;
        }

        // Caching is best effort; any failure while writing is swallowed and the server result is
        // still returned.
        try
        {
            Directory.CreateDirectory(CacheDirectory);
            var model = new CacheModel
            {
                CheckedAtUtc = checkedAtUtc,
                Status = subscription.Status,
                Provider = subscription.Provider,
                PlanId = subscription.PlanId,
                ExpiresAtMilliseconds = subscription.ExpiresAtMilliseconds,
                StorageLimitBytes = subscription.StorageLimitBytes
            };
            string json = JsonSerializer.Serialize(model, JsonOptions);
            // Each write uses its own GUID temporary name and then replaces the cache file. The
            // finally block removes the temporary file only when the move did not happen.
            string temporaryPath = $"{CachePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
                File.Move(temporaryPath, CachePath, overwrite: true);
            }
            finally
            {
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                File.Delete(CachePath);
            }
        }
        catch (Exception)
        {
        }
    }

    private static bool TryLoadFreshUsableState(
        DateTimeOffset nowUtc,
        out SelromexSubscriptionState? subscription)
    {
        subscription = null;
        try
        {
            if (!File.Exists(CachePath))
            {
                return false;
            }

            var model = JsonSerializer.Deserialize<CacheModel>(
                File.ReadAllText(CachePath, Encoding.UTF8),
                JsonOptions);
            // Rejects entries with no status, entries 24 hours old or more, and entries dated over
            // 5 minutes ahead. Example: checked at 10:00 and now 09:54 is 6 minutes ahead, so it
            // is rejected; at 09:56 it is accepted.
            if (model is null ||
                string.IsNullOrWhiteSpace(model.Status) ||
                nowUtc - model.CheckedAtUtc >= PositiveCacheLifetime ||
                model.CheckedAtUtc > nowUtc.AddMinutes(5))
            {
                Clear();
                return false;
            }

            var state = new SelromexSubscriptionState(
                model.Status,
                model.Provider,
                model.PlanId,
                model.ExpiresAtMilliseconds,
                model.StorageLimitBytes);
            // Access is re-evaluated at the current time, so a trial that expires inside the
            // 24-hour window stops being served from cache.
            if (!SubscriptionAccessPolicy.HasUsableAccess(state, nowUtc))
            {
                Clear();
                return false;
            }

            subscription = state;
            return true;
        }
        catch (Exception)
        {
            // Any read or parse error deletes the file so it is not retried on every call.
            Clear();
            return false;
        }
    }

    /// <summary>
    /// Persisted shape of the cache. The case-insensitive options let property names in any casing
    /// load.
    /// </summary>
    private sealed class CacheModel
    {
        public DateTimeOffset CheckedAtUtc { get; set; }
        public string Status { get; set; } = string.Empty;
        public string? Provider { get; set; }
        public string? PlanId { get; set; }
        public long? ExpiresAtMilliseconds { get; set; }
        public long? StorageLimitBytes { get; set; }
    }
}
