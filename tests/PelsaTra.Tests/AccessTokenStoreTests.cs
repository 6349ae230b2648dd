using System.Text.Json.Nodes;
using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

/// <summary>
/// Each test saves its own session first, so no test depends on what an earlier one left in the
/// token store.
/// </summary>
public class AccessTokenStoreTests
{
    /// <summary>
    /// Expiries set well ahead keep a freshly saved session from loading as Expired.
    /// </summary>
    private static readonly DateTimeOffset AccessExpiresAt = new(2031, 2, 3, 4, 5, 6, TimeSpan.Zero);
    private static readonly DateTimeOffset RefreshExpiresAt = new(2031, 8, 3, 4, 5, 6, TimeSpan.Zero);

    [Fact]
    public void SavedSessionLoadsBack()
    {
        AccessTokenStore.Save("access-1", AccessExpiresAt, "refresh-1", RefreshExpiresAt);

        AccessTokenLoadResult loaded = AccessTokenStore.Load();
        Assert.Equal(AccessTokenLoadStatus.Available, loaded.Status);
        Assert.Equal("access-1", loaded.Token!.Token);
        Assert.Equal(AccessExpiresAt, loaded.Token.ExpiresAt);
        Assert.Equal("refresh-1", loaded.Token.RefreshToken);
        Assert.Equal(RefreshExpiresAt, loaded.Token.RefreshExpiresAt);
    }

    [Fact]
    public void EditedExpiryMakesTheFileUnreadable()
    {
        AccessTokenStore.Save("access-2", AccessExpiresAt, "refresh-2", RefreshExpiresAt);
        // Single() holds the store to exactly one access-token.*.json file under Auth after a
        // save. A second file fails the test here.
        string path = Directory.GetFiles(Path.Combine(AppDataPaths.PelsaTraRoot, "Auth"), "access-token.*.json").Single();
        JsonNode envelope = JsonNode.Parse(File.ReadAllText(path))!;
        // Only the expiry in the envelope changes, and Load must then refuse the whole file as
        // Unreadable. It must not report the later date.
        envelope["ExpiresAt"] = AccessExpiresAt.AddYears(5);
        File.WriteAllText(path, envelope.ToJsonString());

        Assert.Equal(AccessTokenLoadStatus.Unreadable, AccessTokenStore.Load().Status);
    }

    [Fact]
    public void SignOutReadsAsExpiredAndClearAsMissing()
    {
        AccessTokenStore.Save("access-3", AccessExpiresAt, "refresh-3", RefreshExpiresAt);

        // The file stays after this, but Load reports Expired. Only Clear turns it into Missing.
        AccessTokenStore.RequireReauthentication();
        Assert.Equal(AccessTokenLoadStatus.Expired, AccessTokenStore.Load().Status);
        AccessTokenStore.Clear();
        Assert.Equal(AccessTokenLoadStatus.Missing, AccessTokenStore.Load().Status);
    }
}
