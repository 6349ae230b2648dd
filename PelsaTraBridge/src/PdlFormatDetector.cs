/*
 * Sorts a print file into PDF, PostScript, OXPS or unknown by looking at its first bytes. The PDF
 * and PostScript text markers are tested first, and only after that the ZIP signature. A file that
 * looks like a ZIP is opened again as an archive. It counts as OXPS only when it holds a
 * content-types part and a part whose name ends in .fdseq. A part is found either as one archive
 * entry or as a complete set of pieces named [0].piece through [n].last.piece inside a folder that
 * carries the part name, and every lookup uses the same name normalisation and piece-name rule.
 */
using System.IO.Compression;
using System.Text;

namespace PelsaTra.VirtualPrinter;

internal static class PdlFormatDetector
{
    public static PdlFormat Detect(string path)
    {
        // Sixteen bytes is more than the longest marker tested, which is five bytes. The span is
        // cut to the bytes actually read, so an empty or tiny file fails every test and ends as
        // Unknown.
        Span<byte> header = stackalloc byte[16];
        using (FileStream stream = File.OpenRead(path))
        {
            int read = stream.Read(header);
            header = header[..read];
        }

        if (StartsWithAscii(header, "%PDF-"))
        {
            return PdlFormat.Pdf;
        }

        if (StartsWithAscii(header, "%!PS"))
        {
            return PdlFormat.PostScript;
        }

        if (LooksLikeZip(header))
        {
            // Any exception while opening or walking the archive, such as a non-ZIP file that
            // starts with PK, leads to Unknown.
            try
            {
                using ZipArchive archive = ZipFile.OpenRead(path);
                if (HasLogicalPart(archive, "[Content_Types].xml")
                    && HasFixedDocumentSequencePart(archive))
                {
                    return PdlFormat.Oxps;
                }
            }
            catch
            {
            }
        }

        return PdlFormat.Unknown;
    }

    private static bool HasFixedDocumentSequencePart(ZipArchive archive)
    {
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Entries ending in a slash are folder records and hold no part data.
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
            {
                continue;
            }

            // Piece entries are mapped back to their part name, so "Docs/a.fdseq/[0].piece" is
            // tested as "Docs/a.fdseq". HasLogicalPart then checks that the whole part is present,
            // not just one piece.
            string partName = GetLogicalPartName(entry.FullName);
            if (partName.EndsWith(".fdseq", StringComparison.OrdinalIgnoreCase)
                && HasLogicalPart(archive, partName))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasLogicalPart(ZipArchive archive, string partName)
    {
        string normalizedPartName = NormalizePartName(partName);

        // The simple case is one non-folder entry whose normalised name matches, ignoring case, so
        // "/[Content_Types].xml" and "[content_types].xml" both match.
        if (archive.Entries.Any(entry =>
            !entry.FullName.EndsWith("/", StringComparison.Ordinal)
            && string.Equals(NormalizePartName(entry.FullName), normalizedPartName, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Otherwise the part may be split into pieces stored directly under a folder named after
        // it. Pieces in deeper folders are rejected by TryParsePieceNumber.
        string pieceDirectory = normalizedPartName.TrimEnd('/') + "/";
        var pieces = new List<(int Number, bool IsLast)>();
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string normalizedEntryName = NormalizePartName(entry.FullName);
            if (normalizedEntryName.StartsWith(pieceDirectory, StringComparison.OrdinalIgnoreCase)
                && TryParsePieceNumber(normalizedEntryName[pieceDirectory.Length..], out int number, out bool isLast))
            {
                pieces.Add((number, isLast));
            }
        }

        if (pieces.Count == 0)
        {
            return false;
        }

        // After sorting, the pieces must be numbered 0 to n-1 with no gap or duplicate, and only
        // the final piece may be marked last. For example, [0].piece, [1].piece and [2].last.piece
        // pass. [0].piece with [2].last.piece fails at index 1, and two [0] entries fail because
        // the second one sits at index 1.
        pieces.Sort((left, right) => left.Number.CompareTo(right.Number));
        if (!pieces[^1].IsLast)
        {
            return false;
        }

        for (int i = 0; i < pieces.Count; i++)
        {
            if (pieces[i].Number != i)
            {
                return false;
            }

            if (pieces[i].IsLast != (i == pieces.Count - 1))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The name comes back unchanged for entries at the root, or when the final segment is not a
    /// piece name.
    /// </summary>
    private static string GetLogicalPartName(string entryName)
    {
        string normalized = NormalizePartName(entryName);
        int lastSeparator = normalized.LastIndexOf('/');
        if (lastSeparator < 0)
        {
            return normalized;
        }

        if (!TryParsePieceNumber(normalized[(lastSeparator + 1)..], out _, out _))
        {
            return normalized;
        }

        return normalized[..lastSeparator];
    }

    /// <summary>
    /// Only "[digits].piece" or "[digits].last.piece" with no folder part is accepted.
    /// NumberStyles.None rejects signs, spaces and separators, and a number too large for int fails
    /// to parse. For example, "[3].last.piece" gives 3 with isLast true.
    /// </summary>
    private static bool TryParsePieceNumber(string relativeName, out int number, out bool isLast)
    {
        number = -1;
        isLast = false;
        string normalized = relativeName.Replace('\\', '/');
        if (normalized.Contains('/'))
        {
            return false;
        }

        if (!normalized.StartsWith("[", StringComparison.Ordinal))
        {
            return false;
        }

        // The test end <= 1 covers both a missing ']' (IndexOf returns -1) and an empty "[]" pair.
        int end = normalized.IndexOf(']');
        if (end <= 1 || !int.TryParse(normalized[1..end], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number))
        {
            return false;
        }

        string suffix = normalized[(end + 1)..];
        if (string.Equals(suffix, ".piece", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(suffix, ".last.piece", StringComparison.OrdinalIgnoreCase))
        {
            isLast = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Backslashes become slashes and leading slashes are dropped, so entry names written either
    /// way compare equal.
    /// </summary>
    private static string NormalizePartName(string value)
    {
        return value.Replace('\\', '/').TrimStart('/');
    }

    private static bool LooksLikeZip(ReadOnlySpan<byte> header)
    {
        if (header.Length < 4)
        {
            return false;
        }

        // ZIP data begins with "PK" followed by one of three two-byte record signatures.
        return header[0] == (byte)'P'
               && header[1] == (byte)'K'
               && ((header[2] == 0x03 && header[3] == 0x04)
                   || (header[2] == 0x05 && header[3] == 0x06)
                   || (header[2] == 0x07 && header[3] == 0x08));
    }

    /// <summary>
    /// The marker is encoded on each call. A span shorter than the marker fails before any bytes
    /// are compared.
    /// </summary>
    private static bool StartsWithAscii(ReadOnlySpan<byte> bytes, string value)
    {
        byte[] expected = Encoding.ASCII.GetBytes(value);
        return bytes.Length >= expected.Length
               && bytes[..expected.Length].SequenceEqual(expected);
    }
}
