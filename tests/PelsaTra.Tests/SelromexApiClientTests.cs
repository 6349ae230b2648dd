/*
 * Exercises the shared API client against the test server, with each test starting from a newly
 * signed-in account. The tests cover token refresh, both when the server withdraws the access
 * token and when its saved expiry has passed, and sign-out when the refresh is refused. They also
 * cover licence key checks and a document's upload, download and deletion. Uploads go through
 * SelromexDocumentTransferQueue from a package folder laid out by CreatePackage. File ids in
 * requests are package-relative paths passed through SelromexFileIdCodec.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

public class SelromexApiClientTests
{
    /// <summary>
    /// This is the same instance TestEnvironment signs in with, so it sends the tokens saved there.
    /// </summary>
    private static SelromexApiClient Api => SelromexApiClient.Shared;

    [Theory]
    [InlineData(true)]  // withdrawn by the server: 401, refresh, retry
    [InlineData(false)] // past its saved expiry: refreshed before the request
    public async Task ExpiredAccessTokenIsRefreshed(bool withdrawnOnServer)
    {
        string sub = await TestEnvironment.SignInNewAccountAsync();
        StoredAccessToken before = AccessTokenStore.Load().Token!;
        if (withdrawnOnServer)
        {
            await ExpireTokensAsync(sub, refresh: false);
        }
        else
        {
            // Saves the same tokens with an access expiry one minute in the past, so the client
            // has to refresh before it sends anything.
            AccessTokenStore.Save(before.Token, DateTimeOffset.UtcNow.AddMinutes(-1), before.RefreshToken!, before.RefreshExpiresAt!.Value);
        }

        // This call only succeeds once the tokens have been renewed; a new account's plan is
        // trial.
        Assert.Equal("trial", (await Api.GetSubscriptionAsync()).PlanId);
        StoredAccessToken after = AccessTokenStore.Load().Token!;
        Assert.NotEqual(before.Token, after.Token);
        Assert.NotEqual(before.RefreshToken, after.RefreshToken);
        Assert.Equal(sub, TestEnvironment.SubjectOf(after.Token));
    }

    [Fact]
    public async Task RejectedRefreshSignsOut()
    {
        string sub = await TestEnvironment.SignInNewAccountAsync();
        // With refresh=true the refresh is refused as well, so the client signs out instead of
        // renewing.
        await ExpireTokensAsync(sub, refresh: true);

        await Assert.ThrowsAsync<SelromexAuthenticationRequiredException>(() => Api.GetSubscriptionAsync());
        Assert.Equal(AccessTokenLoadStatus.Expired, AccessTokenStore.Load().Status);
    }

    [Fact]
    public async Task LicenceKeyIsRefused()
    {
        await TestEnvironment.SignInNewAccountAsync();

        // A twelve-character key is refused with ArgumentException. Sixteen characters, even with
        // spaces, reach the server, which answers 400, and afterwards no key is registered.
        await Assert.ThrowsAsync<ArgumentException>(() => Api.RegisterLicenseKeyAsync("ABCD-EFGH-IJKL"));
        SelromexApiRequestException refused = await Assert.ThrowsAsync<SelromexApiRequestException>(() => Api.RegisterLicenseKeyAsync("abcd efgh ijkl mnop"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Null(await Api.GetCurrentLicenseKeyAsync());
    }

    [Fact]
    public async Task DocumentUploadedListedDownloadedAndDeleted()
    {
        await TestEnvironment.SignInNewAccountAsync();
        (long id, string root) = CreatePackage(out byte[] pdf);
        string idText = id.ToString(CultureInfo.InvariantCulture);

        // The $$ prefix makes {{id}} the interpolation, so single braces stay literal JSON;
        // createdTime is the package id.
        await new SelromexDocumentTransferQueue().UploadDocumentAsync(id, $$"""{"title":"Report","pageCount":2,"createdTime":{{id}}}""", root, PackageFiles);

        // The count of 2 comes from the uploaded property, since the package PDF has no pages.
        Assert.Equal(2, (await SelromexDocumentMetadataService.RefreshAllPageCountsAsync())[id]);
        JsonNode property = JsonNode.Parse(await Api.GetDocumentPropertyAsync(idText))!;
        Assert.Equal("Report", (string?)property["title"]);
        Assert.Equal(1, (int)property["documentVersion"]!);
        string pdfVersion = (string)property["fileVersions"]!["content/content.pdf"]!;
        string downloaded = Path.Combine(root, "downloaded.pdf");
        await Api.DownloadDocumentFileAsync(idText, SelromexFileIdCodec.Encode("content/content.pdf"), downloaded, pdfVersion);
        Assert.Equal(pdf, File.ReadAllBytes(downloaded));

        await Api.DeleteDocumentAsync(idText);
        SelromexApiRequestException gone = await Assert.ThrowsAsync<SelromexApiRequestException>(() => Api.GetDocumentPropertyAsync(idText));
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task ReuploadReplacesOnlyTheFileVersionsItHolds()
    {
        await TestEnvironment.SignInNewAccountAsync();
        (long id, string root) = CreatePackage(out _);
        string idText = id.ToString(CultureInfo.InvariantCulture);
        SelromexDocumentTransferQueue queue = new();
        await queue.UploadDocumentAsync(id, "{}", root, PackageFiles);
        // held is the property as the server now returns it, including the file versions from the
        // first upload.
        string held = await Api.GetDocumentPropertyAsync(idText);

        File.WriteAllBytes(Path.Combine(root, "thumbnail", "0.png"), [1, 2, 3]);
        await queue.UploadDocumentAsync(id, held, root, PackageFiles);
        Assert.Equal(new byte[] { 1, 2, 3 }, await Api.DownloadDocumentFileBytesAsync(idText, SelromexFileIdCodec.Encode("thumbnail/0.png")));

        // The versions held before that upload are no longer the latest: the storage refuses (412).
        SelromexDocumentUploadException stale = await Assert.ThrowsAsync<SelromexDocumentUploadException>(() => queue.UploadDocumentAsync(id, held, root, PackageFiles));
        // The 412 arrives as the inner SelromexApiRequestException of the upload exception.
        Assert.Equal((HttpStatusCode)412, Assert.IsType<SelromexApiRequestException>(stale.InnerException).StatusCode);
    }

    /// <summary>
    /// These are package-relative paths with forward slashes, matching the folders CreatePackage
    /// creates.
    /// </summary>
    private static readonly string[] PackageFiles = ["content/content.pdf", "thumbnail/0.png"];

    /// <summary>Lays out a document package as the bridge does: content PDF and a page thumbnail.</summary>
    private static (long Id, string Root) CreatePackage(out byte[] pdf)
    {
        // The current Unix seconds serve as both the document id and its created time.
        long id = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string root = Path.Combine(TestEnvironment.PackageData, "package-" + Guid.NewGuid().ToString("N"), id.ToString(CultureInfo.InvariantCulture));
        Directory.CreateDirectory(Path.Combine(root, "content"));
        Directory.CreateDirectory(Path.Combine(root, "thumbnail"));
        // A PDF header, a catalog and an end marker, with no page objects.
        pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<</Type/Catalog>>endobj\n%%EOF\n");
        File.WriteAllBytes(Path.Combine(root, "content", "content.pdf"), pdf);
        File.WriteAllBytes(Path.Combine(root, "thumbnail", "0.png"), [0x89, 0x50, 0x4E, 0x47]);
        return (id, root);
    }

    private static async Task ExpireTokensAsync(string sub, bool refresh)
    {
        using HttpClient http = new();
        using HttpResponseMessage response = await http.PostAsync(
            new Uri(TestEnvironment.ServerBaseUri, $"test/accounts/{sub}/expire-tokens" + (refresh ? "?refresh=true" : string.Empty)),
            new StringContent(string.Empty));
        // A failed test-control call throws here, which fails the test.
        response.EnsureSuccessStatusCode();
    }
}
