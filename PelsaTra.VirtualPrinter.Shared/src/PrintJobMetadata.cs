/*
 * Holds one print job's record and reads and writes it as indented camelCase JSON, using one
 * shared set of serializer options. LoadAsync gives null for a missing file. SaveAsync replaces
 * the whole file with the current values of every property.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The job's metadata.json: written by the workflow task at capture, read by the launcher and
/// updated by the bridge as the job moves on.
/// </summary>
public sealed class PrintJobMetadata
{
    /// <summary>
    /// JsonSerializerOptions is locked once it is first used, so this shared instance must not be
    /// changed after a load or save. Nulls are left out on write, and property names match in any
    /// case on read.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>
    /// The default is a new 32-digit hex id with no hyphens. A loaded file with a jobId replaces
    /// it; a file without one keeps the fresh id.
    /// </summary>
    public string JobId { get; set; } = Guid.NewGuid().ToString("N");

    public string? JobTitle { get; set; }

    public string? SessionId { get; set; }

    public string? SourceApplicationName { get; set; }

    public string? PreferredInputContentType { get; set; }

    public string? CapturedPdlContentType { get; set; }

    public string? CapturedPdlPath { get; set; }

    public DateTimeOffset? CapturedAtUtc { get; set; }

    public DateTimeOffset? CompletedAtUtc { get; set; }

    public string? Status { get; set; }

    public string? ProcessingMessage { get; set; }

    public string? PdfPath { get; set; }

    public string? PrintTicketXmlPath { get; set; }

    public string? PrintTicketOrientation { get; set; }

    public int? PageCount { get; set; }

    public string? ThumbnailPath { get; set; }

    public string? PelsaTraDocumentId { get; set; }

    public string? PelsaTraDocumentRootDirectory { get; set; }

    public string? PelsaTraContentPdfPath { get; set; }

    public string? PelsaTraPropertiesJsonPath { get; set; }

    public string? PelsaTraArchivePath { get; set; }

    public string? PdfOrientationNormalizationMode { get; set; }

    public int[]? PdfOrientationNormalizationPageIndexes { get; set; }

    /// <summary>
    /// Non-nullable flags are always written, false included; only null properties are left out.
    /// </summary>
    public bool PdfLandscapeNormalizationApplied { get; set; }

    public int? PdfLandscapeNormalizationRotateDegrees { get; set; }

    public bool PdfLogicalPageCropApplied { get; set; }

    public string? PdfLogicalPageCropMode { get; set; }

    public int[]? PdfLogicalPageCropPageIndexes { get; set; }

    /// <summary>
    /// Returns null when the file does not exist.
    /// </summary>
    public static async Task<PrintJobMetadata?> LoadAsync(string path)
    {
        // Only a missing file gives null before parsing. Malformed JSON throws JsonException, and
        // a file holding just null also gives null.
        if (!File.Exists(path))
        {
            return null;
        }

        string json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
        return JsonSerializer.Deserialize<PrintJobMetadata>(json, JsonOptions);
    }

    public async Task SaveAsync(string path)
    {
        string json = JsonSerializer.Serialize(this, JsonOptions);
        // The full JSON replaces any existing file at the path.
        await File.WriteAllTextAsync(path, json).ConfigureAwait(false);
    }
}
