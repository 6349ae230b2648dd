using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using PelsaTra.VirtualPrinter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelsaTra.Tests;

/// <summary>
/// The tests share one process-wide token store and data folder: they run one at a time, with the
/// package data in a temporary folder, against the Selromex server stand-in named by
/// SELROMEX_API_BASE_URL.
/// </summary>
internal static class TestEnvironment
{
    public static string PackageData { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        PackageData = Path.Combine(Path.GetTempPath(), "pelsatra-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(PackageData);
        Environment.SetEnvironmentVariable("PELSATRA_PACKAGE_DATA", PackageData);
    }

    public static Uri ServerBaseUri =>
        Environment.GetEnvironmentVariable("SELROMEX_API_BASE_URL") is { Length: > 0 } configured
            ? new Uri(configured.TrimEnd('/') + "/")
            : throw new InvalidOperationException("Start the Selromex server stand-in and set SELROMEX_API_BASE_URL (see README).");

    /// <summary>
    /// Signs a new account in through the stand-in's sign-in address and the client's Apple
    /// exchange, saves the tokens as the sign-in window does, and creates the account. Returns its id.
    /// </summary>
    public static async Task<string> SignInNewAccountAsync(bool agree = true)
    {
        string intermediateToken = await StartAppleSignInAsync("test-state", "test-secret");
        AppleAccessTokenResponse response = await ExchangeAsync(intermediateToken, "test-secret");
        AccessTokenStore.Save(response.AccessToken, response.ExpiresAt, response.RefreshToken, response.RefreshExpiresAt);
        TaskCompletionSource<bool> created = new();
        SelromexApiClient.Shared.CreateCurrentUser(_ => created.SetResult(true), failure => created.SetException(new Exception(failure.Message)), () => created.SetResult(false));
        Assert.True(await created.Task);
        if (agree)
        {
            await SelromexApiClient.Shared.PostEulaAgreementAsync(1.0);
        }

        return SubjectOf(response.AccessToken);
    }

    /// <summary>Opens the stand-in's sign-in address as the browser does and returns the intermediate token.</summary>
    public static async Task<string> StartAppleSignInAsync(string state, string secret)
    {
        using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });
        using HttpResponseMessage redirect = await http.GetAsync(new Uri(ServerBaseUri, $"login/apple?state={state}&r={secret}"));
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        string location = redirect.Headers.Location!.OriginalString;
        return location.Substring(location.IndexOf("&t=", StringComparison.Ordinal) + 3);
    }

    public static Task<AppleAccessTokenResponse> ExchangeAsync(string intermediateToken, string secret)
    {
        TaskCompletionSource<AppleAccessTokenResponse> exchanged = new();
        SelromexApiClient.Shared.ExchangeAppleIntermediateToken(
            intermediateToken,
            secret,
            exchanged.SetResult,
            failure => exchanged.SetException(new Exception(failure.Message)),
            () => exchanged.SetException(new UnauthorizedAccessException()));
        return exchanged.Task;
    }

    /// <summary>Sets the account's plan through the stand-in's test control.</summary>
    public static async Task SetPlanAsync(string sub, string planId, DateTimeOffset? expiresAt, string? provider = null)
    {
        using HttpClient http = new();
        string body = JsonSerializer.Serialize(new { planId, expiresAt = expiresAt?.ToUnixTimeMilliseconds(), provider });
        using HttpResponseMessage response = await http.PostAsync(
            new Uri(ServerBaseUri, $"test/accounts/{sub}/subscription"),
            new StringContent(body, Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
        SubscriptionStateThrottle.Clear();
    }

    public static string SubjectOf(string jwt)
    {
        string payload = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        using JsonDocument document = JsonDocument.Parse(Convert.FromBase64String(payload));
        return document.RootElement.GetProperty("sub").GetString()!;
    }
}
