/*
 * Holds the settings-page state, which is built in two steps. CreateFromEnvironment picks a
 * scenario and placeholder license text from the install, sign-in and onboarding flags.
 * WithServerSubscription then overwrites the license, trial, storage and plan fields in place from
 * a server subscription record. That second step returns the same instance and only acts when
 * IsSignedIn is true, so signed-out states keep their placeholders. Expiry timestamps in Unix
 * milliseconds feed both a whole-day countdown and a local calendar date.
 */
namespace PelsaTra.VirtualPrinter;

/// <summary>
/// CreateFromEnvironment checks the flags in declaration order and the first false one decides;
/// MockingOff results only when all four hold.
/// </summary>
internal enum SettingsMockScenario
{
    PrinterLogUnavailable,
    NotLoggedIn,
    JustInstalledSignedIn,
    NoFirstPrint,
    NoDocumentDownloader,
    MockingOff,
}

internal sealed class SettingsMockState
{
    public bool IsPrinterInstalled { get; init; } = true;
    public string PrinterQueueName { get; init; } = LocalizedText.PrinterName;
    public string DisplayName { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    /// <summary>
    /// Private-set members can change only inside this class: in CreateFromEnvironment's
    /// initializer or in WithServerSubscription.
    /// </summary>
    public string LicenseTitle { get; private set; } = LocalizedText.Get("SettingsMockState_64BDFA48F2");
    public string LicenseDetail { get; private set; } = string.Empty;
    public DateTime InstalledAt { get; init; } = DateTime.Today;
    public SettingsMockScenario Scenario { get; init; }
    public bool HasCompletedFirstPrint { get; init; }
    public bool HasOpenedDocumentDownloader { get; init; }
    public bool IsSignedIn { get; init; }
    public int? TrialDaysRemaining { get; private set; }
    public int? PlanDaysRemaining { get; private set; }
    public bool HasServerSubscriptionState { get; private set; }
    public bool IsFreeTrialExpired { get; private set; }
    public long StorageUsedBytes { get; init; }
    public long StorageLimitBytes { get; private set; }
    public bool IsPaid { get; private set; }
    public bool IsVolumeLicense { get; private set; }
    public DateTime? NextRenewalDate { get; private set; }
    public SettingsMockPlan Plan { get; private set; }

    /// <summary>
    /// Used/limit fraction clamped to 0..1; a zero limit gives 0, and 3 GB used of 2 GB gives 1.0.
    /// </summary>
    public double StorageRatio => StorageLimitBytes > 0
        ? Math.Clamp((double)StorageUsedBytes / StorageLimitBytes, 0.0, 1.0)
        : 0.0;

    /// <summary>
    /// Mutates the receiver rather than copying it. Branches on the normalized plan id: trial,
    /// none, a known paid tier, or any other id shown by its raw name.
    /// </summary>
    public SettingsMockState WithServerSubscription(
        SelromexSubscriptionState subscription,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        // Signed-out states ignore the subscription and leave HasServerSubscriptionState false.
        if (!IsSignedIn) return this;

        HasServerSubscriptionState = true;
        IsFreeTrialExpired = SubscriptionAccessPolicy.IsFreeTrialEnded(subscription, now);
        // A missing or non-positive limit becomes 0, which StorageRatio reports as 0.
        StorageLimitBytes = subscription.StorageLimitBytes is { } storageLimit && storageLimit > 0 ? storageLimit : 0L;
        // A null id counts as "none"; trimming and lowercasing let " Trial " match the trial
        // branch.
        var planId = (subscription.PlanId ?? "none").Trim().ToLowerInvariant();
        var daysRemaining = CalculateDaysRemaining(subscription.ExpiresAtMilliseconds, now);
        var expirationDate = TryGetLocalExpirationDate(subscription.ExpiresAtMilliseconds);

        if (planId == "trial")
        {
            // A missing or out-of-range expiry counts as 0 days, selecting the ended-trial texts.
            var remainingDays = daysRemaining ?? 0;
            LicenseTitle = remainingDays > 0
                ? LocalizedText.Get("SettingsMockState_C0653D2E26")
                : LocalizedText.Get("SettingsMockState_0F47A1F018");
            LicenseDetail = remainingDays > 0
                ? LocalizedText.Format("SettingsMockState_73B36FDB9F", remainingDays)
                : LocalizedText.Get("SettingsMockState_B436B171C4");
            TrialDaysRemaining = remainingDays;
            PlanDaysRemaining = remainingDays;
            IsPaid = false;
            IsVolumeLicense = false;
            NextRenewalDate = null;
            Plan = SettingsMockPlan.Free;
            return this;
        }

        if (planId == "none")
        {
            LicenseTitle = LocalizedText.Get("SettingsMockState_0F47A1F018");
            LicenseDetail = LocalizedText.Get("SettingsMockState_B436B171C4");
            TrialDaysRemaining = 0;
            PlanDaysRemaining = 0;
            IsPaid = false;
            IsVolumeLicense = false;
            NextRenewalDate = null;
            Plan = SettingsMockPlan.Free;
            return this;
        }

        // Unrecognized ids map to Free here but take the branch below, not the "none" branch
        // above.
        var plan = planId switch
        {
            "basic" => SettingsMockPlan.Basic,
            "standard" => SettingsMockPlan.Standard,
            "premium" => SettingsMockPlan.Premium,
            _ => SettingsMockPlan.Free,
        };

        // Unknown plans clear only the day counters; IsPaid, IsVolumeLicense, NextRenewalDate and
        // Plan keep whatever values the instance already held.
        if (plan == SettingsMockPlan.Free)
        {
            LicenseTitle = string.IsNullOrWhiteSpace(subscription.PlanId)
                ? LocalizedText.Get("SettingsMockState_79508E3365")
                : LocalizedText.Format("LicenseRenewalDialog_213C316FCD", subscription.PlanId);
            LicenseDetail = subscription.IsLicense
                ? (expirationDate is { } unlimitedExpirationDate
                    ? LocalizedText.Format("ControlPanelWindow_C551C2440D", unlimitedExpirationDate)
                    : LocalizedText.Get("ControlPanelWindow_C42530929C"))
                : subscription.IsApple
                    ? LocalizedText.Get("SettingsMockState_448DAD6185")
                    : LocalizedText.Get("SettingsMockState_890665B8A4");
            TrialDaysRemaining = null;
            PlanDaysRemaining = null;
            return this;
        }

        var planName = plan switch
        {
            SettingsMockPlan.Basic => LocalizedText.Get("ControlPanelWindow_C8F0F93E82"),
            SettingsMockPlan.Standard => LocalizedText.Get("ControlPanelWindow_B2294E4A1A"),
            SettingsMockPlan.Premium => LocalizedText.Get("ControlPanelWindow_917A979511"),
            _ => LocalizedText.Get("SettingsMockState_3A6CF58BD5"),
        };
        // The source label is used only in the detail text for subscriptions that are neither a
        // license nor from the App Store.
        var source = subscription.IsLicense
            ? LocalizedText.Get("SettingsMockState_F3D073EEA6")
            : subscription.IsApple
                ? "App Store"
                : LocalizedText.Get("ControlPanelWindow_5E44649937");
        LicenseTitle = planName;
        LicenseDetail = subscription.IsLicense
            ? (expirationDate is { } paidUnlimitedExpirationDate
                ? LocalizedText.Format("ControlPanelWindow_C551C2440D", paidUnlimitedExpirationDate)
                : LocalizedText.Get("ControlPanelWindow_C42530929C"))
            : subscription.IsApple
                ? LocalizedText.Get("SettingsMockState_448DAD6185")
                : LocalizedText.Format("SettingsMockState_6204937855", source);
        TrialDaysRemaining = null;
        PlanDaysRemaining = null;
        IsPaid = true;
        IsVolumeLicense = subscription.IsLicense;
        // The renewal date is the local expiry date, or null when there is no usable timestamp.
        NextRenewalDate = expirationDate;
        Plan = plan;
        return this;
    }

    /// <summary>
    /// Derives the scenario from the flags: for example, installed and signed in with no first
    /// print gives NoFirstPrint whatever the downloader flag is. Subscription-derived fields keep
    /// their defaults until WithServerSubscription runs.
    /// </summary>
    public static SettingsMockState CreateFromEnvironment(
        bool isPrinterInstalled,
        string printerQueueName,
        bool isSignedIn,
        bool hasCompletedFirstPrint,
        bool hasOpenedDocumentDownloader) =>
        new()
        {
            Scenario = isPrinterInstalled
                ? isSignedIn
                    ? hasCompletedFirstPrint
                        ? hasOpenedDocumentDownloader
                            ? SettingsMockScenario.MockingOff
                            : SettingsMockScenario.NoDocumentDownloader
                        : SettingsMockScenario.NoFirstPrint
                    : SettingsMockScenario.NotLoggedIn
                : SettingsMockScenario.PrinterLogUnavailable,
            IsPrinterInstalled = isPrinterInstalled,
            PrinterQueueName = printerQueueName,
            HasCompletedFirstPrint = hasCompletedFirstPrint,
            HasOpenedDocumentDownloader = hasOpenedDocumentDownloader,
            IsSignedIn = isSignedIn,
            DisplayName = string.Empty,
            Email = string.Empty,
            LicenseTitle = isSignedIn
                ? LocalizedText.Get("ControlPanelWindow_744FEAA5F9")
                : LocalizedText.Get("SettingsMockState_64BDFA48F2"),
            LicenseDetail = isSignedIn
                ? LocalizedText.Get("SettingsMockState_F4DDD1D46C")
                : LocalizedText.Get("SettingsMockState_CB24573507"),
            TrialDaysRemaining = null,
            InstalledAt = DateTime.Today,
            StorageUsedBytes = 0L,
            StorageLimitBytes = 0L,
            Plan = SettingsMockPlan.Free,
        };

    /// <summary>
    /// Rounds any partial day up: 25 hours left gives ceiling(1.04) = 2, and one minute left gives
    /// 1. At or past expiry it returns 0; a null or out-of-range timestamp returns null.
    /// </summary>
    private static int? CalculateDaysRemaining(long? expiresAtMilliseconds, DateTimeOffset now)
    {
        if (expiresAtMilliseconds is not { } value) return null;
        try
        {
            var remaining = DateTimeOffset.FromUnixTimeMilliseconds(value) - now;
            if (remaining <= TimeSpan.Zero) return 0;
            return Math.Max(1, (int)Math.Ceiling(remaining.TotalDays));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static DateTime? TryGetLocalExpirationDate(long? expiresAtMilliseconds)
    {
        if (expiresAtMilliseconds is not { } value) return null;
        try
        {
            // Converts to local time before taking the date, so the calendar day follows the
            // machine's time zone; 23:30 UTC becomes the next day anywhere ahead of UTC by more
            // than 30 minutes.
            return DateTimeOffset.FromUnixTimeMilliseconds(value).LocalDateTime.Date;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
