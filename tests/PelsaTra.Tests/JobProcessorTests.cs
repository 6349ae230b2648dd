using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

/// <summary>
/// The bridge's print job (JobProcessor.Process, as Program calls it for --input) against the
/// Selromex server stand-in, with test PDFs and OXPS packages written here.
/// </summary>
public sealed class JobProcessorTests : IDisposable
{
    private static readonly SelromexApiClient Api = SelromexApiClient.Shared;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Path.Combine(TestEnvironment.PackageData, "jobs-" + Guid.NewGuid().ToString("N"));

    public JobProcessorTests() => Directory.CreateDirectory(_folder);

    /// <summary>Also clears what a job leaves in the publisher cache, which print capture shares.</summary>
    public void Dispose()
    {
        Directory.Delete(_folder, true);
        // These files live in the shared publisher cache, outside the test folder, so they would
        // otherwise outlast the test.
        File.Delete(Path.Combine(PublisherCache.Get().Path, "print-toast-status.json"));
        File.Delete(StaleCaptureLock);
    }

    private static string StaleCaptureLock => Path.Combine(PublisherCache.Get().Path, "job.lock");

    [Fact]
    public async Task TwoPagePdfIsPackagedAndUploaded()
    {
        await SignInAgreedAccountAsync();
        // Two US Letter pages of 612 x 792 pt.
        byte[] pdf = TestEnvironment.Pdf((612, 792), (612, 792));
        string jobId = Guid.NewGuid().ToString("N");

        JobProcessor.Process(await JobArgumentsAsync(jobId, "Quarterly report", ("input.pdf", pdf)));

        string documentId = await SingleDocumentIdAsync();
        JsonNode property = JsonNode.Parse(await Api.GetDocumentPropertyAsync(documentId))!;
        Assert.Equal(2, (int)property["pageCount"]!);
        Assert.Equal("Quarterly report", (string?)property["title"]);
        // The content PDF is uploaded byte for byte as given.
        Assert.Equal(pdf, await DownloadAsync(documentId, "content/content.pdf"));
        // For example 612 / 792 x 400 = 309.1, kept as 309 wide.
        foreach (string thumbnail in new[] { "thumbnail/0.png", "thumbnail/1.png" })
        {
            // A 612 x 792 pt page fits its long edge to 400 pixels.
            Assert.Equal((309, 400), PngSize(await DownloadAsync(documentId, thumbnail)));
        }

        // The toast status records this job as completed without error, and the job's working
        // folder is gone afterwards.
        PrintToastStatus status = PrintToastStatusStore.TryRead()!;
        Assert.Equal((jobId, "completed", true, false), (status.JobId, status.Stage, status.IsCompleted, status.IsError));
        Assert.False(Directory.Exists(Path.Combine(AppDataPaths.PrintJobsRoot, jobId)));
    }

    [Fact]
    public async Task LandscapeOxpsPageTurnsItsPortraitConvertedPdfPageBeforeUpload()
    {
        await SignInAgreedAccountAsync();
        // The OXPS page is 1056 x 816, wider than tall, while its converted PDF page is portrait.
        string[] arguments = await JobArgumentsAsync(
            Guid.NewGuid().ToString("N"),
            "Wide table",
            ("input.oxps", TestEnvironment.Oxps(1056, 816)),
            ("converted.pdf", TestEnvironment.Pdf((612, 792))));

        // The converted PDF is passed with --converted-pdf, after the input and metadata
        // arguments.
        JobProcessor.Process(arguments.Concat(new[] { "--converted-pdf", Path.Combine(_folder, "converted.pdf") }).ToArray());

        string documentId = await SingleDocumentIdAsync();
        // The turn is written as a /Rotate 90 entry, found by an ASCII search of the PDF bytes.
        Assert.Contains("/Rotate 90", Encoding.ASCII.GetString(await DownloadAsync(documentId, "content/content.pdf")));
        // The thumbnail follows the turned page: 400 wide, 309 high.
        Assert.Equal((400, 309), PngSize(await DownloadAsync(documentId, "thumbnail/0.png")));
    }

    [Fact]
    public async Task EndedTrialStopsTheJobBeforeUpload()
    {
        string sub = await SignInAgreedAccountAsync();
        // The trial ended a day ago.
        await TestEnvironment.SetPlanAsync(sub, "trial", DateTimeOffset.UtcNow.AddDays(-1));
        string jobId = Guid.NewGuid().ToString("N");
        // An empty job.lock left in the publisher cache, which the restarted bridge is expected to
        // clear.
        File.WriteAllText(StaleCaptureLock, string.Empty);

        JobProcessor.Process(await JobArgumentsAsync(jobId, "Too late", ("input.pdf", TestEnvironment.Pdf((612, 792)))));

        // Nothing was uploaded, the working folder is gone, and the toast status does not name
        // this job.
        Assert.Empty(JsonNode.Parse(await Api.GetDocumentsAsync())!["documents"]!.AsArray());
        Assert.False(Directory.Exists(Path.Combine(AppDataPaths.PrintJobsRoot, jobId)));
        Assert.NotEqual(jobId, PrintToastStatusStore.TryRead()?.JobId);
        // The gate opens the control panel: the bridge starts again and, as every interactive start
        // does, clears a stale capture lock.
        for (int i = 0; i < 300 && File.Exists(StaleCaptureLock); i++)
        {
            // Polls up to 300 times every 100 ms, about 30 s, for the restarted bridge to remove
            // the lock.
            await Task.Delay(100);
        }

        Assert.False(File.Exists(StaleCaptureLock));
    }

    /// <summary>
    /// A ZIP that is not an OXPS package and plain text both fall back to the generic PDL.
    /// </summary>
    [Theory]
    [InlineData("pdf", "PDF")]
    [InlineData("postscript", "PostScript")]
    [InlineData("oxps", "OXPS")]
    [InlineData("zip", "PDL")]
    [InlineData("text", "PDL")]
    public void PdlFormatIsDetectedFromTheData(string kind, string expected)
    {
        // Every case uses the same .bin name, so only the bytes decide the format.
        string path = Path.Combine(_folder, "spool.bin");
        File.WriteAllBytes(path, kind switch
        {
            "pdf" => TestEnvironment.Pdf((612, 792)),
            "postscript" => Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\n%%Pages: 1\nshowpage\n"),
            "oxps" => TestEnvironment.Oxps(816, 1056),
            "zip" => TestEnvironment.Zip(("[Content_Types].xml", "<Types/>"), ("word/document.xml", "<w/>")),
            _ => Encoding.ASCII.GetBytes("Hello, printer")
        });

        Assert.Equal(expected, PdlFormatDetector.Detect(path).DisplayName);
    }

    /// <summary>
    /// Signs a new account in and agrees, then confirms the agreement locally as the setup guide does
    /// when it completes.
    /// </summary>
    private static async Task<string> SignInAgreedAccountAsync()
    {
        string sub = await TestEnvironment.SignInNewAccountAsync(agree: true);
        // Confirms the agreement the server returns for the signed-in account.
        ControlPanelStateStore.ConfirmCurrentAccountEula(await Api.GetEulaAgreementAsync());
        ControlPanelStateStore.MarkSetupGuideCompleted();
        return sub;
    }

    /// <summary>Writes the spooled files and the job's metadata as the launcher hands them over.</summary>
    private async Task<string[]> JobArgumentsAsync(string jobId, string title, params (string Name, byte[] Bytes)[] files)
    {
        foreach ((string name, byte[] bytes) in files)
        {
            File.WriteAllBytes(Path.Combine(_folder, name), bytes);
        }

        string metadataPath = Path.Combine(_folder, "metadata.json");
        await new PrintJobMetadata { JobId = jobId, JobTitle = title }.SaveAsync(metadataPath);
        // Only the first file becomes --input; later files, such as converted.pdf, are written
        // here for the caller to pass itself.
        return new[] { "--input", Path.Combine(_folder, files[0].Name), "--metadata", metadataPath };
    }

    private static async Task<string> SingleDocumentIdAsync()
    {
        JsonNode document = Assert.Single(JsonNode.Parse(await Api.GetDocumentsAsync())!["documents"]!.AsArray())!;
        // documentID is a JSON number, turned into the invariant-culture string the file download
        // takes.
        return ((long)document["documentID"]!).ToString(CultureInfo.InvariantCulture);
    }

    private static Task<byte[]> DownloadAsync(string documentId, string relativePath)
        => Api.DownloadDocumentFileBytesAsync(documentId, SelromexFileIdCodec.Encode(relativePath));

    /// <summary>The width and height in a PNG's IHDR chunk.</summary>
    private static (int Width, int Height) PngSize(byte[] png)
    {
        // Checks the start of the PNG signature before reading the header.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
        static int BigEndian(byte[] bytes, int offset) => (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        // Width and height sit at bytes 16 and 20: after the 8-byte signature and the IHDR chunk's
        // 4-byte length and 4-byte type.
        return (BigEndian(png, 16), BigEndian(png, 20));
    }
}
