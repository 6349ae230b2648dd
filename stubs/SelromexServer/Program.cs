// Stand-in for the Selromex server, written from what SelromexApiClient sends and reads (with
// SelromexDocumentTransferQueue, SelromexDocumentMetadataService, AccessTokenStore, the document
// library's DocumentServerService and the bridge's sign-in forms). It is not the real server: it
// does the work its requests ask for, with the data it was given, and nothing more.
//
//   dotnet run --project stubs/SelromexServer -- --urls http://127.0.0.1:5080
//
// Point the product at it with SELROMEX_API_BASE_URL=http://127.0.0.1:5080/ (the same server
// answers for the API base and the Apple login base). Data lives in memory.
// Sign-in is a plain stand-in of Apple and of the server's Apple callback: it signs the caller in
// without a password, as the one person's Apple ID it plays. Billing answers unpaid: a new
// account is on the free trial, which ends on its date; a licence key is always refused; only a
// test's own call (test/...) changes a plan.
// Other settings: --access-token-lifetime <seconds> (default 3600), and for GET driver/windows
// --driver-minimum-version (default 0.0.0.0), --driver-latest-version (default: the minimum),
// --driver-download-url, --driver-sha256, --driver-minimum-system-version.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SelromexServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}

builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
// Printed documents can be large; the client sends each file in one PUT.
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
IConfiguration config = builder.Configuration;

Store store = new();
Tokens tokens = new(store, TimeSpan.FromSeconds(config.GetValue("access-token-lifetime", 3600)));
State state = store.State;

var app = builder.Build();
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine("SelromexServer listening on " + string.Join(", ", app.Urls)));

// ---- Sign-in (Apple and the server's Apple callback, in one step) ----

// The sign-in address, opened in the browser with the client's state and request secret "r": it
// signs in at once and sends the browser on to the app (302 to selromex://auth?state=&t=).
// login_hint (optional, for tests) names the account to sign in as; without it, the one Apple ID
// this stand-in plays signs in, so signing in again returns the same account.
app.MapGet("login/apple", (string? r, string? login_hint, HttpRequest request) =>
{
    string? clientState = request.Query["state"];
    if (string.IsNullOrEmpty(clientState) || string.IsNullOrEmpty(r)) return Error(400, "state and r are required");
    if (login_hint is not null && !Regex.IsMatch(login_hint, "^[A-Za-z0-9._-]{1,128}$"))
    {
        return Error(400, "login_hint must be 1-128 characters of A-Z a-z 0-9 . _ -");
    }

    string intermediate = Tokens.RandomId() + Tokens.RandomId();
    lock (store.Gate)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (string stale in state.PendingSignIns.Where(p => p.Value.Exp <= now).Select(p => p.Key).ToList())
        {
            state.PendingSignIns.Remove(stale);
        }

        state.PendingSignIns[intermediate] = new PendingSignIn
        {
            Sub = login_hint ?? AppleSubject,
            State = clientState,
            Secret = r,
            Exp = now + (long)IntermediateLifetime.TotalSeconds
        };
    }

    return Results.Redirect("selromex://auth?state=" + Uri.EscapeDataString(clientState) + "&t=" + intermediate);
});

// Bearer <intermediate token>, body {"r": "<secret>"}: the secret must be the one the sign-in
// address carried. Any attempt that names a pending intermediate token spends it.
app.MapPost("login/apple/exchange", async (HttpRequest request) =>
{
    JsonNode? body = await ReadJson(request);
    lock (store.Gate)
    {
        string? intermediate = Bearer(request);
        if (intermediate is null || !state.PendingSignIns.Remove(intermediate, out PendingSignIn? pending) ||
            pending.Exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            return Error(401, "unknown or expired intermediate token");
        }

        return body?["r"] is JsonValue secret && secret.TryGetValue(out string? r) && r == pending.Secret
            ? TokenPair(pending.Sub)
            : Error(403, "request secret does not match the sign-in");
    }
});

// Bearer <refresh token>: answers a new pair; the refresh token is spent.
app.MapPost("login/refresh", (HttpRequest request) =>
{
    lock (store.Gate)
    {
        string? sub = tokens.TakeRefresh(Bearer(request));
        return sub is null ? Error(401, "unknown or expired refresh token") : TokenPair(sub);
    }
});

// ---- Account ----

app.MapGet("users", (HttpRequest request) => Signed(request, sub => state.Accounts.TryGetValue(sub, out Account? account)
    ? Results.Json(new { sub, createdAt = account.CreatedAt })
    : Error(404, "user not found")));

// Creates the account of the signed-in user; a new account starts on the free trial.
app.MapPost("users", (HttpRequest request) => Signed(request, sub =>
{
    if (state.Accounts.ContainsKey(sub)) return Error(409, "user already exists");
    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    state.Accounts[sub] = new Account { Sub = sub, CreatedAt = now, PlanId = "trial", ExpiresAt = now + (long)TrialLength.TotalMilliseconds };
    return Results.Json(new { sub, createdAt = now }, statusCode: 201);
}));

// Deletes the account with its documents and files, and ends its sessions.
app.MapDelete("users", (HttpRequest request) => Api(request, account =>
{
    state.Files.Keys.Where(k => k.StartsWith(account.Sub + "\n", StringComparison.Ordinal)).ToList().ForEach(key => state.Files.Remove(key));
    state.Accounts.Remove(account.Sub);
    tokens.Expire(account.Sub, refreshToo: true);
    return Results.NoContent();
}));

app.MapGet("users/eula", (HttpRequest request) => Api(request, Eula));

// Body {"version": <number>}: records the agreement, unless a newer version is already held (409).
app.MapPost("users/eula", async (HttpRequest request) =>
{
    JsonNode? body = await ReadJson(request);
    return Api(request, account =>
    {
        if (body?["version"] is not JsonValue value || !value.TryGetValue(out double version) || !double.IsFinite(version) || version <= 0)
        {
            return Error(400, "version must be a positive number");
        }

        if (account.EulaVersion > version) return Error(409, "a newer agreement is already held");
        if (account.EulaVersion != version)
        {
            (account.EulaVersion, account.EulaAgreedAt) = (version, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        return Eula(account);
    });
});

// ---- Plan and licence (billing answers unpaid) ----

app.MapGet("users/subscription", (HttpRequest request) => Api(request, Subscription));

// Register a licence key ({"hkLicense": "..."}): always refused; the client shows 400 as "key not accepted".
app.MapPost("users/subscription", (HttpRequest request) => Api(request, _ => Error(400, "license key not accepted")));

// Transfer the current licence: always refused, as the account holds none.
app.MapDelete("users/subscription", (HttpRequest request) => Api(request, _ => Error(409, "no license to transfer")));

// The account's licence key: there is none.
app.MapGet("users/subscription/license-key", (HttpRequest request) => Api(request, _ => Error(404, "no license key")));

// ---- Documents ----

// The list: {"documents": [{"documentID", and the summary fields its stored property has}]}.
app.MapGet("documents", (HttpRequest request) => Api(request, account =>
{
    JsonArray documents = [];
    foreach (string id in account.Documents.Keys
                 .OrderBy(id => long.TryParse(id, out long n) ? n : long.MaxValue).ThenBy(id => id, StringComparer.Ordinal))
    {
        JsonObject entry = new() { ["documentID"] = long.TryParse(id, out long n) ? n : id };
        JsonObject property = JsonNode.Parse(account.Documents[id])!.AsObject();
        foreach (string field in SummaryFields.Where(f => property[f] is not null))
        {
            entry[field] = property[field]!.DeepClone();
        }

        documents.Add(entry);
    }

    return Results.Json(new JsonObject { ["documents"] = documents });
}));

// The favourite tree: {"version": "<n>", "favorite": {"root": {...}}}; an empty root folder until set.
app.MapGet("documents/favorite", (HttpRequest request) => Api(request, account => Results.Json(new JsonObject
{
    ["version"] = account.FavoriteVersion.ToString(),
    ["favorite"] = account.Favorite is not null ? JsonNode.Parse(account.Favorite) : new JsonObject
    {
        ["root"] = new JsonObject { ["id"] = "root", ["kind"] = "directory", ["name"] = "", ["children"] = new JsonArray() }
    }
})));

// Not called by this client (the tree is edited elsewhere): body {"root": {...}} or
// {"favorite": {"root": {...}}}, with an optional "version" that must be the current one (else 409).
app.MapPut("documents/favorite", async (HttpRequest request) =>
{
    JsonNode? body = await ReadJson(request);
    return Api(request, account =>
    {
        JsonNode? tree = body?["favorite"] ?? body;
        if (tree is not JsonObject || tree["root"] is not JsonObject) return Error(400, "expected {\"root\": {...}}");
        if (body?["version"] is JsonNode version && version.ToString() != account.FavoriteVersion.ToString())
        {
            return Error(409, "favorite version is not the current one");
        }

        JsonObject stored = tree.DeepClone().AsObject();
        stored.Remove("version");
        account.Favorite = stored.ToJsonString();
        account.FavoriteVersion++;
        return Results.Json(new { version = account.FavoriteVersion.ToString() });
    });
});

app.MapGet("documents/{id}", (string id, HttpRequest request) => Api(request, account =>
    account.Documents.TryGetValue(id, out string? property)
        ? Results.Text(property, "application/json; charset=utf-8")
        : Error(404, "document not found")));

// Stores the property (a JSON object) as sent; GET answers it back unchanged.
app.MapPut("documents/{id}", async (string id, HttpRequest request) =>
{
    string text = await new StreamReader(request.Body).ReadToEndAsync();
    return Api(request, account =>
    {
        try
        {
            if (JsonNode.Parse(text) is not JsonObject) return Error(400, "the property must be a JSON object");
        }
        catch (System.Text.Json.JsonException)
        {
            return Error(400, "the property is not valid JSON");
        }

        account.Documents[id] = text;
        return Results.NoContent();
    });
});

// Deletes the document's property and all its files.
app.MapDelete("documents/{id}", (string id, HttpRequest request) => Api(request, account =>
{
    string prefix = Store.FileKey(account.Sub, id, "");
    List<string> fileKeys = state.Files.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
    if (!account.Documents.Remove(id) && fileKeys.Count == 0) return Error(404, "document not found");
    fileKeys.ForEach(key => state.Files.Remove(key));
    return Results.NoContent();
}));

// A download link: {"url", "version_id"} for the asked version (?version_id=) or the latest.
app.MapGet("documents/{id}/{fileId}", (string id, string fileId, string? version_id, HttpRequest request) => Api(request, account =>
{
    FileVersion? version = FindVersion(Store.FileKey(account.Sub, id, fileId), version_id);
    return version is null
        ? Error(404, version_id is null ? "file not found" : "file version not found")
        : Results.Json(new JsonObject
        {
            ["url"] = Link(request, account.Sub, id, fileId, version.VersionId),
            ["version_id"] = version.VersionId
        });
}));

// An upload link: {"url"}, plus "if_match" when ?version_id= names the version the client
// holds; the storage then takes the upload only while that version is still the latest (else 412).
app.MapPut("documents/{id}/{fileId}", (string id, string fileId, string? version_id, HttpRequest request) => Api(request, account =>
{
    JsonObject answer = new() { ["url"] = Link(request, account.Sub, id, fileId, null) };
    if (!string.IsNullOrWhiteSpace(version_id)) answer["if_match"] = ETag(version_id);
    return Results.Json(answer);
}));

// ---- Storage behind the links (what S3 is for the real server) ----

app.MapGet("storage/{owner}/{id}/{fileId}", (string owner, string id, string fileId, HttpContext context) =>
{
    lock (store.Gate)
    {
        string? versionId = context.Request.Query["versionId"];
        FileVersion? version = FindVersion(Store.FileKey(owner, id, fileId), versionId);
        if (version is null) return Results.Text("NoSuchKey", statusCode: 404);
        context.Response.Headers["x-amz-version-id"] = version.VersionId;
        context.Response.Headers.ETag = ETag(version.VersionId);
        return Results.Bytes(version.Bytes, "application/octet-stream");
    }
});

// Stores the body as a new version and answers its id in x-amz-version-id. If-Match, when sent,
// must be the ETag of the latest version ("*": any version), else 412 and nothing is stored.
app.MapPut("storage/{owner}/{id}/{fileId}", async (string owner, string id, string fileId, HttpContext context) =>
{
    using MemoryStream buffer = new();
    await context.Request.Body.CopyToAsync(buffer);
    lock (store.Gate)
    {
        string key = Store.FileKey(owner, id, fileId);
        FileVersion? latest = FindVersion(key, null);
        string ifMatch = context.Request.Headers.IfMatch.ToString().Trim();
        if (ifMatch.Length > 0 && (latest is null || (ifMatch != "*" && ifMatch != ETag(latest.VersionId))))
        {
            return Results.Text("PreconditionFailed", statusCode: 412);
        }

        FileVersion version = new() { VersionId = Tokens.RandomId(), CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Bytes = buffer.ToArray() };
        if (!state.Files.TryGetValue(key, out List<FileVersion>? versions)) state.Files[key] = versions = [];
        versions.Add(version);
        context.Response.Headers["x-amz-version-id"] = version.VersionId;
        context.Response.Headers.ETag = ETag(version.VersionId);
        return Results.Ok();
    }
});

// ---- Push to the account's devices: recorded (test/pushes lists them) ----

app.MapPut("push", (string? type, HttpRequest request) => Api(request, account =>
{
    if (type is not ("document_change" or "plan_change")) return Error(400, "type must be document_change or plan_change");
    state.Pushes.Add(new PushRecord { Sub = account.Sub, Type = type, At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    return Results.NoContent();
}));

// ---- Windows driver versions, from the command line (no sign-in needed) ----

app.MapGet("driver/windows", () => Results.Json(new
{
    minimumVersion = config["driver-minimum-version"] ?? "0.0.0.0",
    latestVersion = config["driver-latest-version"] ?? config["driver-minimum-version"] ?? "0.0.0.0",
    downloadUrl = config["driver-download-url"],
    sha256 = config["driver-sha256"],
    minimumSystemVersion = config["driver-minimum-system-version"]
}));

// ---- Test controls: not part of the Selromex API; only tests call these ----

// Sets an account's plan: body {"planId": "...", "expiresAt": <Unix ms or null>, and optionally
// "status", "provider", "storageLimitBytes"}. Fields left out become null; with "status" left out
// it is computed ("active" until expiresAt, then "expired"). Answers what users/subscription will.
app.MapPost("test/accounts/{sub}/subscription", async (string sub, HttpRequest request) =>
{
    JsonNode? body = await ReadJson(request);
    lock (store.Gate)
    {
        if (!state.Accounts.TryGetValue(sub, out Account? account)) return Error(404, "user not found");
        if (body?["planId"] is not JsonValue plan || !plan.TryGetValue(out string? planId) || string.IsNullOrWhiteSpace(planId))
        {
            return Error(400, "planId is required");
        }

        try
        {
            (account.ExpiresAt, account.Status, account.Provider, account.StorageLimitBytes) = (
                body["expiresAt"]?.GetValue<long>(), body["status"]?.GetValue<string>(),
                body["provider"]?.GetValue<string>(), body["storageLimitBytes"]?.GetValue<long>());
            account.PlanId = planId;
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException)
        {
            return Error(400, "expiresAt and storageLimitBytes are numbers; status and provider are strings");
        }

        return Subscription(account);
    }
});

// Withdraws the account's access tokens (its next API call gets 401 and the client refreshes);
// with ?refresh=true its refresh tokens too (the client must sign in again).
app.MapPost("test/accounts/{sub}/expire-tokens", (string sub, bool? refresh) =>
{
    lock (store.Gate)
    {
        (int access, int refreshTokens) = tokens.Expire(sub, refresh == true);
        return Results.Json(new { expiredAccessTokens = access, expiredRefreshTokens = refreshTokens });
    }
});

// The pushes recorded so far, oldest first: [{"sub", "type", "at"}].
app.MapGet("test/pushes", () =>
{
    lock (store.Gate)
    {
        return Results.Json(state.Pushes.Select(p => new { sub = p.Sub, type = p.Type, at = p.At }).ToList());
    }
});

app.Run();

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

static string? Bearer(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
}

static async Task<JsonNode?> ReadJson(HttpRequest request)
{
    try
    {
        string text = await new StreamReader(request.Body).ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }
    catch (System.Text.Json.JsonException)
    {
        return null;
    }
}

static string ETag(string versionId) => "\"" + versionId + "\"";

static IResult Eula(Account account) => Results.Json(new { version = account.EulaVersion, agreedAt = account.EulaAgreedAt });

static IResult Subscription(Account account)
{
    string status = account.Status ?? (
        string.Equals(account.PlanId, "none", StringComparison.OrdinalIgnoreCase) ? "none" :
        account.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? "expired" : "active");
    return Results.Json(new
    {
        status,
        provider = account.Provider,
        planId = account.PlanId,
        expiresAt = account.ExpiresAt,
        storageLimitBytes = account.StorageLimitBytes
    });
}

// Runs an action for the account signed in with the request's access token: 401 without a live
// access token, 404 when that sign-in has no account yet (POST users makes it).
IResult Api(HttpRequest request, Func<Account, IResult> action) => Signed(request, sub =>
    state.Accounts.TryGetValue(sub, out Account? account) ? action(account) : Error(404, "user not found"));

IResult Signed(HttpRequest request, Func<string, IResult> action)
{
    lock (store.Gate)
    {
        string? sub = tokens.VerifyAccess(Bearer(request));
        return sub is null ? Error(401, "missing, unknown or expired access token") : action(sub);
    }
}

IResult TokenPair(string sub)
{
    (string access, string refresh) = tokens.IssuePair(sub);
    return Results.Json(new { access_token = access, refresh_token = refresh });
}

FileVersion? FindVersion(string key, string? versionId) => !state.Files.TryGetValue(key, out List<FileVersion>? versions) ? null
    : string.IsNullOrWhiteSpace(versionId) ? versions.LastOrDefault() : versions.Find(v => v.VersionId == versionId);

static string Link(HttpRequest request, string owner, string id, string fileId, string? versionId) =>
    $"{request.Scheme}://{request.Host}{request.PathBase}/storage/" +
    $"{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(id)}/{Uri.EscapeDataString(fileId)}" +
    (versionId is null ? "" : "?versionId=" + Uri.EscapeDataString(versionId));

partial class Program
{
    /// <summary>How long a new account's free trial lasts.</summary>
    private static readonly TimeSpan TrialLength = TimeSpan.FromDays(30);
    private static readonly TimeSpan IntermediateLifetime = TimeSpan.FromMinutes(5);
    /// <summary>The subject of the one Apple ID this stand-in plays, made when it starts.</summary>
    private static readonly string AppleSubject = "stub." + Tokens.RandomId();
    private static readonly string[] SummaryFields =
        ["documentVersion", "title", "pageCount", "createdTime", "updatedTime", "lastViewedTime"];
}
