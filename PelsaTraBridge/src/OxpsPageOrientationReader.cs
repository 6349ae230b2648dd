/*
 * Reads an OXPS zip package and works out, for each fixed page, an orientation, any page-level
 * quarter-turn rotation found in its content transforms, and an optional logical page rectangle.
 * Read finds the FixedDocumentSequence part through package relationships or name fallbacks. It
 * then walks DocumentReference, FixedDocument, PageContent and FixedPage parts, resolving each
 * relative name against the part that refers to it. XML parts are loaded either from a single zip
 * entry or from interleaved pieces joined in order. Each page's orientation comes from the first
 * known source in a fixed priority chain of content rotation, PrintTickets and page size. The
 * logical rectangles are then filtered by a pass across the whole document that can only run once
 * every page has been collected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Every member is static and no mutable state is shared between calls; each read works only on the
/// archive it opens.
/// </summary>
internal static class OxpsPageOrientationReader
{
    /// <summary>
    /// Absolute tolerance for matrix terms. Off-diagonal terms below it mean there is no rotation,
    /// and diagonal terms up to it, or up to 5% of the rotation scale if that is larger, still
    /// count as zero.
    /// </summary>
    private const double MatrixEpsilon = 0.02;
    /// <summary>
    /// Fraction of the page's Path and Glyphs elements that a container must hold before its
    /// transform is taken as the page rotation: 75 of 100 leaves passes, 74 does not.
    /// </summary>
    private const double PageTransformCoverageThreshold = 0.75;
    /// <summary>
    /// Candidate containers nested more than this many levels below the FixedPage are ignored.
    /// </summary>
    private const int MaximumPageTransformDepth = 6;
    /// <summary>
    /// A width or height ratio at or above this counts as spanning the whole page axis; on a
    /// 1056-unit side that means at least about 1040.2 units.
    /// </summary>
    private const double LogicalPageFullAxisThreshold = 0.985;
    /// <summary>
    /// Together with the next constant, this bounds the rectangle's area as a fraction of page
    /// area, so small artwork and near-full-page backgrounds are both left out.
    /// </summary>
    private const double LogicalPageMinimumAreaRatio = 0.55;
    private const double LogicalPageMaximumAreaRatio = 0.97;
    /// <summary>
    /// Each trimmed margin must be at least this fraction of its axis, for example 21.12 units on a
    /// 1056-unit page height.
    /// </summary>
    private const double LogicalPageMinimumTrimRatio = 0.02;
    /// <summary>
    /// Allowed difference between the two trimmed margins as a fraction of that axis, with a floor
    /// of 2 units.
    /// </summary>
    private const double LogicalPageSymmetryToleranceRatio = 0.015;
    /// <summary>
    /// Consensus rules: a group of agreeing pages qualifies with at least two members, 75% coverage
    /// of same-size pages and one clip-backed member, or, without a clip, with at least three
    /// members and 90% coverage.
    /// </summary>
    private const double LogicalPageConsensusCoverageThreshold = 0.75;
    private const double LogicalPageConsensusWithoutClipCoverageThreshold = 0.90;
    private const int LogicalPageConsensusMinimumPageCount = 2;
    private const int LogicalPageConsensusWithoutClipMinimumPageCount = 3;

    /// <summary>
    /// Pages is filled only on the success path; every early return and every caught exception
    /// yields a result that carries just a Message.
    /// </summary>
    public static OxpsPageOrientationReadResult Read(string oxpsPath)
    {
        if (!File.Exists(oxpsPath))
        {
            return new OxpsPageOrientationReadResult { Message = "OXPS file was not found." };
        }

        try
        {
            // The archive stays open for the whole walk because every part, relationship and
            // PrintTicket is read from it by name as needed.
            using var archive = ZipFile.OpenRead(oxpsPath);
            string? fixedDocumentSequencePart = FindFixedDocumentSequencePart(archive);
            if (string.IsNullOrWhiteSpace(fixedDocumentSequencePart))
            {
                return new OxpsPageOrientationReadResult
                {
                    Message = "FixedDocumentSequence part was not found in the OXPS package."
                };
            }

            // The orientation from the sequence-level PrintTicket is the last fallback for every
            // page in the package.
            PageOrientationKind fallbackOrientation = ReadPrintTicketOrientation(archive, fixedDocumentSequencePart);
            XDocument? sequence = LoadXmlPart(archive, fixedDocumentSequencePart);
            if (sequence == null)
            {
                return new OxpsPageOrientationReadResult
                {
                    Message = $"Could not read {fixedDocumentSequencePart}."
                };
            }

            var pages = new List<OxpsPageOrientation>();
            // Elements are matched by local name only, so any namespace or prefix is accepted; a
            // reference with no Source, or whose part cannot be found, is skipped instead of
            // failing the read.
            foreach (XElement documentReference in sequence.Descendants().Where(static e => e.Name.LocalName == "DocumentReference"))
            {
                string? documentSource = GetAttributeValue(documentReference, "Source");
                if (string.IsNullOrWhiteSpace(documentSource))
                {
                    continue;
                }

                // Source is resolved against the sequence part's folder. For example,
                // Documents/1/FixedDocument.fdoc stays as it is under a root-level sequence, and
                // an absolute /Documents/... source loses its leading slash.
                string documentPartName = ResolvePartName(fixedDocumentSequencePart, documentSource);
                XDocument? document = LoadXmlPart(archive, documentPartName);
                if (document == null)
                {
                    continue;
                }

                PageOrientationKind documentOrientation = ReadPrintTicketOrientation(archive, documentPartName);
                foreach (XElement pageReference in document.Descendants().Where(static e => e.Name.LocalName == "PageContent"))
                {
                    string? pageSource = GetAttributeValue(pageReference, "Source");
                    if (string.IsNullOrWhiteSpace(pageSource))
                    {
                        continue;
                    }

                    // Page sources are resolved against the FixedDocument part, not the sequence.
                    string pagePartName = ResolvePartName(documentPartName, pageSource);
                    XDocument? page = LoadXmlPart(archive, pagePartName);
                    if (page?.Root == null)
                    {
                        continue;
                    }

                    // A missing or unparsable Width or Height becomes 0. That makes the dimension
                    // orientation Unknown and turns off logical-bounds detection for the page.
                    double width = ParseDouble(GetAttributeValue(page.Root, "Width"));
                    double height = ParseDouble(GetAttributeValue(page.Root, "Height"));
                    PageOrientationKind pageOrientation = ReadPrintTicketOrientation(archive, pagePartName);
                    PageOrientationKind dimensionOrientation = OrientationFromDimensions(width, height);
                    // Only 90 and 270 carry meaning here; 0 means no whole-page quarter turn was
                    // found.
                    int contentRotation = DetectPageLevelContentRotation(page.Root, width, height);
                    PageOrientationKind contentOrientation = contentRotation switch
                    {
                        90 => PageOrientationKind.Landscape,
                        270 => PageOrientationKind.ReverseLandscape,
                        _ => PageOrientationKind.Unknown
                    };

                    // Priority is content transform, then page PrintTicket, then page size, then
                    // document PrintTicket, then sequence PrintTicket. An 816×1056 page with no
                    // content rotation and no page ticket therefore resolves to Portrait, even if
                    // the document ticket says Landscape.
                    PageOrientationKind resolved =
                        contentOrientation != PageOrientationKind.Unknown ? contentOrientation :
                        pageOrientation != PageOrientationKind.Unknown ? pageOrientation :
                        dimensionOrientation != PageOrientationKind.Unknown ? dimensionOrientation :
                        documentOrientation != PageOrientationKind.Unknown ? documentOrientation :
                        fallbackOrientation;

                    // This label follows the same priority chain, so it names the source that
                    // produced resolved, or "unknown" when every source was Unknown.
                    string source = contentOrientation != PageOrientationKind.Unknown ? "page-level FixedPage content RenderTransform" :
                        pageOrientation != PageOrientationKind.Unknown ? "page PrintTicket" :
                        dimensionOrientation != PageOrientationKind.Unknown ? "FixedPage dimensions" :
                        documentOrientation != PageOrientationKind.Unknown ? "document PrintTicket" :
                        fallbackOrientation != PageOrientationKind.Unknown ? "document-sequence PrintTicket" :
                        "unknown";

                    // Bounds found here are provisional; the consensus pass after the loop may
                    // drop them.
                    OxpsLogicalPageBounds? logicalPageBounds = DetectLogicalPageBounds(page.Root, width, height);
                    // pages.Count numbers pages from zero across all documents. The consensus pass
                    // looks pages up by list position using PageIndex, so this numbering and the
                    // list order must stay aligned.
                    pages.Add(new OxpsPageOrientation(
                        pages.Count,
                        resolved,
                        width,
                        height,
                        pagePartName,
                        source,
                        contentRotation,
                        logicalPageBounds));
                }
            }

            // This must run after all pages are collected, because each page's bounds are judged
            // against other pages of the same size.
            pages = ApplyDocumentLogicalPageConsensus(pages);
            // The summary counts are taken after consensus, so the logical-region count includes
            // only bounds that survived it.
            int detectedCount = pages.Count(static p => p.Orientation != PageOrientationKind.Unknown);
            int contentTransformCount = pages.Count(static p => p.SuggestedPdfRotateDegrees is 90 or 270);
            int logicalPageCount = pages.Count(static p => p.LogicalPageBounds is not null);
            return new OxpsPageOrientationReadResult
            {
                Pages = pages,
                Message = $"Read {pages.Count} OXPS page(s); orientation was determined for {detectedCount} page(s), including {contentTransformCount} page-level content transform(s), and {logicalPageCount} page(s) exposed a reliable logical page region."
            };
        }
        catch (Exception ex)
        {
            // Any exception, such as a damaged zip or malformed XML in a single part, ends the
            // whole read with no pages, not just the page that failed.
            return new OxpsPageOrientationReadResult
            {
                Message = "OXPS orientation inspection failed: " + ex.Message
            };
        }
    }

    private static int DetectPageLevelContentRotation(XElement fixedPage, double width, double height)
    {
        // A landscape page does not need recovery.  A portrait page is recovered
        // only when a single whole-page FixedPage content container carries a
        // quarter-turn transformation.
        if (width > height && height > 0)
        {
            return 0;
        }

        // Leaves are Path and Glyphs elements anywhere under the page; a page with none has
        // nothing to recover.
        int leafCount = CountVisualLeaves(fixedPage);
        if (leafCount == 0)
        {
            return 0;
        }

        // DescendantsAndSelf yields the FixedPage before its Canvas descendants in document order,
        // so an outer container that qualifies wins over inner ones.
        foreach (XElement candidate in fixedPage.DescendantsAndSelf().Where(static e => IsPageContentContainer(e)))
        {
            // Counts the levels between the candidate and the FixedPage. For the FixedPage itself,
            // which is the document root, the count is 0.
            int ancestorCount = candidate.Ancestors().TakeWhile(a => a != fixedPage).Count();
            if (ancestorCount > MaximumPageTransformDepth)
            {
                continue;
            }

            // Coverage example: 80 of 100 leaves gives 0.8, which passes; a container holding 70
            // leaves is skipped.
            int candidateLeafCount = CountVisualLeaves(candidate);
            if (candidateLeafCount == 0 || candidateLeafCount / (double)leafCount < PageTransformCoverageThreshold)
            {
                continue;
            }

            // The effective matrix combines every RenderTransform from the FixedPage down to the
            // candidate, so a rotation split across nested Canvases is still detected.
            Matrix2D effective = ReadEffectiveRenderTransform(fixedPage, candidate);
            // Both tests must pass. Example: on an 816×1056 page, the matrix 0,-1,1,0,0,1056 gives
            // rotation 90, and its translation of 1056 is at least 739.2.
            if (TryGetQuarterTurnRotation(effective, out int rotation) &&
                LooksLikeWholePageTransform(effective, width, height))
            {
                return rotation;
            }
        }

        return 0;
    }

    /// <summary>
    /// Candidates are limited to FixedPage and Canvas elements, matched by local name.
    /// </summary>
    private static bool IsPageContentContainer(XElement element)
        => element.Name.LocalName is "FixedPage" or "Canvas";

    /// <summary>
    /// The element itself is counted too, so a Path passed in counts as one leaf.
    /// </summary>
    private static int CountVisualLeaves(XElement element)
        => element.DescendantsAndSelf().Count(static e => e.Name.LocalName is "Path" or "Glyphs");

    private static Matrix2D ReadEffectiveRenderTransform(XElement fixedPage, XElement candidate)
    {
        // Apply the transforms in document order, from the fixed page down to
        // the candidate.
        XElement[] ancestors = candidate
            .AncestorsAndSelf()
            .Reverse()
            .SkipWhile(e => e != fixedPage)
            .ToArray();

        Matrix2D result = Matrix2D.Identity;
        foreach (XElement element in ancestors)
        {
            if (TryReadRenderTransform(element, out Matrix2D matrix))
            {
                // Multiply(result, matrix) applies the inner matrix first and the accumulated
                // outer ones after it, so the final matrix maps the candidate's coordinates into
                // FixedPage coordinates.
                result = Matrix2D.Multiply(result, matrix);
            }
        }

        return result;
    }

    /// <summary>
    /// The attribute form is tried first. If it is missing or is not six numbers, the code tries a
    /// child element whose local name ends in .RenderTransform and contains a MatrixTransform. An
    /// element with neither reports false, and the caller treats it as identity.
    /// </summary>
    private static bool TryReadRenderTransform(XElement element, out Matrix2D matrix)
    {
        matrix = Matrix2D.Identity;

        XAttribute? attribute = element.Attributes()
            .FirstOrDefault(static a => string.Equals(a.Name.LocalName, "RenderTransform", StringComparison.OrdinalIgnoreCase));
        if (attribute != null && TryParseMatrix(attribute.Value, out matrix))
        {
            return true;
        }

        XElement? property = element.Elements()
            .FirstOrDefault(static e => e.Name.LocalName.EndsWith(".RenderTransform", StringComparison.OrdinalIgnoreCase));
        if (property == null)
        {
            return false;
        }

        // The first MatrixTransform found at any depth inside the property element is used.
        XElement? transform = property.DescendantsAndSelf()
            .FirstOrDefault(static e => string.Equals(e.Name.LocalName, "MatrixTransform", StringComparison.OrdinalIgnoreCase));
        return TryParseMatrix(transform == null ? null : GetAttributeValue(transform, "Matrix"), out matrix);
    }

    /// <summary>
    /// Accepts exactly six numbers separated by commas or whitespace, in invariant culture and in
    /// the order M11, M12, M21, M22, OffsetX, OffsetY. Five or seven numbers, or any token that is
    /// not a number, leave identity and return false.
    /// </summary>
    private static bool TryParseMatrix(string? value, out Matrix2D matrix)
    {
        matrix = Matrix2D.Identity;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        double?[] numbers = value
            .Split(new[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(static v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? (double?)n : null)
            .ToArray();

        if (numbers.Length != 6 || numbers.Any(static v => v == null))
        {
            return false;
        }

        matrix = new Matrix2D(numbers[0]!.Value, numbers[1]!.Value, numbers[2]!.Value, numbers[3]!.Value, numbers[4]!.Value, numbers[5]!.Value);
        return true;
    }

    /// <summary>
    /// Accepts a matrix whose diagonal is near zero and whose off-diagonal terms have opposite
    /// signs and nearly equal size, which is a quarter turn with roughly uniform scale.
    /// </summary>
    private static bool TryGetQuarterTurnRotation(Matrix2D matrix, out int rotation)
    {
        rotation = 0;

        double scale = Math.Max(Math.Abs(matrix.M12), Math.Abs(matrix.M21));
        if (scale < MatrixEpsilon)
        {
            return false;
        }

        // Example: M11=0.01, M22=0, M12=-1, M21=1 gives scale 1 and limit max(0.02, 0.05)=0.05.
        // The diagonal passes, the product -1 is negative and the skew is 0, so the rotation is
        // 90.
        double diagonalLimit = Math.Max(MatrixEpsilon, scale * 0.05);
        if (Math.Abs(matrix.M11) > diagonalLimit || Math.Abs(matrix.M22) > diagonalLimit)
        {
            return false;
        }

        // When the off-diagonal signs match, the determinant is negative, so the matrix swaps the
        // axes with a reflection rather than rotating them; it is rejected.
        if (matrix.M12 * matrix.M21 >= 0)
        {
            return false;
        }

        // The two off-diagonal magnitudes may differ by at most 10% of the larger, which rejects
        // strongly non-uniform scaling.
        if (Math.Abs(Math.Abs(matrix.M12) - Math.Abs(matrix.M21)) is var crossSkew && crossSkew > scale * 0.1)
        {
            return false;
        }

        // A negative M12 with a positive M21 is reported as 90, and the opposite sign pair as 270.
        if (matrix.M12 < 0 && matrix.M21 > 0)
        {
            rotation = 90;
            return true;
        }

        if (matrix.M12 > 0 && matrix.M21 < 0)
        {
            rotation = 270;
            return true;
        }

        return false;
    }

    private static bool LooksLikeWholePageTransform(Matrix2D matrix, double width, double height)
    {
        // Require a translation of at least 70% of the longer page side.  This
        // excludes local content transforms.
        if (width <= 0 || height <= 0)
        {
            // Without usable page dimensions the translation cannot be judged, so the quarter-turn
            // test alone decides.
            return true;
        }

        double longerPageSide = Math.Max(width, height);
        // Either offset may carry the shift, depending on the direction of rotation; an 816×1056
        // page needs at least 739.2 units.
        double translation = Math.Max(Math.Abs(matrix.OffsetX), Math.Abs(matrix.OffsetY));
        return translation >= longerPageSide * 0.7;
    }

    private static OxpsLogicalPageBounds? DetectLogicalPageBounds(XElement fixedPage, double pageWidth, double pageHeight)
    {
        // A filled, axis-aligned rectangle among the top-level paint elements
        // that leaves symmetric margins on one axis is taken as the printable
        // area.  Early paint order and matching clip rectangles anywhere on the
        // page raise its score.
        if (pageWidth <= 0 || pageHeight <= 0)
        {
            return null;
        }

        // Only direct children are considered. The index i counts position among Path, Canvas and
        // Glyphs children, so a rectangle is scored by how early it is painted.
        XElement[] directPaintElements = fixedPage.Elements()
            .Where(static e => e.Name.LocalName is "Path" or "Canvas" or "Glyphs")
            .ToArray();

        var candidates = new List<(RectangleD Rectangle, double Score, string Source, bool HasMatchingClip)>();
        for (int i = 0; i < directPaintElements.Length; i++)
        {
            // A candidate must be a Path with a visible Fill whose Data is a plain axis-aligned
            // rectangle that passes IsSafeLogicalPageRectangle. Other paint elements are not
            // candidates but still take up positions in the paint order.
            if (directPaintElements[i].Name.LocalName != "Path" ||
                !HasVisibleFill(directPaintElements[i]) ||
                !TryParseAxisAlignedRectangle(GetAttributeValue(directPaintElements[i], "Data"), out RectangleD rectangle) ||
                !IsSafeLogicalPageRectangle(rectangle, pageWidth, pageHeight))
            {
                continue;
            }

            // Clip attributes are searched on every element of the page, including the candidate,
            // with a tolerance of 0.2% of the longer page side, such as 2.112 units for 1056.
            int matchingClipCount = fixedPage.DescendantsAndSelf()
                .Select(static e => GetAttributeValue(e, "Clip"))
                .Count(value => TryParseAxisAlignedRectangle(value, out RectangleD clip) &&
                                RectanglesApproximatelyEqual(rectangle, clip, Math.Max(pageWidth, pageHeight) * 0.002));

            double relativeArea = rectangle.Area / (pageWidth * pageHeight);
            double paintOrderScore = i <= 3 ? 1.0 : 0;
            double matchingClipScore = Math.Min(matchingClipCount, 3) * 0.35;
            // Score example: a rectangle covering 90% of the page, painted first, with two
            // matching clips scores 0.9 + 1.0 + 0.7 = 2.6. Clip credit stops at three matches,
            // which is 1.05.
            double score = relativeArea + paintOrderScore + matchingClipScore;
            bool hasMatchingClip = matchingClipCount > 0;
            candidates.Add((
                rectangle,
                score,
                hasMatchingClip ?
                    "filled page-spanning OXPS rectangle with matching clip" :
                    "filled page-spanning OXPS rectangle",
                hasMatchingClip));
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Ties on score go to the larger rectangle; the bounds returned are in page units, not
        // normalized.
        var best = candidates
            .OrderByDescending(static c => c.Score)
            .ThenByDescending(static c => c.Rectangle.Area)
            .First();

        return new OxpsLogicalPageBounds(
            best.Rectangle.X,
            best.Rectangle.Y,
            best.Rectangle.Width,
            best.Rectangle.Height,
            best.Source,
            best.HasMatchingClip);
    }

    /// <summary>
    /// Returns the pages in their original order, changed only in LogicalPageBounds, which is
    /// either kept (sometimes with a longer Source) or set to null.
    /// </summary>
    private static List<OxpsPageOrientation> ApplyDocumentLogicalPageConsensus(List<OxpsPageOrientation> pages)
    {
        if (pages.Count == 0)
        {
            return pages;
        }

        // Bounds backed by a matching clip are kept as they are.  Other bounds
        // are kept only when enough similarly sized pages agree on the same
        // normalized region; prefer clipped evidence when it exists, otherwise
        // require a larger, more uniform group of pages.
        OxpsPageOrientation[] evidencePages = pages
            .Where(static page => page.LogicalPageBounds is not null && page.Width > 0 && page.Height > 0)
            .ToArray();
        if (evidencePages.Length == 0)
        {
            return pages;
        }

        // Clip-backed bounds are accepted up front, whatever group they fall in. The loop below
        // only adds entries or rewrites these with identical bounds.
        var reliableBoundsByPageIndex = evidencePages
            .Where(static page => page.LogicalPageBounds!.HasMatchingClip)
            .ToDictionary(static page => page.PageIndex, static page => page.LogicalPageBounds!);

        var ungroupedPageIndices = new HashSet<int>(evidencePages.Select(static page => page.PageIndex));

        // Each pass takes any remaining page as the seed and groups all remaining pages of about
        // the same size whose normalized bounds match the seed's. The seed always matches itself,
        // so every pass removes at least one index and the loop ends.
        while (ungroupedPageIndices.Count > 0)
        {
            int seedIndex = ungroupedPageIndices.First();
            // pages[seedIndex] works because PageIndex equals list position, as assigned in Read.
            OxpsPageOrientation seed = pages[seedIndex];
            OxpsLogicalPageBounds seedBounds = seed.LogicalPageBounds!;
            OxpsPageOrientation[] comparableEvidence = evidencePages
                .Where(page =>
                    ungroupedPageIndices.Contains(page.PageIndex) &&
                    PageSizesApproximatelyEqual(seed, page) &&
                    NormalizedLogicalBoundsApproximatelyEqual(seed, seedBounds, page, page.LogicalPageBounds!))
                .ToArray();

            foreach (OxpsPageOrientation page in comparableEvidence)
            {
                ungroupedPageIndices.Remove(page.PageIndex);
            }

            // The denominator counts all pages of this size, including pages with no bounds and
            // pages already grouped, so pages without evidence lower the coverage.
            int similarlySizedCount = pages.Count(page => PageSizesApproximatelyEqual(seed, page));
            if (similarlySizedCount <= 0)
            {
                continue;
            }

            // Example: 10 same-size pages, 8 of them agreeing and one with a clip, give coverage
            // 0.8, which passes the clip rule. With no clip, 8/10 fails the 0.90 rule, while 9/10
            // would pass.
            double coverage = comparableEvidence.Length / (double)similarlySizedCount;
            int matchingClipEvidenceCount = comparableEvidence.Count(static page => page.LogicalPageBounds!.HasMatchingClip);
            bool sufficientEvidence = comparableEvidence.Length >= LogicalPageConsensusMinimumPageCount &&
                                      coverage >= LogicalPageConsensusCoverageThreshold &&
                                      matchingClipEvidenceCount > 0;
            sufficientEvidence |= comparableEvidence.Length >= LogicalPageConsensusWithoutClipMinimumPageCount &&
                                  coverage >= LogicalPageConsensusWithoutClipCoverageThreshold;
            // In a group that fails, only the clip-backed members already in the dictionary keep
            // their bounds; the others end up null.
            if (!sufficientEvidence)
            {
                continue;
            }

            foreach (OxpsPageOrientation page in comparableEvidence)
            {
                OxpsLogicalPageBounds bounds = page.LogicalPageBounds!;
                // Clip-backed bounds keep their Source text; the others get the group and clip
                // counts appended.
                if (!bounds.HasMatchingClip)
                {
                    bounds = bounds with
                    {
                        Source = $"{bounds.Source}, confirmed by document consensus " +
                                 $"({comparableEvidence.Length}/{similarlySizedCount} similarly sized pages; " +
                                 $"{matchingClipEvidenceCount} matching clip page(s))"
                    };
                }
                reliableBoundsByPageIndex[page.PageIndex] = bounds;
            }
        }

        // Any page missing from the dictionary comes out with null bounds, whether or not bounds
        // were detected for it.
        return pages.Select(page =>
            page with { LogicalPageBounds = reliableBoundsByPageIndex.TryGetValue(page.PageIndex, out OxpsLogicalPageBounds? bounds) ? bounds : null })
            .ToList();
    }

    /// <summary>
    /// Each axis may differ by 0.2% of the larger value; for example, heights 1056 and 1055 match,
    /// since the tolerance is 2.112.
    /// </summary>
    private static bool PageSizesApproximatelyEqual(OxpsPageOrientation left, OxpsPageOrientation right)
    {
        double widthTolerance = Math.Max(left.Width, right.Width) * 0.002;
        double heightTolerance = Math.Max(left.Height, right.Height) * 0.002;
        return ApproximatelyEqual(left.Width, right.Width, widthTolerance) &&
               ApproximatelyEqual(left.Height, right.Height, heightTolerance);
    }

    /// <summary>
    /// Compares the rectangles as fractions of their own page sizes, each within 0.003. A 48-unit
    /// top margin on a 1056-unit page (0.0455) matches a fraction of 0.0475 but not one of 0.049.
    /// </summary>
    private static bool NormalizedLogicalBoundsApproximatelyEqual(
        OxpsPageOrientation leftPage,
        OxpsLogicalPageBounds left,
        OxpsPageOrientation rightPage,
        OxpsLogicalPageBounds right)
    {
        const double normalizedTolerance = 0.003;
        return ApproximatelyEqual(left.X / leftPage.Width, right.X / rightPage.Width, normalizedTolerance) &&
               ApproximatelyEqual(left.Y / leftPage.Height, right.Y / rightPage.Height, normalizedTolerance) &&
               ApproximatelyEqual(left.Width / leftPage.Width, right.Width / rightPage.Width, normalizedTolerance) &&
               ApproximatelyEqual(left.Height / leftPage.Height, right.Height / rightPage.Height, normalizedTolerance);
    }

    private static bool IsSafeLogicalPageRectangle(RectangleD rectangle, double pageWidth, double pageHeight)
    {
        // Edges may overshoot the page by 0.3% of the longer side, which is 3.168 units on
        // 816×1056.
        double edgeTolerance = Math.Max(pageWidth, pageHeight) * 0.003;
        if (rectangle.Width <= 0 || rectangle.Height <= 0)
        {
            return false;
        }
        if (rectangle.X < -edgeTolerance || rectangle.Y < -edgeTolerance ||
            rectangle.Right > pageWidth + edgeTolerance ||
            rectangle.Bottom > pageHeight + edgeTolerance)
        {
            return false;
        }

        // Example on 816×1056: X 0, Y 48, W 816, H 960 gives ratios 1 and 0.909, an area ratio of
        // 0.909 and full width only. Both margins are 48, above the 21.12 minimum and 0 apart
        // against 15.84 allowed, so the rectangle qualifies.
        double widthRatio = rectangle.Width / pageWidth;
        double heightRatio = rectangle.Height / pageHeight;
        double areaRatio = widthRatio * heightRatio;
        if (areaRatio < LogicalPageMinimumAreaRatio || areaRatio > LogicalPageMaximumAreaRatio)
        {
            return false;
        }

        bool fullWidth = widthRatio >= LogicalPageFullAxisThreshold;
        bool fullHeight = heightRatio >= LogicalPageFullAxisThreshold;
        if (fullWidth == fullHeight)
        {
            // A perfect page rectangle means there is no trimmable printable
            // area.  A rectangle that is substantially smaller on both axes is
            // ordinary artwork, not printable-page evidence.
            return false;
        }

        // With full width, the vertical margins must be large enough and nearly equal. Otherwise
        // only full height holds, and the horizontal margins are checked the same way.
        if (fullWidth)
        {
            double topMargin = rectangle.Y;
            double bottomMargin = pageHeight - rectangle.Bottom;
            double minimumMargin = pageHeight * LogicalPageMinimumTrimRatio;
            double maximumAsymmetry = Math.Max(2.0, pageHeight * LogicalPageSymmetryToleranceRatio);
            return topMargin >= minimumMargin &&
                   bottomMargin >= minimumMargin &&
                   Math.Abs(topMargin - bottomMargin) <= maximumAsymmetry;
        }

        double leftMargin = rectangle.X;
        double rightMargin = pageWidth - rectangle.Right;
        double minimumHorizontalMargin = pageWidth * LogicalPageMinimumTrimRatio;
        double maximumHorizontalAsymmetry = Math.Max(2.0, pageWidth * LogicalPageSymmetryToleranceRatio);
        return leftMargin >= minimumHorizontalMargin &&
               rightMargin >= minimumHorizontalMargin &&
               Math.Abs(leftMargin - rightMargin) <= maximumHorizontalAsymmetry;
    }

    /// <summary>
    /// Any Fill value not starting with # counts as visible without further checks.
    /// </summary>
    private static bool HasVisibleFill(XElement element)
    {
        string? fill = GetAttributeValue(element, "Fill");
        if (string.IsNullOrWhiteSpace(fill))
        {
            return false;
        }

        if (!fill.StartsWith("#", StringComparison.Ordinal))
        {
            return true;
        }

        string hex = fill[1..];
        // For eight hex digits the leading alpha byte decides, so an alpha of 00 is invisible.
        // Three, four or six digits count as visible without reading any alpha, and an eight-digit
        // value whose first two characters are not hex is rejected.
        if (hex.Length == 8 && byte.TryParse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte alpha))
        {
            return alpha > 0;
        }
        return hex.Length is 3 or 4 or 6;
    }

    /// <summary>
    /// Accepts only path data that outlines one rectangle with four corner points, optionally
    /// closed by a fifth point that repeats the first. "M 0,48 L 816,48 L 816,1008 L 0,1008 Z"
    /// gives eight numbers, four points and the rectangle X 0, Y 48, W 816, H 960.
    /// </summary>
    private static bool TryParseAxisAlignedRectangle(string? geometry, out RectangleD rectangle)
    {
        rectangle = default;
        if (string.IsNullOrWhiteSpace(geometry))
        {
            return false;
        }

        string cleaned = geometry.Trim();
        // A leading F0 or F1 fill-rule prefix is removed before the letter check, because F is not
        // one of the allowed letters.
        if (cleaned.StartsWith("F0", StringComparison.OrdinalIgnoreCase) ||
            cleaned.StartsWith("F1", StringComparison.OrdinalIgnoreCase))
        {
            cleaned = cleaned[2..].TrimStart();
        }

        foreach (char command in cleaned)
        {
            // Any letter other than M, L, Z or E in either case makes the parse fail, which
            // excludes curves, arcs and other commands; E is allowed so that exponents in numbers
            // still pass.
            if (char.IsLetter(command) && command is not ('M' or 'm' or 'L' or 'l' or 'Z' or 'z' or 'E' or 'e'))
            {
                return false;
            }
        }

        // Only the numbers are extracted and commands are otherwise ignored; exactly 8 or 10
        // numbers means 4 or 5 points.
        MatchCollection matches = Regex.Matches(cleaned, @"[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[Ee][-+]?\d+)?");
        if (matches.Count is not (8 or 10))
        {
            return false;
        }

        var points = new List<(double X, double Y)>();
        for (int i = 0; i < matches.Count; i += 2)
        {
            if (!double.TryParse(matches[i].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ||
                !double.TryParse(matches[i + 1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            {
                return false;
            }
            points.Add((x, y));
        }

        // A fifth point must return to the first point within 0.01.
        if (points.Count == 5 && (!ApproximatelyEqual(points[0].X, points[^1].X, 0.01) || !ApproximatelyEqual(points[0].Y, points[^1].Y, 0.01)))
        {
            return false;
        }

        double minX = points.Min(static p => p.X);
        double maxX = points.Max(static p => p.X);
        double minY = points.Min(static p => p.Y);
        double maxY = points.Max(static p => p.Y);
        // Shapes thinner than 0.01 on either axis are rejected.
        if (maxX - minX <= 0.01 || maxY - minY <= 0.01)
        {
            return false;
        }

        // The corner tolerance is 0.1% of the longer side, and each of the first four points must
        // lie at both an extreme X and an extreme Y.
        double cornerTolerance = Math.Max(maxX - minX, maxY - minY) * 0.001;
        foreach (var point in points.Take(4))
        {
            bool xIsCorner = ApproximatelyEqual(point.X, minX, cornerTolerance) || ApproximatelyEqual(point.X, maxX, cornerTolerance);
            bool yIsCorner = ApproximatelyEqual(point.Y, minY, cornerTolerance) || ApproximatelyEqual(point.Y, maxY, cornerTolerance);
            if (!xIsCorner || !yIsCorner)
            {
                return false;
            }
        }

        // Each point is classed as low or high on each axis, and four distinct pairs are required,
        // so a shape that repeats a corner instead of visiting all four fails.
        int distinctCorners = points
            .Take(4)
            .Select(point => (x: ApproximatelyEqual(point.X, minX, cornerTolerance) ? 0 : 1,
                              y: ApproximatelyEqual(point.Y, minY, cornerTolerance) ? 0 : 1))
            .Distinct()
            .Count();
        if (distinctCorners != 4)
        {
            return false;
        }

        rectangle = new RectangleD(minX, minY, maxX - minX, maxY - minY);
        return true;
    }

    /// <summary>
    /// One absolute tolerance is used for both position and size.
    /// </summary>
    private static bool RectanglesApproximatelyEqual(RectangleD left, RectangleD right, double tolerance)
        => ApproximatelyEqual(left.X, right.X, tolerance) &&
           ApproximatelyEqual(left.Y, right.Y, tolerance) &&
           ApproximatelyEqual(left.Width, right.Width, tolerance) &&
           ApproximatelyEqual(left.Height, right.Height, tolerance);

    /// <summary>
    /// Inclusive: a difference exactly equal to the tolerance still counts as equal.
    /// </summary>
    private static bool ApproximatelyEqual(double left, double right, double tolerance)
        => Math.Abs(left - right) <= tolerance;

    /// <summary>
    /// Tries three sources in order and returns null if all fail: the root relationship whose Type
    /// ends in /fixedrepresentation and is not External, then the alphabetically first .fdseq
    /// entry, then a folder of interleaved pieces whose path contains .fdseq/.
    /// </summary>
    private static string? FindFixedDocumentSequencePart(ZipArchive archive)
    {
        XDocument? rels = LoadXmlPart(archive, "_rels/.rels");
        if (rels != null)
        {
            XElement? relationship = rels.Descendants()
                .FirstOrDefault(static e => e.Name.LocalName == "Relationship" && GetAttributeValue(e, "Type")?.EndsWith("/fixedrepresentation", StringComparison.OrdinalIgnoreCase) == true && !string.Equals(GetAttributeValue(e, "TargetMode"), "External", StringComparison.OrdinalIgnoreCase));
            string? target = relationship == null ? null : GetAttributeValue(relationship, "Target");
            if (!string.IsNullOrWhiteSpace(target))
            {
                // Resolving against an empty source makes a relative target relative to the
                // package root.
                return ResolvePartName(string.Empty, target);
            }
        }

        string? fallback = archive.Entries
            .Where(static e => !e.FullName.EndsWith("/", StringComparison.Ordinal))
            .Where(static e => e.FullName.EndsWith(".fdseq", StringComparison.OrdinalIgnoreCase))
            .OrderBy(static e => e.FullName, StringComparer.OrdinalIgnoreCase)
            .Select(static e => NormalizePartName(e.FullName))
            .FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(fallback))
        {
            return fallback;
        }

        // An entry such as FixedDocumentSequence.fdseq/[0].piece yields
        // FixedDocumentSequence.fdseq, which LoadXmlPart then rebuilds from its pieces.
        return archive.Entries
            .Select(static e => NormalizePartName(e.FullName))
            .Where(static name => name.IndexOf(".fdseq/", StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(static name => name[..(name.IndexOf(".fdseq/", StringComparison.OrdinalIgnoreCase) + ".fdseq".Length)])
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Builds the part's relationships name, follows the first internal relationship whose Type
    /// ends in /printticket, and reads its orientation; any missing link yields Unknown.
    /// </summary>
    private static PageOrientationKind ReadPrintTicketOrientation(ZipArchive archive, string sourcePartName)
    {
        string relationshipsPart = GetRelationshipsPartName(sourcePartName);
        XDocument? rels = LoadXmlPart(archive, relationshipsPart);
        if (rels == null)
        {
            return PageOrientationKind.Unknown;
        }

        XElement? printTicketRelationship = rels.Descendants()
            .FirstOrDefault(static e => e.Name.LocalName == "Relationship" && GetAttributeValue(e, "Type")?.EndsWith("/printticket", StringComparison.OrdinalIgnoreCase) == true && !string.Equals(GetAttributeValue(e, "TargetMode"), "External", StringComparison.OrdinalIgnoreCase));
        string? target = printTicketRelationship == null ? null : GetAttributeValue(printTicketRelationship, "Target");
        if (string.IsNullOrWhiteSpace(target))
        {
            return PageOrientationKind.Unknown;
        }

        // The target is resolved against the source part's folder, not the _rels folder that holds
        // the relationship.
        string printTicketPart = ResolvePartName(sourcePartName, target);
        return ExtractPageOrientation(LoadXmlPart(archive, printTicketPart));
    }

    /// <summary>
    /// Takes the first Feature whose name ends in PageOrientation, so prefixed names also match,
    /// then the first Option under it that has a non-blank name.
    /// </summary>
    private static PageOrientationKind ExtractPageOrientation(XDocument? printTicket)
    {
        if (printTicket == null)
        {
            return PageOrientationKind.Unknown;
        }

        XElement? feature = printTicket.Descendants()
            .FirstOrDefault(static e => e.Name.LocalName == "Feature" && GetAttributeValue(e, "name")?.EndsWith("PageOrientation", StringComparison.OrdinalIgnoreCase) == true);
        if (feature == null)
        {
            return PageOrientationKind.Unknown;
        }

        string? optionName = feature.Descendants()
            .Where(static e => e.Name.LocalName == "Option")
            .Select(static e => GetAttributeValue(e, "name"))
            .FirstOrDefault(static v => !string.IsNullOrWhiteSpace(v));
        return ParseOrientationName(optionName);
    }

    private static PageOrientationKind ParseOrientationName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return PageOrientationKind.Unknown;
        }

        // The Reverse names are tested before Landscape and Portrait, because each longer name
        // also ends with the shorter one.
        if (value.EndsWith("ReverseLandscape", StringComparison.OrdinalIgnoreCase)) return PageOrientationKind.ReverseLandscape;
        if (value.EndsWith("Landscape", StringComparison.OrdinalIgnoreCase)) return PageOrientationKind.Landscape;
        if (value.EndsWith("ReversePortrait", StringComparison.OrdinalIgnoreCase)) return PageOrientationKind.ReversePortrait;
        if (value.EndsWith("Portrait", StringComparison.OrdinalIgnoreCase)) return PageOrientationKind.Portrait;
        return PageOrientationKind.Unknown;
    }

    private static PageOrientationKind OrientationFromDimensions(double width, double height)
    {
        // A square OXPS page does not contain strong orientation evidence.
        if (width <= 0 || height <= 0) return PageOrientationKind.Unknown;
        // Sizes within 0.01 of each other count as square; 816 by 1056 gives Portrait, and 1056 by
        // 816 gives Landscape.
        if (Math.Abs(width - height) < 0.01) return PageOrientationKind.Unknown;
        return width > height ? PageOrientationKind.Landscape : PageOrientationKind.Portrait;
    }

    /// <summary>
    /// Looks for a non-folder entry whose normalized name matches, ignoring case, and otherwise
    /// tries to rebuild interleaved pieces. Returns null when neither exists, while malformed XML
    /// throws to the caller.
    /// </summary>
    private static XDocument? LoadXmlPart(ZipArchive archive, string partName)
    {
        string normalized = NormalizePartName(partName);
        ZipArchiveEntry? entry = archive.Entries.FirstOrDefault(e => !e.FullName.EndsWith("/", StringComparison.Ordinal) && string.Equals(NormalizePartName(e.FullName), normalized, StringComparison.OrdinalIgnoreCase));
        Stream? stream = null;
        try
        {
            if (entry != null)
            {
                stream = entry.Open();
            }
            else
            {
                stream = OpenInterleavedPart(archive, normalized);
            }

            if (stream == null)
            {
                return null;
            }

            // A document that contains a DTD throws, and no external resources are resolved while
            // parsing.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            });
            return XDocument.Load(reader, LoadOptions.None);
        }
        finally
        {
            // The stream is disposed here in every case, including the in-memory stream built from
            // pieces, after XDocument.Load has finished reading it.
            stream?.Dispose();
        }
    }

    private static Stream? OpenInterleavedPart(ZipArchive archive, string normalizedPartName)
    {
        // A large part may be stored as path/[0].piece, path/[1].piece, ...,
        // path/[n].last.piece; the pieces are concatenated in order.
        string prefix = normalizedPartName.TrimEnd('/') + "/";
        var pieces = new List<(ZipArchiveEntry Entry, int Number, bool IsLast)>();

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string entryName = NormalizePartName(entry.FullName);
            // Only entries directly inside the part's folder count; TryParsePieceNumber rejects
            // deeper names.
            if (!entryName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (TryParsePieceNumber(entryName[prefix.Length..], out int number, out bool isLast))
            {
                pieces.Add((entry, number, isLast));
            }
        }

        pieces.Sort((left, right) => left.Number.CompareTo(right.Number));
        // The highest-numbered piece must be the .last one, and the numbers must run 0 to n-1 with
        // no gaps or duplicates; [0].piece with [2].last.piece fails at position 1.
        if (pieces.Count == 0 || !pieces[^1].IsLast)
        {
            return null;
        }

        for (int expected = 0; expected < pieces.Count; expected++)
        {
            if (pieces[expected].Number != expected || (pieces[expected].IsLast && expected != pieces.Count - 1))
            {
                return null;
            }
        }

        // All pieces are copied into memory before parsing, and the stream is rewound so the
        // reader starts at the first byte.
        var combined = new MemoryStream();
        foreach ((ZipArchiveEntry entry, _, _) in pieces)
        {
            using Stream input = entry.Open();
            input.CopyTo(combined);
        }
        combined.Position = 0;
        return combined;
    }

    /// <summary>
    /// Accepts one path segment of the form [n].piece or [n].last.piece, with the suffix matched
    /// ignoring case. n must be plain digits that fit in an int, so [], [-1] and [1a] fail.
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

        int close = normalized.IndexOf(']');
        if (close <= 1 || !int.TryParse(normalized[1..close], NumberStyles.None, CultureInfo.InvariantCulture, out number))
        {
            return false;
        }

        string suffix = normalized[(close + 1) ..];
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
    /// Documents/1/FixedDocument.fdoc maps to Documents/1/_rels/FixedDocument.fdoc.rels, and a
    /// root-level part FixedDocumentSequence.fdseq maps to _rels/FixedDocumentSequence.fdseq.rels.
    /// </summary>
    private static string GetRelationshipsPartName(string sourcePartName)
    {
        string normalized = NormalizePartName(sourcePartName);
        int separator = normalized.LastIndexOf('/');
        string parent = separator >= 0 ? normalized[..separator] : string.Empty;
        string file = separator >= 0 ? normalized[(separator + 1)..] : normalized;
        if (!string.IsNullOrEmpty(parent))
        {
            return parent + "/_rels/" + file + ".rels";
        }
        return "_rels/" + file + ".rels";
    }

    /// <summary>
    /// Drops any # or ? suffix, decodes percent escapes, then treats a leading slash as
    /// package-absolute and anything else as relative to the source part's folder. Source
    /// Documents/1/FixedDocument.fdoc with target Pages/1.fpage gives Documents/1/Pages/1.fpage.
    /// </summary>
    private static string ResolvePartName(string sourcePartName, string target)
    {
        string value = target.Replace('\\', '/');
        int suffix = value.IndexOfAny(new[] { '#', '?' });
        if (suffix >= 0)
        {
            value = value[..suffix];
        }
        value = Uri.UnescapeDataString(value);
        if (value.StartsWith("/", StringComparison.Ordinal))
        {
            return NormalizePartName(value);
        }

        string normalizedSource = NormalizePartName(sourcePartName);
        int separator = normalizedSource.LastIndexOf('/');
        string sourceDirectory = separator >= 0 ? normalizedSource[..(separator + 1)] : string.Empty;
        return NormalizePartName(sourceDirectory + value);
    }

    /// <summary>
    /// Produces a slash-separated name with no leading slash, empty segments or dots. ".." removes
    /// the previous segment but never climbs above the root, so a/../../b becomes b.
    /// </summary>
    private static string NormalizePartName(string value)
    {
        var parts = new List<string>();
        foreach (string bit in value.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (bit == ".")
            {
                continue;
            }
            if (bit == "..")
            {
                if (parts.Count > 0)
                {
                    parts.RemoveAt(parts.Count - 1);
                }
                continue;
            }
            parts.Add(bit);
        }
        return string.Join("/", parts);
    }

    /// <summary>
    /// Matches on local name, ignoring namespace and case, and returns the first matching
    /// attribute's value or null.
    /// </summary>
    private static string? GetAttributeValue(XElement element, string localName)
        => element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// Uses invariant culture and float syntax; null or invalid text gives 0 rather than an error.
    /// </summary>
    private static double ParseDouble(string? value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : 0;

    /// <summary>
    /// Page-unit rectangle; Right, Bottom and Area are computed from X, Y, Width and Height each
    /// time they are read.
    /// </summary>
    private readonly record struct RectangleD(double X, double Y, double Width, double Height)
    {
        public double Right => X + Width;
        public double Bottom => Y + Height;
        public double Area => Width * Height;
    }

    /// <summary>
    /// Holds the six affine terms in the order they are parsed from XPS matrix text.
    /// </summary>
    private sealed record Matrix2D(double M11, double M12, double M21, double M22, double OffsetX, double OffsetY)
    {
        public static Matrix2D Identity { get; } = new(1, 0, 0, 1, 0, 0);

        /// <summary>
        /// Maps points as x' = M11·x + M21·y + OffsetX and y' = M12·x + M22·y + OffsetY. The
        /// product applies right first and then left, so Multiply(outer, inner) matches nested
        /// RenderTransforms.
        /// </summary>
        public static Matrix2D Multiply(Matrix2D left, Matrix2D right)
            => new(
                left.M11 * right.M11 + left.M21 * right.M12,
                left.M12 * right.M11 + left.M22 * right.M12,
                left.M11 * right.M21 + left.M21 * right.M22,
                left.M12 * right.M21 + left.M22 * right.M22,
                left.M11 * right.OffsetX + left.M21 * right.OffsetY + left.OffsetX,
                left.M12 * right.OffsetX + left.M22 * right.OffsetY + left.OffsetY);
    }
}
