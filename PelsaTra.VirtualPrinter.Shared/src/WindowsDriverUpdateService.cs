using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The driver versions the server last reported (GET driver/windows), when they were fetched, and
/// which notices were already claimed. Versions are dotted version strings such as "1.2.0.0".
/// </summary>
public sealed record WindowsDriverUpdateState
{
    public string? MinimumVersion { get; init; }
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    public string? Sha256 { get; init; }
    /// <summary>The oldest Windows version the latest driver installs on.</summary>
    public string? MinimumSystemVersion { get; init; }
    public DateTimeOffset? CheckedAtUtc { get; init; }
    public DateTimeOffset? RequiredNoticeClaimedAtUtc { get; init; }
    /// <summary>The latest version whose "new version" notice was already shown.</summary>
    public string? AnnouncedVersion { get; init; }
}

/// <summary>
/// Knows this build's driver version and tells the server about it; asks the server which driver
/// versions are required and available, keeps the answer in a state file shared by the bridge's
/// processes, and downloads a newer driver after checking its SHA-256.
/// </summary>
public static class WindowsDriverUpdateService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
    /// <summary>Jobs printed together share one "update required" notice.</summary>
    private static readonly TimeSpan RequiredNoticeInterval = TimeSpan.FromMinutes(1);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static Version CurrentVersion { get; } =
        typeof(WindowsDriverUpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    public static string ClientVersionHeaderValue => "windows/" + CurrentVersion;

    private static string StatePath => Path.Combine(AppDataPaths.PelsaTraRoot, "driver-update-state.json");

    /// <summary>The last saved state; an empty state when there is none or it cannot be read.</summary>
    public static WindowsDriverUpdateState ReadState()
    {
        try
        {
            using var _ = AcquireStateGate();
            return Load();
        }
        catch (Exception)
        {
            return new WindowsDriverUpdateState();
        }
    }

    public static bool IsCheckDue(WindowsDriverUpdateState state, DateTimeOffset nowUtc)
        => state.CheckedAtUtc is not { } checkedAt || checkedAt > nowUtc || nowUtc - checkedAt >= CheckInterval;

    /// <summary>
    /// Asks the server for the driver versions and saves them. When the server cannot be reached,
    /// throws if <paramref name="throwIfUnavailable"/> is set, otherwise returns the saved state.
    /// </summary>
    public static async Task<WindowsDriverUpdateState> CheckAsync(bool throwIfUnavailable = false)
    {
        try
        {
            using var response = await Http.GetAsync(new Uri(SelromexApiConfiguration.BaseUri, "driver/windows")).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var fetched = JsonSerializer.Deserialize<WindowsDriverUpdateState>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false),
                JsonOptions) ?? throw new InvalidDataException("The driver version answer was empty.");
            return Update(state => fetched with
            {
                CheckedAtUtc = DateTimeOffset.UtcNow,
                RequiredNoticeClaimedAtUtc = state.RequiredNoticeClaimedAtUtc,
                AnnouncedVersion = state.AnnouncedVersion
            });
        }
        catch (Exception) when (!throwIfUnavailable)
        {
            return ReadState();
        }
    }

    /// <summary>True when the server requires a newer driver than this one.</summary>
    public static bool IsUnsupported(WindowsDriverUpdateState state)
        => TryParseVersion(state.MinimumVersion, out var minimum) && CurrentVersion < minimum;

    /// <summary>True when a newer driver exists and this Windows meets its minimum system version.</summary>
    public static bool HasNewerCompatibleVersion(WindowsDriverUpdateState state)
        => TryParseVersion(state.LatestVersion, out var latest) &&
           latest > CurrentVersion &&
           (!TryParseVersion(state.MinimumSystemVersion, out var minimumSystem) || Environment.OSVersion.Version >= minimumSystem);

    /// <summary>True when the download has an http(s) address and a SHA-256 to check it against.</summary>
    public static bool HasVerifiedDownload(WindowsDriverUpdateState state)
        => Uri.TryCreate(state.DownloadUrl, UriKind.Absolute, out var uri) &&
           (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) &&
           state.Sha256 is { Length: 64 } sha256 &&
           sha256.All(Uri.IsHexDigit);

    /// <summary>
    /// Claims the "update required" notice; false when another job claimed it within the last
    /// minute.
    /// </summary>
    public static bool TryClaimRequiredNotice()
    {
        var claimed = false;
        try
        {
            Update(state =>
            {
                var now = DateTimeOffset.UtcNow;
                claimed = state.RequiredNoticeClaimedAtUtc is not { } last || last > now || now - last >= RequiredNoticeInterval;
                return claimed ? state with { RequiredNoticeClaimedAtUtc = now } : state;
            });
            return claimed;
        }
        catch (Exception)
        {
            return claimed;
        }
    }

    /// <summary>Claims the "new version" notice once per latest version.</summary>
    public static bool TryClaimNewVersionNotice(string? latestVersion)
    {
        if (string.IsNullOrWhiteSpace(latestVersion))
        {
            return false;
        }

        var claimed = false;
        try
        {
            Update(state =>
            {
                claimed = !string.Equals(state.AnnouncedVersion, latestVersion, StringComparison.OrdinalIgnoreCase);
                return claimed ? state with { AnnouncedVersion = latestVersion } : state;
            });
            return claimed;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads the driver installer and returns its path; throws when its SHA-256 differs from the
    /// one the server named.
    /// </summary>
    public static async Task<string> DownloadAsync(WindowsDriverUpdateState state)
    {
        if (!HasVerifiedDownload(state))
        {
            throw new InvalidOperationException("The driver download cannot be verified.");
        }

        var uri = new Uri(state.DownloadUrl!);
        var directory = Path.Combine(AppDataPaths.PelsaTraRoot, "DriverUpdate");
        Directory.CreateDirectory(directory);
        var fileName = Path.GetFileName(uri.LocalPath);
        var path = Path.Combine(directory, string.IsNullOrWhiteSpace(fileName) ? "PelsaTraDriverSetup.exe" : fileName);
        var bytes = await Http.GetByteArrayAsync(uri).ConfigureAwait(false);
        using (var sha256 = SHA256.Create())
        {
            if (!string.Equals(Convert.ToHexString(sha256.ComputeHash(bytes)), state.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The downloaded driver does not match its SHA-256.");
            }
        }

        await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
        return path;
    }

    public static void OpenInstaller(string path)
    {
        using var _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private static bool TryParseVersion(string? value, [NotNullWhen(true)] out Version? version)
        => Version.TryParse(value?.Trim(), out version);

    private static WindowsDriverUpdateState Update(Func<WindowsDriverUpdateState, WindowsDriverUpdateState> update)
    {
        using var _ = AcquireStateGate();
        var state = update(Load());
        var temporaryPath = StatePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state, JsonOptions));
        File.Move(temporaryPath, StatePath, true);
        return state;
    }

    private static WindowsDriverUpdateState Load()
        => File.Exists(StatePath)
            ? JsonSerializer.Deserialize<WindowsDriverUpdateState>(File.ReadAllText(StatePath), JsonOptions) ?? new WindowsDriverUpdateState()
            : new WindowsDriverUpdateState();

    private static IDisposable AcquireStateGate()
    {
        // Covers the read-modify-write of the state file across the bridge's processes.
        var mutex = new Mutex(false, "Local\\PelsaTra.VirtualPrinter.DriverUpdateState");
        try
        {
            mutex.WaitOne();
        }
        catch (AbandonedMutexException)
        {
        }

        return new MutexReleaser(mutex);
    }

    private sealed class MutexReleaser(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
