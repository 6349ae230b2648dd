/*
 * Decides from a subscription state and a point in time whether paid features may be used. A
 * missing or "none" plan never grants access. A trial grants access until it has ended, and any
 * other plan relies on the state's own usable flag. For a trial, the expiry timestamp is checked
 * against the given time when one is present; otherwise the status text decides.
 */
namespace PelsaTra.VirtualPrinter;

public static class SubscriptionAccessPolicy
{
    public static bool HasUsableAccess(SelromexSubscriptionState subscription, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        // A null PlanId counts as "none", and surrounding whitespace is trimmed, so " Trial "
        // matches as a trial.
        string plan = (subscription.PlanId ?? "none").Trim();
        if (string.Equals(plan, "none", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(plan, "trial", StringComparison.OrdinalIgnoreCase))
            return !IsFreeTrialEnded(subscription, now);
        return subscription.IsUsableSubscription;
    }

    public static bool IsFreeTrialEnded(SelromexSubscriptionState subscription, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        string plan = (subscription.PlanId ?? "none").Trim();
        if (string.Equals(plan, "none", StringComparison.OrdinalIgnoreCase)) return true;
        // Only trials can end through this check; every other plan reports false here.
        if (!string.Equals(plan, "trial", StringComparison.OrdinalIgnoreCase)) return false;

        if (subscription.ExpiresAtMilliseconds is long expiresAt)
        {
            // An expiry outside the range DateTimeOffset can hold makes the conversion throw; that
            // case is treated as a trial that has not ended.
            try { return DateTimeOffset.FromUnixTimeMilliseconds(expiresAt) <= now; }
            catch (ArgumentOutOfRangeException) { return false; }
        }

        // Without an expiry, a trial counts as ended only when it is not usable and its status is
        // expired, revoked or none, compared without regard to case.
        return !subscription.IsUsableSubscription && (
            string.Equals(subscription.Status, "expired", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(subscription.Status, "revoked", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(subscription.Status, "none", StringComparison.OrdinalIgnoreCase));
    }
}
