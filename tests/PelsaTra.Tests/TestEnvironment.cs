/*
 * Shared setup and helpers for the tests. A module initializer creates a fresh package data folder
 * and points PELSATRA_PACKAGE_DATA at it before any test runs. The remaining members sign new
 * accounts in through the test server, set their plans and read a token's subject. They also find
 * the repository root, keep the control panel's state file across a test, and build minimal PDF,
 * OpenXPS and zip bytes in memory.
 */
using System.IO.Compression;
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

    /// <summary>
    /// Runs once when the module loads, before any test class reads PackageData; PrintCaptureTests
    /// builds its per-test roots under it.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        PackageData = Path.Combine(Path.GetTempPath(), "pelsatra-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(PackageData);
        // Code in this process that reads the variable, and child processes that inherit it, use
        // this folder.
        Environment.SetEnvironmentVariable("PELSATRA_PACKAGE_DATA", PackageData);
    }

    /// <summary>
    /// Read on each access. Trailing slashes are cut and one is added, so a base ending in /api
    /// becomes .../api/ and a relative path such as test/accounts/x resolves under it instead of
    /// replacing the last segment.
    /// </summary>
    public static Uri ServerBaseUri =>
        Environment.GetEnvironmentVariable("SELROMEX_API_BASE_URL") is { Length: > 0 } configured
            ? new Uri(configured.TrimEnd('/') + "/")
            : throw new InvalidOperationException("Start the Selromex server stand-in and set SELROMEX_API_BASE_URL (see README).");

    /// <summary>
    /// Signs a new account in (a new login_hint) through the stand-in's sign-in address and the
    /// client's Apple exchange, saves the tokens as the sign-in window does, and creates the
    /// account. Returns its id.
    /// </summary>
    public static async Task<string> SignInNewAccountAsync(bool agree = true)
    {
        // A GUID login hint makes each call a new account, and the same secret is passed to the
        // exchange below.
        string intermediateToken = await StartAppleSignInAsync("test-state", "test-secret", "test." + Guid.NewGuid().ToString("N"));
        AppleAccessTokenResponse response = await ExchangeAsync(intermediateToken, "test-secret");
        AccessTokenStore.Save(response.AccessToken, response.ExpiresAt, response.RefreshToken, response.RefreshExpiresAt);
        TaskCompletionSource<bool> created = new();
        // The callbacks are turned into a task: success gives true, a failure becomes an
        // exception, and the third callback gives false, which fails the assert.
        SelromexApiClient.Shared.CreateCurrentUser(_ => created.SetResult(true), failure => created.SetException(new Exception(failure.Message)), () => created.SetResult(false));
        Assert.True(await created.Task);
        if (agree)
        {
            await SelromexApiClient.Shared.PostEulaAgreementAsync(1.0);
        }

        return SubjectOf(response.AccessToken);
    }

    /// <summary>Opens the stand-in's sign-in address as the browser does and returns the intermediate token.</summary>
    public static async Task<string> StartAppleSignInAsync(string state, string secret, string? loginHint = null)
    {
        using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });
        using HttpResponseMessage redirect = await http.GetAsync(new Uri(ServerBaseUri, $"login/apple?state={state}&r={secret}" + (loginHint is null ? "" : "&login_hint=" + loginHint)));
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        string location = redirect.Headers.Location!.OriginalString;
        // Redirects are off, so the 302 itself is read. The token is everything after the first
        // "&t=" in Location, so a location ending in &t=abc gives abc.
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
        // Property names serialize as written, with expiresAt in Unix milliseconds and null when
        // absent.
        string body = JsonSerializer.Serialize(new { planId, expiresAt = expiresAt?.ToUnixTimeMilliseconds(), provider });
        using HttpResponseMessage response = await http.PostAsync(
            new Uri(ServerBaseUri, $"test/accounts/{sub}/subscription"),
            new StringContent(body, Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
        // Drops the cached subscription answer, so nothing cached before the plan change is served
        // afterwards.
        SubscriptionStateThrottle.Clear();
    }

    public static string SubjectOf(string jwt)
    {
        // The payload is the second dot-separated part in base64url, and '-' and '_' are mapped
        // back to '+' and '/'.
        string payload = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a length of 10 gets (4 - 2) % 4 = 2 '=' characters, and a
        // length of 12 gets none.
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        using JsonDocument document = JsonDocument.Parse(Convert.FromBase64String(payload));
        return document.RootElement.GetProperty("sub").GetString()!;
    }

    /// <summary>The repository's root, the folder of PelsaTra.sln.</summary>
    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    public static string ControlPanelStatePath => Path.Combine(AppDataPaths.PelsaTraRoot, "control-panel-state.json");

    /// <summary>The control panel's state file as it is now (null: there is none), for RestoreControlPanelState.</summary>
    public static string? SaveControlPanelState() => File.Exists(ControlPanelStatePath) ? File.ReadAllText(ControlPanelStatePath) : null;

    public static void RestoreControlPanelState(string? saved)
    {
        // null means no file existed, so the file is removed again; otherwise the saved text is
        // written back.
        if (saved is null)
            File.Delete(ControlPanelStatePath);
        else
            File.WriteAllText(ControlPanelStatePath, saved);
    }

    /// <summary>A minimal PDF with one page per size (in points), each with a filled rectangle.</summary>
    public static byte[] Pdf(params (int Width, int Height)[] pages)
    {
        // Objects 1 and 2 are the catalog and the page tree. Page i becomes object 3 + 2i and its
        // content stream becomes 4 + 2i, which is what the Kids list refers to.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{3 + 2 * i} 0 R"))}] /Count {pages.Length} >>"
        };
        foreach ((int width, int height) in pages)
        {
            const string content = "0 0 1 rg 72 72 216 144 re f";
            // objects.Count is 2 + 2i before the page is added, so Count + 2 names the stream
            // added next; the first page is object 3 with contents 4.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            // Offsets are taken from the builder's length before each object. Because the text is
            // all ASCII, characters equal bytes, as the xref table needs, and /Length likewise
            // counts bytes.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        int xref = pdf.Length;
        // Entry 0 is the free head with generation 65535. Each entry line is 20 bytes and Size
        // counts entry 0, so one page gives 4 objects and a Size of 5.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>A minimal OpenXPS package with one FixedPage of the given size (1/96 inch).</summary>
    public static byte[] Oxps(int width, int height)
    {
        const string ns = "http://schemas.openxps.org/oxps/v1.0";
        // A content types part, a root relationship, a sequence, a document and one page, each
        // linked to the next by its Source or Target; the page holds one filled closed path.
        return Zip(
            ("[Content_Types].xml", """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="fdseq" ContentType="application/vnd.ms-package.xps-fixeddocumentsequence+xml"/><Default Extension="fdoc" ContentType="application/vnd.ms-package.xps-fixeddocument+xml"/><Default Extension="fpage" ContentType="application/vnd.ms-package.xps-fixedpage+xml"/></Types>"""),
            ("_rels/.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="R0" Type="http://schemas.openxps.org/oxps/v1.0/fixedrepresentation" Target="/FixedDocumentSequence.fdseq"/></Relationships>"""),
            ("FixedDocumentSequence.fdseq", $"""<FixedDocumentSequence xmlns="{ns}"><DocumentReference Source="/Documents/1/FixedDocument.fdoc"/></FixedDocumentSequence>"""),
            ("Documents/1/FixedDocument.fdoc", $"""<FixedDocument xmlns="{ns}"><PageContent Source="Pages/1.fpage"/></FixedDocument>"""),
            ("Documents/1/Pages/1.fpage", $"""<FixedPage xmlns="{ns}" Width="{width}" Height="{height}" xml:lang="en"><Path Data="M 96,96 L 384,96 L 384,288 L 96,288 Z" Fill="#FF0000FF"/></FixedPage>"""));
    }

    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // The archive is disposed before ToArray so that its central directory is written into the
        // buffer.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach ((string name, string text) in entries)
            {
                using StreamWriter writer = new(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return buffer.ToArray();
    }

    private static string FindRepositoryRoot()
    {
        // Walks up from the test binaries' folder until PelsaTra.sln is found. If the file-system
        // root is passed without finding it, Path.Combine gets null and throws.
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "PelsaTra.sln")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
