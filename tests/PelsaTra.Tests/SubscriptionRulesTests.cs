/*
 * Checks subscription rules against a fixed clock. The rules are whether a state grants access and
 * counts as an ended trial, how long a usable answer may be served from
 * SubscriptionStateThrottle's cache, and when countdown notifications may be claimed. The cache
 * tests use the real clock, since GetForFeatureGateAsync takes no time argument. They also sign
 * out first, so any fallback to the server ends in SelromexAuthenticationRequiredException.
 */
using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

public class SubscriptionRulesTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2030, 1, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// xUnit runs the constructor before each test, so claims made by earlier tests never suppress
    /// a notification here.
    /// </summary>
    public SubscriptionRulesTests() => SubscriptionCountdownNotificationStore.ResetAllNotificationHistory();

    // The positive cache is per environment, not per account: leave none behind for other tests.
    public void Dispose() => SubscriptionStateThrottle.Clear();

    [Theory]
    [InlineData(null, "active", null, false, true)]         // no plan counts as none
    [InlineData("trial", "active", 1, true, false)]         // a trial is usable until its end
    [InlineData("trial", "active", -1, false, true)]        // ...and ended once its end has passed
    [InlineData("trial", "expired", null, false, true)]     // no end date: the status decides
    [InlineData("trial", "trialing", null, true, false)]
    [InlineData("pro", "active", -1, true, false)]          // other plans follow the server's usable flag
    [InlineData("pro", "expired", 1, false, false)]
    public void AccessFollowsPlanAndTrialEnd(string? planId, string status, int? expiresInDays, bool usable, bool trialEnded)
    {
        // A row's day count becomes Unix milliseconds counted from Now, so 1 is Now plus
        // 86,400,000 ms; null leaves the state without an expiry.
        SelromexSubscriptionState state = new(status, null, planId, expiresInDays is int days ? Now.AddDays(days).ToUnixTimeMilliseconds() : null, null);

        Assert.Equal(usable, SubscriptionAccessPolicy.HasUsableAccess(state, Now));
        Assert.Equal(trialEnded, SubscriptionAccessPolicy.IsFreeTrialEnded(state, Now));
    }

    [Fact]
    public async Task UsableAnswerIsServedFromTheCache()
    {
        AccessTokenStore.Clear(); // signed out: a server call would fail
        SelromexSubscriptionState licence = new("active", "license", "volume", DateTimeOffset.UtcNow.AddDays(90).ToUnixTimeMilliseconds(), 1024);
        // Checked 23 hours ago, which is still inside a day, so the cached licence is returned
        // without a server call.
        SubscriptionStateThrottle.UpdateFromServer(licence, DateTimeOffset.UtcNow.AddHours(-23));

        Assert.Equal(licence, await SubscriptionStateThrottle.GetForFeatureGateAsync());
    }

    [Theory]
    [InlineData(24, 48, false)] // a day old
    [InlineData(0, 48, true)]   // a denial clears it
    [InlineData(2, -1, false)]  // the trial ended within the cache window
    public async Task CacheDoesNotOutliveItsDayADenialOrTheTrial(int checkedHoursAgo, int expiresInHours, bool deniedAfter)
    {
        AccessTokenStore.Clear();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        SelromexSubscriptionState trial = new("active", null, "trial", now.AddHours(expiresInHours).ToUnixTimeMilliseconds(), null);
        SubscriptionStateThrottle.UpdateFromServer(trial, now.AddHours(-checkedHoursAgo));
        if (deniedAfter)
        {
            SubscriptionStateThrottle.UpdateFromServer(new SelromexSubscriptionState("none", null, "none", null, null), now);
        }

        // No row leaves a usable cached answer, so the gate falls through to the server and, being
        // signed out, throws.
        await Assert.ThrowsAsync<SelromexAuthenticationRequiredException>(() => SubscriptionStateThrottle.GetForFeatureGateAsync());
    }

    [Fact]
    public void TrialRemindsOncePerDayInItsLastTenDays()
    {
        SelromexSubscriptionState trial = new("active", null, "trial", Now.AddDays(5).ToUnixTimeMilliseconds(), null);

        // Eleven days out lies outside the last ten days, so no reminder is given.
        Assert.False(Claim(trial with { ExpiresAtMilliseconds = Now.AddDays(11).ToUnixTimeMilliseconds() }, Now, out _));
        Assert.True(Claim(trial, Now, out SubscriptionCountdownNotification? reminder));
        Assert.EndsWith(" 5", reminder!.Message);
        // 23 hours after a claim is still the same day. At 24 hours, with 4 days left, the next
        // reminder is due.
        Assert.False(Claim(trial, Now.AddHours(23), out _));
        Assert.True(Claim(trial, Now.AddHours(24), out _));
    }

    [Fact]
    public void LicenceWarnsOnceAMonthBeforeThenAtOnceOnANewExpiry()
    {
        SelromexSubscriptionState licence = new("active", "license", "volume", Now.AddDays(20).ToUnixTimeMilliseconds(), null);

        Assert.False(Claim(licence with { Status = "expired" }, Now, out _));
        Assert.True(Claim(licence, Now, out SubscriptionCountdownNotification? warning));
        Assert.EndsWith(" 20", warning!.Message);
        // A day later the monthly window still holds.
        Assert.False(Claim(licence, Now.AddDays(1), out _));

        SelromexSubscriptionState renewed = licence with { ExpiresAtMilliseconds = Now.AddDays(25).ToUnixTimeMilliseconds() };
        // This is nine days before the new end. The changed expiry lets a warning through well
        // inside the month since the last one.
        Assert.True(Claim(renewed, Now.AddDays(16), out _));  // 9 days left, new expiry: at once
        Assert.False(Claim(renewed, Now.AddDays(16).AddHours(1), out _));
    }

    private static bool Claim(SelromexSubscriptionState state, DateTimeOffset now, out SubscriptionCountdownNotification? notification) =>
        SubscriptionCountdownNotificationStore.TryClaimNotification(state, now, out notification);
}
