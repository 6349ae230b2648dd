/*
 * Defines the JSON shapes of a downloaded document (its property file, per-page entries and
 * handwriting stroke files), mapped by System.Text.Json through each JsonPropertyName. Page
 * entries also work out the page geometry: the size text is parsed into millimetres, the rotation
 * is reduced to a quarter turn, and width and height are swapped for sideways pages.
 * DownloadedDocument ties a property to a local root folder and turns the relative paths it names
 * into full paths that must stay inside that root.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.Json.Serialization;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// String properties start as "" and collections start empty, so a key missing from the JSON leaves
/// an empty value rather than null.
/// </summary>
internal sealed class DocumentProperty
{
    [JsonPropertyName("formatVersion")]
    public string FormatVersion { get; set; } = "";

    [JsonPropertyName("documentVersion")]
    public int DocumentVersion { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("author")]
    public string Author { get; set; } = "";

    [JsonPropertyName("pageCount")]
    public int PageCount { get; set; }

    [JsonPropertyName("direction")]
    public string Direction { get; set; } = "";

    [JsonPropertyName("protected")]
    public bool Protected { get; set; }

    [JsonPropertyName("displayMode")]
    public string DisplayMode { get; set; } = "";

    [JsonPropertyName("createdTime")]
    public long CreatedTime { get; set; }

    [JsonPropertyName("updatedTime")]
    public long UpdatedTime { get; set; }

    [JsonPropertyName("createdBy")]
    public string CreatedBy { get; set; } = "";

    [JsonPropertyName("lastViewedTime")]
    public long LastViewedTime { get; set; }

    [JsonPropertyName("lastViewedPage")]
    public int LastViewedPage { get; set; }

    [JsonPropertyName("viewCount")]
    public int ViewCount { get; set; }

    /// <summary>
    /// An empty dictionary with ordinal, case-sensitive key comparison is the default when the key
    /// is absent.
    /// </summary>
    [JsonPropertyName("fileVersions")]
    public Dictionary<string, string> FileVersions { get; set; } =
        new(StringComparer.Ordinal);

    [JsonPropertyName("pages")]
    public List<DocumentPageProperty> Pages { get; set; } = [];

    /// <summary>
    /// A new array is built on each read. OrderBy is stable, so pages sharing a PageIndex keep
    /// their list order.
    /// </summary>
    public IReadOnlyList<DocumentPageProperty> SortedPages =>
        Pages.OrderBy(page => page.PageIndex).ToArray();
}

internal sealed class DocumentPageProperty
{
    [JsonPropertyName("pageIndex")]
    public int PageIndex { get; set; }

    [JsonPropertyName("extraPage")]
    public bool ExtraPage { get; set; }

    /// <summary>
    /// The text is parsed by UnrotatedSizeMm; the default is the same 210 by 297 mm it falls back
    /// to.
    /// </summary>
    [JsonPropertyName("size")]
    public string Size { get; set; } = "210x297mm";

    /// <summary>
    /// Null is treated as 0 by NormalizedRotation.
    /// </summary>
    [JsonPropertyName("rotation")]
    public int? Rotation { get; set; }

    [JsonPropertyName("locationInContent")]
    public int LocationInContent { get; set; }

    [JsonPropertyName("contentPath")]
    public string ContentPath { get; set; } = "";

    [JsonPropertyName("contentThumbnailPath")]
    public string ContentThumbnailPath { get; set; } = "";

    [JsonPropertyName("handwriteVersion")]
    public int HandwriteVersion { get; set; }

    [JsonPropertyName("handwritePath")]
    public string HandwritePath { get; set; } = "";

    [JsonPropertyName("handwriteThumbnailPath")]
    public string HandwriteThumbnailPath { get; set; } = "";

    [JsonPropertyName("handwriteBlendMode")]
    public string HandwriteBlendMode { get; set; } = "alpha";

    [JsonPropertyName("handwriteRasterPath")]
    public string? HandwriteRasterPath { get; set; }

    public int NormalizedRotation
    {
        get
        {
            // The double modulo maps negatives into 0..359: -90 gives -90, then 270, then 270; 450
            // gives 90. A result that is not a quarter turn, such as 45, is treated as 0.
            var rotation = ((Rotation ?? 0) % 360 + 360) % 360;
            return rotation is 0 or 90 or 180 or 270 ? rotation : 0;
        }
    }

    public SizeF UnrotatedSizeMm
    {
        get
        {
            // "297x210mm" loses its "mm" and splits into "297" and "210". Only a lowercase 'x'
            // separates the parts, so "297X210" falls back to the default.
            var parts = Size.Replace("mm", "", StringComparison.OrdinalIgnoreCase)
                .Split('x', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // Invariant culture makes "210.5" parse the same on every locale. Anything other than
            // exactly two positive numbers falls through to the default.
            if (parts.Length == 2 &&
                float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var width) &&
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var height) &&
                width > 0 && height > 0)
            {
                return new SizeF(width, height);
            }

            return new SizeF(210, 297);
        }
    }

    /// <summary>
    /// A 210x297 page at rotation 90 or 270 comes out as 297x210; 0 and 180 keep the stored order.
    /// </summary>
    public SizeF OutputSizeMm =>
        NormalizedRotation is 90 or 270
            ? new SizeF(UnrotatedSizeMm.Height, UnrotatedSizeMm.Width)
            : UnrotatedSizeMm;
}

internal sealed record ParsedDocumentProperty(
    DocumentProperty Property,
    string CanonicalJson,
    IReadOnlyList<string> ReferencedPaths);

internal sealed class DownloadedDocument
{
    public required string DocumentId { get; init; }

    public required DocumentProperty Property { get; init; }

    public required string RootDirectory { get; init; }

    /// <summary>
    /// Forward slashes become the platform separator, and GetFullPath collapses any "..". The
    /// result must start with the full root plus a trailing separator, compared case-insensitively.
    /// That separator keeps a sibling such as "root2" from passing as "root". An input like "../x",
    /// or a rooted path outside the root, throws InvalidDataException.
    /// </summary>
    public string ResolvePath(string relativePath)
    {
        var root = Path.GetFullPath(RootDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(
            RootDirectory,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(LocalizedText.Get("DocumentModels_4F5179978A"));
        return path;
    }
}

/// <summary>
/// The source canvas sizes are nullable, so a file without them deserializes with null instead of
/// 0.
/// </summary>
internal sealed class HandwriteFileDto
{
    [JsonPropertyName("formatVersion")]
    public int FormatVersion { get; set; }

    [JsonPropertyName("coordinateSystem")]
    public string CoordinateSystem { get; set; } = "";

    [JsonPropertyName("sourceCanvasWidth")]
    public double? SourceCanvasWidth { get; set; }

    [JsonPropertyName("sourceCanvasHeight")]
    public double? SourceCanvasHeight { get; set; }

    [JsonPropertyName("blendMode")]
    public string BlendMode { get; set; } = "alpha";

    [JsonPropertyName("strokes")]
    public List<HandwriteStrokeDto> Strokes { get; set; } = [];
}

internal sealed class HandwriteStrokeDto
{
    /// <summary>
    /// A packed 32-bit colour value, read as an unsigned integer.
    /// </summary>
    [JsonPropertyName("argb")]
    public uint Argb { get; set; }

    [JsonPropertyName("radius")]
    public double Radius { get; set; }

    [JsonPropertyName("points")]
    public List<HandwritePointDto> Points { get; set; } = [];
}

internal sealed class HandwritePointDto
{
    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    public double Y { get; set; }
}
