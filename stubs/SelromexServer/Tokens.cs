// Stand-in for the Selromex server, written from what SelromexApiClient sends and reads.
// This file makes and checks its tokens. The client reads a token as a JWT: three base64url
// segments, the payload carrying "exp" (Unix seconds; SelromexApiClient.TryReadJwtExpiration)
// and "sub" (the account; ControlPanelStateStore.GetCurrentAccountKey). These are signed with
// HMAC-SHA256 under a random key made at start, and each one's "jti" must still be on the issued list,
// so a token can be withdrawn (refresh tokens are used once; the test control expires tokens).
// Every member is called while holding Store.Gate.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SelromexServer;

public sealed class Tokens(Store store, TimeSpan accessLifetime)
{
    public static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);

    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public (string AccessToken, string RefreshToken) IssuePair(string sub)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Expired entries are dropped here, so the issued lists do not grow without end.
        RemoveWhere(store.State.AccessTokens, (_, token) => token.Exp <= now);
        RemoveWhere(store.State.RefreshTokens, (_, token) => token.Exp <= now);
        return (Issue(sub, "access", accessLifetime, store.State.AccessTokens),
                Issue(sub, "refresh", RefreshLifetime, store.State.RefreshTokens));
    }

    /// <summary>Returns the account of a live access token, or null.</summary>
    public string? VerifyAccess(string? token) => Verify(token, "access", store.State.AccessTokens, consume: false);

    /// <summary>Returns the account of a live refresh token and withdraws it, or null.</summary>
    public string? TakeRefresh(string? token) => Verify(token, "refresh", store.State.RefreshTokens, consume: true);

    /// <summary>Withdraws the account's access tokens, and its refresh tokens too if asked.</summary>
    public (int Access, int Refresh) Expire(string sub, bool refreshToo) =>
        (RemoveWhere(store.State.AccessTokens, (_, token) => token.Sub == sub),
         refreshToo ? RemoveWhere(store.State.RefreshTokens, (_, token) => token.Sub == sub) : 0);

    /// <summary>HMAC-SHA256 of the text under the key, base64url.</summary>
    private string Mac(string text) => Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(text)));

    private bool MacMatches(string text, string? mac) =>
        mac is not null &&
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Mac(text)), Encoding.ASCII.GetBytes(mac));

    public static string RandomId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private string Issue(string sub, string use, TimeSpan lifetime, Dictionary<string, IssuedToken> issued)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        long exp = now.Add(lifetime).ToUnixTimeSeconds();
        string jti = RandomId();
        JsonObject payload = new()
        {
            ["sub"] = sub,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = exp,
            ["jti"] = jti,
            ["token_use"] = use
        };
        string header = Segment(new JsonObject { ["alg"] = "HS256", ["typ"] = "JWT" });
        string body = Segment(payload);
        issued[jti] = new IssuedToken { Sub = sub, Exp = exp };
        return header + "." + body + "." + Mac(header + "." + body);
    }

    private string? Verify(string? token, string use, Dictionary<string, IssuedToken> issued, bool consume)
    {
        string[] parts = (token ?? "").Split('.');
        if (parts.Length != 3 || !MacMatches(parts[0] + "." + parts[1], parts[2])) return null;
        JsonNode? payload;
        try { payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])); }
        catch (Exception exception) when (exception is FormatException or System.Text.Json.JsonException) { return null; }

        string? jti = payload?["jti"] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
        if (payload?["token_use"]?.ToString() != use || jti is null || !issued.TryGetValue(jti, out IssuedToken? entry) ||
            entry.Exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            return null;
        }

        if (consume) issued.Remove(jti);
        return entry.Sub;
    }

    private static string Segment(JsonObject value) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(value.ToJsonString()));

    private static int RemoveWhere<T>(Dictionary<string, T> map, Func<string, T, bool> predicate)
    {
        List<string> keys = map.Where(pair => predicate(pair.Key, pair.Value)).Select(pair => pair.Key).ToList();
        keys.ForEach(key => map.Remove(key));
        return keys.Count;
    }
}
