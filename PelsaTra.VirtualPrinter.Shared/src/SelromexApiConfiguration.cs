/*
 * Holds the fixed server addresses and Apple sign-in settings, and builds the absolute URIs the
 * client calls. BaseUri and AppleLoginBaseUri are set once, when the class is first used. If
 * SELROMEX_API_BASE_URL is non-empty, it overrides both of them; otherwise each one takes its own
 * constant. AppleExchangeUri and RefreshUri are resolved against those two, so they must stay
 * declared after them.
 */
using System;

namespace PelsaTra.VirtualPrinter;

public static class SelromexApiConfiguration
{
    public const string DevelopBaseUrl = "https://api.selromex.example/";
    public const string StagingBaseUrl = "https://api.selromex.example/";
    public const string ProductionBaseUrl = "https://api.selromex.example/";
    public const SelromexApiEnvironment CurrentEnvironment = SelromexApiEnvironment.Production;
    public const string CurrentBaseUrl = DevelopBaseUrl;
    public const string AppleServicesId = "YOUR_APPLE_SERVICES_ID";
    public const string AppleCallbackUrl = "https://api.selromex.example/login/apple/callback";
    public const string AppleAppCallbackScheme = "selromex";
    public const string AppleAppCallbackHost = "auth";
    /// <summary>
    /// Lower-cases the enum member name, so Production yields "production".
    /// </summary>
    public static string EnvironmentKey => CurrentEnvironment.ToString().ToLowerInvariant();
    public const string AppleLoginBaseUrl = "https://api.selromex.example/";
    /// <summary>
    /// Read once during type initialization, so changing the environment variable later has no
    /// effect on this value.
    /// </summary>
    public static Uri BaseUri { get; } = new(ConfiguredBaseUrl ?? CurrentBaseUrl, UriKind.Absolute);
    public static Uri AppleLoginBaseUri { get; } = new(ConfiguredBaseUrl ?? AppleLoginBaseUrl, UriKind.Absolute);
    /// <summary>
    /// SELROMEX_API_BASE_URL, when set, points both the API and the Apple login at another server,
    /// for example a stand-in on this machine.
    /// </summary>
    private static string? ConfiguredBaseUrl => Environment.GetEnvironmentVariable("SELROMEX_API_BASE_URL") is { Length: > 0 } configured
        ? configured.TrimEnd('/') + "/"
        : null;
    /// <summary>
    /// Static initializers run in textual order, so AppleLoginBaseUri is already built here. The
    /// trailing slash that ConfiguredBaseUrl appends keeps relative resolution from dropping the
    /// base's last path segment.
    /// </summary>
    public static Uri AppleExchangeUri { get; } = new(AppleLoginBaseUri, "login/apple/exchange");
    public static Uri RefreshUri { get; } = new(BaseUri, "login/refresh");
}
