using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal enum HandwriteVectorFileStatus
{
    Ok,
    MissingOrInvalid
}

/// <summary>
/// A page's vector handwriting as loaded from disk; Data is set only when Status is Ok.
/// </summary>
internal sealed record HandwriteVectorFileResult(HandwriteVectorFileStatus Status, HandwriteFileDto? Data)
{
    /// <summary>
    /// A valid file without a stroke that has points draws nothing, so it counts as no vector ink.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Data))]
    public bool HasVectorStrokes =>
        Status == HandwriteVectorFileStatus.Ok &&
        Data is not null &&
        Data.Strokes.Any(static stroke => stroke.Points.Count > 0);
}

internal static class HandwriteVectorFile
{
    /// <summary>
    /// A missing, unreadable or malformed file gives MissingOrInvalid, which lets the page's raster
    /// ink stand in for it.
    /// </summary>
    public static HandwriteVectorFileResult Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new HandwriteVectorFileResult(HandwriteVectorFileStatus.MissingOrInvalid, null);

            var data = JsonSerializer.Deserialize<HandwriteFileDto>(File.ReadAllText(path));
            return data is null
                ? new HandwriteVectorFileResult(HandwriteVectorFileStatus.MissingOrInvalid, null)
                : new HandwriteVectorFileResult(HandwriteVectorFileStatus.Ok, data);
        }
        catch (Exception)
        {
            return new HandwriteVectorFileResult(HandwriteVectorFileStatus.MissingOrInvalid, null);
        }
    }
}
