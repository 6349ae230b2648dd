/*
 * Decides, page by page, whether a PDF converted from a print job needs a quarter-turn /Rotate, a
 * crop to a logical page region, or both, and then rewrites the file. Windows.Data.Pdf measures
 * each page first. Signals then come from the OXPS source (per-page orientation and logical
 * bounds), from a leading cm transform in each portrait page's content stream, and, for one-page
 * jobs only, from the PrintTicket orientation. The rewrite reads indirect objects as Latin-1 text
 * with regexes and walks the page tree to pair page indexes with page dictionaries. It edits only
 * those dictionaries and writes a new file with a fresh xref table and trailer, after copying the
 * original to a backup and before swapping the result in through a temporary file.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Holds no mutable state: every call works on locals, and the static compiled regexes are only
/// used for matching, so calls do not affect each other.
/// </summary>
internal static class PdfOrientationNormalizer
{
    /// <summary>
    /// Multiline anchoring means only "N G obj" headers that begin a line (after optional spaces or
    /// tabs) start an object; group 1 is the object number and group 2 the generation.
    /// </summary>
    private static readonly Regex ObjectRegex = new(@"(?m)^[ \t]*(\d+)\s+(\d+)\s+obj\b", RegexOptions.Compiled);
    /// <summary>
    /// The captured text may be any mix of digits and signs, so every reader parses it with
    /// TryParse rather than Parse.
    /// </summary>
    private static readonly Regex RotateRegex = new(@"/Rotate\s+([-+0-9]+)", RegexOptions.Compiled);
    private static readonly Regex CatalogTypeRegex = new(@"/Type\s*/Catalog\b", RegexOptions.Compiled);
    private static readonly Regex PageTypeRegex = new(@"/Type\s*/Page\b", RegexOptions.Compiled);
    private static readonly Regex PagesTypeRegex = new(@"/Type\s*/Pages\b", RegexOptions.Compiled);
    /// <summary>
    /// Singleline lets the lazy body span line breaks; the capture stops at the nearest "&gt;&gt;"
    /// after "trailer &lt;&lt;".
    /// </summary>
    private static readonly Regex TrailerRegex = new(@"trailer\s*<<(.*?)>>", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex RootReferenceRegex = new(@"/Root\s+(\d+)\s+(\d+)\s+R", RegexOptions.Compiled);
    private static readonly Regex PagesReferenceRegex = new(@"/Pages\s+(\d+)\s+(\d+)\s+R", RegexOptions.Compiled);
    /// <summary>
    /// Lazy capture up to the first "]", which is the end of a flat array of indirect references.
    /// </summary>
    private static readonly Regex KidsArrayRegex = new(@"/Kids\s*\[(.*?)\]", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex IndirectReferenceRegex = new(@"(\d+)\s+(\d+)\s+R", RegexOptions.Compiled);
    private static readonly Regex ContentsArrayRegex = new(@"/Contents\s*\[(.*?)\]", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ContentsReferenceRegex = new(@"/Contents\s+(\d+)\s+(\d+)\s+R", RegexOptions.Compiled);
    /// <summary>
    /// The leading \b keeps "endstream" from matching, and the required EOL makes the match end
    /// exactly at the first data byte.
    /// </summary>
    private static readonly Regex StreamStartRegex = new(@"\bstream(?:\r\n|\n|\r)", RegexOptions.Compiled);
    /// <summary>
    /// The lookahead rejects an indirect "/Length N G R". The trailing \b stops backtracking to a
    /// shorter digit run, so "/Length 12 0 R" cannot match as "1".
    /// </summary>
    private static readonly Regex StreamLengthRegex = new(@"/Length\s+(\d+)(?!\s+\d+\s+R)\b", RegexOptions.Compiled);
    /// <summary>
    /// Each box regex captures four numbers, in the order they are written, from a direct "[l b r
    /// t]" array.
    /// </summary>
    private static readonly Regex MediaBoxRegex = CreateBoxRegex("MediaBox");
    private static readonly Regex CropBoxRegex = CreateBoxRegex("CropBox");
    private static readonly Regex BleedBoxRegex = CreateBoxRegex("BleedBox");
    private static readonly Regex TrimBoxRegex = CreateBoxRegex("TrimBox");
    private static readonly Regex ArtBoxRegex = CreateBoxRegex("ArtBox");
    /// <summary>
    /// These match the key in any form. Paired with the strict array regexes, they reveal a box
    /// written in a form the strict regex cannot read.
    /// </summary>
    private static readonly Regex AnyMediaBoxRegex = new(@"/MediaBox\b", RegexOptions.Compiled);
    private static readonly Regex AnyCropBoxRegex = new(@"/CropBox\b", RegexOptions.Compiled);
    private static readonly Regex AnyBleedBoxRegex = new(@"/BleedBox\b", RegexOptions.Compiled);
    private static readonly Regex AnyTrimBoxRegex = new(@"/TrimBox\b", RegexOptions.Compiled);
    private static readonly Regex AnyArtBoxRegex = new(@"/ArtBox\b", RegexOptions.Compiled);

    /// <summary>
    /// Runs the whole pass in order: measure pages, gather rotation and crop signals, back up,
    /// rewrite, replace. The progress callback receives (pages done, page count) and is only called
    /// while pages are being measured.
    /// </summary>
    public static async Task<PdfOrientationNormalizationResult> NormalizeAsync(
        string pdfPath,
        string sourcePdlPath,
        PdlFormat sourceFormat,
        PrintJobMetadata metadata,
        Action<int, int>? progress = null)
    {
        // Returns before anything on disk is touched.
        if (!File.Exists(pdfPath))
        {
            return new PdfOrientationNormalizationResult { Message = "PDF file was not found." };
        }

        var originalPdfBytes = await File.ReadAllBytesAsync(pdfPath);
        // Null means Windows.Data.Pdf could not load the bytes; an empty list means the document
        // has no pages.
        var pageLayouts = await ReadPdfPageLayoutsAsync(originalPdfBytes, progress);
        if (pageLayouts is null || pageLayouts.Count == 0)
        {
            return new PdfOrientationNormalizationResult { Message = "PDF page sizes could not be inspected." };
        }

        var rotations = new Dictionary<int, int>();
        var logicalPageCrops = new Dictionary<int, LogicalPageCropRequest>();
        var modes = new List<string>();
        var logicalPageCropModes = new List<string>();
        var hasKnownOrientationPage = false;
        // Starts true only for OXPS sources, so the PrintTicket fallback never runs for other
        // formats. It turns false only when the OXPS reader returned pages but a different count
        // from the PDF.
        var orientationReadersAgreeWithPageCount = sourceFormat == PdlFormat.Oxps;
        OxpsPageOrientationReadResult? oxpsOrientationResult = null;

        if (sourceFormat == PdlFormat.Oxps && File.Exists(sourcePdlPath))
        {
            oxpsOrientationResult = OxpsPageOrientationReader.Read(sourcePdlPath);
            // OXPS pages and PDF pages are paired by position, so per-page data is used only when
            // the two counts match exactly. A reader result with zero pages leaves every flag
            // unchanged.
            if (oxpsOrientationResult.Pages.Count == pageLayouts.Count)
            {
                var knownOrientationPageCount = 0;
                for (var index = 0; index < oxpsOrientationResult.Pages.Count; index++)
                {
                    var pageOrientation = oxpsOrientationResult.Pages[index];
                    if (pageOrientation.Orientation != PageOrientationKind.Unknown)
                    {
                        // This counts every page whose orientation is known, including portrait
                        // ones. hasKnownOrientationPage is true whenever any page has any
                        // orientation signal.
                        knownOrientationPageCount++;
                    }

                    // Only a mismatch triggers a turn. For example, a landscape OXPS page that
                    // became a 612 x 792 PDF page gets a rotation, while a landscape OXPS page
                    // that is already landscape in the PDF is left alone.
                    if (IsLandscape(pageOrientation.Orientation) &&
                        pageLayouts[index].IsPortrait)
                    {
                        // The reader's suggestion is trusted only when it is a quarter turn. Any
                        // other value falls back to RotationFor, which gives 90 for Landscape and
                        // 270 for ReverseLandscape.
                        var rotation = pageOrientation.SuggestedPdfRotateDegrees is 90 or 270
                            ? pageOrientation.SuggestedPdfRotateDegrees
                            : RotationFor(pageOrientation.Orientation);

                        rotations[index] = rotation;
                    }

                    // A crop request is recorded for every page with usable bounds, whether or not
                    // that page is also rotated.
                    if (pageOrientation.LogicalPageBounds is not null &&
                        pageOrientation.Width > 0 &&
                        pageOrientation.Height > 0)
                    {
                        // OXPS logical page coordinates are top-left based with width/height in WPF units.
                        // PDF MediaBox/CropBox are bottom-left based in PDF user-space points. The actual
                        // conversion is deferred until we know the MediaBox that Windows.Data.Pdf exposed
                        // after checking for a page-level /Rotate wrapper.
                        logicalPageCrops[index] = new LogicalPageCropRequest(
                            pageOrientation.Width,
                            pageOrientation.Height,
                            pageOrientation.LogicalPageBounds);
                    }
                }

                // This stays false when page counts disagreed, because the counting loop never
                // ran.
                hasKnownOrientationPage = knownOrientationPageCount > 0;
                if (rotations.Count > 0)
                {
                    AddMode(modes, "per-page OXPS orientation/content transform");
                }

                if (logicalPageCrops.Count > 0)
                {
                    AddMode(logicalPageCropModes, "per-page OXPS logical page region");
                }
            }
            else if (oxpsOrientationResult.Pages.Count > 0)
            {
                // A count mismatch disables the PrintTicket fallback, because the job clearly
                // holds pages whose orientation could not be paired.
                orientationReadersAgreeWithPageCount = false;
            }
        }

        // A converted PDF page with a portrait page size can hold quarter-turned
        // content under a leading page-level transform. Record the matching
        // /Rotate for such pages.
        if (sourceFormat == PdlFormat.Oxps)
        {
            // The content check runs even when the OXPS page count disagreed, because it only
            // needs the PDF itself.
            var contentRotations = DetectPdfPageContentRotations(
                originalPdfBytes,
                pageLayouts,
                out var contentDetectionMessage);

            foreach (var contentRotation in contentRotations)
            {
                // Repeats the portrait and range checks on the detector's keys, so an index
                // outside the measured pages cannot be written.
                if (contentRotation.Key < 0 ||
                    contentRotation.Key >= pageLayouts.Count ||
                    !pageLayouts[contentRotation.Key].IsPortrait)
                {
                    continue;
                }

                // Written after the OXPS pass, so a rotation found in the content stream replaces
                // the OXPS-derived value for the same page.
                rotations[contentRotation.Key] = contentRotation.Value;
            }

            if (contentRotations.Count > 0)
            {
                AddMode(modes, "per-page converted PDF content transform");
            }
        }

        // The PrintTicket fallback is deliberately restricted to simple one-page
        // portrait-to-landscape jobs. It does not apply when the OXPS page count
        // disagreed with the PDF or when another normalization was found.
        if (orientationReadersAgreeWithPageCount &&
            !hasKnownOrientationPage &&
            rotations.Count == 0 &&
            LooksLikeLandscapeTicket(metadata.PrintTicketOrientation) &&
            pageLayouts.Count == 1 &&
            pageLayouts[0].IsPortrait)
        {
            // Only ever yields 90 or 270, because the guard above already required a Landscape or
            // ReverseLandscape ticket.
            rotations[0] = RotationFor(ParseOrientation(metadata.PrintTicketOrientation));
            AddMode(modes, "single-page job PrintTicket fallback");
        }

        // Modes keep the order they were added in and are joined with " + "; the string is empty
        // when no mode was recorded.
        var mode = string.Join(" + ", modes);
        var logicalPageCropMode = string.Join(" + ", logicalPageCropModes);

        if (rotations.Count == 0 && logicalPageCrops.Count == 0)
        {
            // The message depends on whether any OXPS page reported a known orientation, portrait
            // included.
            var noSignalMessage = hasKnownOrientationPage
                ? "No landscape-to-portrait mismatch, page-level rotated-content wrapper, or reliable logical page region was found."
                : "No reliable orientation or logical page-region signal was found.";

            return new PdfOrientationNormalizationResult
            {
                Message = noSignalMessage,
                Mode = mode,
                LogicalPageCropMode = logicalPageCropMode
            };
        }

        // The suffix names the change that caused the backup. A crop-only job gets the
        // logical-page-crop name, and an earlier backup with the same name is overwritten.
        var backupSuffix = rotations.Count > 0
            ? ".before-orientation-normalize.pdf"
            : ".before-logical-page-crop.pdf";
        var backupPath = pdfPath + backupSuffix;
        // The copy is taken before the rewrite and deleted again when nothing ends up being
        // applied, so a backup is left behind only when the PDF actually changes.
        File.Copy(pdfPath, backupPath, overwrite: true);

        var normalizedPdf = TryRewritePdfPages(
            originalPdfBytes,
            rotations,
            logicalPageCrops,
            pageLayouts,
            out var appliedPageIndexes,
            out var appliedLogicalPageCropIndexes,
            out var message);

        // A null result or empty applied lists both mean no page dictionary changed, so the
        // original file is kept as it is.
        if (normalizedPdf is null || (appliedPageIndexes.Count == 0 && appliedLogicalPageCropIndexes.Count == 0))
        {
            TryDelete(backupPath);
            return new PdfOrientationNormalizationResult
            {
                Message = message,
                Mode = mode,
                LogicalPageCropMode = logicalPageCropMode
            };
        }

        // The file is replaced before the result is built, so a failed move surfaces as an
        // exception from this method.
        await ReplacePdfContentsAsync(pdfPath, normalizedPdf);
        // Collects the distinct rotations that were actually written. For example, pages turned by
        // 90 and 270 give two values, and the result then reports 0.
        var rotateDegrees = rotations
            .Where(p => appliedPageIndexes.Contains(p.Key))
            .Select(p => p.Value)
            .Distinct()
            .ToArray();

        // A single shared rotation is reported as is; mixed rotations are reported as 0.
        var rotateForResult = rotateDegrees.Length == 1 ? rotateDegrees[0] : 0;
        var appliedParts = new List<string>();
        if (appliedPageIndexes.Count > 0)
        {
            // Page numbers in messages are 1-based, so index 0 is reported as page 1.
            var indexList = string.Join(", ", appliedPageIndexes.Select(i => (i + 1).ToString(CultureInfo.InvariantCulture)));
            appliedParts.Add($"corrected orientation on page(s) {indexList} using {mode}");
        }

        if (appliedLogicalPageCropIndexes.Count > 0)
        {
            var indexList = string.Join(", ", appliedLogicalPageCropIndexes.Select(i => (i + 1).ToString(CultureInfo.InvariantCulture)));
            appliedParts.Add($"cropped page(s) {indexList} to the OXPS logical page region");
        }

        return new PdfOrientationNormalizationResult
        {
            Applied = true,
            OrientationApplied = appliedPageIndexes.Count > 0,
            LogicalPageCropApplied = appliedLogicalPageCropIndexes.Count > 0,
            RotateDegrees = rotateForResult,
            PageIndexes = appliedPageIndexes,
            LogicalPageCropPageIndexes = appliedLogicalPageCropIndexes,
            Mode = mode,
            LogicalPageCropMode = logicalPageCropMode,
            Message = $"PDF page normalization {string.Join(" and ", appliedParts)}. Original was saved as {Path.GetFileName(backupPath)}. {message}"
        };
    }

    /// <summary>
    /// Copies the bytes into an in-memory WinRT stream, loads it with Windows.Data.Pdf, and records
    /// each page's Size. Any exception, including a failed load, turns into null.
    /// </summary>
    private static async Task<IReadOnlyList<PdfPageLayout>?> ReadPdfPageLayoutsAsync(
        byte[] pdfBytes,
        Action<int, int>? progress)
    {
        try
        {
            using var memoryStream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(memoryStream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(pdfBytes);
                await writer.StoreAsync();
                // Detaching keeps the writer's disposal from closing the memory stream that the
                // loader reads next.
                writer.DetachStream();
            }

            // Rewinds so the loader reads the document from its first byte.
            memoryStream.Seek(0);
            var pdfDocument = await PdfDocument.LoadFromStreamAsync(memoryStream);
            // A page count above int.MaxValue throws here; the catch below turns that into null.
            var pageCount = checked((int)pdfDocument.PageCount);
            var layouts = new List<PdfPageLayout>(pageCount);
            progress?.Invoke(0, pageCount);

            for (uint pageIndex = 0; pageIndex < pdfDocument.PageCount; pageIndex++)
            {
                // Each page is disposed right after its size is read, so only one page object is
                // open at a time.
                using var page = pdfDocument.GetPage(pageIndex);
                layouts.Add(new PdfPageLayout(page.Size.Width, page.Size.Height));
                progress?.Invoke(checked((int)pageIndex + 1), pageCount);
            }

            return layouts;
        }
        catch (Exception)
        {
            return null;
        }
    }


    /// <summary>
    /// Writes the new bytes next to the target and moves them over it, so the target is never left
    /// half written.
    /// </summary>
    private static async Task ReplacePdfContentsAsync(string pdfPath, byte[] normalizedPdf)
    {
        // Write the normalized PDF into the same directory first, then replace the
        // original with a small bounded retry for transient file locks.
        var directory = Path.GetDirectoryName(pdfPath);
        // A bare file name yields no directory, so the temporary file goes to the current
        // directory, which is where that relative name resolves.
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Environment.CurrentDirectory;
        }

        // The leading dot and GUID give a name that is unique per call and cannot collide with the
        // target.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(pdfPath)}.{Guid.NewGuid():N}.normalize.tmp");

        try
        {
            await File.WriteAllBytesAsync(temporaryPath, normalizedPdf);

            // Attempts 1 to 4 wait 50, 100, 150 and 200 ms after an IOException; the fifth failure
            // is not caught and propagates to the caller.
            const int maxAttempts = 5;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    File.Move(temporaryPath, pdfPath, overwrite: true);
                    return;
                }
                catch (IOException) when (attempt < maxAttempts)
                {
                    // Another component may have briefly opened this file.
                    await Task.Delay(50 * attempt);
                }
            }
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this only cleans up
            // after a failed write or move.
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// Returns page index to 90 or 270 for portrait pages whose first content stream that yields a
    /// result opens with a quarter-turn whole-page cm. Inspection is skipped entirely, with an
    /// explanatory message, when the page tree and Windows.Data.Pdf disagree on the page count.
    /// </summary>
    private static IReadOnlyDictionary<int, int> DetectPdfPageContentRotations(
        byte[] pdfBytes,
        IReadOnlyList<PdfPageLayout> pageLayouts,
        out string message)
    {
        var rotations = new Dictionary<int, int>();
        // Latin-1 maps each byte to exactly one char, so character offsets in this text equal byte
        // offsets in pdfBytes.
        var pdfText = Encoding.Latin1.GetString(pdfBytes);
        var objects = ParsePdfObjects(pdfText);
        if (objects.Count == 0)
        {
            message = "Converted PDF content-transform inspection found no indirect objects.";
            return rotations;
        }

        // Incremental updates append newer definitions of an object later in the file, so the
        // definition with the highest start offset wins for each object number.
        var objectMap = objects
            .GroupBy(o => o.Number)
            .Select(g => g.OrderBy(o => o.Start).Last())
            .ToDictionary(o => (o.Number, o.Generation));
        var pageObjects = FindPageObjectsInOrder(pdfText, objectMap);

        // Results are keyed by page index, so they are only meaningful when both page lists have
        // the same length.
        if (pageObjects.Count != pageLayouts.Count)
        {
            message =
                $"Converted PDF content-transform inspection was skipped because the page tree exposed " +
                $"{pageObjects.Count} page(s), but Windows.Data.Pdf exposed {pageLayouts.Count}.";
            return rotations;
        }

        for (var index = 0; index < pageObjects.Count; index++)
        {
            // Only pages with a portrait page size receive a page-level content check.
            if (!pageLayouts[index].IsPortrait)
            {
                continue;
            }

            // Streams are checked in /Contents order. References missing from the map, and streams
            // that cannot be decoded, are skipped, and the first quarter turn found ends the
            // search for that page.
            foreach (var reference in ReadContentsReferences(pageObjects[index].Text))
            {
                if (!objectMap.TryGetValue(reference, out var contentObject))
                {
                    continue;
                }

                var decodedContent = TryDecodePdfStream(pdfBytes, contentObject);
                if (decodedContent is null || decodedContent.Length == 0)
                {
                    continue;
                }

                var rotation = DetectLeadingPageRotation(decodedContent, pageLayouts[index]);
                if (rotation is 90 or 270)
                {
                    rotations[index] = rotation;
                    break;
                }
            }
        }

        message = rotations.Count == 0
            ? "Converted PDF content-transform inspection found no page-level quarter-turn wrappers."
            : $"Converted PDF content-transform inspection found {rotations.Count} page-level quarter-turn wrapper(s).";

        return rotations;
    }

    /// <summary>
    /// An array form takes priority and returns its references, possibly none, without looking for
    /// a single reference. A direct, non-reference /Contents value yields an empty list.
    /// </summary>
    private static IReadOnlyList<(int Number, int Generation)> ReadContentsReferences(string pageObjectText)
    {
        var references = new List<(int Number, int Generation)>();
        var arrayMatch = ContentsArrayRegex.Match(pageObjectText);
        if (arrayMatch.Success)
        {
            foreach (Match reference in IndirectReferenceRegex.Matches(arrayMatch.Groups[1].Value))
            {
                references.Add((
                    int.Parse(reference.Groups[1].Value, CultureInfo.InvariantCulture),
                    int.Parse(reference.Groups[2].Value, CultureInfo.InvariantCulture)));
            }

            return references;
        }

        var referenceMatch = ContentsReferenceRegex.Match(pageObjectText);
        if (referenceMatch.Success)
        {
            references.Add((
                int.Parse(referenceMatch.Groups[1].Value, CultureInfo.InvariantCulture),
                int.Parse(referenceMatch.Groups[2].Value, CultureInfo.InvariantCulture)));
        }

        return references;
    }

    /// <summary>
    /// Extracts and, when needed, inflates the stream data of one object. It returns null for
    /// anything it cannot locate or decode, so callers simply skip that stream.
    /// </summary>
    private static byte[]? TryDecodePdfStream(byte[] pdfBytes, PdfObject obj)
    {
        var streamMatch = StreamStartRegex.Match(obj.Text);
        if (!streamMatch.Success)
        {
            return null;
        }

        // Only the text before the "stream" keyword is searched for /Length and /Filter.
        var dictionaryText = obj.Text[..streamMatch.Index];
        var localDataStart = streamMatch.Index + streamMatch.Length;
        // Because of the Latin-1 mapping, the object's start plus a local char index is the
        // absolute byte position of the data.
        var dataStart = obj.Start + localDataStart;
        if (dataStart < 0 || dataStart >= pdfBytes.Length)
        {
            return null;
        }

        int length;
        var declaredLength = StreamLengthRegex.Match(dictionaryText);
        // NumberStyles.None rejects signs and surrounding spaces, so only a plain digit run counts
        // as a declared length.
        if (declaredLength.Success && int.TryParse(declaredLength.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedLength))
        {
            length = parsedLength;
        }
        else
        {
            // /Length is indirect or missing: measure up to the first endstream token.
            var endStream = obj.Text.IndexOf("endstream", localDataStart, StringComparison.Ordinal);
            if (endStream < 0)
            {
                return null;
            }

            // The EOL before "endstream" is not part of the data. For example, "abc\r\nendstream"
            // measures 5 chars and is trimmed to 3.
            length = endStream - localDataStart;
            while (length > 0 && obj.Text[localDataStart + length - 1] is '\r' or '\n')
            {
                length--;
            }
        }

        // A zero length or one running past the end of the file gives no data rather than a
        // partial copy.
        if (length <= 0 || dataStart + length > pdfBytes.Length)
        {
            return null;
        }

        var rawData = new byte[length];
        Buffer.BlockCopy(pdfBytes, dataStart, rawData, 0, length);

        var hasFilter = dictionaryText.Contains("/Filter", StringComparison.Ordinal);
        // Besides the full filter name, the abbreviated /Fl name counts when it is followed by
        // whitespace, "]", "/" or ">".
        var hasFlate = dictionaryText.Contains("/FlateDecode", StringComparison.Ordinal) ||
                       Regex.IsMatch(dictionaryText, @"/Fl(?:\s|\]|/|>)");

        // With no filter at all, the raw bytes are already the content.
        if (!hasFilter)
        {
            return rawData;
        }

        // Any filter other than Flate cannot be decoded here, so the stream is skipped.
        if (!hasFlate)
        {
            return null;
        }

        try
        {
            using var compressed = new MemoryStream(rawData, false);
            // ZLibStream expects the two-byte zlib header; data without it throws
            // InvalidDataException and reaches the raw deflate attempt.
            using var zlib = new ZLibStream(compressed, CompressionMode.Decompress);
            using var decoded = new MemoryStream();
            zlib.CopyTo(decoded);
            return decoded.ToArray();
        }
        catch (InvalidDataException)
        {
            // Some producers emit raw deflate despite /FlateDecode. Keep this as a fallback.
            try
            {
                using var compressed = new MemoryStream(rawData, false);
                using var deflate = new DeflateStream(compressed, CompressionMode.Decompress);
                using var decoded = new MemoryStream();
                deflate.CopyTo(decoded);
                return decoded.ToArray();
            }
            catch
            {
                return null;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the leading tokens of a content stream, collecting numeric operands and counting q, Q
    /// and cm operators. It returns the /Rotate value for the first quarter-turn, whole-page cm
    /// among the first four cm operators, and 0 once anything else appears.
    /// </summary>
    private static int DetectLeadingPageRotation(byte[] decodedContent, PdfPageLayout pageLayout)
    {
        // Only the first 8192 bytes are read, so a wrapper that begins later is not seen.
        var probeLength = Math.Min(decodedContent.Length, 8192);
        var content = Encoding.Latin1.GetString(decodedContent, 0, probeLength);
        var position = 0;
        var numberRun = new List<double>(8);
        var cmOperators = 0;

        // Only q, Q and cm advance tokenIndex. Numbers do not, and the loop still ends because
        // each token consumes text and the reader returns false at the end.
        for (var tokenIndex = 0; tokenIndex < 16;)
        {
            if (!TryReadPdfToken(content, ref position, out var token))
            {
                break;
            }

            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                numberRun.Add(number);
                // Only the last 16 numbers are kept, which is more than the six a cm needs.
                if (numberRun.Count > 16)
                {
                    numberRun.RemoveAt(0);
                }

                continue;
            }

            switch (token)
            {
                case "q":
                case "Q":
                    // State operators can wrap an unrelated numeric operand run.
                    // Do not carry that run across a push/pop boundary.
                    numberRun.Clear();
                    tokenIndex++;
                    continue;

                case "cm":
                    tokenIndex++;
                    cmOperators++;
                    // The last six numbers are a b c d e f. For example, "0 1 -1 0 612 0 cm" on a
                    // 612 x 792 page gives b=1, c=-1, which reads as 270; the translation 612 is
                    // at least 0.70 x 792 = 554.4, so 270 is returned.
                    if (numberRun.Count >= 6)
                    {
                        var offset = numberRun.Count - 6;
                        var matrix = new PdfMatrix(
                            numberRun[offset],
                            numberRun[offset + 1],
                            numberRun[offset + 2],
                            numberRun[offset + 3],
                            numberRun[offset + 4],
                            numberRun[offset + 5]);

                        // Only the first four cm operators can qualify.
                        if (cmOperators <= 4 &&
                            TryGetQuarterTurnRotation(matrix, out var rotation) &&
                            LooksLikeWholePdfPageTransform(matrix, pageLayout))
                        {
                            return rotation;
                        }
                    }

                    // Operands are consumed by the cm whether or not it matched. A cm with fewer
                    // than six numbers before it is simply counted.
                    numberRun.Clear();
                    break;

                default:
                    // The first real page operator means we have passed the leading
                    // coordinate-system wrapper, if one existed.
                    return 0;
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns the next bare token after skipping whitespace, NUL and % comments. It returns false
    /// at the end of the text or at the start of a string, hex string or dictionary, array or
    /// brace.
    /// </summary>
    private static bool TryReadPdfToken(string text, ref int position, out string token)
    {
        token = string.Empty;

        while (position < text.Length)
        {
            var ch = text[position];
            if (char.IsWhiteSpace(ch) || ch == '\0')
            {
                position++;
                continue;
            }

            if (ch == '%')
            {
                // A comment runs up to, but not including, the next CR or LF; the outer loop then
                // skips that line break as whitespace.
                while (position < text.Length && text[position] is not '\r' and not '\n')
                {
                    position++;
                }

                continue;
            }

            break;
        }

        if (position >= text.Length)
        {
            return false;
        }

        var first = text[position];
        if (first is '(' or '<' or '[' or '{')
        {
            // For this content-stack detector, any string/dictionary/array before
            // the first transform is not part of a simple whole-page coordinate
            // wrapper. Stop rather than risk scanning too far into a complex stream.
            return false;
        }

        var start = position;
        while (position < text.Length && !IsPdfTokenDelimiter(text[position]))
        {
            position++;
        }

        // A lone delimiter such as "/", ")" or "]" becomes a one-char token, which guarantees
        // progress. A name like "/F1" therefore reads as "/" and then "F1", and "/" ends detection
        // as an ordinary operator.
        if (position == start)
        {
            position++;
            token = first.ToString();
            return true;
        }

        token = text[start..position];
        return true;
    }

    /// <summary>
    /// Lists the PDF whitespace and delimiter characters; NUL is handled with whitespace.
    /// </summary>
    private static bool IsPdfTokenDelimiter(char value)
    {
        return char.IsWhiteSpace(value)
            || value == '\0'
            || value is '%' or '(' or ')' or '/' or '<' or '>' or '[' or ']' or '{' or '}';
    }

    /// <summary>
    /// Accepts a matrix that is close to a pure 90 degree turn with equal scale. For example, b=-1,
    /// c=1 gives 90 and b=1, c=-1 gives 270, while b=1, c=1 (a mirror) fails the sign test.
    /// </summary>
    private static bool TryGetQuarterTurnRotation(PdfMatrix matrix, out int rotation)
    {
        rotation = 0;

        // A turn needs a non-trivial b or c; below 0.02 the matrix is treated as degenerate.
        var linearScale = Math.Max(Math.Abs(matrix.B), Math.Abs(matrix.C));
        if (linearScale < 0.02)
        {
            return false;
        }

        // The tolerance is 5% of the scale with a floor of 0.02. For example, a scale of 0.24 gets
        // 0.02 and a scale of 2 gets 0.1.
        var tolerance = Math.Max(0.02, linearScale * 0.05);

        // A +/-90 degree linear transform has no X or Y scale. Mirrors have the
        // same shape but opposite linear signs, so exclude them explicitly.
        if (Math.Abs(matrix.A) > tolerance || Math.Abs(matrix.D) > tolerance)
        {
            return false;
        }

        if (matrix.B * matrix.C >= 0)
        {
            return false;
        }

        // |b| and |c| must agree within 10% of the larger. For example, b=1, c=-0.85 differs by
        // 0.15 and is rejected.
        if (Math.Abs(Math.Abs(matrix.B) - Math.Abs(matrix.C)) > linearScale * 0.10)
        {
            return false;
        }

        // PDF /Rotate is clockwise. The positive counterclockwise rotation below
        // is represented as /Rotate 270, and the negative one as /Rotate 90.
        if (matrix.B < 0 && matrix.C > 0)
        {
            rotation = 90;
            return true;
        }

        if (matrix.B > 0 && matrix.C < 0)
        {
            rotation = 270;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Treats the cm as a whole-page wrapper only when its translation is at least 70% of the
    /// page's longer side. For example, 792 on a 612 x 792 page passes, 300 does not, and a page
    /// with no measured size passes.
    /// </summary>
    private static bool LooksLikeWholePdfPageTransform(PdfMatrix matrix, PdfPageLayout pageLayout)
    {
        var pageSpan = Math.Max(pageLayout.Width, pageLayout.Height);
        var translation = Math.Max(Math.Abs(matrix.E), Math.Abs(matrix.F));
        return pageSpan <= 0 || translation >= pageSpan * 0.70;
    }

    /// <summary>
    /// Keeps each mode once, in the order it was first added.
    /// </summary>
    private static void AddMode(ICollection<string> modes, string mode)
    {
        if (!modes.Contains(mode))
        {
            modes.Add(mode);
        }
    }

    private static bool LooksLikeLandscapeTicket(string orientation)
    {
        var parsed = ParseOrientation(orientation);
        return IsLandscape(parsed);
    }

    /// <summary>
    /// Uses case-insensitive substring tests. The Reverse forms are tested first because
    /// "ReverseLandscape" also contains "Landscape" and would otherwise read as Landscape.
    /// </summary>
    private static PageOrientationKind ParseOrientation(string orientation)
    {
        if (string.IsNullOrWhiteSpace(orientation))
        {
            return PageOrientationKind.Unknown;
        }

        if (orientation.Contains("ReverseLandscape", StringComparison.OrdinalIgnoreCase))
        {
            return PageOrientationKind.ReverseLandscape;
        }

        if (orientation.Contains("Landscape", StringComparison.OrdinalIgnoreCase))
        {
            return PageOrientationKind.Landscape;
        }

        if (orientation.Contains("ReversePortrait", StringComparison.OrdinalIgnoreCase))
        {
            return PageOrientationKind.ReversePortrait;
        }

        if (orientation.Contains("Portrait", StringComparison.OrdinalIgnoreCase))
        {
            return PageOrientationKind.Portrait;
        }

        return PageOrientationKind.Unknown;
    }

    private static bool IsLandscape(PageOrientationKind orientation)
    {
        return orientation is PageOrientationKind.Landscape or PageOrientationKind.ReverseLandscape;
    }

    /// <summary>
    /// NormalizeRotate(90) is always 90, so this returns 270 for ReverseLandscape and 90 for every
    /// other value, including Portrait and Unknown.
    /// </summary>
    private static int RotationFor(PageOrientationKind orientation)
    {
        // The desired PDF is portrait. Rotate landscape content into that portrait page.
        // For a counterclockwise source orientation, clockwise 270 lands it correctly.
        var baseRotation = NormalizeRotate(90);
        return orientation == PageOrientationKind.ReverseLandscape
            ? NormalizeRotate(baseRotation == 90 ? 270 : baseRotation)
            : baseRotation;
    }

    /// <summary>
    /// Maps any angle into 1..359, sending multiples of 360 to 90. For example, -90 gives 270 and
    /// 360 gives 90, unlike NormalizeAngle, which keeps 0.
    /// </summary>
    private static int NormalizeRotate(int degrees)
    {
        var normalized = degrees % 360;
        if (normalized < 0)
        {
            normalized += 360;
        }

        return normalized != 0 ? normalized : 90;
    }

    /// <summary>
    /// Applies the requested rotations and crops to the page dictionaries and rebuilds a complete
    /// PDF from the latest object definitions. On any stage that cannot proceed it returns null
    /// with a message, leaving the out lists empty.
    /// </summary>
    private static byte[]? TryRewritePdfPages(
        byte[] bytes,
        IReadOnlyDictionary<int, int> pageRotations,
        IReadOnlyDictionary<int, LogicalPageCropRequest> logicalPageCrops,
        IReadOnlyList<PdfPageLayout> pageLayouts,
        out IReadOnlyList<int> appliedPageIndexes,
        out IReadOnlyList<int> appliedLogicalPageCropIndexes,
        out string message)
    {
        appliedPageIndexes = Array.Empty<int>();
        appliedLogicalPageCropIndexes = Array.Empty<int>();
        message = string.Empty;
        // Indexes from both requests are merged and sorted, so the last element is the highest
        // page that must be found.
        var requestedPageIndexes = pageRotations.Keys
            .Concat(logicalPageCrops.Keys)
            .Distinct()
            .OrderBy(index => index)
            .ToArray();

        if (requestedPageIndexes.Length == 0)
        {
            message = "No PDF page update was requested.";
            return null;
        }

        var pdfText = Encoding.Latin1.GetString(bytes);
        var objects = ParsePdfObjects(pdfText);
        if (objects.Count == 0)
        {
            message = "No complete PDF indirect objects were found.";
            return null;
        }

        var latestObjects = objects
            .GroupBy(o => o.Number)
            .Select(g => g.OrderBy(o => o.Start).Last())
            .ToList();

        var objectMap = latestObjects.ToDictionary(o => (o.Number, o.Generation));
        // This only requires enough page dictionaries to reach the highest requested index; it
        // does not compare against the measured page count.
        var pageObjects = FindPageObjectsInOrder(pdfText, objectMap);
        var maxRequestedPage = requestedPageIndexes[^1];
        if (pageObjects.Count <= maxRequestedPage)
        {
            message = $"PDF page dictionaries could not be mapped reliably. Found {pageObjects.Count}, needed at least {maxRequestedPage + 1}.";
            return null;
        }

        var replacementByObject = new Dictionary<(int Number, int Generation), string>();
        var changedPageIndexes = new List<int>();
        var changedLogicalPageCropIndexes = new List<int>();
        foreach (var pageIndex in requestedPageIndexes)
        {
            if (pageIndex < 0 || pageIndex >= pageObjects.Count)
            {
                continue;
            }

            var pageObject = pageObjects[pageIndex];
            var updatedPageObject = pageObject.Text;

            // The crop pass needs the effective display rotation, including this
            // page's original PDF /Rotate and the OXPS orientation delta that this
            // call may add. Keep that value separately from the rewritten dictionary.
            var originalRotate = ReadPageRotation(updatedPageObject);
            var effectiveRotationForCrop = originalRotate;

            if (pageRotations.TryGetValue(pageIndex, out var deltaRotation))
            {
                var rotatedPageObject = AddPageRotation(updatedPageObject, deltaRotation);
                // The angle the viewer will show after the edit. For example, an original /Rotate
                // 90 plus a delta of 270 gives 0.
                effectiveRotationForCrop = NormalizeAngle(originalRotate + deltaRotation);

                // A page is reported as rotated only when its dictionary text actually changed.
                if (!string.Equals(rotatedPageObject, updatedPageObject, StringComparison.Ordinal))
                {
                    updatedPageObject = rotatedPageObject;
                    changedPageIndexes.Add(pageIndex);
                }
            }

            if (logicalPageCrops.TryGetValue(pageIndex, out var cropRequest))
            {
                // Use the page's MediaBox. When the page has none, the measured
                // page size from Windows.Data.Pdf is used as a fallback.
                var mediaBoxAvailable = true;
                PdfBox mediaBox;
                // A direct MediaBox array on the page dictionary is used first.
                if (TryReadPdfBox(updatedPageObject, MediaBoxRegex, out mediaBox))
                {
                }
                else if (AnyMediaBoxRegex.IsMatch(updatedPageObject))
                {
                    // A MediaBox key in a form the strict regex cannot read, such as an indirect
                    // reference, disables the crop for this page.
                    mediaBoxAvailable = false;
                }
                else if (pageIndex < pageLayouts.Count)
                {
                    // When the page dictionary has no MediaBox key, a box at origin 0,0 with the
                    // measured page size is used instead.
                    mediaBox = new PdfBox(0, 0, pageLayouts[pageIndex].Width, pageLayouts[pageIndex].Height);
                }
                else
                {
                    mediaBoxAvailable = false;
                }

                // An unreadable CropBox, BleedBox, TrimBox or ArtBox also disables the crop,
                // because those boxes would be rewritten below.
                if (HasUnsupportedPageBoxRepresentation(updatedPageObject))
                {
                    mediaBoxAvailable = false;
                }

                PdfBox cropBox;
                // All checks must pass. The size test matters most for the fallback box, because a
                // parsed MediaBox was already required to have a positive size.
                if (mediaBoxAvailable &&
                    mediaBox.Width > 0 &&
                    mediaBox.Height > 0 &&
                    TryMapLogicalPageBoundsToPdfBox(cropRequest, mediaBox, effectiveRotationForCrop, out cropBox) &&
                    IsMeaningfulCrop(cropBox, mediaBox))
                {
                    var croppedPageObject = AddOrReplacePageBoxes(updatedPageObject, cropBox);
                    if (!string.Equals(croppedPageObject, updatedPageObject, StringComparison.Ordinal))
                    {
                        updatedPageObject = croppedPageObject;
                        changedLogicalPageCropIndexes.Add(pageIndex);
                    }
                }
            }

            // Rotation and crop edits to one page end up in a single replacement text keyed by
            // that page's object.
            if (!string.Equals(updatedPageObject, pageObject.Text, StringComparison.Ordinal))
            {
                replacementByObject[(pageObject.Number, pageObject.Generation)] = updatedPageObject;
            }
        }

        if (replacementByObject.Count == 0)
        {
            message = "No PDF page dictionary required an update.";
            return null;
        }

        // Every latest object is written out again, changed or not, ordered by number and then
        // generation.
        var allObjects = latestObjects
            .OrderBy(o => o.Number)
            .ThenBy(o => o.Generation)
            .Select(o => new
            {
                o.Number,
                o.Generation,
                Text = replacementByObject.TryGetValue((o.Number, o.Generation), out var replacement)
                    ? replacement
                    : o.Text
            })
            .Select(o => new
            {
                o.Number,
                o.Generation,
                Data = Encoding.Latin1.GetBytes(o.Text)
            })
            .ToList();

        // The first line is kept as the header only when it starts with "%PDF-"; otherwise a fixed
        // 1.7 header is written.
        var firstEol = pdfText.IndexOf('\n');
        var header = firstEol > 0 ? pdfText[..(firstEol + 1)] : "%PDF-1.7\n";
        if (!header.StartsWith("%PDF-", StringComparison.Ordinal))
        {
            header = "%PDF-1.7\n";
        }

        // Cross-reference-stream files have no "trailer" keyword, so they cannot be rebuilt here.
        var trailerDictionary = TryExtractTrailerDictionary(pdfText);
        if (trailerDictionary is null)
        {
            message = "PDF trailer dictionary was not found.";
            return null;
        }

        // The xref covers object numbers 0 through the highest one in use. For example, objects 1
        // to 12 give a /Size of 13.
        var size = allObjects.Max(o => o.Number) + 1;
        trailerDictionary = RewriteTrailerSizeAndRemoveIncrementalKeys(trailerDictionary, size);

        using var output = new MemoryStream();
        WriteAscii(output, header);
        // This comment line is part of every rewritten file, directly after the header.
        WriteAscii(output, "% PelsaTra per-page PDF orientation and logical-page normalization\n");

        var offsets = new Dictionary<int, long>();
        var generations = new Dictionary<int, int>();

        foreach (var obj in allObjects)
        {
            // The offset is the byte position in the new file where the object header starts,
            // which is what the xref entry must point to.
            offsets[obj.Number] = output.Position;
            generations[obj.Number] = obj.Generation;
            output.Write(obj.Data, 0, obj.Data.Length);
            WriteAscii(output, "\n");
        }

        var xrefOffset = output.Position;
        // One subsection starting at 0. Object 0 is the head of the free list with generation
        // 65535, and every entry is exactly 20 bytes long.
        WriteAscii(output, $"xref\n0 {size}\n");
        WriteAscii(output, "0000000000 65535 f \n");

        for (var objectNumber = 1; objectNumber < size; objectNumber++)
        {
            if (offsets.TryGetValue(objectNumber, out var offset))
            {
                WriteAscii(output, $"{offset:0000000000} {generations[objectNumber]:00000} n \n");
            }
            else
            {
                // Object numbers with no surviving definition are listed as free entries.
                WriteAscii(output, "0000000000 65535 f \n");
            }
        }

        // The trailer keeps the original's other keys, such as /Root, with /Size updated and
        // incremental-update links removed.
        WriteAscii(output, "trailer\n");
        WriteAscii(output, trailerDictionary);
        WriteAscii(output, "\nstartxref\n");
        // startxref holds the byte offset of the "xref" keyword recorded just before the table was
        // written.
        WriteAscii(output, xrefOffset.ToString(CultureInfo.InvariantCulture));
        WriteAscii(output, "\n%%EOF\n");
        appliedPageIndexes = changedPageIndexes;
        appliedLogicalPageCropIndexes = changedLogicalPageCropIndexes;
        message = $"Rebuilt PDF and updated {replacementByObject.Count} page dictionary object(s).";
        return output.ToArray();
    }

    /// <summary>
    /// A missing or unparseable /Rotate counts as 0; any other value is brought into 0..359, so -90
    /// reads as 270.
    /// </summary>
    private static int ReadPageRotation(string pageObjectText)
    {
        var rotateMatch = RotateRegex.Match(pageObjectText);
        if (!rotateMatch.Success || !int.TryParse(
                rotateMatch.Groups[1].Value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var currentRotate))
        {
            return 0;
        }

        return NormalizeAngle(currentRotate);
    }

    /// <summary>
    /// Reads the four numbers as left, bottom, right, top in the order written. Reversed corners
    /// such as [612 792 0 0] give a negative size and return false.
    /// </summary>
    private static bool TryReadPdfBox(string pageObjectText, Regex regex, out PdfBox box)
    {
        box = default;
        var match = regex.Match(pageObjectText);
        if (!match.Success)
        {
            return false;
        }

        var values = new double[4];
        for (var i = 0; i < values.Length; i++)
        {
            if (!double.TryParse(match.Groups[i + 1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
            {
                return false;
            }
        }

        box = new PdfBox(values[0], values[1], values[2], values[3]);
        return box.Width > 0 && box.Height > 0;
    }

    /// <summary>
    /// Turns top-left OXPS bounds into a bottom-left PDF box inside the MediaBox. For example, an
    /// 816 x 1056 OXPS page with bounds right 816 and bottom 528, at rotation 0 with a MediaBox of
    /// [0 0 612 792], gives fractions 0..1 across and 0.5..1 up, so the box is [0 396 612 792].
    /// </summary>
    private static bool TryMapLogicalPageBoundsToPdfBox(
        LogicalPageCropRequest request,
        PdfBox mediaBox,
        int effectiveRotation,
        out PdfBox cropBox)
    {
        cropBox = default;
        if (request.SourcePageWidth <= 0 ||
            request.SourcePageHeight <= 0 ||
            mediaBox.Width <= 0 ||
            mediaBox.Height <= 0)
        {
            return false;
        }

        // The OXPS bounds are top-left normalized to their OXPS page. Express the
        // source rectangle as displayed X/Y fractions first, then map that
        // displayed rectangle through the PDF page rotation.
        var oxpsLeftFraction = Clamp01(request.Bounds.X / request.SourcePageWidth);
        var oxpsTopFraction = Clamp01(request.Bounds.Y / request.SourcePageHeight);
        var oxpsRightFraction = Clamp01(request.Bounds.Right / request.SourcePageWidth);
        var oxpsBottomFraction = Clamp01(request.Bounds.Bottom / request.SourcePageHeight);

        // Clamping can collapse the rectangle. For example, bounds lying entirely right of the
        // page clamp both sides to 1, and the request is rejected.
        if (oxpsRightFraction <= oxpsLeftFraction || oxpsBottomFraction <= oxpsTopFraction)
        {
            return false;
        }

        double cropLeftFraction;
        double cropBottomFraction;
        double cropRightFraction;
        double cropTopFraction;

        switch (NormalizeAngle(effectiveRotation))
        {
            case 0:
                // PDF /Rotate 0: displayed X maps directly to PDF X, and displayed Y must be flipped.
                cropLeftFraction = oxpsLeftFraction;
                cropRightFraction = oxpsRightFraction;
                cropBottomFraction = 1.0 - oxpsBottomFraction;
                cropTopFraction = 1.0 - oxpsTopFraction;
                break;

            case 90:
                // PDF /Rotate 90 is clockwise in the viewer: displayed Y runs along
                // PDF X and displayed X runs along PDF Y.
                cropLeftFraction = oxpsTopFraction;
                cropRightFraction = oxpsBottomFraction;
                cropBottomFraction = oxpsLeftFraction;
                cropTopFraction = oxpsRightFraction;
                break;

            case 180:
                // PDF /Rotate 180 mirrors both display axes.
                cropLeftFraction = 1.0 - oxpsRightFraction;
                cropRightFraction = 1.0 - oxpsLeftFraction;
                cropBottomFraction = oxpsTopFraction;
                cropTopFraction = oxpsBottomFraction;
                break;

            case 270:
                // PDF /Rotate 270 is counterclockwise in the viewer: both displayed
                // axes run against the PDF axes they follow.
                cropLeftFraction = 1.0 - oxpsBottomFraction;
                cropRightFraction = 1.0 - oxpsTopFraction;
                cropBottomFraction = 1.0 - oxpsRightFraction;
                cropTopFraction = 1.0 - oxpsLeftFraction;
                break;

            // Reached for any angle that is not a quarter turn, such as a /Rotate 45, so no crop
            // is mapped.
            default:
                return false;
        }

        // Fractions scale the MediaBox size and are offset by its origin, so a MediaBox that does
        // not start at 0,0 is handled.
        cropBox = new PdfBox(
            mediaBox.Left + (cropLeftFraction * mediaBox.Width),
            mediaBox.Bottom + (cropBottomFraction * mediaBox.Height),
            mediaBox.Left + (cropRightFraction * mediaBox.Width),
            mediaBox.Bottom + (cropTopFraction * mediaBox.Height));

        return cropBox.Width > 0 && cropBox.Height > 0;
    }

    /// <summary>
    /// A crop counts only when it stays inside the MediaBox, has both sides of at least 36 points,
    /// really trims something, and keeps between 50% and 98% of the area. In the half-page example,
    /// an area fraction of exactly 0.5 is accepted.
    /// </summary>
    private static bool IsMeaningfulCrop(PdfBox cropBox, PdfBox mediaBox)
    {
        const double epsilon = 0.5;
        const double minimumSidePoints = 36.0;       // 0.5 inch
        const double minimumAreaFraction = 0.50;     // never request a tiny crop
        const double maximumAreaFraction = 0.98;     // skip near-full-page crops

        // The crop may overshoot the MediaBox by at most half a point on any side.
        if (cropBox.Left < mediaBox.Left - epsilon ||
            cropBox.Bottom < mediaBox.Bottom - epsilon ||
            cropBox.Right > mediaBox.Right + epsilon ||
            cropBox.Top > mediaBox.Top + epsilon)
        {
            return false;
        }

        if (cropBox.Width < minimumSidePoints || cropBox.Height < minimumSidePoints)
        {
            return false;
        }

        var horizontalTrim = mediaBox.Width - cropBox.Width;
        var verticalTrim = mediaBox.Height - cropBox.Height;
        // A crop that trims less than half a point on both axes is the same box and is skipped.
        if (horizontalTrim < epsilon && verticalTrim < epsilon)
        {
            return false;
        }

        var areaFraction = cropBox.Area / mediaBox.Area;
        return areaFraction >= minimumAreaFraction && areaFraction <= maximumAreaFraction;
    }

    /// <summary>
    /// True when any of these four keys is present but none of its occurrences is a direct
    /// four-number array. MediaBox is checked separately by the caller.
    /// </summary>
    private static bool HasUnsupportedPageBoxRepresentation(string pageObjectText)
    {
        // Keep this conservative: if the page uses indirect or otherwise
        // non-[array] box representations this module cannot parse reliably,
        // the crop is skipped.
        return (AnyCropBoxRegex.IsMatch(pageObjectText) && !CropBoxRegex.IsMatch(pageObjectText)) ||
               (AnyBleedBoxRegex.IsMatch(pageObjectText) && !BleedBoxRegex.IsMatch(pageObjectText)) ||
               (AnyTrimBoxRegex.IsMatch(pageObjectText) && !TrimBoxRegex.IsMatch(pageObjectText)) ||
               (AnyArtBoxRegex.IsMatch(pageObjectText) && !ArtBoxRegex.IsMatch(pageObjectText));
    }

    /// <summary>
    /// Sets both MediaBox and CropBox to the crop region, so the page's media itself shrinks to
    /// that region. Existing boxes are replaced at their first match only.
    /// </summary>
    private static string AddOrReplacePageBoxes(string pageObjectText, PdfBox box)
    {
        var formatted = FormatPdfBox(box);
        var updated = ReplaceOrInsertRequiredBox(pageObjectText, MediaBoxRegex, "MediaBox", formatted);

        // Always write a CropBox matching the crop region so that a stale
        // CropBox cannot disagree with the new MediaBox.
        updated = ReplaceOrInsertRequiredBox(updated, CropBoxRegex, "CropBox", formatted);

        // Keep alternate boxes identical when present. Do not insert BleedBox,
        // TrimBox, or ArtBox when the original page omitted them.
        updated = ReplaceOptionalBox(updated, BleedBoxRegex, "BleedBox", formatted);
        updated = ReplaceOptionalBox(updated, TrimBoxRegex, "TrimBox", formatted);
        updated = ReplaceOptionalBox(updated, ArtBoxRegex, "ArtBox", formatted);
        return updated;
    }

    /// <summary>
    /// When no readable box exists, the entry is inserted before the dictionary's closing
    /// "&gt;&gt;". If that cannot be located, the text stays the same and the caller sees no
    /// change.
    /// </summary>
    private static string ReplaceOrInsertRequiredBox(string pageObjectText, Regex regex, string boxName, string formatted)
    {
        if (!regex.IsMatch(pageObjectText))
        {
            return InsertBeforeDictionaryEnd(pageObjectText, $"/{boxName} {formatted}");
        }

        return regex.Replace(pageObjectText, $"/{boxName} {formatted}", 1);
    }

    /// <summary>
    /// Replaces a readable box that is present and otherwise leaves the text as is.
    /// </summary>
    private static string ReplaceOptionalBox(string pageObjectText, Regex regex, string boxName, string formatted)
    {
        if (!regex.IsMatch(pageObjectText))
        {
            return pageObjectText;
        }

        return regex.Replace(pageObjectText, $"/{boxName} {formatted}", 1);
    }

    /// <summary>
    /// Writes "[left bottom right top]" using the same order that the box regexes read.
    /// </summary>
    private static string FormatPdfBox(PdfBox box)
    {
        return $"[{FormatPdfNumber(box.Left)} {FormatPdfNumber(box.Bottom)} {FormatPdfNumber(box.Right)} {FormatPdfNumber(box.Top)}]";
    }

    /// <summary>
    /// Values within 0.000005 of zero are written as 0. Others are written with up to five decimals
    /// in invariant form, so 395.9999999 becomes "396".
    /// </summary>
    private static string FormatPdfNumber(double value)
    {
        if (Math.Abs(value) < 0.000005)
        {
            value = 0;
        }

        return value.ToString("0.#####", CultureInfo.InvariantCulture);
    }

    private static double Clamp01(double value)
    {
        return Math.Max(0.0, Math.Min(1.0, value));
    }

    /// <summary>
    /// The number pattern accepts a sign, a decimal part, leading-dot forms like ".5", and an
    /// exponent; each of the four numbers is its own capture group.
    /// </summary>
    private static Regex CreateBoxRegex(string boxName)
    {
        const string number = @"[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[Ee][-+]?\d+)?";
        return new Regex($@"/{boxName}\s*\[\s*({number})\s+({number})\s+({number})\s+({number})\s*\]", RegexOptions.Compiled);
    }

    /// <summary>
    /// Each object runs from its header to the first "endobj" before the next header. A header with
    /// no "endobj" before the next header is dropped. Start and End are char offsets, and End is
    /// exclusive, just after "endobj".
    /// </summary>
    private static List<PdfObject> ParsePdfObjects(string text)
    {
        var matches = ObjectRegex.Matches(text).Cast<Match>().ToList();
        var objects = new List<PdfObject>();

        for (var i = 0; i < matches.Count; i++)
        {
            var start = matches[i].Index;
            var nextStart = i + 1 < matches.Count ? matches[i + 1].Index : text.Length;
            var endIndex = text.IndexOf("endobj", matches[i].Index, nextStart - matches[i].Index, StringComparison.Ordinal);

            if (endIndex < 0)
            {
                continue;
            }

            var end = endIndex + "endobj".Length;
            objects.Add(new PdfObject(
                int.Parse(matches[i].Groups[1].Value, CultureInfo.InvariantCulture),
                int.Parse(matches[i].Groups[2].Value, CultureInfo.InvariantCulture),
                start,
                end,
                text[start..end]));
        }

        return objects;
    }

    /// <summary>
    /// Finds the catalog through the trailer's /Root, or else the first catalog met while
    /// enumerating the map, and walks its page tree. If that produces no pages, every page object
    /// is taken in file order instead.
    /// </summary>
    private static List<PdfObject> FindPageObjectsInOrder(string pdfText, IReadOnlyDictionary<(int Number, int Generation), PdfObject> objectMap)
    {
        var pages = new List<PdfObject>();
        var trailer = TryExtractTrailerDictionary(pdfText);

        var rootRef = trailer is null ? null : TryReadReference(trailer, RootReferenceRegex);
        PdfObject? catalog = null;
        if (rootRef is not null && objectMap.TryGetValue(rootRef.Value, out var rootObj))
        {
            catalog = rootObj;
        }

        catalog ??= objectMap.Values.FirstOrDefault(o => IsCatalogObject(o.Text));

        var pagesRef = catalog is null ? null : TryReadReference(catalog.Text, PagesReferenceRegex);
        if (pagesRef is not null)
        {
            // The visited set stops the walk from looping on a cyclic tree or adding a kid twice.
            TraversePageTree(pagesRef.Value, objectMap, pages, new HashSet<(int, int)>());
        }

        if (pages.Count == 0)
        {
            pages.AddRange(objectMap.Values
                .Where(o => IsPageObject(o.Text))
                .OrderBy(o => o.Start));
        }

        return pages;
    }

    /// <summary>
    /// Walks depth-first in /Kids order, which is page order. Leaves are appended to output, and
    /// nodes without a /Kids array end that branch.
    /// </summary>
    private static void TraversePageTree(
        (int Number, int Generation) reference,
        IReadOnlyDictionary<(int Number, int Generation), PdfObject> objectMap,
        List<PdfObject> output,
        HashSet<(int Number, int Generation)> visited)
    {
        if (!visited.Add(reference) || !objectMap.TryGetValue(reference, out var obj))
        {
            return;
        }

        if (IsPageObject(obj.Text))
        {
            output.Add(obj);
            return;
        }

        var kidsMatch = KidsArrayRegex.Match(obj.Text);
        if (!kidsMatch.Success)
        {
            return;
        }

        foreach (Match child in IndirectReferenceRegex.Matches(kidsMatch.Groups[1].Value))
        {
            TraversePageTree(
                (int.Parse(child.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(child.Groups[2].Value, CultureInfo.InvariantCulture)),
                objectMap,
                output,
                visited);
        }
    }

    /// <summary>
    /// Returns the first "N G R" that the given regex finds as a (number, generation) pair, or
    /// null.
    /// </summary>
    private static (int Number, int Generation)? TryReadReference(string text, Regex regex)
    {
        var match = regex.Match(text);
        if (!match.Success)
        {
            return null;
        }

        return (
            int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
            int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Adds the delta to an existing /Rotate by replacing its first match, or inserts a new entry.
    /// For example, /Rotate 90 plus 270 becomes /Rotate 0, and a page with no /Rotate plus 90 gets
    /// /Rotate 90.
    /// </summary>
    private static string AddPageRotation(string pageObjectText, int deltaDegrees)
    {
        var rotateMatch = RotateRegex.Match(pageObjectText);
        if (rotateMatch.Success && int.TryParse(rotateMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var currentRotate))
        {
            var updated = NormalizeAngle(currentRotate + deltaDegrees);
            return RotateRegex.Replace(pageObjectText, $"/Rotate {updated}", count: 1);
        }

        return InsertBeforeDictionaryEnd(pageObjectText, $"/Rotate {NormalizeAngle(deltaDegrees)}");
    }

    /// <summary>
    /// Brings any angle into 0..359 and keeps 0 as 0. For example, -90 gives 270 and 450 gives 90.
    /// </summary>
    private static int NormalizeAngle(int degrees)
    {
        var normalized = degrees % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    private static bool IsCatalogObject(string objText)
    {
        return CatalogTypeRegex.IsMatch(objText);
    }

    /// <summary>
    /// The \b already stops "/Type /Pages" from matching; the second test also rules out any object
    /// text that contains a /Pages type.
    /// </summary>
    private static bool IsPageObject(string objText)
    {
        return PageTypeRegex.IsMatch(objText) && !PagesTypeRegex.IsMatch(objText);
    }

    /// <summary>
    /// Inserts the entry on its own line before the last "&gt;&gt;" that precedes the final
    /// "endobj", which closes the object's top-level dictionary. Text with no "&gt;&gt;" comes back
    /// unchanged.
    /// </summary>
    private static string InsertBeforeDictionaryEnd(string objText, string entry)
    {
        var endObjIndex = objText.LastIndexOf("endobj", StringComparison.Ordinal);
        var searchEnd = endObjIndex >= 0 ? endObjIndex : objText.Length;
        var dictEnd = objText.LastIndexOf(">>", searchEnd, StringComparison.Ordinal);

        if (dictEnd < 0)
        {
            return objText;
        }

        return objText.Insert(dictEnd, "\n  " + entry + "\n");
    }

    /// <summary>
    /// Uses the last trailer in the file, because incremental updates append newer trailers after
    /// older ones.
    /// </summary>
    private static string? TryExtractTrailerDictionary(string text)
    {
        var matches = TrailerRegex.Matches(text);
        if (matches.Count == 0)
        {
            return null;
        }

        return "<<" + matches[^1].Groups[1].Value + ">>";
    }

    /// <summary>
    /// The rebuilt file has a single xref section, so /Prev and /XRefStm are removed and /Size is
    /// set to the new count, or added before "&gt;&gt;" when it was absent.
    /// </summary>
    private static string RewriteTrailerSizeAndRemoveIncrementalKeys(string trailerDictionary, int size)
    {
        var updated = Regex.Replace(trailerDictionary, @"/Prev\s+\d+", string.Empty);
        updated = Regex.Replace(updated, @"/XRefStm\s+\d+", string.Empty);

        if (Regex.IsMatch(updated, @"/Size\s+\d+"))
        {
            updated = Regex.Replace(updated, @"/Size\s+\d+", $"/Size {size}");
        }
        else
        {
            updated = updated.Replace(">>", $"/Size {size}\n>>");
        }

        return updated;
    }

    /// <summary>
    /// Used for the header and for xref and trailer text; object bodies are written as their
    /// Latin-1 bytes instead.
    /// </summary>
    private static void WriteAscii(Stream stream, string value)
    {
        var data = Encoding.ASCII.GetBytes(value);
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Best-effort removal: a missing file or a failed delete is ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// The six operands of a cm operator, in the order a b c d e f.
    /// </summary>
    private sealed record PdfMatrix(double A, double B, double C, double D, double E, double F);
    /// <summary>
    /// IsPortrait is strict, so a square page is never treated as portrait and never gets a
    /// rotation or a content check.
    /// </summary>
    private sealed record PdfPageLayout(double Width, double Height)
    {
        public bool IsPortrait => Height > Width;
    }

    /// <summary>
    /// The OXPS page size and logical bounds for one page, kept until the PDF MediaBox and
    /// effective rotation are known.
    /// </summary>
    private sealed record LogicalPageCropRequest(
        double SourcePageWidth,
        double SourcePageHeight,
        OxpsLogicalPageBounds Bounds);

    /// <summary>
    /// A box in PDF user space given by its lower-left and upper-right corners. Width and Height
    /// turn negative when the corners are reversed, so callers check that they are positive.
    /// </summary>
    private readonly record struct PdfBox(double Left, double Bottom, double Right, double Top)
    {
        public double Width => Right - Left;
        public double Height => Top - Bottom;
        public double Area => Width * Height;
    }

    /// <summary>
    /// Start and End index into the Latin-1 text, and so into the file's bytes; Text is exactly
    /// that span.
    /// </summary>
    private sealed record PdfObject(int Number, int Generation, int Start, int End, string Text);
}
