using System.Globalization;
using System.IO.Compression;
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
    private readonly string _folder = Path.Combine(TestEnvironment.PackageData, "jobs-" + Guid.NewGuid().ToString("N"));

    public JobProcessorTests() => Directory.CreateDirectory(_folder);

    /// <summary>Also clears what a job leaves in the publisher cache, which print capture shares.</summary>
    public void Dispose()
    {
        Directory.Delete(_folder, true);
        File.Delete(Path.Combine(PublisherCache.Get().Path, "print-toast-status.json"));
        File.Delete(StaleCaptureLock);
    }

    private static string StaleCaptureLock => Path.Combine(PublisherCache.Get().Path, "job.lock");

    [Fact]
    public async Task TwoPagePdfIsPackagedAndUploaded()
    {
        await SignInAgreedAccountAsync();
        byte[] pdf = Pdf((612, 792), (612, 792));
        string jobId = Guid.NewGuid().ToString("N");

        JobProcessor.Process(await JobArgumentsAsync(jobId, "Quarterly report", ("input.pdf", pdf)));

        string documentId = await SingleDocumentIdAsync();
        JsonNode property = JsonNode.Parse(await Api.GetDocumentPropertyAsync(documentId))!;
        Assert.Equal(2, (int)property["pageCount"]!);
        Assert.Equal("Quarterly report", (string?)property["title"]);
        Assert.Equal(pdf, await DownloadAsync(documentId, "content/content.pdf"));
        foreach (string thumbnail in new[] { "thumbnail/0.png", "thumbnail/1.png" })
        {
            // A 612 x 792 pt page fits its long edge to 400 pixels.
            Assert.Equal((309, 400), PngSize(await DownloadAsync(documentId, thumbnail)));
        }

        PrintToastStatus status = PrintToastStatusStore.TryRead()!;
        Assert.Equal((jobId, "completed", true, false), (status.JobId, status.Stage, status.IsCompleted, status.IsError));
        Assert.False(Directory.Exists(Path.Combine(AppDataPaths.PrintJobsRoot, jobId)));
    }

    [Fact]
    public async Task LandscapeOxpsPageTurnsItsPortraitConvertedPdfPageBeforeUpload()
    {
        await SignInAgreedAccountAsync();
        string[] arguments = await JobArgumentsAsync(
            Guid.NewGuid().ToString("N"),
            "Wide table",
            ("input.oxps", Oxps(1056, 816)),
            ("converted.pdf", Pdf((612, 792))));

        JobProcessor.Process(arguments.Concat(new[] { "--converted-pdf", Path.Combine(_folder, "converted.pdf") }).ToArray());

        string documentId = await SingleDocumentIdAsync();
        Assert.Contains("/Rotate 90", Encoding.ASCII.GetString(await DownloadAsync(documentId, "content/content.pdf")));
        Assert.Equal((400, 309), PngSize(await DownloadAsync(documentId, "thumbnail/0.png")));
    }

    [Fact]
    public async Task EndedTrialStopsTheJobBeforeUpload()
    {
        string sub = await SignInAgreedAccountAsync();
        await TestEnvironment.SetPlanAsync(sub, "trial", DateTimeOffset.UtcNow.AddDays(-1));
        string jobId = Guid.NewGuid().ToString("N");
        File.WriteAllText(StaleCaptureLock, string.Empty);

        JobProcessor.Process(await JobArgumentsAsync(jobId, "Too late", ("input.pdf", Pdf((612, 792)))));

        Assert.Empty(JsonNode.Parse(await Api.GetDocumentsAsync())!["documents"]!.AsArray());
        Assert.False(Directory.Exists(Path.Combine(AppDataPaths.PrintJobsRoot, jobId)));
        Assert.NotEqual(jobId, PrintToastStatusStore.TryRead()?.JobId);
        // The gate opens the control panel: the bridge starts again and, as every interactive start
        // does, clears a stale capture lock.
        for (int i = 0; i < 300 && File.Exists(StaleCaptureLock); i++)
        {
            await Task.Delay(100);
        }

        Assert.False(File.Exists(StaleCaptureLock));
    }

    [Theory]
    [InlineData("pdf", "PDF")]
    [InlineData("postscript", "PostScript")]
    [InlineData("oxps", "OXPS")]
    [InlineData("zip", "PDL")]
    [InlineData("text", "PDL")]
    public void PdlFormatIsDetectedFromTheData(string kind, string expected)
    {
        string path = Path.Combine(_folder, "spool.bin");
        File.WriteAllBytes(path, kind switch
        {
            "pdf" => Pdf((612, 792)),
            "postscript" => Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\n%%Pages: 1\nshowpage\n"),
            "oxps" => Oxps(816, 1056),
            "zip" => Zip(("[Content_Types].xml", "<Types/>"), ("word/document.xml", "<w/>")),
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
        return new[] { "--input", Path.Combine(_folder, files[0].Name), "--metadata", metadataPath };
    }

    private static async Task<string> SingleDocumentIdAsync()
    {
        JsonNode document = Assert.Single(JsonNode.Parse(await Api.GetDocumentsAsync())!["documents"]!.AsArray())!;
        return ((long)document["documentID"]!).ToString(CultureInfo.InvariantCulture);
    }

    private static Task<byte[]> DownloadAsync(string documentId, string relativePath)
        => Api.DownloadDocumentFileBytesAsync(documentId, SelromexFileIdCodec.Encode(relativePath));

    /// <summary>The width and height in a PNG's IHDR chunk.</summary>
    private static (int Width, int Height) PngSize(byte[] png)
    {
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
        static int BigEndian(byte[] bytes, int offset) => (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        return (BigEndian(png, 16), BigEndian(png, 20));
    }

    /// <summary>A minimal PDF with one page per size (in points), each with a filled rectangle.</summary>
    private static byte[] Pdf(params (int Width, int Height)[] pages)
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{3 + 2 * i} 0 R"))}] /Count {pages.Length} >>"
        };
        foreach ((int width, int height) in pages)
        {
            const string content = "0 0 1 rg 72 72 216 144 re f";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>A minimal OpenXPS package with one FixedPage of the given size (1/96 inch).</summary>
    private static byte[] Oxps(int width, int height)
    {
        const string ns = "http://schemas.openxps.org/oxps/v1.0";
        return Zip(
            ("[Content_Types].xml", """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="fdseq" ContentType="application/vnd.ms-package.xps-fixeddocumentsequence+xml"/><Default Extension="fdoc" ContentType="application/vnd.ms-package.xps-fixeddocument+xml"/><Default Extension="fpage" ContentType="application/vnd.ms-package.xps-fixedpage+xml"/></Types>"""),
            ("_rels/.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="R0" Type="http://schemas.openxps.org/oxps/v1.0/fixedrepresentation" Target="/FixedDocumentSequence.fdseq"/></Relationships>"""),
            ("FixedDocumentSequence.fdseq", $"""<FixedDocumentSequence xmlns="{ns}"><DocumentReference Source="/Documents/1/FixedDocument.fdoc"/></FixedDocumentSequence>"""),
            ("Documents/1/FixedDocument.fdoc", $"""<FixedDocument xmlns="{ns}"><PageContent Source="Pages/1.fpage"/></FixedDocument>"""),
            ("Documents/1/Pages/1.fpage", $"""<FixedPage xmlns="{ns}" Width="{width}" Height="{height}" xml:lang="en"><Path Data="M 96,96 L 384,96 L 384,288 L 96,288 Z" Fill="#FF0000FF"/></FixedPage>"""));
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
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
}
