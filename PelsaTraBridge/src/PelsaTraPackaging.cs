/*
 * Packages a printed PDF into a folder layout with a JSON properties file. BuildAsync checks the
 * source PDF and gets a unique millisecond id from AllocateDocumentId. It then copies the PDF into
 * the id folder's content subfolder, renders thumbnails from that copy, and builds one page entry
 * per rendered page. The properties are saved beside the id folder. An optional callback receives
 * progress in three stages, copy-content, thumbnail and properties, in that order. The result
 * gathers the created paths and the distinct relative paths that the pages reference.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// BuildAsync overwrites the page count, title, author, timestamps and creator; every other
/// property keeps the default set here when serialized.
/// </summary>
internal sealed class PelsaTraDocumentProperties
{
    public string FormatVersion { get; set; } = "1.0";

    public int DocumentVersion { get; set; } = 1;

    public int PageCount { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Author { get; set; } = string.Empty;

    public bool Protected { get; set; }

    public string Direction { get; set; } = "LTR";

    public string DisplayMode { get; set; } = "single";

    /// <summary>
    /// Keys are compared ordinally, so keys differing only in case are separate entries; BuildAsync
    /// leaves this empty.
    /// </summary>
    public Dictionary<string, string> FileVersions { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// BuildAsync sets this and the next two times to one Unix time in seconds, while DocumentId is
    /// in milliseconds.
    /// </summary>
    public long CreatedTime { get; set; }

    public long UpdatedTime { get; set; }

    public long LastViewedTime { get; set; }

    public int LastViewedPage { get; set; }

    public int ViewCount { get; set; }

    public string CreatedBy { get; set; } = "Virtual Printer";

    public List<PelsaTraPageProperties> Pages { get; set; } = new();

    /// <summary>
    /// Creates the parent folder first so the write does not fail on a missing directory;
    /// File.Create truncates an existing file, so saving twice to one path keeps only the latest
    /// JSON.
    /// </summary>
    public async Task SaveAsync(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(
            stream,
            this,
            PrintJobMetadata.JsonOptions);
    }
}

/// <summary>
/// Paths are relative to the document id folder, e.g. content/content.pdf or thumbnail/0.png, and
/// an empty string means no file.
/// </summary>
internal sealed class PelsaTraPageProperties
{
    public int PageIndex { get; set; }

    public bool ExtraPage { get; set; }

    public string Size { get; set; } = string.Empty;

    public string ContentPath { get; set; } = "content/content.pdf";

    public string ContentThumbnailPath { get; set; } = string.Empty;

    /// <summary>
    /// BuildAsync sets this equal to PageIndex because every page comes from the one copied PDF.
    /// </summary>
    public int LocationInContent { get; set; }

    public int HandwriteVersion { get; set; }

    public string HandwritePath { get; set; } = string.Empty;

    public string HandwriteThumbnailPath { get; set; } = string.Empty;

    public string HandwriteBlendMode { get; set; } = "multiply";

    /// <summary>
    /// BuildAsync never sets this, so it stays empty and is filtered out of the referenced-path
    /// list.
    /// </summary>
    public string HandwriteRasterPath { get; set; } = string.Empty;

    public List<object> StickyNotes { get; set; } = new();
}

internal sealed class PelsaTraPackageResult
{
    /// <summary>Millisecond Unix ID and also the folder/properties-file prefix.</summary>
    public long DocumentId { get; init; }

    public string DocumentRootDirectory { get; init; } = string.Empty;

    public string PropertiesJsonPath { get; init; } = string.Empty;

    public string ContentPdfPath { get; init; } = string.Empty;

    public int PageCount { get; init; }

    public IReadOnlyList<string> ReferencedRelativePaths { get; init; } =
        Array.Empty<string>();
}

internal sealed class PelsaTraPackageProgress
{
    /// <summary>copy-content, thumbnail, or properties.</summary>
    public string Stage { get; init; } = string.Empty;

    public int CurrentPage { get; init; }

    public int TotalPages { get; init; }
}

internal static class PelsaTraPackageBuilder
{
    /// <summary>
    /// Builds pelsatra-package under the job folder with a document folder holding content and
    /// thumbnail subfolders, plus a sibling id_properties.json. Throws FileNotFoundException when
    /// the PDF path is blank or missing.
    /// </summary>
    public static async Task<PelsaTraPackageResult> BuildAsync(
        string jobDirectory,
        string pdfPath,
        PrintJobMetadata metadata,
        Action<PelsaTraPackageProgress>? progress = null)
    {
        // Blank paths are rejected before File.Exists and File.Copy see them; the exception
        // carries the given path as its FileName.
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
        {
            throw new FileNotFoundException(
                "PDF file for PelsaTra package was not found.",
                pdfPath);
        }

        var packageRoot = Path.Combine(jobDirectory, "pelsatra-package");
        Directory.CreateDirectory(packageRoot);

        // The id is chosen by probing the disk before its folder is created, so it differs from
        // every id folder and properties file already in the package root.
        var documentId = AllocateDocumentId(packageRoot);
        var documentRoot = Path.Combine(
            packageRoot,
            documentId.ToString(CultureInfo.InvariantCulture));
        var contentDirectory = Path.Combine(documentRoot, "content");
        var thumbnailDirectory = Path.Combine(documentRoot, "thumbnail");
        Directory.CreateDirectory(contentDirectory);
        Directory.CreateDirectory(thumbnailDirectory);

        var contentPdfPath = Path.Combine(contentDirectory, "content.pdf");
        progress?.Invoke(new PelsaTraPackageProgress { Stage = "copy-content" });
        // overwrite: true lets a rerun replace content.pdf, and thumbnails are rendered from this
        // copy rather than the source path.
        File.Copy(pdfPath, contentPdfPath, overwrite: true);

        // Thumbnails are rendered from content/content.pdf; the handwrite layer stays empty.
        var thumbnails = await PdfThumbnailGenerator.GenerateAsync(
            contentPdfPath,
            thumbnailDirectory,
            (currentPage, totalPages) =>
                progress?.Invoke(new PelsaTraPackageProgress
                {
                    Stage = "thumbnail",
                    CurrentPage = currentPage,
                    TotalPages = totalPages
                }));

        var createdTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var properties = new PelsaTraDocumentProperties
        {
            PageCount = thumbnails.PageCount,
            Title = string.IsNullOrWhiteSpace(metadata.JobTitle)
                ? LocalizedText.Get("DocumentBrowserView_0B7524EF33")
                : metadata.JobTitle!,
            Author = string.Empty,
            CreatedTime = createdTime,
            UpdatedTime = createdTime,
            LastViewedTime = createdTime,
            CreatedBy = "Virtual Printer"
        };

        foreach (var page in thumbnails.Pages)
        {
            properties.Pages.Add(new PelsaTraPageProperties
            {
                PageIndex = page.PageIndex,
                ExtraPage = false,
                Size = page.SizeText,
                ContentPath = "content/content.pdf",
                LocationInContent = page.PageIndex,
                ContentThumbnailPath = $"thumbnail/{page.PageIndex}.png",
                HandwriteVersion = 0,
                HandwritePath = string.Empty,
                HandwriteThumbnailPath = string.Empty,
                HandwriteBlendMode = "multiply"
            });
        }

        // Reported before the JSON is written, with both counts set to the final page count;
        // copy-content left them at 0.
        progress?.Invoke(new PelsaTraPackageProgress
        {
            Stage = "properties",
            CurrentPage = thumbnails.PageCount,
            TotalPages = thumbnails.PageCount
        });

        // The properties file lives in the package root next to the id folder, not inside it, e.g.
        // 12345_properties.json beside folder 12345.
        var propertiesPath = Path.Combine(packageRoot, $"{documentId}_properties.json");
        await properties.SaveAsync(propertiesPath);

        // Collect every relative path referenced by the pages.
        var referencedFiles = properties.Pages
            .SelectMany(page => new[]
            {
                page.ContentPath,
                page.ContentThumbnailPath,
                page.HandwritePath,
                page.HandwriteThumbnailPath,
                page.HandwriteRasterPath
            })
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(path => path, StringComparer.CurrentCulture)
            .ToArray();

        // For two pages with indexes 0 and 1, the blank handwrite paths are dropped,
        // content/content.pdf survives Distinct once, and the sorted list is content/content.pdf,
        // thumbnail/0.png, thumbnail/1.png.
        return new PelsaTraPackageResult
        {
            DocumentId = documentId,
            DocumentRootDirectory = documentRoot,
            PropertiesJsonPath = propertiesPath,
            ContentPdfPath = contentPdfPath,
            PageCount = thumbnails.PageCount,
            ReferencedRelativePaths = referencedFiles
        };
    }

    /// <summary>
    /// Starts at the current Unix time in milliseconds and adds one while a folder or file named
    /// with the id, or its _properties.json, exists; e.g. if folder 12345 exists, 12346 is tried
    /// next.
    /// </summary>
    private static long AllocateDocumentId(string packageRoot)
    {
        var id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        while (Directory.Exists(Path.Combine(
                   packageRoot,
                   id.ToString(CultureInfo.InvariantCulture))) ||
               File.Exists(Path.Combine(
                   packageRoot,
                   id.ToString(CultureInfo.InvariantCulture))) ||
               File.Exists(Path.Combine(packageRoot, $"{id}_properties.json")))
        {
            id++;
        }

        return id;
    }
}
