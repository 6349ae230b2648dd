using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PelsaTra.VirtualPrinter;
using PelsaTra.VirtualPrinter.DocumentDownloader;
using Xunit;

namespace PelsaTra.Tests;

/// <summary>
/// The document library's services against the server stand-in, with documents uploaded as
/// the bridge uploads them.
/// </summary>
public class DocumentLibraryTests
{
    /// <summary>
    /// Last id handed out by UploadAsync, kept so ids stay unique and increasing even when uploads
    /// fall in the same millisecond.
    /// </summary>
    private static long _lastDocumentId;

    [Fact]
    public async Task UploadedDocumentsAreListedLoadedIntoTilesSortedAndFoundBySearch()
    {
        await TestEnvironment.SignInNewAccountAsync();
        long report = await UploadAsync("Quarterly report", 1_700_000_000);
        long summary = await UploadAsync("Annual summary", 1_700_100_000);
        IReadOnlyList<ServerDocumentEntry> entries = await new DocumentServerService().GetDocumentListAsync(default);
        // The list comes back in upload order, lowest id first.
        Assert.Equal(new[] { report.ToString(), summary.ToString() }, entries.Select(entry => entry.DocumentId));

        using DocumentGalleryService gallery = NewGallery(entries);
        // The three delegates do nothing; the view models are only needed to feed the sort index.
        List<GalleryTileViewModel> viewModels = gallery.Tiles.Select(tile => new GalleryTileViewModel(tile, _ => { }, _ => { }, _ => { })).ToList();
        await LoadTilesAsync(gallery);

        GalleryDocumentTile tile = gallery.Tiles[0];
        Assert.Equal("Quarterly report", tile.DisplayTitle);
        // Page count comes from the uploaded property, and the preview has the 42 x 60 size of the
        // thumbnail/0.png that UploadAsync writes.
        Assert.Equal(2, tile.Property!.PageCount);
        Assert.Equal(new Size(42, 60), tile.Preview!.Size);

        DocumentSortIndex index = new();
        index.Reset(viewModels);
        // Newest puts the later creation time first: summary (1_700_100_000) before report
        // (1_700_000_000).
        Assert.Equal(new[] { summary, report }, Ids(index.GetOrdered(DocumentSortMode.Newest, null)));
        // A blank query filters nothing, and Name puts "Annual summary" before "Quarterly report".
        Assert.Equal(new[] { summary, report }, Ids(index.GetOrdered(DocumentSortMode.Name, "  ")));
        // Title search ignores case.
        Assert.Equal(new[] { report }, Ids(index.GetOrdered(DocumentSortMode.Name, "QUARTERLY")));
        // A query equal to a document id finds that document.
        Assert.Equal(new[] { summary }, Ids(index.GetOrdered(DocumentSortMode.Newest, summary.ToString())));
    }

    [Fact]
    public async Task FavouriteTreeIsDecodedAndWalked()
    {
        await TestEnvironment.SignInNewAccountAsync();
        DocumentServerService server = new();
        // A new account's tree has a root with no children.
        Assert.Empty((await server.GetFavoriteTreeAsync(default))!.Root.Children);

        using HttpClient http = new();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessTokenStore.Load().Token!.Token);
        // The tree mixes shapes the decoder must accept: a kind of "Document" as well as
        // "document", documentID as a string and as a number, and a node without a kind ("work")
        // on the way to a directory.
        const string tree = """
            {"favorite": {"root": {"id": "root", "children": [
              {"id": "work", "name": "Work", "children": [
                {"id": "2023", "kind": "directory", "name": "2023", "children": [
                  {"id": "d1", "kind": "document", "documentID": "12"}]}]},
              {"id": "d2", "kind": "Document", "name": "Loose", "documentID": 7}]}}}
            """;
        (await http.PutAsync(new Uri(TestEnvironment.ServerBaseUri, "documents/favorite"), new StringContent(tree, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        FavoriteTree favorites = (await server.GetFavoriteTreeAsync(default))!;
        // After one PUT the tree's version reads as "1".
        Assert.Equal("1", favorites.Version);
        // PathTo lists the nodes from the root down to the match.
        Assert.Equal(new[] { "root", "work", "2023" }, favorites.PathTo("2023").Select(node => node.Id));
        // The string "12" decodes to the numeric document id.
        Assert.Equal(12, favorites.FindDirectory("2023")!.Children.Single().DocumentId);
        FavoriteNode loose = favorites.Root.Children[1];
        Assert.Equal((FavoriteNodeKind.Document, 7L), (loose.Kind, loose.DocumentId));
        // FindDirectory skips a document node with the given id, and PathTo falls back to just the
        // root when no node matches.
        Assert.Null(favorites.FindDirectory("d2"));
        Assert.Equal(new[] { favorites.Root }, favorites.PathTo("missing"));
    }

    [Fact]
    public async Task RenameAndDeleteReachTheServerAndTheOtherClients()
    {
        string sub = await TestEnvironment.SignInNewAccountAsync();
        string id = (await UploadAsync("Draft", 1_700_000_000)).ToString();
        DocumentServerService server = new();
        // A data folder of its own gives the second client empty caches.
        string otherDataFolder = Path.Combine(TestEnvironment.PackageData, "other-library-" + Guid.NewGuid().ToString("N"));
        StoredAccessToken token = AccessTokenStore.Load().Token!;
        // First load in the new folder: no index hit yet, and the title as uploaded.
        Assert.Equal((false, "Draft"), await LoadInOtherLibraryAsync(otherDataFolder, token));

        await server.RenameDocumentAsync(id, "Final", default);
        Assert.Equal("Final", (await server.GetDocumentListAsync(default)).Single().Title);
        ParsedDocumentProperty stored = await server.GetPropertyAsync(id, default);
        // The rename writes a new property version: version 2, still two pages, and five file
        // versions, as many as the five files UploadAsync sends.
        Assert.Equal((2, 2, 5), (stored.Property.DocumentVersion, stored.Property.Pages.Count, stored.Property.FileVersions.Count));
        // This client's property cache already holds version 2 with the new title.
        Assert.Equal("Final", (await server.TryGetCachedPropertyAsync(id, 2, default))!.Property.Title);
        // The other library's caches hold version 1: the new version is fetched, with its title.
        Assert.Equal((false, "Final"), await LoadInOtherLibraryAsync(otherDataFolder, token));

        await server.DeleteDocumentAsync(id, default);
        await server.PushAllDevicesAsync(SelromexPushType.DocumentChange);
        Assert.Empty(await server.GetDocumentListAsync(default));
        using HttpClient http = new();
        using JsonDocument pushes = JsonDocument.Parse(await http.GetStringAsync(new Uri(TestEnvironment.ServerBaseUri, "test/pushes")));
        // The pushes list is shared by all tests; matching on sub picks this test's account.
        Assert.Contains(pushes.RootElement.EnumerateArray(), push => push.GetProperty("sub").GetString() == sub && push.GetProperty("type").GetString() == "document_change");
    }

    [Fact]
    public async Task ExportDrawsVectorInkAndTheRasterInkOfAPageWithoutVectors()
    {
        await TestEnvironment.SignInNewAccountAsync();
        string id = (await UploadAsync("Inked", 1_700_000_000)).ToString();

        DownloadedDocument document = await new DocumentServerService().DownloadFullDocumentAsync(id, null, default);
        string output = Path.Combine(TestEnvironment.PackageData, id + ".pdf");
        await VectorPdfWriter.WriteAsync(document, output, null, default);

        // Page 1 carries only the red vector stroke, page 2 only the blue raster ink.
        using Process render = Process.Start(new ProcessStartInfo("pdftoppm", $"-r 24 -png \"{output}\" \"{output}\"") { UseShellExecute = false })!;
        // pdftoppm writes one PNG per page, named output-1.png and output-2.png, so it must have
        // finished before they are read.
        render.WaitForExit();
        // Page 1 shows the red vector stroke and no blue; page 2 shows the blue raster band and no
        // red.
        Assert.Equal((true, false), (HasInk(output + "-1.png", red: true), HasInk(output + "-1.png", red: false)));
        Assert.Equal((false, true), (HasInk(output + "-2.png", red: true), HasInk(output + "-2.png", red: false)));
    }

    [Fact]
    public async Task ACallerThatStopsWaitingDoesNotCancelTheSharedDownload()
    {
        await TestEnvironment.SignInNewAccountAsync();
        string id = (await UploadAsync("Shared", 1_700_000_000)).ToString();
        DocumentServerService server = new();
        DownloadedDocument document = server.PrepareDocument(id, (await server.GetPropertyAsync(id, default)).Property);
        DocumentPageProperty page = document.Property.SortedPages[0];

        using CancellationTokenSource first = new();
        // Both calls ask for the same page, so the second joins the first's download; cancelling
        // the first caller's token must end only that caller's wait.
        Task cancelled = server.EnsurePageSourceFilesAsync(document, page, first.Token);
        Task waiting = server.EnsurePageSourceFilesAsync(document, page, default);
        first.Cancel();

        // The cancelled caller sees OperationCanceledException, while the other still completes
        // and the page's content file is on disk.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        await waiting;
        Assert.True(File.Exists(Path.Combine(document.RootDirectory, page.ContentPath)));
    }

    [Fact]
    public void MetadataIndexCacheIsSavedAndReloaded()
    {
        // Records version 3 of document 42 with its property and a failed fetch for version 2 of
        // document 43, then writes both to disk.
        DocumentMetadataIndexCache cache = new();
        cache.Update(Tile("42", 3), new DocumentProperty { DocumentVersion = 3, Title = "Cached", CreatedTime = 1_700_000_000 });
        cache.MarkFailed(Tile("43", 2));
        cache.Save();

        // A new instance reads back what Save wrote.
        DocumentMetadataIndexCache reloaded = new();
        GalleryDocumentTile hit = Tile("42", 3);
        // A hit at the same version fills in the tile's title and creation time without a fetch.
        Assert.True(reloaded.TryApply(hit));
        Assert.Equal(("Cached", 1_700_000_000L), (hit.DisplayTitle, hit.SortCreatedTime));
        // A newer version, or a version whose fetch failed, must be fetched again.
        Assert.False(reloaded.TryApply(Tile("42", 4)));
        GalleryDocumentTile failed = Tile("43", 2);
        Assert.False(reloaded.TryApply(failed));
        // A failed entry also flags the tile so its property is fetched again.
        Assert.True(failed.NeedsPropertyRefresh);
    }

    /// <summary>The gallery posts its results to the context it was made on; here the thread pool's.</summary>
    private static DocumentGalleryService NewGallery(IReadOnlyList<ServerDocumentEntry> entries)
    {
        // Sets a plain context on the calling thread, so the gallery posts its events to the
        // thread pool and TileChanged fires without a UI message loop.
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        return new DocumentGalleryService(entries);
    }

    private static async Task LoadTilesAsync(DocumentGalleryService gallery)
    {
        TaskCompletionSource<bool> loaded = new();
        // Attached before loading starts so no change is missed; TrySetResult lets later events
        // fire after completion without throwing.
        gallery.TileChanged += (_, _) =>
        {
            if (gallery.Tiles.All(tile => tile.LoadState == TileLoadState.Ready))
                loaded.TrySetResult(true);
        };
        // Asks for every tile, which starts loading them all.
        gallery.SetDesiredTiles(gallery.Tiles);
        // Fails after 30 s instead of hanging when a tile never reaches Ready.
        Assert.Same(loaded.Task, await Task.WhenAny(loaded.Task, Task.Delay(30_000)));
    }

    /// <summary>
    /// Opens the library as another client of the same account does, with a data folder of its
    /// own: the list's one tile, whether the metadata index cache counted it as a hit, and the
    /// title the tile shows once loaded; the index is then updated and saved, as the window does.
    /// </summary>
    private static async Task<(bool Hit, string Title)> LoadInOtherLibraryAsync(string dataFolder, StoredAccessToken token)
    {
        // The package data folder follows this variable; the old value is put back in finally even
        // if loading throws.
        string? ownDataFolder = Environment.GetEnvironmentVariable("PELSATRA_PACKAGE_DATA");
        Environment.SetEnvironmentVariable("PELSATRA_PACKAGE_DATA", dataFolder);
        try
        {
            // Copies the signed-in account's tokens into the token store under the other folder;
            // RefreshToken and RefreshExpiresAt must be set.
            AccessTokenStore.Save(token.Token, token.ExpiresAt, token.RefreshToken!, token.RefreshExpiresAt!.Value);
            DocumentMetadataIndexCache index = new();
            using DocumentGalleryService gallery = NewGallery(await new DocumentServerService().GetDocumentListAsync(default));
            GalleryDocumentTile tile = gallery.Tiles.Single();
            // Checked before loading, so it shows only what the index already held from an earlier
            // call.
            bool hit = index.TryApply(tile);
            await LoadTilesAsync(gallery);
            // Records the loaded property and saves it, so a later call with the same folder at
            // the same version can hit the index.
            index.Update(tile, tile.Property!);
            index.Save();
            return (hit, tile.DisplayTitle);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELSATRA_PACKAGE_DATA", ownDataFolder);
        }
    }

    /// <summary>
    /// A tile for a bare list entry of the given id and version.
    /// </summary>
    private static GalleryDocumentTile Tile(string id, int version) => new(new ServerDocumentEntry(id, version));

    /// <summary>
    /// Document ids are numeric strings, so they parse back to the ids UploadAsync returned.
    /// </summary>
    private static IEnumerable<long> Ids(IEnumerable<GalleryTileViewModel> tiles) => tiles.Select(tile => long.Parse(tile.Tile.Entry.DocumentId));

    private static bool HasInk(string png, bool red)
    {
        using Bitmap page = new(png);
        for (int y = 0; y < page.Height; y++)
        {
            for (int x = 0; x < page.Width; x++)
            {
                Color pixel = page.GetPixel(x, y);
                // Red means R above 180 with G and B under 90, blue the same with B high; white
                // and the light grey box pass neither test.
                if (red ? pixel.R > 180 && pixel.G < 90 && pixel.B < 90 : pixel.B > 180 && pixel.R < 90 && pixel.G < 90)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Packages a two-page A4 PDF as the bridge's package builder lays it out (content PDF, page
    /// thumbnails, property), adds red vector ink to page 1 and blue raster ink without a vector
    /// file to page 2, and uploads it through the transfer queue as the bridge does.
    /// </summary>
    private static async Task<long> UploadAsync(string title, long createdTime)
    {
        // Ids are the upload time in ms, raised to one past the last id when needed: two uploads
        // in millisecond 1_700_000_000_000 get that id and 1_700_000_000_001.
        long id = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _lastDocumentId + 1);
        _lastDocumentId = id;
        // Laid out as the package: content, thumbnail and handwrite folders under a folder named
        // by the id.
        string root = Path.Combine(TestEnvironment.PackageData, "upload", id.ToString());
        foreach (string folder in new[] { "content", "thumbnail", "handwrite" })
            Directory.CreateDirectory(Path.Combine(root, folder));

        using (PdfDocument pdf = new())
        {
            for (int index = 0; index < 2; index++)
            {
                PdfPage page = pdf.AddPage();
                // A4, 210 x 297 mm.
                page.Width = XUnit.FromMillimeter(210);
                page.Height = XUnit.FromMillimeter(297);
                using XGraphics graphics = XGraphics.FromPdfPage(page);
                // A light grey box, so each page has visible content that is neither red nor blue.
                graphics.DrawRectangle(XBrushes.LightGray, 60, 60, 200, 120);
            }

            pdf.Save(Path.Combine(root, "content", "content.pdf"));
        }

        SavePng(Path.Combine(root, "thumbnail", "0.png"), 42, 60, Color.White);
        SavePng(Path.Combine(root, "thumbnail", "1.png"), 42, 60, Color.White);
        // Page 2's raster ink: 210 x 297 pixels, transparent but for SavePng's blue band.
        SavePng(Path.Combine(root, "handwrite", "1.png"), 210, 297, Color.Transparent);
        // Page 1's vector ink: one stroke through three points in normalized page coordinates (0
        // to 1), across the middle of the page.
        File.WriteAllText(
            Path.Combine(root, "handwrite", "0.json"),
            """{"formatVersion": 1, "coordinateSystem": "normalized-page", "strokes": [{"argb": 4294901760, "radius": 0.01, "points": [{"x": 0.2, "y": 0.5}, {"x": 0.5, "y": 0.55}, {"x": 0.8, "y": 0.5}]}]}""");

        // One page entry; page 0 is given only the vector file and page 1 only the raster file,
        // the other path left empty.
        object Page(int index, string handwritePath, string rasterPath) => new
        {
            pageIndex = index,
            size = "210.0x297.0mm",
            contentPath = "content/content.pdf",
            locationInContent = index,
            contentThumbnailPath = $"thumbnail/{index}.png",
            handwritePath,
            handwriteThumbnailPath = "",
            handwriteBlendMode = "multiply",
            handwriteRasterPath = rasterPath,
        };
        string property = JsonSerializer.Serialize(new
        {
            formatVersion = "1.0",
            documentVersion = 1,
            title,
            pageCount = 2,
            createdTime,
            updatedTime = createdTime,
            lastViewedTime = createdTime,
            pages = new[] { Page(0, "handwrite/0.json", ""), Page(1, "", "handwrite/1.png") },
        });
        // Every file the property refers to, relative to root.
        string[] files = { "content/content.pdf", "thumbnail/0.png", "thumbnail/1.png", "handwrite/0.json", "handwrite/1.png" };
        await new SelromexDocumentTransferQueue().UploadDocumentAsync(id, property, root, files);
        return id;
    }

    /// <summary>A sheet of the given colour; the raster ink sheet gets a blue band across it.</summary>
    private static void SavePng(string path, int width, int height, Color background)
    {
        using Bitmap bitmap = new(width, height);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(background);
            // Only the transparent sheet gets the blue band, 170 x 30 pixels at (20, 120).
            if (background == Color.Transparent)
                graphics.FillRectangle(Brushes.Blue, 20, 120, 170, 30);
        }

        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
}
