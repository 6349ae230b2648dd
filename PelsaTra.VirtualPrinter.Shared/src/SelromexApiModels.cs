/*
 * Declares the types around the Selromex API: environment and push-type enums, records of plan,
 * agreement and token data, a cancellable operation handle and the request exceptions. The
 * records' derived properties read the server's raw strings and Unix-millisecond times.
 */
using System.Net;

namespace PelsaTra.VirtualPrinter;

public enum SelromexApiEnvironment
{
    Develop,
    Staging,
    Production
}

public enum SelromexPushType
{
    DocumentChange,
    PlanChange
}

/// <summary>
/// The account's plan as the server reports it; ExpiresAtMilliseconds is Unix milliseconds.
/// </summary>
public sealed record SelromexSubscriptionState(
    string Status,
    string? Provider,
    string? PlanId,
    long? ExpiresAtMilliseconds,
    long? StorageLimitBytes)
{
    /// <summary>
    /// Case and surrounding spaces are ignored: " Active " counts, "past_due" does not.
    /// </summary>
    public bool IsUsableSubscription =>
        Status.Trim().ToLowerInvariant() is "active" or "trialing" or "grace_period";

    /// <summary>
    /// A missing plan id counts as none, as do "none" and " NONE ".
    /// </summary>
    public bool IsNone => string.Equals((PlanId ?? "none").Trim(), "none", StringComparison.OrdinalIgnoreCase);

    public bool IsLicense => string.Equals(Provider?.Trim(), "license", StringComparison.OrdinalIgnoreCase);

    public bool IsApple => string.Equals(Provider?.Trim(), "apple", StringComparison.OrdinalIgnoreCase);

    public bool HasActiveAppleSubscription => IsApple && IsUsableSubscription;
}

/// <summary>
/// The account's agreement; AgreedAtMilliseconds is Unix milliseconds.
/// </summary>
public sealed record SelromexEulaAgreement(double? Version, long? AgreedAtMilliseconds)
{
    /// <summary>
    /// Confirmation needs a positive version and a time. A version of 0 or a missing time is
    /// unconfirmed.
    /// </summary>
    public bool IsConfirmed => Version is > 0d && AgreedAtMilliseconds is not null;

    /// <summary>
    /// 1000 gives one second after the Unix epoch, at a zero UTC offset.
    /// </summary>
    public DateTimeOffset? AgreedAt => AgreedAtMilliseconds is { } milliseconds
        ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)
        : null;
}

public sealed record SelromexLicenseTransferResult(string? Message, string? LicenseKey);

public sealed record SelromexApiResponse(HttpStatusCode StatusCode, string Body, string? MediaType);

public sealed record AppleAccessTokenResponse(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    DateTimeOffset RefreshExpiresAt,
    Uri Endpoint);

public sealed record SelromexApiFailure(
    string Message,
    HttpStatusCode? StatusCode = null,
    string? ResponseBody = null,
    Exception? InnerException = null,
    bool IsTimeout = false);

/// <summary>
/// A started request; cancelling it stops the callbacks from being reported.
/// </summary>
public sealed class SelromexApiOperation(CancellationTokenSource cancellation) : IDisposable
{
    public void Cancel()
    {
        // Cancel after Dispose does nothing instead of throwing.
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose() => cancellation.Dispose();
}

public class SelromexApiRequestException(
    string message,
    HttpStatusCode? statusCode = null,
    string? responseBody = null,
    Exception? innerException = null) : Exception(message, innerException)
{
    public HttpStatusCode? StatusCode { get; } = statusCode;

    public string? ResponseBody { get; } = responseBody;

    /// <summary>
    /// 429 is the HTTP Too Many Requests status.
    /// </summary>
    public bool IsThrottled => StatusCode == (HttpStatusCode)429;
}

public sealed class SelromexAuthenticationRequiredException(string message) : Exception(message);
