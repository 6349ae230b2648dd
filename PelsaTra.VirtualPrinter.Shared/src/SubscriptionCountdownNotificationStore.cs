/*
 * Decides whether a subscription expiry countdown notification is due and records the claim in a
 * JSON state file under the app data root. A named session-wide mutex serializes every
 * read-modify-write of that file, so only one process claims a given reminder. Trials get at most
 * one reminder per 24 hours in their last 10 days. Usable licenses get one warning per expiry
 * value while 11 to 31 days remain, then daily reminders in the last 10 days, or at once when the
 * expiry changes. The reset methods remove the recorded fields so reminders can fire again.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelsaTra.VirtualPrinter;

public sealed class SubscriptionCountdownNotification
{
    public SubscriptionCountdownNotification(string title, string message)
    {
        Title = title;
        Message = message;
    }

    public string Title { get; }
    public string Message { get; }
}

public static class SubscriptionCountdownNotificationStore
{
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current logon session.
    /// </summary>
    private const string StateMutexName =
        "Local\\PelsaTra.VirtualPrinter.ControlPanelState";
    private const string FreeTrialLastShownProperty =
        "FreeTrialCountdownLastShownAt";
    private const string VolumeLastShownProperty =
        "VolumeLicenseCountdownLastShownAt";
    private const string VolumeExpiresProperty =
        "VolumeLicenseCountdownExpiresAtMilliseconds";
    private const string VolumeOneMonthProperty =
        "VolumeLicenseOneMonthWarningExpiresAtMilliseconds";

    private static readonly JsonSerializerOptions JsonOptions =
        new() { WriteIndented = true };

    private static string StatePath => Path.Combine(
        AppDataPaths.PelsaTraRoot,
        "control-panel-state.json");

    /// <summary>
    /// On true, the claim has already been saved, and the caller is expected to show the returned
    /// notification.
    /// </summary>
    public static bool TryClaimNotification(
        SelromexSubscriptionState subscription,
        DateTimeOffset now,
        out SubscriptionCountdownNotification? notification)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        notification = null;
        // A missing, zero or negative expiry never produces a notification.
        if (subscription.ExpiresAtMilliseconds is not { } expiresAtMs || expiresAtMs <= 0)
        {
            return false;
        }

        DateTimeOffset expiresAt;
        try
        {
            expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(expiresAtMs);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }

        TimeSpan remaining = expiresAt - now;
        if (remaining <= TimeSpan.Zero)
        {
            return false;
        }

        // Partial days round up. Example: 9 days 2 hours left gives TotalDays ≈ 9.08, which
        // becomes 10 and so still falls in the 10-day window.
        int daysRemaining = Math.Max(
            1,
            (int)Math.Ceiling(remaining.TotalDays));

        using IDisposable gate = AcquireStateGate();
        // The gate taken just above is held until the method returns, so this load, the checks and
        // SaveState run as one step across processes.
        JsonObject? state = LoadState();
        // Null means the file could not be read or is not a JSON object; nothing is claimed and
        // the file is left as it is.
        if (state is null)
        {
            return false;
        }

        bool isFreeTrial = string.Equals(
            (subscription.PlanId ?? string.Empty).Trim(),
            "trial",
            StringComparison.OrdinalIgnoreCase);
        if (isFreeTrial)
        {
            DateTimeOffset? freeLastShown = ReadDateTimeOffset(
                state,
                FreeTrialLastShownProperty);
            if (daysRemaining <= 10 &&
                HasElapsed24Hours(freeLastShown, now))
            {
                state[FreeTrialLastShownProperty] = now;
                SaveState(state);
                notification = new SubscriptionCountdownNotification(
                    LocalizedText.Get(
                        "SubscriptionCountdownNotificationStore_8ECB171637"),
                    LocalizedText.Format(
                        "SubscriptionCountdownNotificationStore_2D7FE31670",
                        daysRemaining));
                return true;
            }

            return false;
        }

        // Non-trial reminders need both a license and a usable subscription.
        if (!subscription.IsLicense || !subscription.IsUsableSubscription)
        {
            return false;
        }

        long? oneMonthExpires = ReadInt64(
            state,
            VolumeOneMonthProperty);
        // Example: with 20 days left and a stored value that differs from expiresAtMs, the warning
        // fires once and stores expiresAtMs. Later calls for the same expiry skip it, and a
        // renewal with a new expiry allows it again.
        if (daysRemaining > 10 &&
            daysRemaining <= 31 &&
            oneMonthExpires != expiresAtMs)
        {
            state[VolumeOneMonthProperty] = expiresAtMs;
            SaveState(state);
            notification = new SubscriptionCountdownNotification(
                LocalizedText.Get(
                    "SubscriptionCountdownNotificationStore_D68C6026AC"),
                LocalizedText.Format(
                    "SubscriptionCountdownNotificationStore_24CF2C9A8B",
                    daysRemaining));
            return true;
        }

        long? volumeExpires = ReadInt64(state, VolumeExpiresProperty);
        DateTimeOffset? volumeLastShown = ReadDateTimeOffset(
            state,
            VolumeLastShownProperty);
        // A changed expiry counts as a new period and fires immediately, without waiting 24 hours
        // after the last reminder.
        bool hasNewMonthlyPeriod = volumeExpires != expiresAtMs;
        if (daysRemaining <= 10 &&
            (hasNewMonthlyPeriod ||
                HasElapsed24Hours(volumeLastShown, now)))
        {
            state[VolumeLastShownProperty] = now;
            state[VolumeExpiresProperty] = expiresAtMs;
            SaveState(state);
            notification = new SubscriptionCountdownNotification(
                LocalizedText.Get(
                    "SubscriptionCountdownNotificationStore_D68C6026AC"),
                LocalizedText.Format(
                    "SubscriptionCountdownNotificationStore_24CF2C9A8B",
                    daysRemaining));
            return true;
        }

        return false;
    }

    public static void ResetAllNotificationHistory()
    {
        ResetNotificationHistory(
            resetFreeTrial: true,
            resetVolumeLicense: true);
    }

    public static void ResetVolumeLicenseNotificationHistory()
    {
        ResetNotificationHistory(
            resetFreeTrial: false,
            resetVolumeLicense: true);
    }

    /// <summary>
    /// Errors are swallowed, and an unreadable state file is left unchanged instead of being
    /// overwritten.
    /// </summary>
    private static void ResetNotificationHistory(
        bool resetFreeTrial,
        bool resetVolumeLicense)
    {
        try
        {
            using IDisposable gate = AcquireStateGate();
            JsonObject? state = LoadState();
            if (state is null)
            {
                return;
            }

            if (resetFreeTrial)
            {
                state.Remove(FreeTrialLastShownProperty);
            }

            if (resetVolumeLicense)
            {
                state.Remove(VolumeLastShownProperty);
                state.Remove(VolumeExpiresProperty);
                state.Remove(VolumeOneMonthProperty);
            }

            SaveState(state);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Null means the reminder was never shown, which counts as elapsed.
    /// </summary>
    private static bool HasElapsed24Hours(
        DateTimeOffset? lastShownAt,
        DateTimeOffset now)
    {
        return lastShownAt is null ||
            now - lastShownAt.Value >= TimeSpan.FromHours(24);
    }

    /// <summary>
    /// A missing file yields an empty object, so the first claim can proceed. An unparsable file or
    /// a non-object root yields null.
    /// </summary>
    private static JsonObject? LoadState()
    {
        try
        {
            if (!File.Exists(StatePath))
            {
                return new JsonObject();
            }

            return JsonNode.Parse(File.ReadAllText(StatePath)) as JsonObject;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The fixed ".tmp" name is shared by every writer, so callers must hold the state gate, as all
    /// callers here do. Exceptions propagate to the caller.
    /// </summary>
    private static void SaveState(JsonObject state)
    {
        Directory.CreateDirectory(
            Path.GetDirectoryName(StatePath) ??
            throw new InvalidOperationException(
                "Subscription countdown state directory is unavailable."));
        string temporaryPath = StatePath + ".tmp";
        File.WriteAllText(temporaryPath, state.ToJsonString(JsonOptions));
        File.Move(
            temporaryPath,
            StatePath,
            overwrite: true);
    }

    /// <summary>
    /// A malformed stored value reads as null, the same as never shown.
    /// </summary>
    private static DateTimeOffset? ReadDateTimeOffset(
        JsonObject state,
        string propertyName)
    {
        try
        {
            return state[propertyName] is { } value
                ? JsonSerializer.Deserialize<DateTimeOffset?>(value)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A malformed stored value reads as null, which never equals a real expiry, so the related
    /// warning may fire again.
    /// </summary>
    private static long? ReadInt64(
        JsonObject state,
        string propertyName)
    {
        try
        {
            return state[propertyName] is { } value
                ? JsonSerializer.Deserialize<long?>(value)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static IDisposable AcquireStateGate()
    {
        var mutex = new Mutex(
            initiallyOwned: false,
            name: StateMutexName);
        try
        {
            // When the previous owner exited without releasing the mutex, WaitOne throws
            // AbandonedMutexException but still grants ownership, so the code proceeds as the
            // owner.
            mutex.WaitOne();
        }
        catch (AbandonedMutexException)
        {
        }

        return new MutexReleaser(mutex);
    }

    /// <summary>
    /// Releases and disposes the mutex exactly once; Interlocked.Exchange turns a second Dispose
    /// into a no-op.
    /// </summary>
    private sealed class MutexReleaser(Mutex mutex) : IDisposable
    {
        private Mutex? _mutex = mutex;

        public void Dispose()
        {
            Mutex? mutex = Interlocked.Exchange(ref _mutex, null);
            if (mutex is null)
            {
                return;
            }

            try
            {
                mutex.ReleaseMutex();
            }
            finally
            {
                mutex.Dispose();
            }
        }
    }
}
