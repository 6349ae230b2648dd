/*
 * Gathers the control panel's view of its environment and keeps the small pieces of local state it
 * depends on. Resolve combines three inputs into one snapshot: an installed-printer lookup, a
 * cached sign-in check, and flags read from a JSON state file. Processes coordinate through named
 * objects in the session-local namespace. One mutex marks the open control panel, manual-reset
 * events carry reauthentication and activation requests, and a second mutex serializes every
 * read-modify-write of the state file. The setup guide session is marked by holding a file open
 * with no sharing, so another process detects it by whether its own open of that file fails.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Scenario duplicates State.Scenario as Resolve fills it in, so callers can switch on it without
/// reaching into State.
/// </summary>
internal readonly record struct ControlPanelEnvironmentSnapshot(
    SettingsMockScenario Scenario,
    SettingsMockState State,
    AccessTokenLoadStatus AuthenticationStatus);

/// <summary>
/// Builds one immutable environment snapshot from printer detection, sign-in state,
/// and first-print state.
/// </summary>
internal static class ControlPanelEnvironmentState
{
    /// <summary>
    /// Guards the five cached fields below; they are read and written only inside
    /// ResolveAuthenticationState while this lock is held.
    /// </summary>
    private static readonly object TokenStateLock = new();
    /// <summary>
    /// Storage stamp recorded after the last load; a different stamp on a later call forces a fresh
    /// load even inside the five-second window.
    /// </summary>
    private static string _lastTokenStorageStamp = string.Empty;
    /// <summary>
    /// False until the first load, so the very first call always loads regardless of stamp or time.
    /// </summary>
    private static bool _tokenStateInitialized;
    private static bool _cachedSignedIn;
    private static AccessTokenLoadStatus _cachedAuthenticationStatus = AccessTokenLoadStatus.Missing;
    /// <summary>
    /// Starts at MinValue, so the time test fails until a load has set a real deadline.
    /// </summary>
    private static DateTimeOffset _tokenStateRecheckAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Resolves the detected printer and the sign-in state and returns one immutable
    /// snapshot for the whole control panel.
    /// </summary>
    public static ControlPanelEnvironmentSnapshot Resolve()
    {
        // The printer lookup runs uncached on every call and falls back to the localized name when
        // nothing matches.
        var isPrinterInstalled = TryFindInstalledPrinter(out var installedPrinterQueueName);
        var (isSignedIn, authenticationStatus) = ResolveAuthenticationState();

        // Both of these flags go to their stores on every Resolve; only the token state is cached.
        var hasCompletedFirstPrint = ControlPanelStateStore.HasCompletedFirstPrint();
        var hasOpenedDocumentDownloader = DocumentDownloaderUsageStore.HasOpened();
        var state = SettingsMockState.CreateFromEnvironment(
            isPrinterInstalled,
            installedPrinterQueueName,
            isSignedIn,
            hasCompletedFirstPrint,
            hasOpenedDocumentDownloader);
        return new ControlPanelEnvironmentSnapshot(state.Scenario, state, authenticationStatus);
    }

    /// <summary>
    /// Token loading can be slow. The last result is reused for five seconds unless
    /// the token storage stamp has changed in the meantime.
    /// </summary>
    private static (bool SignedIn, AccessTokenLoadStatus Status) ResolveAuthenticationState()
    {
        // Read outside the lock, so a slow storage query does not hold other callers; it is
        // compared with the stamp saved by the last load.
        var storageStamp = AccessTokenStore.GetStorageStamp();
        lock (TokenStateLock)
        {
            var now = DateTimeOffset.UtcNow;
            // Reuse needs all three conditions: a prior load, an unchanged stamp by ordinal
            // comparison, and a deadline not yet reached. Example: a load at time t sets the
            // deadline to t+5 s. A call at t+3 s with the same stamp returns the cached pair,
            // while a call at t+5 s reloads.
            if (_tokenStateInitialized &&
                string.Equals(storageStamp, _lastTokenStorageStamp, StringComparison.Ordinal) &&
                now < _tokenStateRecheckAt)
            {
                return (_cachedSignedIn, _cachedAuthenticationStatus);
            }

            // Any status other than Available counts as signed out.
            var result = AccessTokenStore.Load();
            _cachedAuthenticationStatus = result.Status;
            _cachedSignedIn = result.Status == AccessTokenLoadStatus.Available;
            // The stamp is read again after the load rather than reusing the one taken before the
            // lock, and this value is what later calls compare against.
            _lastTokenStorageStamp = AccessTokenStore.GetStorageStamp();
            _tokenStateInitialized = true;
            // The deadline is measured from the time taken before Load, so a slow load shortens
            // the reuse window.
            _tokenStateRecheckAt = now.AddSeconds(5);
            return (_cachedSignedIn, _cachedAuthenticationStatus);
        }
    }

    /// <summary>
    /// Searches the printers installed in Windows for a known product queue name.
    /// When one is found, its actual queue name is returned; otherwise the current
    /// localized product name is the default.
    /// </summary>
    public static bool TryFindInstalledPrinter(out string printerQueueName)
    {
        // The default is set before the try, so the out value is assigned on every path, including
        // the exception path.
        printerQueueName = LocalizedText.PrinterName;

        try
        {
            // The localized name is tried first. Distinct drops a later entry equal to it ignoring
            // case, so each name is checked once.
            var knownNames = new[] { LocalizedText.PrinterName, "ほぼ紙 仮想プリンター", "PelsaTra Virtual Printer" };
            var installedPrinters = PrinterSettings.InstalledPrinters
                .Cast<string>()
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToArray();

            // The order of knownNames decides which queue wins when several are installed; the
            // returned name keeps the spelling Windows reports.
            foreach (var knownName in knownNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var matchedName = installedPrinters.FirstOrDefault(name =>
                    string.Equals(name, knownName, StringComparison.OrdinalIgnoreCase));
                if (matchedName is not null)
                {
                    printerQueueName = matchedName;
                    return true;
                }
            }

            return false;
        }
        catch (Exception)
        {
            // Any failure while enumerating printers is reported as not installed, with the
            // default name left in the out value.
            return false;
        }
    }
}

/// <summary>
/// Single-instance presence, reauthentication requests and activation requests for the
/// control panel, exchanged between processes through named kernel objects.
/// </summary>
internal static class ControlPanelPrintReauthBroker
{
    /// <summary>
    /// Local\\ names are scoped to the current session, so processes in the same session share
    /// these objects.
    /// </summary>
    private const string PresenceMutexName = "Local\\PelsaTra.VirtualPrinter.ControlPanelPresence";
    private const string RequestEventName = "Local\\PelsaTra.VirtualPrinter.ControlPanelPrintReauthRequest";
    private const string CompletedEventName = "Local\\PelsaTra.VirtualPrinter.ControlPanelPrintReauthCompleted";
    private const string ActivationEventName = "Local\\PelsaTra.VirtualPrinter.ControlPanelActivate";
    /// <summary>
    /// Manual-reset events stay signaled until Reset, so a request raised while nobody is waiting
    /// is still seen by a later poll. Constructing one opens the existing named event if another
    /// process created it first.
    /// </summary>
    private static readonly EventWaitHandle RequestEvent = new(
        false,
        EventResetMode.ManualReset,
        RequestEventName);
    private static readonly EventWaitHandle CompletedEvent = new(
        false,
        EventResetMode.ManualReset,
        CompletedEventName);
    private static readonly EventWaitHandle ActivationEvent = new(
        false,
        EventResetMode.ManualReset,
        ActivationEventName);

    /// <summary>
    /// Returns a lease that owns the presence mutex until disposed, or null when another holder
    /// already has it. The caller must keep the lease alive for as long as it should count as the
    /// open control panel.
    /// </summary>
    public static IDisposable? TryAcquirePresence()
    {
        var mutex = new Mutex(false, PresenceMutexName);
        var acquired = false;
        try
        {
            try
            {
                // A zero timeout makes this a non-blocking try.
                acquired = mutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still granted to this thread, so it is treated as
                // acquired.
                acquired = true;
            }

            if (!acquired)
            {
                mutex.Dispose();
                return null;
            }

            return new PresenceLease(mutex);
        }
        catch
        {
            // Reached only if building the lease throws; ownership is given back before the handle
            // is closed and the error rethrown.
            if (acquired)
            {
                try
                {
                    mutex.ReleaseMutex();
                }
                catch
                {
                }
            }

            mutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Probes whether another process holds the presence mutex. A mutex acquired by the
    /// probe is released at once; an abandoned mutex means the previous owner is gone.
    /// </summary>
    public static bool IsControlPanelOpen()
    {
        using var mutex = new Mutex(false, PresenceMutexName);
        var acquired = false;
        try
        {
            try
            {
                acquired = mutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                acquired = true;
            }

            // Failing to acquire means another owner holds the mutex, so the panel is reported
            // open. A successful probe is released in finally, so the probe never leaves the mutex
            // held.
            return !acquired;
        }
        finally
        {
            if (acquired)
            {
                try
                {
                    mutex.ReleaseMutex();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Clears the completion signal and raises a reauthentication request for the
    /// open control panel.
    /// </summary>
    public static void RequestReauthentication()
    {
        // Completion is cleared before the request is raised, so a waiter does not see a
        // completion left over from an earlier exchange.
        CompletedEvent.Reset();
        RequestEvent.Set();
    }

    /// <summary>
    /// Peeks without consuming: the event stays signaled.
    /// </summary>
    public static bool HasPendingReauthenticationRequest() => RequestEvent.WaitOne(0);

    /// <summary>
    /// Consumes the request by resetting the event after seeing it signaled, so later calls return
    /// false until RequestReauthentication runs again.
    /// </summary>
    public static bool TryTakeReauthenticationRequest()
    {
        if (!RequestEvent.WaitOne(0))
        {
            return false;
        }

        RequestEvent.Reset();
        return true;
    }

    /// <summary>
    /// The event stays set until the next RequestReauthentication clears it.
    /// </summary>
    public static void CompleteReauthenticationRequest()
    {
        CompletedEvent.Set();
    }

    public static bool IsReauthenticationRequestCompleted() => CompletedEvent.WaitOne(0);

    /// <summary>
    /// Asks the existing control panel window to come to the foreground. Kept separate
    /// from RequestReauthentication so the reauthentication exchange stays on its own.
    /// </summary>
    public static void RequestActivation()
    {
        ActivationEvent.Set();
    }

    /// <summary>
    /// Same take-and-reset pattern as TryTakeReauthenticationRequest, applied to the activation
    /// event.
    /// </summary>
    public static bool TryTakeActivationRequest()
    {
        if (!ActivationEvent.WaitOne(0))
        {
            return false;
        }

        ActivationEvent.Reset();
        return true;
    }

    private sealed class PresenceLease : IDisposable
    {
        /// <summary>
        /// Set to null by the first Dispose; the exchange makes later or concurrent Dispose calls
        /// return without touching the mutex.
        /// </summary>
        private Mutex? _mutex;

        public PresenceLease(Mutex mutex)
        {
            _mutex = mutex;
        }

        public void Dispose()
        {
            var mutex = Interlocked.Exchange(ref _mutex, null);
            if (mutex is null)
            {
                return;
            }

            // Release errors are ignored, for example when the calling thread does not own the
            // mutex, so the handle is still closed.
            try
            {
                mutex.ReleaseMutex();
            }
            catch
            {
            }

            mutex.Dispose();
        }
    }
}

/// <summary>
/// Shape of control-panel-state.json; properties missing from the file keep their defaults when it
/// is deserialized.
/// </summary>
internal sealed class ControlPanelPersistentState
{
    public bool SetupGuideCompleted { get; set; }
    /// <summary>One-way key of the account that confirmed the EULA.</summary>
    public string? ConfirmedEulaAccountKey { get; set; }
    /// <summary>EULA revision confirmed by the authenticated account above.</summary>
    public double? ConfirmedEulaVersion { get; set; }
    public DateTimeOffset? SetupGuideCompletedAt { get; set; }
    public bool HasCompletedFirstPrint { get; set; }
    public string? TransferredLicenseKey { get; set; }
    public DateTimeOffset? FreeTrialCountdownLastShownAt { get; set; }
    public DateTimeOffset? VolumeLicenseCountdownLastShownAt { get; set; }
    /// <summary>
    /// Millisecond expiry values are kept as raw numbers; this code only stores and returns them.
    /// </summary>
    public long? VolumeLicenseCountdownExpiresAtMilliseconds { get; set; }
    /// <summary>Exact expiry whose one-month warning was already shown.</summary>
    public long? VolumeLicenseOneMonthWarningExpiresAtMilliseconds { get; set; }
}

/// <summary>
/// Read-only copy of the four countdown fields. Its default, with every field null, is returned
/// when the state cannot be read.
/// </summary>
internal readonly record struct SubscriptionCountdownState(
    DateTimeOffset? FreeTrialCountdownLastShownAt,
    DateTimeOffset? VolumeLicenseCountdownLastShownAt,
    long? VolumeLicenseCountdownExpiresAtMilliseconds,
    long? VolumeLicenseOneMonthWarningExpiresAtMilliseconds);

/// <summary>
/// Persists local control-panel state such as setup-guide completion, EULA confirmation,
/// the first print and subscription countdown throttling.
/// </summary>
internal static class ControlPanelStateStore
{
    /// <summary>
    /// Indentation only changes the file layout; Load reads the file with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string StatePath => Path.Combine(AppDataPaths.PelsaTraRoot, "control-panel-state.json");

    public static bool HasCompletedSetupGuide()
    {
        try
        {
            // Every access takes the cross-process state gate first, so a read does not interleave
            // with another process's read-modify-write.
            using var _ = AcquireStateGate();
            return Load().SetupGuideCompleted;
        }
        catch (Exception)
        {
            // Show the guide again if local state is unavailable.
            return false;
        }
    }

    /// <summary>
    /// Checks whether the currently signed-in account has confirmed the current EULA revision.
    /// </summary>
    public static bool HasConfirmedCurrentAccountEula()
    {
        // The key is derived from the stored token, so signing in with a different account makes
        // an earlier confirmation stop matching.
        var accountKey = GetCurrentAccountKey();
        if (accountKey is null)
        {
            return false;
        }

        try
        {
            using var _ = AcquireStateGate();
            var state = Load();
            // A null version compares false, so a stored key without a version does not count as
            // confirmed.
            return string.Equals(state.ConfirmedEulaAccountKey, accountKey, StringComparison.Ordinal) &&
                   state.ConfirmedEulaVersion >= 1.0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike most methods here, this one lets failures reach the caller. That covers an
    /// unconfirmed response, a version below 1.0, a missing account key, and any load or save
    /// error.
    /// </summary>
    public static void ConfirmCurrentAccountEula(SelromexEulaAgreement agreement)
    {
        if (!agreement.IsConfirmed ||
            agreement.Version < 1.0)
        {
            throw new InvalidOperationException("EULA response does not confirm the current revision.");
        }

        // The key is computed before the gate is taken, so the token load runs without holding the
        // state mutex.
        var accountKey = GetCurrentAccountKey() ??
                         throw new InvalidOperationException("Authenticated account identity is unavailable.");
        using var _ = AcquireStateGate();
        var state = Load();
        state.ConfirmedEulaAccountKey = accountKey;
        state.ConfirmedEulaVersion = agreement.Version;
        Save(state);
    }

    public static void ClearConfirmedEula()
    {
        using var _ = AcquireStateGate();
        var state = Load();
        state.ConfirmedEulaAccountKey = null;
        state.ConfirmedEulaVersion = null;
        Save(state);
    }

    /// <summary>
    /// Exposes the hashed key, not the raw subject; the value is null when no usable token is
    /// stored.
    /// </summary>
    public static string? CurrentEulaAccountIdentity => GetCurrentAccountKey();

    private static string? GetCurrentAccountKey()
    {
        try
        {
            var credential = AccessTokenStore.Load().Token?.Token;
            if (string.IsNullOrEmpty(credential))
            {
                return null;
            }

            // A token with other than three dot-separated parts yields null rather than an error.
            var segments = credential.Split('.');
            if (segments.Length != 3)
            {
                return null;
            }

            // Converts the base64url payload to standard base64 and pads it to a multiple of four.
            // For example, a 10-character segment gives (10+3)/4*4 = 12 characters, with two '='
            // added.
            var base64 = segments[1].Replace('-', '+').Replace('_', '/');
            var padded = base64.PadRight((base64.Length + 3) / 4 * 4, '=');
            using var document = System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(padded));
            // Only the sub claim is used; a payload without it yields no key.
            if (!document.RootElement.TryGetProperty("sub", out var subject))
            {
                return null;
            }
            // GetString throws if sub is not a JSON string, and the catch below turns that into
            // null; an empty or blank value also gives null.
            var stableSubject = subject.GetString();
            if (string.IsNullOrWhiteSpace(stableSubject))
            {
                return null;
            }
            // Store only a one-way identifier. The stable subject is namespaced by the
            // authenticated environment and never stored beside the confirmation.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
                SelromexApiConfiguration.EnvironmentKey + ":" + stableSubject)))
                ;
        }
        catch (Exception)
        {
            // Malformed base64 or JSON and any token-store failure all end here as no account key.
            return null;
        }
    }

    private static string InitialSetupSampleLeasePath =>
        Path.Combine(AppDataPaths.PelsaTraRoot, "initial-setup-sample-print.lock");

    /// <summary>
    /// Takes an exclusive file lease that marks the initial setup guide session as
    /// active until the returned object is disposed.
    /// </summary>
    public static IDisposable BeginInitialSetupGuideSession()
    {
        // Creates the app-data folder on first use, so the open below does not fail on a missing
        // directory.
        var path = InitialSetupSampleLeasePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Force exclusive ownership before exposing any lease metadata. If a stale
        // process is still running, its existing exclusive stream naturally wins and
        // this open fails without disturbing its state.
        var stream = new FileStream(
            path,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        try
        {
            // Truncates metadata left by an earlier session before writing this process's id and
            // UTC start time.
            stream.SetLength(0);
            var metadata = Encoding.UTF8.GetBytes($"pid={Environment.ProcessId}; startedUtc={DateTimeOffset.UtcNow:O}");
            stream.Write(metadata);
            stream.Flush();
            // The stream itself is the lease: its exclusive handle stays open until the caller
            // disposes it, and closing the handle ends the session.
            return stream;
        }
        catch
        {
            // On a write failure the handle is closed, so the file is not left locked by a lease
            // nobody holds.
            stream.Dispose();
            throw;
        }
    }

    public static bool IsInitialSetupGuideSessionActive()
    {
        var path = InitialSetupSampleLeasePath;
        // No file means no session has been started.
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            // If this exclusive open succeeds, nobody holds the lease, and the probe handle is
            // closed at once.
            using var probe = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
        {
            // Only IOExceptions whose low 16 bits equal one of these two codes count as the lease
            // being held; every other failure reports the session as inactive.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool HasCompletedFirstPrint()
    {
        try
        {
            using var _ = AcquireStateGate();
            return Load().HasCompletedFirstPrint;
        }
        catch (Exception)
        {
            // Err on the side of switching to the sample PDF buttons if local state is unavailable.
            return false;
        }
    }

    public static string GetTransferredLicenseKey()
    {
        try
        {
            using var _ = AcquireStateGate();
            // An empty string stands for no stored key, both when none was saved and when the
            // state cannot be read.
            return Load().TransferredLicenseKey ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    public static void SaveTransferredLicenseKey(string? licenseKey)
    {
        try
        {
            using var _ = AcquireStateGate();
            var state = Load();
            // Blank or whitespace input clears the key; anything else is stored in the server's
            // normalized form.
            state.TransferredLicenseKey = string.IsNullOrWhiteSpace(licenseKey)
                ? null
                : SelromexLicenseKeyFormat.NormalizeForServer(licenseKey);
            Save(state);
        }
        catch (Exception)
        {
            // A missed local handoff is recoverable by pasting the license key.
        }
    }

    public static void ClearTransferredLicenseKey()
    {
        // Goes through the same path as saving, so a failure to clear is swallowed as well.
        SaveTransferredLicenseKey(null);
    }

    public static SubscriptionCountdownState GetSubscriptionCountdownState()
    {
        try
        {
            using var _ = AcquireStateGate();
            var state = Load();
            return new SubscriptionCountdownState(
                state.FreeTrialCountdownLastShownAt,
                state.VolumeLicenseCountdownLastShownAt,
                state.VolumeLicenseCountdownExpiresAtMilliseconds,
                state.VolumeLicenseOneMonthWarningExpiresAtMilliseconds);
        }
        catch (Exception)
        {
            return default;
        }
    }

    /// <summary>
    /// Each Mark method changes only its own fields through UpdateSubscriptionCountdownState and
    /// leaves the rest of the file as loaded.
    /// </summary>
    public static void MarkFreeTrialCountdownShown(DateTimeOffset shownAt)
    {
        UpdateSubscriptionCountdownState(state => state.FreeTrialCountdownLastShownAt = shownAt);
    }

    public static void MarkVolumeLicenseCountdownShown(
        DateTimeOffset shownAt,
        long expiresAtMilliseconds)
    {
        // The shown time and the expiry it was shown for are written together under one hold of
        // the gate.
        UpdateSubscriptionCountdownState(state =>
        {
            state.VolumeLicenseCountdownLastShownAt = shownAt;
            state.VolumeLicenseCountdownExpiresAtMilliseconds = expiresAtMilliseconds;
        });
    }

    public static void MarkVolumeLicenseOneMonthWarningShown(long expiresAtMilliseconds)
    {
        UpdateSubscriptionCountdownState(state =>
            state.VolumeLicenseOneMonthWarningExpiresAtMilliseconds = expiresAtMilliseconds);
    }

    private static void UpdateSubscriptionCountdownState(
        Action<ControlPanelPersistentState> update)
    {
        // A null delegate throws before the try, so it is not swallowed the way storage errors
        // are.
        ArgumentNullException.ThrowIfNull(update);
        try
        {
            using var _ = AcquireStateGate();
            var state = Load();
            update(state);
            Save(state);
        }
        catch (Exception)
        {
            // Local throttling is recoverable and must not block the page switch.
        }
    }

    public static void MarkFirstPrintSucceeded()
    {
        try
        {
            using var _ = AcquireStateGate();
            var state = Load();
            // Already set, so the method returns without rewriting the file.
            if (state.HasCompletedFirstPrint)
            {
                return;
            }

            state.HasCompletedFirstPrint = true;
            Save(state);
        }
        catch (Exception)
        {
            // Recovery must fail closed to the sample-print board rather than crash settings.
        }
    }

    public static void MarkSetupGuideCompleted()
    {
        try
        {
            using var _ = AcquireStateGate();
            var state = Load();
            state.SetupGuideCompleted = true;
            // Stored as local time with offset, unlike the UTC time written into the lease
            // metadata.
            state.SetupGuideCompletedAt = DateTimeOffset.Now;
            Save(state);
        }
        catch (Exception)
        {
            // Treat an unsaved completion as incomplete rather than discarding guide state.
        }
    }

    private static IDisposable AcquireStateGate()
    {
        // Named in the session-local namespace, so every process in the session that uses this
        // store waits on the same mutex.
        var mutex = new Mutex(false, "Local\\PelsaTra.VirtualPrinter.ControlPanelState");
        try
        {
            // Blocks with no timeout until the gate is free.
            mutex.WaitOne();
        }
        catch (AbandonedMutexException)
        {
        }
        // An abandoned mutex still grants ownership, so a previous holder that ended without
        // releasing does not block later callers.
        return new MutexReleaser(mutex);
    }

    private static ControlPanelPersistentState Load()
    {
        if (!File.Exists(StatePath))
        {
            // No file yet means default state: every flag false and every value null.
            return new ControlPanelPersistentState();
        }

        // A file containing JSON null also gives defaults. Malformed JSON throws to the caller,
        // and most public methods catch it.
        return JsonSerializer.Deserialize<ControlPanelPersistentState>(
            File.ReadAllText(StatePath),
            JsonOptions) ?? new ControlPanelPersistentState();
    }

    private static void Save(ControlPanelPersistentState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath) ?? throw new InvalidOperationException(
            "Control-panel state directory is unavailable."));
        // Writes a full copy to a side file, then moves it over the state file with overwrite, so
        // the state file is replaced in one step rather than rewritten in place.
        var temporaryPath = StatePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state, JsonOptions));
        File.Move(temporaryPath, StatePath, true);
    }

    private sealed class MutexReleaser : IDisposable
    {
        private Mutex? _mutex;

        public MutexReleaser(Mutex mutex)
        {
            _mutex = mutex;
        }

        public void Dispose()
        {
            // Makes repeated Dispose calls no-ops.
            var mutex = Interlocked.Exchange(ref _mutex, null);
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
                // Closes the handle even if ReleaseMutex throws; unlike PresenceLease, the release
                // error is then passed on to the caller.
                mutex.Dispose();
            }
        }
    }
}
