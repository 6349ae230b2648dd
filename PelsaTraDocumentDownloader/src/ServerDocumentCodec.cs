using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// Reads the server's document list and document property JSON, and checks the relative file paths
/// a property names.
/// </summary>
internal static class ServerDocumentCodec
{
    /// <summary>
    /// The list is {"documents": [...]} or a bare array; items without a document id are skipped,
    /// and missing summary fields stay at their defaults.
    /// </summary>
    public static IReadOnlyList<ServerDocumentEntry> ParseDocumentList(string json)
    {
        using var document = JsonDocument.Parse(json);
        var list = document.RootElement;
        if (list.ValueKind == JsonValueKind.Object && list.TryGetProperty("documents", out var nested))
            list = nested;
        if (list.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException(LocalizedText.Get("ServerDocumentCodec_DocumentListInvalid"));

        var entries = new List<ServerDocumentEntry>();
        foreach (var item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty("documentID", out var idElement))
                continue;

            // The id comes as a JSON number or a string; both are kept as their text.
            var documentId = idElement.ValueKind switch
            {
                JsonValueKind.Number => idElement.GetRawText(),
                JsonValueKind.String => idElement.GetString() ?? "",
                _ => "",
            };
            if (string.IsNullOrWhiteSpace(documentId))
                continue;

            entries.Add(new ServerDocumentEntry(
                documentId,
                item.TryGetProperty("documentVersion", out var version) && version.TryGetInt32(out var value) ? value : null,
                item.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String ? title.GetString() : null,
                ReadLong(item, "createdTime"),
                ReadLong(item, "updatedTime"),
                ReadLong(item, "lastViewedTime")));
        }

        return entries;
    }

    /// <summary>
    /// CanonicalJson is the property re-written compactly with every field kept, unknown ones too,
    /// so it can be cached and sent back unchanged apart from an edit.
    /// </summary>
    public static ParsedDocumentProperty ParseProperty(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject node)
            throw new InvalidDataException(LocalizedText.Get("ServerDocumentCodec_PropertyInvalid"));

        var property = node.Deserialize<DocumentProperty>() ??
            throw new InvalidDataException(LocalizedText.Get("ServerDocumentCodec_PropertyInvalid"));
        var referencedPaths = property.Pages
            .SelectMany(static page => new[]
            {
                page.ContentPath,
                page.ContentThumbnailPath,
                page.HandwritePath,
                page.HandwriteThumbnailPath,
                page.HandwriteRasterPath,
            })
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Select(static path => path!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        foreach (var path in referencedPaths)
            ValidateRelativePath(path);

        return new ParsedDocumentProperty(property, node.ToJsonString(), referencedPaths);
    }

    /// <summary>
    /// Accepts only forward-slash paths below the document root: no rooted path, backslash, empty
    /// segment, "." or "..".
    /// </summary>
    public static void ValidateRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) ||
            relativePath.Contains('\\') ||
            Path.IsPathRooted(relativePath) ||
            relativePath.Split('/').Any(static part => part is "" or "." or ".."))
        {
            throw new InvalidDataException(LocalizedText.Get("DocumentServerService_80EB76C382"));
        }
    }

    private static long ReadLong(JsonElement item, string name) =>
        item.TryGetProperty(name, out var element) && element.TryGetInt64(out var value) ? value : 0;
}
