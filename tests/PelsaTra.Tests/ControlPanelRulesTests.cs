using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

/// <summary>
/// The control panel's rules that run without WPF: the local state it keeps and the plan it shows
/// for the server's subscription.
/// </summary>
public sealed class ControlPanelRulesTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the state file before
    /// the constructor deletes it.
    /// </summary>
    private readonly string? _savedState = TestEnvironment.SaveControlPanelState();

    public ControlPanelRulesTests() => File.Delete(TestEnvironment.ControlPanelStatePath);

    public void Dispose()
    {
        // The tests sign accounts in; clearing the token leaves no signed-in account behind for
        // the next test.
        AccessTokenStore.Clear();
        TestEnvironment.RestoreControlPanelState(_savedState);
    }

    [Fact]
    public async Task GuideAndFirstPrintStayDoneAndTheAgreementBelongsToItsAccount()
    {
        Assert.False(ControlPanelStateStore.HasCompletedSetupGuide());
        Assert.False(ControlPanelStateStore.HasCompletedFirstPrint());
        ControlPanelStateStore.MarkSetupGuideCompleted();
        ControlPanelStateStore.MarkFirstPrintSucceeded();
        Assert.True(ControlPanelStateStore.HasCompletedSetupGuide());
        Assert.True(ControlPanelStateStore.HasCompletedFirstPrint());

        // A newly signed-in account has no confirmed agreement; confirming takes the agreement the
        // server returns for that account.
        await TestEnvironment.SignInNewAccountAsync();
        Assert.False(ControlPanelStateStore.HasConfirmedCurrentAccountEula());
        ControlPanelStateStore.ConfirmCurrentAccountEula(await SelromexApiClient.Shared.GetEulaAgreementAsync());
        Assert.True(ControlPanelStateStore.HasConfirmedCurrentAccountEula());

        // Another account has not agreed yet, and its unconfirmed answer is not recorded.
        await TestEnvironment.SignInNewAccountAsync(agree: false);
        Assert.False(ControlPanelStateStore.HasConfirmedCurrentAccountEula());
        SelromexEulaAgreement unconfirmed = await SelromexApiClient.Shared.GetEulaAgreementAsync();
        // An agreement the account has not accepted on the server (agree: false) cannot be
        // confirmed locally: the store throws instead of recording it.
        Assert.Throws<InvalidOperationException>(() => ControlPanelStateStore.ConfirmCurrentAccountEula(unconfirmed));

        // With no token there is no current account, so the earlier confirmation no longer counts.
        AccessTokenStore.Clear();
        Assert.False(ControlPanelStateStore.HasConfirmedCurrentAccountEula());
    }

    /// <summary>
    /// Columns: plan, provider, days until expiry (null for none), expected trial days left, trial
    /// ended, paid, volume licence. A trial with 3 days left shows 3; one that expired a day ago
    /// shows 0 and ended; "none" also reads as an ended trial; paid plans show no trial days.
    /// </summary>
    [Theory]
    [InlineData("trial", null, 3, 3, false, false, false)]
    [InlineData("trial", null, -1, 0, true, false, false)]
    [InlineData("none", null, null, 0, true, false, false)]
    [InlineData("standard", "apple", 30, null, false, true, false)]
    [InlineData("premium", "license", 200, null, false, true, true)]
    public async Task StateFollowsTheServersSubscription(
        string planId, string? provider, int? daysLeft, int? trialDays, bool trialEnded, bool paid, bool volumeLicense)
    {
        string sub = await TestEnvironment.SignInNewAccountAsync();
        DateTimeOffset? expiresAt = daysLeft is { } days ? DateTimeOffset.Now.AddDays(days) : null;
        await TestEnvironment.SetPlanAsync(sub, planId, expiresAt, provider);
        SelromexSubscriptionState subscription = await SubscriptionStateThrottle.RefreshFromServerAsync();

        // Starts from the locally resolved state and overlays the server's subscription, judged
        // against the current time.
        SettingsMockState state = ControlPanelEnvironmentState.Resolve().State.WithServerSubscription(subscription, DateTimeOffset.Now);

        Assert.True(state.IsSignedIn && state.HasServerSubscriptionState);
        Assert.Equal(trialDays, state.TrialDaysRemaining);
        Assert.Equal(trialEnded, state.IsFreeTrialExpired);
        Assert.Equal(paid, state.IsPaid);
        Assert.Equal(volumeLicense, state.IsVolumeLicense);
        // Only paid plans carry a renewal date, the local calendar date of the expiry; every
        // unpaid plan reads as the free plan.
        Assert.Equal(paid ? expiresAt!.Value.LocalDateTime.Date : null, state.NextRenewalDate);
        Assert.Equal(paid ? planId : "free", state.Plan.ToString().ToLowerInvariant());
    }

}
