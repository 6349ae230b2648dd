/*
 * Wraps a JSON REST API for a desktop client: it handles bearer-token sign-in and refresh, user,
 * EULA, subscription and license calls, document metadata, and document file transfers through
 * separate transfer URLs. Most authenticated calls go through SendAuthorizedWithRefreshAsync,
 * which loads the stored token, refreshes it when it is close to expiry, and after a 401 refreshes
 * once and retries; refreshes are serialized by one semaphore and saved back to AccessTokenStore.
 * API traffic uses one HttpClient that does not follow redirects, so a 3xx from a file endpoint
 * can be read as a transfer location; the transfer URLs themselves go through a second client that
 * follows redirects. Callback-style methods capture the caller's SynchronizationContext and post
 * the outcome back to it, while Task-style methods report problems by throwing. Only the wait for
 * response headers is time-limited, at 60 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Has a private constructor, so the single instance comes from Shared and both HttpClients and the
/// refresh semaphore are shared by every caller in the process.
/// </summary>
public sealed class SelromexApiClient
{
    /// <summary>
    /// Used both as the socket connect timeout and as the limit on waiting for response headers in
    /// SendUntilResponseStartsAsync; the ApiStartTimeoutException message spells out 60 seconds, so
    /// keep the two in step.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// A stored access token counts as due for refresh when it expires within this span, so a
    /// request does not set out with a token that lapses in transit.
    /// </summary>
    private static readonly TimeSpan AccessTokenRefreshSkew = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Lazy&lt;T&gt; with no mode argument is thread-safe, so concurrent first calls to Shared
    /// still build exactly one client.
    /// </summary>
    private static readonly Lazy<SelromexApiClient> SharedInstance = new(static () => new SelromexApiClient());

    /// <summary>
    /// API client: carries the base headers and serves ordinary calls, token refresh and the Apple
    /// exchange, all through SendUntilResponseStartsAsync.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Transfer client: it has no base address and no default Accept, User-Agent or version
    /// headers, and it sends no Authorization header, so the bearer token is not sent to transfer
    /// hosts.
    /// </summary>
    private readonly HttpClient _transferHttpClient;
    /// <summary>
    /// Limits token refresh to one caller at a time, so requests that hit a 401 together do not
    /// each rotate the token pair.
    /// </summary>
    private readonly SemaphoreSlim _refreshSemaphore = new(1, 1);

    private SelromexApiClient()
    {
        // AllowAutoRedirect is false so that RequestDocumentFileTransferAsync receives a 3xx
        // itself and reads Location. The ten-minute pooled lifetime recycles connections so that
        // new DNS results get picked up.
        SocketsHttpHandler httpHandler = new()
        {
            ConnectTimeout = StartTimeout,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            MaxConnectionsPerServer = 8,
            AllowAutoRedirect = false
        };

        // HttpClient.Timeout is infinite because SendUntilResponseStartsAsync bounds only the time
        // until headers arrive. Body reads are bounded only by the caller's token, so large
        // responses are not cut off by a fixed overall timeout.
        _httpClient = new HttpClient(httpHandler, disposeHandler: true)
        {
            BaseAddress = SelromexApiConfiguration.BaseUri,
            Timeout = Timeout.InfiniteTimeSpan
        };
        // Default headers go on every request from this client, including refresh and Apple
        // exchange requests, unless a request sets its own value for that header.
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("PelsaTra/1.0.0");
        _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Version", WindowsDriverUpdateService.ClientVersionHeaderValue);

        // No AutomaticDecompression is set here, so the client asks for no compressed encoding and
        // downloaded bytes are written exactly as the transfer host sends them. Redirects are
        // followed because a transfer URL may itself redirect.
        SocketsHttpHandler transferHttpHandler = new()
        {
            ConnectTimeout = StartTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            MaxConnectionsPerServer = 8,
            AllowAutoRedirect = true
        };

        // No BaseAddress is set because every transfer URI is absolute by the time it reaches this
        // client.
        _transferHttpClient = new HttpClient(transferHttpHandler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// Process-wide access point; the instance is created on first use.
    /// </summary>
    public static SelromexApiClient Shared => SharedInstance.Value;

    /// <summary>
    /// Starts the exchange and returns at once, without awaiting. The core method reports its
    /// outcome only through the three callbacks, so the discarded task is not observed. The
    /// returned operation holds the CancellationTokenSource that stops the work.
    /// </summary>
    public SelromexApiOperation ExchangeAppleIntermediateToken(
        string intermediateToken,
        string requestSecret,
        Action<AppleAccessTokenResponse> onSuccess,
        Action<SelromexApiFailure> onFail,
        Action onTokenExpired)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(intermediateToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(requestSecret);
        ArgumentNullException.ThrowIfNull(onSuccess);
        ArgumentNullException.ThrowIfNull(onFail);
        ArgumentNullException.ThrowIfNull(onTokenExpired);

        // Captured on the calling thread before any await. On a UI thread the callbacks are later
        // posted back there; on a thread-pool thread this is usually null and Dispatch runs them
        // inline on whatever thread finishes the request.
        SynchronizationContext? callbackContext = SynchronizationContext.Current;
        // Its token flows into every await of the background work, so cancelling through the
        // returned operation stops the HTTP call and suppresses any callback.
        CancellationTokenSource cts = new();

        _ = ExchangeAppleIntermediateTokenCoreAsync(
            intermediateToken,
            requestSecret,
            result => Dispatch(callbackContext, () => onSuccess(result)),
            failure => Dispatch(callbackContext, () => onFail(failure)),
            () => Dispatch(callbackContext, onTokenExpired),
            cts.Token);

        return new SelromexApiOperation(cts);
    }

    /// <summary>
    /// Fire-and-forget wrapper around SendAuthorizedCoreAsync. contentFactory may be called more
    /// than once, because a 401 makes the request be rebuilt, and each attempt needs its own
    /// HttpContent.
    /// </summary>
    public SelromexApiOperation SendAuthorized(
        HttpMethod method,
        string relativePath,
        Func<HttpContent?>? contentFactory,
        Action<SelromexApiResponse> onSuccess,
        Action<SelromexApiFailure> onFail,
        Action onTokenExpired)
    {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        ArgumentNullException.ThrowIfNull(onSuccess);
        ArgumentNullException.ThrowIfNull(onFail);
        ArgumentNullException.ThrowIfNull(onTokenExpired);

        SynchronizationContext? callbackContext = SynchronizationContext.Current;
        CancellationTokenSource cts = new();

        _ = SendAuthorizedCoreAsync(
            method,
            relativePath,
            contentFactory,
            response => Dispatch(callbackContext, () => onSuccess(response)),
            failure => Dispatch(callbackContext, () => onFail(failure)),
            () => Dispatch(callbackContext, onTokenExpired),
            cts.Token);

        return new SelromexApiOperation(cts);
    }

    /// <summary>
    /// Returns the user's EULA agreement state. A 401 is handled inside
    /// SendAuthorizedWithRefreshAsync; other non-success codes throw in EnsureAuthorizedSuccess.
    /// </summary>
    public async Task<SelromexEulaAgreement> GetEulaAgreementAsync(
        CancellationToken cancellationToken = default)
    {
        // The URI is built once, but the request message is rebuilt by the factory on each
        // attempt, since HttpClient refuses to send the same HttpRequestMessage twice. Relative
        // paths resolve against BaseUri in the usual Uri way: if BaseUri's path does not end in
        // '/', its last segment is replaced.
        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "users/eula");
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(
            token => new HttpRequestMessage(HttpMethod.Get, endpoint)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
            },
            cancellationToken).ConfigureAwait(false);

        // The body is read before the status check so that error responses can carry their body
        // inside the thrown exception.
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureAuthorizedSuccess(response, body);
        return ParseEulaAgreement(response.StatusCode, body);
    }

    public async Task<SelromexEulaAgreement> PostEulaAgreementAsync(
        double version,
        CancellationToken cancellationToken = default)
    {
        // Rejects NaN, both infinities, zero and negative values before any network call; 1.5
        // passes, 0 and -1 throw.
        if (!double.IsFinite(version) || version <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(version));
        }

        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "users/eula");
        // An anonymous object serializes with its property name as the key, e.g. {"version":1.5}.
        string json = JsonSerializer.Serialize(new { version });
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(
            token => new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            },
            cancellationToken).ConfigureAwait(false);

        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureAuthorizedSuccess(response, body);
        return ParseEulaAgreement(response.StatusCode, body);
    }

    /// <summary>
    /// Lookups here are case-sensitive, unlike the TryGetPropertyIgnoreCase calls elsewhere. A
    /// missing or null field becomes null. A wrong type, such as "1.0" as a string, makes GetDouble
    /// throw InvalidOperationException, and an integer too large for Int64 makes GetInt64 throw
    /// FormatException. An empty or malformed body makes Parse throw JsonException. All three are
    /// wrapped with the HTTP status and the raw body.
    /// </summary>
    private static SelromexEulaAgreement ParseEulaAgreement(HttpStatusCode status, string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("Expected EULA JSON object.");
            }

            double? version = null;
            long? agreedAt = null;
            if (root.TryGetProperty("version", out JsonElement versionElement) &&
                versionElement.ValueKind != JsonValueKind.Null)
            {
                version = versionElement.GetDouble();
            }

            if (root.TryGetProperty("agreedAt", out JsonElement atElement) &&
                atElement.ValueKind != JsonValueKind.Null)
            {
                agreedAt = atElement.GetInt64();
            }

            return new SelromexEulaAgreement(version, agreedAt);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            throw new SelromexApiRequestException(
                "Invalid EULA agreement response.",
                status,
                body,
                exception);
        }
    }

    /// <summary>
    /// Reads the subscription and turns it into a SelromexSubscriptionState through
    /// ParseSubscriptionState.
    /// </summary>
    public async Task<SelromexSubscriptionState> GetSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "users/subscription");
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(token => new HttpRequestMessage(HttpMethod.Get, endpoint)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        }, cancellationToken).ConfigureAwait(false);

        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureAuthorizedSuccess(response, body);
        return ParseSubscriptionState(body);
    }

    /// <summary>
    /// Returns null when the account has no license key. This covers a 404, a body without a string
    /// licenseKey, a blank key, and a root that is not an object.
    /// </summary>
    public async Task<string?> GetCurrentLicenseKeyAsync(CancellationToken cancellationToken = default)
    {
        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "users/subscription/license-key");
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(token => new HttpRequestMessage(HttpMethod.Get, endpoint)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        }, cancellationToken).ConfigureAwait(false);

        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The 404 check comes before EnsureAuthorizedSuccess so that "not found" is treated as no
        // key rather than thrown as an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        EnsureAuthorizedSuccess(response, body);
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // TryGetPropertyIgnoreCase needs an object, so the ValueKind test must come first. For
            // example, "LicenseKey":"ABCD" matches, while "licenseKey":123 falls through to the
            // final null.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                TryGetPropertyIgnoreCase(document.RootElement, "licenseKey", out JsonElement keyElement) &&
                keyElement.ValueKind == JsonValueKind.String)
            {
                string? key = keyElement.GetString();
                return string.IsNullOrWhiteSpace(key) ? null : key;
            }
        }
        catch (JsonException exception)
        {
            throw new SelromexApiRequestException(
                LocalizedText.Get("SelromexApiClient_1EF4D21281"),
                response.StatusCode,
                body,
                exception);
        }

        return null;
    }

    /// <summary>
    /// Sends the key only when SelromexLicenseKeyFormat counts exactly 16 raw characters; any other
    /// count throws ArgumentException before a token is loaded or a request is sent.
    /// </summary>
    public async Task<SelromexSubscriptionState> RegisterLicenseKeyAsync(
        string licenseKey,
        CancellationToken cancellationToken = default)
    {
        if (SelromexLicenseKeyFormat.RawCharacterCount(licenseKey) != 16)
        {
            throw new ArgumentException(LocalizedText.Get("SelromexApiClient_E952B6AFCD"), nameof(licenseKey));
        }

        string normalizedKey = SelromexLicenseKeyFormat.NormalizeForServer(licenseKey);
        // The server receives the normalized key under the JSON name hkLicense, and the response
        // is read as the new subscription state.
        string body = JsonSerializer.Serialize(new { hkLicense = normalizedKey });
        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "users/subscription");
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(token => new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        }, cancellationToken).ConfigureAwait(false);

        string responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureAuthorizedSuccess(response, responseBody);
        return ParseSubscriptionState(responseBody);
    }

    /// <summary>
    /// DELETE on the subscription resource. Both message and licenseKey are optional in the reply,
    /// and a JSON root that is not an object yields a result with both values null.
    /// </summary>
    public async Task<SelromexLicenseTransferResult> TransferCurrentLicenseAsync(
        CancellationToken cancellationToken = default)
    {
        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "users/subscription");
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(
            token => new HttpRequestMessage(HttpMethod.Delete, endpoint)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
            },
            cancellationToken).ConfigureAwait(false);

        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureAuthorizedSuccess(response, body);

        string? message = null;
        string? licenseKey = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (TryGetPropertyIgnoreCase(document.RootElement, "message", out JsonElement messageElement) &&
                    messageElement.ValueKind == JsonValueKind.String)
                {
                    message = messageElement.GetString();
                }

                if (TryGetPropertyIgnoreCase(document.RootElement, "licenseKey", out JsonElement keyElement) &&
                    keyElement.ValueKind == JsonValueKind.String)
                {
                    licenseKey = keyElement.GetString();
                }
            }
        }
        catch (JsonException exception)
        {
            throw new SelromexApiRequestException(
                LocalizedText.Get("SelromexApiClient_B8C9C58465"),
                response.StatusCode,
                body,
                exception);
        }

        return new SelromexLicenseTransferResult(message, licenseKey);
    }

    /// <summary>
    /// status falls back to "none" when it is missing, null or not a string. expiresAt and
    /// storageLimitBytes accept either a JSON integer or a numeric string, so 1700000000 and
    /// "1700000000" both give the same value, while 1.5 or "abc" leave the field null. Only a parse
    /// failure or a root that is not an object throws, and that exception carries the body but no
    /// status code.
    /// </summary>
    private static SelromexSubscriptionState ParseSubscriptionState(string responseBody)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(responseBody);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("Subscription response root is not an object.");
            }

            JsonElement root = document.RootElement;
            string status = TryGetPropertyIgnoreCase(root, "status", out JsonElement statusElement) && statusElement.ValueKind == JsonValueKind.String
                ? statusElement.GetString() ?? "none"
                : "none";
            string? provider = TryGetPropertyIgnoreCase(root, "provider", out JsonElement providerElement) && providerElement.ValueKind == JsonValueKind.String
                ? providerElement.GetString()
                : null;
            string? planId = TryGetPropertyIgnoreCase(root, "planId", out JsonElement planElement) && planElement.ValueKind == JsonValueKind.String
                ? planElement.GetString()
                : null;

            long? expiresAt = null;
            if (TryGetPropertyIgnoreCase(root, "expiresAt", out JsonElement expiresElement))
            {
                if (expiresElement.ValueKind == JsonValueKind.Number && expiresElement.TryGetInt64(out long value))
                {
                    expiresAt = value;
                }
                else if (expiresElement.ValueKind == JsonValueKind.String && long.TryParse(expiresElement.GetString(), out long parsed))
                {
                    expiresAt = parsed;
                }
            }
            long? storageLimitBytes = null;
            if (TryGetPropertyIgnoreCase(root, "storageLimitBytes", out JsonElement limitElement))
            {
                if (limitElement.ValueKind == JsonValueKind.Number && limitElement.TryGetInt64(out long limitValue))
                {
                    storageLimitBytes = limitValue;
                }
                else if (limitElement.ValueKind == JsonValueKind.String && long.TryParse(limitElement.GetString(), out long parsedLimit))
                {
                    storageLimitBytes = parsedLimit;
                }
            }

            return new SelromexSubscriptionState(status, provider, planId, expiresAt, storageLimitBytes);
        }
        catch (JsonException exception)
        {
            throw new SelromexApiRequestException(
                LocalizedText.Get("SelromexApiClient_796D4EAC08"),
                responseBody: responseBody,
                innerException: exception);
        }
    }

    /// <summary>
    /// Returns the raw JSON text; callers do their own parsing.
    /// </summary>
    public Task<string> GetDocumentsAsync(CancellationToken cancellationToken = default)
    {
        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "documents");
        return GetAuthorizedJsonAsync(endpoint, cancellationToken);
    }

    public Task<string> GetFavoriteAsync(CancellationToken cancellationToken = default)
    {
        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "documents/favorite");
        return GetAuthorizedJsonAsync(endpoint, cancellationToken);
    }

    public Task<string> GetDocumentPropertyAsync(
        string documentId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentId);
        // EscapeDataString keeps the id as one path segment; for example "a/b" becomes "a%2Fb" and
        // "x y" becomes "x%20y".
        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "documents/" + Uri.EscapeDataString(documentId));
        return GetAuthorizedJsonAsync(endpoint, cancellationToken);
    }

    /// <summary>
    /// Shared GET helper for document reads that returns the body text on success and throws
    /// otherwise.
    /// </summary>
    private async Task<string> GetAuthorizedJsonAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(token =>
        {
            HttpRequestMessage request = new(HttpMethod.Get, endpoint)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
            };
            // Setting Accept on the request keeps the client's default Accept values from being
            // merged in, so this request lists only these two types.
            request.Headers.Accept.Clear();
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
            return request;
        }, cancellationToken).ConfigureAwait(false);

        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureAuthorizedSuccess(response, body);
        return body;
    }

    /// <summary>
    /// Sends propertyJson unchanged as the PUT body after checking it locally. The JSON must parse
    /// and its root must be an object.
    /// </summary>
    public async Task UpdateDocumentPropertyAsync(
        string documentId,
        string propertyJson,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentId);
        ArgumentNullException.ThrowIfNull(propertyJson);

        try
        {
            using JsonDocument validation = JsonDocument.Parse(propertyJson);
            // For example, "[]" fails here. This exception is not a JsonException, so it passes
            // through the catch below unchanged.
            if (validation.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new SelromexApiRequestException(LocalizedText.Get("SelromexApiClient_5131A5961C"));
            }
        }
        catch (JsonException exception)
        {
            // Malformed text such as "{" is rejected here without any network call.
            throw new SelromexApiRequestException(
                LocalizedText.Get("SelromexApiClient_79AAF2F799"),
                innerException: exception);
        }

        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "documents/" + Uri.EscapeDataString(documentId));
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(token => new HttpRequestMessage(HttpMethod.Put, endpoint)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
            Content = new StringContent(propertyJson, Encoding.UTF8, "application/json")
        }, cancellationToken).ConfigureAwait(false);

        string responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureAuthorizedSuccess(response, responseBody);
    }

    /// <summary>
    /// Sends a DELETE for the document; a non-success status throws in EnsureAuthorizedSuccess.
    /// </summary>
    public async Task DeleteDocumentAsync(string documentId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentId);
        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "documents/" + Uri.EscapeDataString(documentId));
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(token => new HttpRequestMessage(HttpMethod.Delete, endpoint)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        }, cancellationToken).ConfigureAwait(false);

        string responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureAuthorizedSuccess(response, responseBody);
    }

    /// <summary>
    /// Fetches the current user through the callback path, with no request body.
    /// </summary>
    public SelromexApiOperation GetCurrentUser(
        Action<SelromexApiResponse> onSuccess,
        Action<SelromexApiFailure> onFail,
        Action onTokenExpired)
    {
        return SendAuthorized(HttpMethod.Get, "users", contentFactory: null, onSuccess, onFail, onTokenExpired);
    }

    /// <summary>
    /// POST with no body; the result arrives through the same callbacks as GetCurrentUser.
    /// </summary>
    public SelromexApiOperation CreateCurrentUser(
        Action<SelromexApiResponse> onSuccess,
        Action<SelromexApiFailure> onFail,
        Action onTokenExpired)
    {
        return SendAuthorized(HttpMethod.Post, "users", contentFactory: null, onSuccess, onFail, onTokenExpired);
    }

    /// <summary>
    /// Non-success statuses are turned into an exception directly, using this method's own message
    /// prefix.
    /// </summary>
    public async Task DeleteUserAsync(CancellationToken cancellationToken = default)
    {
        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "users");
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(token => new HttpRequestMessage(HttpMethod.Delete, endpoint)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        }, cancellationToken).ConfigureAwait(false);

        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateRequestException(
                response.StatusCode,
                body,
                LocalizedText.Get("SelromexApiClient_EEBD711A56"));
        }
    }

    public async Task PushAllDevicesAsync(SelromexPushType pushType, CancellationToken cancellationToken = default)
    {
        // Maps the enum to its wire string, so an undefined enum value fails before any token load
        // or request.
        string typeValue = pushType switch
        {
            SelromexPushType.DocumentChange => "document_change",
            SelromexPushType.PlanChange => "plan_change",
            _ => throw new ArgumentOutOfRangeException(nameof(pushType))
        };

        // For example, PlanChange produces the relative path "push?type=plan_change".
        Uri endpoint = new(SelromexApiConfiguration.BaseUri, "push?type=" + Uri.EscapeDataString(typeValue));
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(
            token => new HttpRequestMessage(HttpMethod.Put, endpoint)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
            },
            cancellationToken).ConfigureAwait(false);

        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureAuthorizedSuccess(response, body);
    }

    /// <summary>
    /// Works in two steps: it asks the API for a transfer URI, then fetches that URI with the
    /// transfer client. The whole file is held in memory as one array.
    /// </summary>
    public async Task<byte[]> DownloadDocumentFileBytesAsync(
        string documentId,
        string fileId,
        string? versionId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileId);

        DocumentFileTransferInfo transferInfo = await RequestDocumentFileTransferAsync(
            HttpMethod.Get,
            documentId,
            fileId,
            versionId,
            cancellationToken).ConfigureAwait(false);
        // Fails if the server reports a different version from the one requested.
        ValidateReturnedVersionId(versionId, transferInfo.VersionId);

        using HttpRequestMessage request = new(HttpMethod.Get, transferInfo.Uri);
        using HttpResponseMessage response = await _transferHttpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            string transferBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw CreateRequestException(
                response.StatusCode,
                transferBody,
                LocalizedText.Get("SelromexApiClient_0F8AC52342"));
        }

        // Called only after the status check, so an error page from the transfer host is never
        // returned as file content.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Streams the file to a uniquely named temporary file next to the destination, then moves it
    /// into place. A failed or cancelled download therefore leaves any existing file at
    /// destinationPath untouched.
    /// </summary>
    public async Task DownloadDocumentFileAsync(
        string documentId,
        string fileId,
        string destinationPath,
        string? versionId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileId);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        // A path with no parent directory, such as a drive root, gives a null directory name and
        // is rejected here.
        string fullDestinationPath = Path.GetFullPath(destinationPath);
        string? destinationDirectory = Path.GetDirectoryName(fullDestinationPath);
        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new ArgumentException(LocalizedText.Get("SelromexApiClient_582730A6F3"), nameof(destinationPath));
        }

        Directory.CreateDirectory(destinationDirectory);
        // For example, C:\docs\a.pdf becomes C:\docs\a.pdf.part-<32 hex digits>. The GUID keeps
        // parallel downloads to the same destination from sharing a temporary file.
        string temporaryPath = fullDestinationPath + ".part-" + Guid.NewGuid().ToString("N");
        try
        {
            DocumentFileTransferInfo transferInfo = await RequestDocumentFileTransferAsync(
                HttpMethod.Get,
                documentId,
                fileId,
                versionId,
                cancellationToken).ConfigureAwait(false);
            ValidateReturnedVersionId(versionId, transferInfo.VersionId);

            using HttpRequestMessage request = new(HttpMethod.Get, transferInfo.Uri);
            using HttpResponseMessage response = await _transferHttpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                string transferBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                throw CreateRequestException(
                    response.StatusCode,
                    transferBody,
                    LocalizedText.Get("SelromexApiClient_0F8AC52342"));
            }

            // CreateNew makes opening fail rather than overwrite an existing file. Both streams
            // sit in an inner block so that they are flushed and closed before File.Move, which
            // could not move a file this process still holds open.
            using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            using (FileStream destination = new(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 1024,
                options: FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await source.CopyToAsync(destination, 1024 * 1024, cancellationToken).ConfigureAwait(false);
                await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Replaces any existing destination file. After the move the temporary path no longer
            // exists, so the cleanup below finds nothing to delete.
            File.Move(temporaryPath, fullDestinationPath, overwrite: true);
        }
        finally
        {
            // Runs on every exit path and removes a partial temporary file left by a failed
            // request, a failed copy or a cancellation.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
                // Cleanup failures must not hide the original error.
            }
        }
    }

    /// <summary>
    /// Asks the API for an upload URI, PUTs the file there with the transfer client, and returns
    /// the version id the transfer host reports.
    /// </summary>
    public async Task<string> UploadDocumentFileAsync(
        string documentId,
        string fileId,
        string filePath,
        string? currentVersionId = null,
        Action<string>? onTransferDestinationResolved = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileId);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // Checked before any network call. The file can still disappear before it is opened below,
        // in which case FileStream throws.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(LocalizedText.Get("SelromexApiClient_96DAD4F84A"), filePath);
        }

        DocumentFileTransferInfo transferInfo = await RequestDocumentFileTransferAsync(
            HttpMethod.Put,
            documentId,
            fileId,
            currentVersionId,
            cancellationToken).ConfigureAwait(false);
        // The callback receives only scheme, host and path, because
        // SafeTransferDestinationDescription removes the query and fragment.
        onTransferDestinationResolved?.Invoke(SafeTransferDestinationDescription(transferInfo.Uri));
        // When the caller names the version it is replacing, the upload must be conditional. If
        // the server supplies no if_match value, the upload stops here, before any bytes are sent.
        if (!string.IsNullOrWhiteSpace(currentVersionId) && string.IsNullOrWhiteSpace(transferInfo.IfMatch))
        {
            throw new SelromexApiRequestException(LocalizedText.Get("SelromexApiClient_5455A77641"));
        }

        using FileStream fileStream = new(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1024 * 1024,
            options: FileOptions.Asynchronous | FileOptions.SequentialScan);
        using HttpRequestMessage request = new(HttpMethod.Put, transferInfo.Uri);
        // The value is added without header validation, so it is sent exactly as the server
        // returned it.
        if (!string.IsNullOrWhiteSpace(transferInfo.IfMatch))
        {
            _ = request.Headers.TryAddWithoutValidation("If-Match", transferInfo.IfMatch);
        }

        StreamContent content = new(fileStream, bufferSize: 1024 * 1024);
        // The length is set to the file size at the time the file is opened.
        content.Headers.ContentLength = fileStream.Length;
        request.Content = content;

        using HttpResponseMessage response = await _transferHttpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string transferBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw CreateRequestException(
                response.StatusCode,
                transferBody,
                LocalizedText.Get("SelromexApiClient_C38EC198AC"));
        }

        // A successful PUT is accepted only if it reports a new version in this header; its first
        // value is trimmed and returned.
        if (!response.Headers.TryGetValues("x-amz-version-id", out IEnumerable<string>? versionHeaderValues))
        {
            throw new SelromexApiRequestException(
                LocalizedText.Get("SelromexApiClient_915A488D4D"),
                response.StatusCode);
        }

        string? returnedVersionId = versionHeaderValues.FirstOrDefault()?.Trim();
        if (string.IsNullOrWhiteSpace(returnedVersionId))
        {
            throw new SelromexApiRequestException(
                LocalizedText.Get("SelromexApiClient_9082B07A4D"),
                response.StatusCode);
        }

        return returnedVersionId;
    }

    /// <summary>
    /// Handles two response forms. A 3xx gives the transfer URI in Location, with no version or
    /// If-Match data. A 2xx gives it in the body, as JSON or plain text, along with optional
    /// version_id and if_match values. This works only because the API client does not follow
    /// redirects.
    /// </summary>
    private async Task<DocumentFileTransferInfo> RequestDocumentFileTransferAsync(
        HttpMethod method,
        string documentId,
        string fileId,
        string? versionId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(method);

        // Each id is escaped separately, so a document id of "doc 1" with file id "f" gives
        // "documents/doc%201/f".
        string relativePath = "documents/"
                              + Uri.EscapeDataString(documentId)
                              + "/"
                              + Uri.EscapeDataString(fileId);
        if (!string.IsNullOrWhiteSpace(versionId))
        {
            relativePath += "?version_id=" + Uri.EscapeDataString(versionId);
        }

        Uri endpoint = new(SelromexApiConfiguration.BaseUri, relativePath);
        using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(
            token =>
            {
                HttpRequestMessage request = new(method, endpoint)
                {
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
                };
                request.Headers.Accept.Clear();
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
                return request;
            },
            cancellationToken).ConfigureAwait(false);

        // Any status from 300 to 399 is taken as a redirect to the transfer location, and the body
        // is not read.
        if ((int)response.StatusCode is >= 300 and <= 399)
        {
            Uri? location = response.Headers.Location;
            if (location is null)
            {
                throw new SelromexApiRequestException(
                    LocalizedText.Format("SelromexApiClient_213572A36F", (int)response.StatusCode),
                    response.StatusCode);
            }

            Uri resolved = location.IsAbsoluteUri
                ? location
                : new Uri(response.RequestMessage?.RequestUri ?? endpoint, location);
            return new DocumentFileTransferInfo(
                ValidateTransferUri(resolved),
                VersionId: null,
                IfMatch: null);
        }

        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateRequestException(response.StatusCode, body, LocalizedText.Get("SelromexApiClient_7B85C5516A"));
        }

        // Relative URIs in the body resolve against the URI the request was sent to, falling back
        // to the endpoint when that is unknown.
        Uri? uri = ParseTransferUri(body, response.RequestMessage?.RequestUri ?? endpoint);
        if (uri is null)
        {
            throw new SelromexApiRequestException(
                LocalizedText.Get("SelromexApiClient_E38CEDA460"),
                response.StatusCode,
                body);
        }

        string? returnedVersionId = null;
        string? ifMatch = null;
        // The body is parsed a second time only for the optional metadata. A body that is not
        // JSON, such as a bare URL, is tolerated here because the URI has already been found.
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (TryGetPropertyIgnoreCase(document.RootElement, "version_id", out JsonElement versionElement) &&
                    versionElement.ValueKind == JsonValueKind.String)
                {
                    returnedVersionId = versionElement.GetString();
                }

                if (TryGetPropertyIgnoreCase(document.RootElement, "if_match", out JsonElement ifMatchElement) &&
                    ifMatchElement.ValueKind == JsonValueKind.String)
                {
                    ifMatch = ifMatchElement.GetString();
                }
            }
        }
        catch (JsonException)
        {
            // The transfer URL has already been found. Version IDs are checked separately where required.
        }

        return new DocumentFileTransferInfo(ValidateTransferUri(uri), returnedVersionId, ifMatch);
    }

    /// <summary>
    /// Compares ordinally and only when both ids are present: "v1" against "v1" passes, "v1"
    /// against "V1" throws, and "v1" against null passes.
    /// </summary>
    private static void ValidateReturnedVersionId(string? requestedVersionId, string? returnedVersionId)
    {
        if (string.IsNullOrWhiteSpace(requestedVersionId) ||
            string.IsNullOrWhiteSpace(returnedVersionId))
        {
            return;
        }

        if (!string.Equals(requestedVersionId, returnedVersionId, StringComparison.Ordinal))
        {
            throw new SelromexApiRequestException(
                LocalizedText.Get("SelromexApiClient_F70308F1B1"));
        }
    }

    /// <summary>
    /// Turns the store's load status into a token or an exception. Missing and Expired become
    /// SelromexAuthenticationRequiredException, which callers treat as "sign in again". Unreadable
    /// and unknown statuses become SelromexApiRequestException; for Unreadable, the store's error
    /// text is added after a line break when it is present.
    /// </summary>
    private static StoredAccessToken LoadTokenSessionOrThrow()
    {
        AccessTokenLoadResult result = AccessTokenStore.Load();
        return result.Status switch
        {
            AccessTokenLoadStatus.Available => result.Token!,
            AccessTokenLoadStatus.Missing => throw new SelromexAuthenticationRequiredException(LocalizedText.Get("SelromexApiClient_2A1C683137")),
            AccessTokenLoadStatus.Expired => throw new SelromexAuthenticationRequiredException(LocalizedText.Get("SelromexApiClient_7E032F18FF")),
            AccessTokenLoadStatus.Unreadable => throw new SelromexApiRequestException(
                LocalizedText.Get("SelromexApiClient_DBF114EEA8")
                + (string.IsNullOrWhiteSpace(result.ErrorMessage) ? string.Empty : "\r\n" + result.ErrorMessage)),
            _ => throw new SelromexApiRequestException(LocalizedText.Get("SelromexApiClient_05D4FB8496"))
        };
    }

    /// <summary>
    /// With now at 12:00:00 the boundary is 12:01:00: a token expiring at 12:00:45 is refreshed
    /// first, while one expiring at 12:05:00 is used as stored.
    /// </summary>
    private async Task<StoredAccessToken> GetUsableAccessTokenAsync(CancellationToken cancellationToken)
    {
        StoredAccessToken tokens = LoadTokenSessionOrThrow();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        DateTimeOffset refreshBoundary = now.Add(AccessTokenRefreshSkew);
        if (tokens.ExpiresAt > refreshBoundary)
        {
            return tokens;
        }

        return await RefreshTokenPairAsync(tokens.Token, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends at most two requests. A non-401 response is returned for the caller to dispose. A 401
    /// leads to one refresh and a retry with the new token, and a second 401 marks the session as
    /// needing re-authentication and throws.
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthorizedWithRefreshAsync(
        Func<string, HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requestFactory);

        StoredAccessToken tokens = await GetUsableAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            using HttpRequestMessage request = requestFactory(tokens.Token);
            HttpResponseMessage response = await SendUntilResponseStartsAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }

            // The 401 response is disposed before refreshing, which releases its connection
            // because it is not returned.
            response.Dispose();
            if (attempt > 0)
            {
                AccessTokenStore.RequireReauthentication();
                throw new SelromexAuthenticationRequiredException(LocalizedText.Get("SelromexApiClient_43D4B3CEAE"));
            }

            // The rejected token is passed along so that RefreshTokenPairAsync can tell whether
            // another caller has already replaced it.
            tokens = await RefreshTokenPairAsync(tokens.Token, cancellationToken).ConfigureAwait(false);
        }

        throw new SelromexAuthenticationRequiredException(LocalizedText.Get("SelromexApiClient_43D4B3CEAE"));
    }

    /// <summary>
    /// Rotates the token pair under the semaphore. It first re-reads the store, then posts the
    /// refresh token, and on success saves and returns the new pair. The pair is also re-read after
    /// a failed refresh, because another process may have saved a valid pair meanwhile.
    /// </summary>
    private async Task<StoredAccessToken> RefreshTokenPairAsync(
        string? accessTokenThatTriggeredRefresh,
        CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancellation while waiting does not reach the
        // finally and release a slot this caller never held.
        await _refreshSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reloading inside the lock sees any pair saved by the previous holder. The check
            // below uses the current time with no skew, so a newer token with even a few seconds
            // left is used as it is.
            StoredAccessToken current = LoadTokenSessionOrThrow();

            // Another request may already have rotated the pair while this request waited.
            if (!string.Equals(current.Token, accessTokenThatTriggeredRefresh, StringComparison.Ordinal) &&
                current.ExpiresAt > DateTimeOffset.UtcNow)
            {
                return current;
            }

            // Without a usable refresh token there is no way to recover, so the store is marked
            // for re-authentication.
            if (!current.HasRefreshToken || string.IsNullOrWhiteSpace(current.RefreshToken))
            {
                AccessTokenStore.RequireReauthentication();
                throw new SelromexAuthenticationRequiredException(LocalizedText.Get("SelromexApiClient_0E527571E0"));
            }

            using HttpRequestMessage request = new(HttpMethod.Post, SelromexApiConfiguration.RefreshUri);
            // The refresh endpoint is called with the refresh token as the bearer credential, not
            // the access token.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.RefreshToken);

            using HttpResponseMessage response = await SendUntilResponseStartsAsync(request, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Another app may have saved a new pair just before the refresh failed.
                AccessTokenLoadResult saved = AccessTokenStore.Load();
                // Only a saved pair whose refresh token differs from the one just rejected is
                // used; the same token would fail again.
                if (saved.Status == AccessTokenLoadStatus.Available &&
                    saved.Token is { HasRefreshToken: true } savedToken &&
                    !string.Equals(savedToken.RefreshToken, current.RefreshToken, StringComparison.Ordinal))
                {
                    return savedToken;
                }

                AccessTokenStore.RequireReauthentication();
                throw new SelromexAuthenticationRequiredException(LocalizedText.Get("SelromexApiClient_7E032F18FF"));
            }

            // Other failures, such as a 500, throw without marking the session for
            // re-authentication, so a later call can try the refresh again.
            if (!response.IsSuccessStatusCode)
            {
                throw CreateRequestException(
                    response.StatusCode,
                    body,
                    LocalizedText.Get("SelromexApiClient_286FCC75B0"));
            }

            // Malformed token JSON throws InvalidDataException or JsonException from here; the
            // semaphore is still released in finally.
            ParsedTokenPair pair = ParseTokenPairResponse(body);
            // Saved before returning so that other callers and later loads see the new pair rather
            // than refreshing again.
            AccessTokenStore.Save(pair.AccessToken, pair.AccessExpiresAt, pair.RefreshToken, pair.RefreshExpiresAt);
            return new StoredAccessToken(
                pair.AccessToken,
                DateTimeOffset.UtcNow,
                pair.AccessExpiresAt,
                pair.RefreshToken,
                pair.RefreshExpiresAt);
        }
        finally
        {
            _refreshSemaphore.Release();
        }
    }

    /// <summary>
    /// Throws when a response is not successful. A 401 marks the stored session for
    /// re-authentication and throws the sign-in exception; other failures throw
    /// SelromexApiRequestException with the status and body.
    /// </summary>
    private static void EnsureAuthorizedSuccess(HttpResponseMessage response, string responseBody)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            AccessTokenStore.RequireReauthentication();
            throw new SelromexAuthenticationRequiredException(LocalizedText.Get("SelromexApiClient_7E032F18FF"));
        }

        if (!response.IsSuccessStatusCode)
        {
            throw CreateRequestException(
                response.StatusCode,
                responseBody,
                LocalizedText.Get("SelromexApiClient_ACE42A5358"));
        }
    }

    /// <summary>
    /// Builds the message from the prefix and the numeric code, e.g. prefix + " HTTP 404", and
    /// keeps the status and body on the exception.
    /// </summary>
    private static SelromexApiRequestException CreateRequestException(
        HttpStatusCode statusCode,
        string responseBody,
        string prefix)
    {
        return new SelromexApiRequestException(
            $"{prefix} HTTP {(int)statusCode}",
            statusCode,
            responseBody);
    }

    private static Uri? ParseTransferUri(string responseBody, Uri baseUri)
    {
        string trimmed = responseBody.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // Only text starting with a quote, bracket or brace is parsed as JSON. FindTransferUri
        // searches strings and objects but not arrays.
        if (trimmed[0] is '"' or '[' or '{')
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(trimmed);
                Uri? fromJson = FindTransferUri(document.RootElement, baseUri, 0);
                if (fromJson is not null)
                {
                    return fromJson;
                }
            }
            catch (JsonException)
            {
                // Fall through to the direct URI parser below.
            }
        }

        return TryResolveTransferUri(trimmed.Trim('"'), baseUri, out Uri? uri) ? uri : null;
    }

    private static Uri? FindTransferUri(JsonElement value, Uri baseUri, int depth)
    {
        if (depth > 5)
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            return TryResolveTransferUri(value.GetString(), baseUri, out Uri? uri) ? uri : null;
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (string propertyName in new[]
                 {
                     "url",
                     "location",
                     "redirectURL",
                     "redirectUrl",
                     "redirect_url",
                     "presignedURL",
                     "presignedUrl",
                     "presigned_url",
                     "signedURL",
                     "signedUrl",
                     "signed_url",
                     "uploadURL",
                     "uploadUrl",
                     "upload_url",
                     "downloadURL",
                     "downloadUrl",
                     "download_url"
                 })
        {
            if (TryGetPropertyIgnoreCase(value, propertyName, out JsonElement child) &&
                FindTransferUri(child, baseUri, depth + 1) is { } found)
            {
                return found;
            }
        }

        foreach (string containerName in new[] { "data", "result", "redirect", "transfer" })
        {
            if (TryGetPropertyIgnoreCase(value, containerName, out JsonElement child) &&
                FindTransferUri(child, baseUri, depth + 1) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    private static bool TryResolveTransferUri(string? rawValue, Uri baseUri, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        string value = rawValue.Trim();
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? parsed) &&
            !Uri.TryCreate(baseUri, value, out parsed))
        {
            return false;
        }

        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(parsed.Host))
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    /// <summary>
    /// Applies the same scheme and host rules to URIs from either response form, but throws instead
    /// of returning false.
    /// </summary>
    private static Uri ValidateTransferUri(Uri uri)
    {
        if ((!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new SelromexApiRequestException(LocalizedText.Get("SelromexApiClient_4D315758B8"));
        }

        return uri;
    }

    private static string SafeTransferDestinationDescription(Uri uri)
    {
        UriBuilder redacted = new(uri)
        {
            Query = string.Empty,
            Fragment = string.Empty
        };
        return redacted.Uri.GetLeftPart(UriPartial.Path);
    }

    /// <summary>
    /// Needs no stored token: the intermediate token is the bearer credential, and the secret is
    /// sent as {"r":"..."}. The new pair is handed to onSuccess and not saved here. A 401 goes to
    /// onTokenExpired, other statuses and parse errors go to onFail, and a cancellation the caller
    /// asked for produces no callback.
    /// </summary>
    private async Task ExchangeAppleIntermediateTokenCoreAsync(
        string intermediateToken,
        string requestSecret,
        Action<AppleAccessTokenResponse> onSuccess,
        Action<SelromexApiFailure> onFail,
        Action onTokenExpired,
        CancellationToken cancellationToken)
    {
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, SelromexApiConfiguration.AppleExchangeUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", intermediateToken);
            request.Content = new StringContent(
                JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["r"] = requestSecret
                }),
                Encoding.UTF8,
                "application/json");

            using HttpResponseMessage response = await SendUntilResponseStartsAsync(request, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                onTokenExpired();
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                onFail(CreateHttpFailure(response.StatusCode, body));
                return;
            }

            ParsedTokenPair pair = ParseTokenPairResponse(body);
            onSuccess(new AppleAccessTokenResponse(
                pair.AccessToken,
                pair.RefreshToken,
                pair.AccessExpiresAt,
                pair.RefreshExpiresAt,
                SelromexApiConfiguration.AppleExchangeUri));
        }
        catch (ApiStartTimeoutException exception)
        {
            // The start timeout is reported separately, with IsTimeout set, so the caller can tell
            // it apart from other failures.
            onFail(new SelromexApiFailure(LocalizedText.Get("SelromexApiClient_3F66EFDCF9"), IsTimeout: true, InnerException: exception));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is requested by the owner; do not report a late cancellation as a user-visible failure.
        }
        catch (Exception exception)
        {
            onFail(new SelromexApiFailure(LocalizedText.Get("SelromexApiClient_A148FEA8AC"), InnerException: exception));
        }
    }

    /// <summary>
    /// Maps each outcome to one callback. Success and non-success HTTP responses go to onSuccess
    /// and onFail. SelromexAuthenticationRequiredException, which also covers a missing or expired
    /// stored token, goes to onTokenExpired. Request errors keep their message, status and body. A
    /// caller cancellation is swallowed.
    /// </summary>
    private async Task SendAuthorizedCoreAsync(
        HttpMethod method,
        string relativePath,
        Func<HttpContent?>? contentFactory,
        Action<SelromexApiResponse> onSuccess,
        Action<SelromexApiFailure> onFail,
        Action onTokenExpired,
        CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response = await SendAuthorizedWithRefreshAsync(
                token => new HttpRequestMessage(method, new Uri(SelromexApiConfiguration.BaseUri, relativePath))
                {
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
                    Content = contentFactory?.Invoke()
                },
                cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // Unlike the Task-style methods, a non-success status here is reported as a failure
            // callback carrying the status and body, not thrown.
            if (!response.IsSuccessStatusCode)
            {
                onFail(CreateHttpFailure(response.StatusCode, body));
                return;
            }

            // MediaType is null when the response has no Content-Type header.
            onSuccess(new SelromexApiResponse(
                response.StatusCode,
                body,
                response.Content.Headers.ContentType?.MediaType));
        }
        catch (SelromexAuthenticationRequiredException)
        {
            onTokenExpired();
        }
        catch (SelromexApiRequestException exception)
        {
            onFail(new SelromexApiFailure(
                exception.Message,
                exception.StatusCode,
                exception.ResponseBody,
                exception));
        }
        catch (ApiStartTimeoutException exception)
        {
            onFail(new SelromexApiFailure(LocalizedText.Get("SelromexApiClient_3F66EFDCF9"), IsTimeout: true, InnerException: exception));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is requested by the owner; do not report a late cancellation as a user-visible failure.
        }
        catch (Exception exception)
        {
            onFail(new SelromexApiFailure(LocalizedText.Get("SelromexApiClient_A148FEA8AC"), InnerException: exception));
        }
    }

    /// <summary>
    /// The linked token fires after 60 seconds or when the caller cancels. ResponseHeadersRead
    /// means it only has to cover the wait for headers; body reads afterwards use the caller's
    /// token alone, because this source is disposed on return.
    /// </summary>
    private async Task<HttpResponseMessage> SendUntilResponseStartsAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource startTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        startTimeout.CancelAfter(StartTimeout);

        try
        {
            return await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                startTimeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiStartTimeoutException(exception);
        }
    }

    /// <summary>
    /// The message formats the numeric status code into localized text, and the raw body is kept on
    /// the failure.
    /// </summary>
    private static SelromexApiFailure CreateHttpFailure(HttpStatusCode statusCode, string responseBody)
    {
        return new SelromexApiFailure(
            LocalizedText.Format("SelromexApiClient_C2DFCA3920", (int)statusCode),
            statusCode,
            responseBody,
            null,
            false);
    }

    /// <summary>
    /// Requires a JSON object with non-blank access_token and refresh_token strings, matched
    /// case-insensitively. Expiry times come from each token's JWT exp claim; when that cannot be
    /// read, the access token gets now + 1 day and the refresh token now + 180 days.
    /// </summary>
    private static ParsedTokenPair ParseTokenPairResponse(string responseBody)
    {
        string trimmed = responseBody.Trim();
        if (trimmed.Length == 0)
        {
            throw new InvalidDataException(LocalizedText.Get("SelromexApiClient_8BD6941C4F"));
        }

        using JsonDocument document = JsonDocument.Parse(trimmed);
        JsonElement root = document.RootElement;

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(LocalizedText.Get("SelromexApiClient_C848398CF1"));
        }

        if (!TryGetPropertyIgnoreCase(root, "access_token", out JsonElement accessElement) ||
            accessElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(accessElement.GetString()))
        {
            throw new InvalidDataException(LocalizedText.Get("SelromexApiClient_7E0594C082"));
        }

        if (!TryGetPropertyIgnoreCase(root, "refresh_token", out JsonElement refreshElement) ||
            refreshElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(refreshElement.GetString()))
        {
            throw new InvalidDataException(LocalizedText.Get("SelromexApiClient_C19883C90F"));
        }

        string accessToken = accessElement.GetString()!;
        string refreshToken = refreshElement.GetString()!;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        DateTimeOffset accessExpiresAt = TryReadJwtExpiration(accessToken) ?? now.AddDays(1);
        DateTimeOffset refreshExpiresAt = TryReadJwtExpiration(refreshToken) ?? now.AddDays(180);

        return new ParsedTokenPair(accessToken, refreshToken, accessExpiresAt, refreshExpiresAt);
    }

    /// <summary>
    /// Scans linearly and returns the first property, in document order, whose name matches
    /// ignoring case. EnumerateObject throws if the element is not an object, so callers check
    /// ValueKind first or catch the error.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Converts the base64url payload segment to standard base64 and pads it to a multiple of 4. A
    /// 10-character payload gets (4 - 10 % 4) % 4 = 2 '=' characters, and a 12-character one gets
    /// none. An integer exp is read as Unix seconds. Any failure, including a root that is not an
    /// object or an out-of-range exp, returns null.
    /// </summary>
    private static DateTimeOffset? TryReadJwtExpiration(string token)
    {
        try
        {
            string[] parts = token.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }

            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            byte[] payloadBytes = Convert.FromBase64String(payload);

            using JsonDocument document = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));
            if (TryGetPropertyIgnoreCase(document.RootElement, "exp", out JsonElement expElement) &&
                expElement.ValueKind == JsonValueKind.Number &&
                expElement.TryGetInt64(out long expUnix))
            {
                return DateTimeOffset.FromUnixTimeSeconds(expUnix);
            }
        }
        catch
        {
            // JWT expiration is optional; the caller falls back to a default lifetime.
        }

        return null;
    }

    /// <summary>
    /// With a context, the callback is queued through Post and this method returns at once; the
    /// callback runs later on that context, for example the UI thread.
    /// </summary>
    private static void Dispatch(SynchronizationContext? context, Action callback)
    {
        // Non-UI callers may not have an ambient UI context. Keep the
        // failure/success callback inline instead of losing the response.
        if (context is null)
        {
            callback();
            return;
        }

        context.Post(static state => ((Action)state!)(), callback);
    }

    /// <summary>
    /// Internal result of ParseTokenPairResponse, with both expiry times already resolved,
    /// including the fallback defaults.
    /// </summary>
    private sealed record ParsedTokenPair(
        string AccessToken,
        string RefreshToken,
        DateTimeOffset AccessExpiresAt,
        DateTimeOffset RefreshExpiresAt);

    /// <summary>
    /// VersionId and IfMatch are null when the transfer location came from a redirect rather than a
    /// JSON body.
    /// </summary>
    private sealed record DocumentFileTransferInfo(
        Uri Uri,
        string? VersionId,
        string? IfMatch);

    /// <summary>
    /// Thrown only by SendUntilResponseStartsAsync. The callback paths turn it into a failure with
    /// IsTimeout set, while Task-style public methods let it escape, so callers outside this class
    /// can catch it as TimeoutException.
    /// </summary>
    private sealed class ApiStartTimeoutException : TimeoutException
    {
        public ApiStartTimeoutException(Exception innerException)
            : base("The API response did not start within 60 seconds.", innerException)
        {
        }
    }
}
