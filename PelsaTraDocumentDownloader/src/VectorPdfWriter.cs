/*
 * Turns a downloaded document's pages into one PDF file. Each page has base content, either a PDF
 * page or a raster image, plus optional handwriting that is written as vector path operators or
 * drawn as a raster image. WriteAsync runs WriteCore on the thread pool. WriteCore loads every
 * page's handwriting once and then tries TryWriteSingleSourcePdfFast, which edits a single source
 * PDF in place. When that path declines or fails, WriteMixedDocument builds the output page by
 * page, importing matching PDF pages and redrawing all others. Both paths save to a temporary
 * file, which replaces the destination only after the save succeeds. Handwriting points pass
 * through MapPoint, the app rotation and a y flip, and on imported pages also through the page's
 * visible box and its /Rotate.
 */
using System.Drawing;
using System.Globalization;
using System.Text;

using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal static class VectorPdfWriter
{
    /// <summary>
    /// The token given to Task.Run only stops the work before it starts. After that, WriteCore and
    /// the writers check it between steps.
    /// </summary>
    public static Task WriteAsync(
        DownloadedDocument document,
        string destinationPath,
        IProgress<(int Completed, int Total, string Message)>? progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => WriteCore(document, destinationPath, progress, cancellationToken), cancellationToken);
    }

    private static void WriteCore(
        DownloadedDocument document,
        string destinationPath,
        IProgress<(int Completed, int Total, string Message)>? progress,
        CancellationToken cancellationToken)
    {
        // This order becomes the output page order. The fast path also requires that the page at
        // each index is the source page with the same LocationInContent.
        IReadOnlyList<DocumentPageProperty> pages = document.Property.SortedPages;
        // An empty page list throws before any temporary file is created.
        if (pages.Count == 0)
        {
            throw new InvalidDataException(LocalizedText.Get("VectorPdfWriter_7268D14230"));
        }

        // Handwriting is loaded once per page so that both write paths see the same results. If
        // the same page object appears twice in the list, ToDictionary throws.
        Dictionary<DocumentPageProperty, HandwriteVectorFileResult> handwrites =
            pages.ToDictionary(page => page, page => LoadHandwrite(document, page));
        // The random suffix keeps a partial write from ever replacing an existing destination and
        // keeps concurrent writes to one destination apart. Staying beside the destination keeps
        // the final move on the same volume.
        string temporaryPath = destinationPath + ".part-" + Guid.NewGuid().ToString("N");

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // When the fast path returns false, the mixed writer starts over and saves its own
            // output to the same temporary path.
            if (!TryWriteSingleSourcePdfFast(document, pages, handwrites, temporaryPath, progress, cancellationToken))
            {
                WriteMixedDocument(document, pages, handwrites, temporaryPath, progress, cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Overwrite is true, so an existing destination is replaced only once the complete
            // file exists.
            File.Move(temporaryPath, destinationPath, true);
            progress?.Report((pages.Count, pages.Count, LocalizedText.Get("VectorPdfWriter_443EB18659")));
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This cleanup therefore
            // only matters after a failure or a cancellation.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
                // A failed cleanup must not hide the original write result.
            }
        }
    }

    /// <summary>
    /// Returns false, letting the caller fall back, unless every page comes from one PDF in source
    /// order with matching geometry and no raster handwriting. Cancellation is the only exception
    /// that escapes.
    /// </summary>
    private static bool TryWriteSingleSourcePdfFast(
        DownloadedDocument document,
        IReadOnlyList<DocumentPageProperty> pages,
        IReadOnlyDictionary<DocumentPageProperty, HandwriteVectorFileResult> handwrites,
        string temporaryPath,
        IProgress<(int Completed, int Total, string Message)>? progress,
        CancellationToken cancellationToken)
    {
        DocumentPageProperty firstPage = pages[0];
        if (string.IsNullOrWhiteSpace(firstPage.ContentPath))
        {
            return false;
        }

        string sourcePdfPath = firstPage.ContentPath;
        string sourcePdfFile = document.ResolvePath(sourcePdfPath);
        // The check uses the extension only. A non-PDF or missing file sends the whole document to
        // the mixed writer.
        if (!Path.GetExtension(sourcePdfFile).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(sourcePdfFile))
        {
            return false;
        }

        for (int index = 0; index < pages.Count; index++)
        {
            DocumentPageProperty page = pages[index];
            // Page i must use source page i of the same path, compared ordinally. For example,
            // pages referencing source pages 0, 2, 1 fail at index 1. Raster handwriting is
            // excluded because this path never draws images.
            if (!page.ContentPath.Equals(sourcePdfPath, StringComparison.Ordinal) ||
                page.LocationInContent != index ||
                HasRasterFallback(document, page, handwrites[page]))
            {
                return false;
            }
        }

        PdfDocument? output = null;
        try
        {
            progress?.Report((0, pages.Count, LocalizedText.Get("VectorPdfWriter_C70B1420E5")));
            // Modify mode lets the loaded pages be changed in place. The result is saved to the
            // temporary path, not to the source file.
            output = PdfReader.Open(sourcePdfFile, PdfDocumentOpenMode.Modify);
            // Together with the ordering check above, an equal page count means each source page
            // is used exactly once.
            if (output.PageCount != pages.Count)
            {
                return false;
            }

            for (int index = 0; index < pages.Count; index++)
            {
                if (!IsSourcePageGeometryCompatible(output.Pages[index], pages[index]))
                {
                    return false;
                }
            }

            // With no vector ink and no app rotation, the source is byte-copied. This keeps its
            // metadata, so Title and Author are not applied in this case.
            bool hasVectorInk = handwrites.Values.Any(value => value.HasVectorStrokes);
            bool hasRotation = pages.Any(page => page.NormalizedRotation != 0);
            if (!hasVectorInk && !hasRotation)
            {
                // The document is disposed and set to null before the copy. This releases its hold
                // on the source and stops the finally block from disposing it a second time.
                output.Dispose();
                output = null;
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report((pages.Count, pages.Count, LocalizedText.Get("VectorPdfWriter_2F4450954B")));
                File.Copy(sourcePdfFile, temporaryPath, true);
                return true;
            }

            // Version 14 means PDF 1.4, which introduced the stroke alpha and blend-mode entries
            // used by AppendVectorHandwrite.
            if (output.Version < 14)
            {
                output.Version = 14;
            }

            output.Info.Title = document.Property.Title;
            if (!string.IsNullOrWhiteSpace(document.Property.Author))
            {
                output.Info.Author = document.Property.Author;
            }

            output.Info.Creator = "PelsaTra";

            for (int index = 0; index < pages.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                DocumentPageProperty propertyPage = pages[index];
                PdfPage pdfPage = output.Pages[index];
                // The existing /Rotate plus the app rotation, normalized. For example, a source
                // /Rotate of 90 plus an app rotation of 270 gives 360, which becomes 0.
                int originalRotation = NormalizeRotation(pdfPage.Rotate);
                int finalRotation = NormalizeRotation(originalRotation + propertyPage.NormalizedRotation);
                pdfPage.Rotate = finalRotation;

                HandwriteVectorFileResult handwrite = handwrites[propertyPage];
                if (handwrite.HasVectorStrokes)
                {
                    SizeF unrotatedMm = propertyPage.UnrotatedSizeMm;
                    SizeF outputMm = propertyPage.OutputSizeMm;
                    double sourceWidthPt = MmToPoint(unrotatedMm.Width);
                    double sourceHeightPt = MmToPoint(unrotatedMm.Height);
                    double outputWidthPt = MmToPoint(outputMm.Width);
                    double outputHeightPt = MmToPoint(outputMm.Height);
                    // The ink is mapped into the raw page coordinates, so the visible box origin
                    // and the final rotation must be known before any stroke is written.
                    PdfRectangle visiblePageBox = GetVisiblePageBox(pdfPage);
                    AppendVectorHandwrite(
                        output,
                        pdfPage,
                        handwrite.Data,
                        propertyPage,
                        sourceWidthPt,
                        sourceHeightPt,
                        point => MapPointToRawPdfPage(
                            handwrite.Data,
                            point,
                            propertyPage.NormalizedRotation,
                            sourceWidthPt,
                            sourceHeightPt,
                            outputWidthPt,
                            outputHeightPt,
                            visiblePageBox,
                            finalRotation));
                }

                progress?.Report((index + 1, pages.Count, LocalizedText.Format("VectorPdfWriter_A3953AFB8B", index + 1, pages.Count)));
            }

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report((pages.Count, pages.Count, LocalizedText.Get("VectorPdfWriter_1B2067D6E3")));
            output.Save(temporaryPath);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that it is not mistaken for an unreadable PDF and turned
            // into a fallback.
            throw;
        }
        catch
        {
            // Fall back to the page-by-page writer if PdfSharp cannot safely
            // open or modify the source PDF.
            return false;
        }
        finally
        {
            output?.Dispose();
        }
    }

    /// <summary>
    /// Builds a new PDF with one output page per entry. Pages that pass TryImportPdfPageDirect are
    /// copied as PDF objects. All other pages are redrawn through XGraphics onto a blank page sized
    /// to OutputSizeMm.
    /// </summary>
    private static void WriteMixedDocument(
        DownloadedDocument document,
        IReadOnlyList<DocumentPageProperty> pages,
        IReadOnlyDictionary<DocumentPageProperty, HandwriteVectorFileResult> handwrites,
        string temporaryPath,
        IProgress<(int Completed, int Total, string Message)>? progress,
        CancellationToken cancellationToken)
    {
        // These caches are keyed by resolved path, ignoring case, so each file is opened once even
        // when many pages use it. They are disposed only after the save, because the output draws
        // from them until then.
        var pdfForms = new Dictionary<string, XPdfForm>(StringComparer.OrdinalIgnoreCase);
        var rasterImages = new Dictionary<string, XImage>(StringComparer.OrdinalIgnoreCase);
        var sourcePdfs = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using PdfDocument output = new();
            if (output.Version < 14)
            {
                output.Version = 14;
            }

            output.Info.Title = document.Property.Title;

            if (!string.IsNullOrWhiteSpace(document.Property.Author))
            {
                output.Info.Author = document.Property.Author;
            }

            output.Info.Creator = "PelsaTra";

            for (int index = 0; index < pages.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                DocumentPageProperty sourcePage = pages[index];
                HandwriteVectorFileResult handwrite = handwrites[sourcePage];
                bool hasRasterFallback = HasRasterFallback(document, sourcePage, handwrite);

                // The first report of each page gives index as the completed count, so progress
                // shows the page as in progress rather than done.
                progress?.Report((index, pages.Count, LocalizedText.Format("VectorPdfWriter_DCFB7A7303", index + 1, pages.Count)));

                // Raster handwriting forces the redraw path, because the direct import has no
                // XGraphics surface to draw the image on.
                if (!hasRasterFallback && TryImportPdfPageDirect(output, document, sourcePage, sourcePdfs, out PdfPage? importedPage) && importedPage is not null)
                {
                    if (handwrite.HasVectorStrokes)
                    {
                        SizeF unrotatedMm = sourcePage.UnrotatedSizeMm;
                        SizeF outputMm = sourcePage.OutputSizeMm;
                        double directSourceWidthPt = MmToPoint(unrotatedMm.Width);
                        double directSourceHeightPt = MmToPoint(unrotatedMm.Height);
                        double directOutputWidthPt = MmToPoint(outputMm.Width);
                        double directOutputHeightPt = MmToPoint(outputMm.Height);
                        // The imported page's /Rotate already includes the app rotation added by
                        // TryImportPdfPageDirect. It is the combined value that
                        // MapPointToRawPdfPage must undo.
                        int directFinalRotation = NormalizeRotation(importedPage.Rotate);
                        PdfRectangle directVisiblePageBox = GetVisiblePageBox(importedPage);
                        AppendVectorHandwrite(
                            output,
                            importedPage,
                            handwrite.Data,
                            sourcePage,
                            directSourceWidthPt,
                            directSourceHeightPt,
                            point => MapPointToRawPdfPage(
                                handwrite.Data,
                                point,
                                sourcePage.NormalizedRotation,
                                directSourceWidthPt,
                                directSourceHeightPt,
                                directOutputWidthPt,
                                directOutputHeightPt,
                                directVisiblePageBox,
                                directFinalRotation));
                    }

                    progress?.Report((index + 1, pages.Count, LocalizedText.Format("VectorPdfWriter_EE4AA6CA7E", index + 1, pages.Count)));
                    continue;
                }

                // The page is drawn in unrotated source coordinates. The PDF page itself takes the
                // output size, which has width and height swapped for quarter turns.
                SizeF sourceMm = sourcePage.UnrotatedSizeMm;
                SizeF outputMmSize = sourcePage.OutputSizeMm;
                double sourceWidthPt = MmToPoint(sourceMm.Width);
                double sourceHeightPt = MmToPoint(sourceMm.Height);
                double outputWidthPt = MmToPoint(outputMmSize.Width);
                double outputHeightPt = MmToPoint(outputMmSize.Height);
                PdfPage fallbackPage = output.AddPage();
                fallbackPage.Width = XUnit.FromPoint(outputWidthPt);
                fallbackPage.Height = XUnit.FromPoint(outputHeightPt);

                using (XGraphics gfx = XGraphics.FromPdfPage(fallbackPage))
                {
                    // The opaque white background keeps transparent or letterboxed image content
                    // from showing the viewer's backdrop.
                    gfx.DrawRectangle(XBrushes.White, 0, 0, outputWidthPt, outputHeightPt);
                    XGraphicsState state = gfx.Save();
                    // The rotation transform has to come before the content is drawn, so that
                    // unrotated drawing lands rotated on the output page.
                    ApplyPageRotation(gfx, sourcePage.NormalizedRotation, sourceWidthPt, sourceHeightPt);
                    DrawBaseContent(gfx, document, sourcePage, sourceWidthPt, sourceHeightPt, pdfForms, rasterImages);

                    // HasRasterFallback already requires invalid or missing vector data. The extra
                    // check keeps raster ink and vector ink from being drawn on the same page.
                    if (!handwrite.HasVectorStrokes && hasRasterFallback)
                    {
                        DrawHandwriteRasterFallback(gfx, document, sourcePage, sourceWidthPt, sourceHeightPt, rasterImages);
                    }

                    // Restoring the state before the XGraphics is disposed flushes its content
                    // stream before the vector ink is appended below.
                    gfx.Restore(state);
                }

                // The new page has no /Rotate and its origin is at 0,0. MapPointToOutputPdf is
                // therefore enough, without the visible-box mapping used for imported pages.
                if (handwrite.HasVectorStrokes)
                {
                    AppendVectorHandwrite(
                        output,
                        fallbackPage,
                        handwrite.Data,
                        sourcePage,
                        sourceWidthPt,
                        sourceHeightPt,
                        point => MapPointToOutputPdf(
                            handwrite.Data,
                            point,
                            sourcePage.NormalizedRotation,
                            sourceWidthPt,
                            sourceHeightPt,
                            outputWidthPt,
                            outputHeightPt));
                }

                progress?.Report((index + 1, pages.Count, LocalizedText.Format("VectorPdfWriter_DCFB7A7303", index + 1, pages.Count)));
            }

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report((pages.Count, pages.Count, LocalizedText.Get("VectorPdfWriter_1B2067D6E3")));
            output.Save(temporaryPath);
        }
        finally
        {
            foreach (XPdfForm form in pdfForms.Values)
            {
                form.Dispose();
            }

            foreach (XImage image in rasterImages.Values)
            {
                image.Dispose();
            }

            foreach (PdfDocument sourcePdf in sourcePdfs.Values)
            {
                sourcePdf.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns false when the page is not an existing PDF page with matching geometry. An index
    /// outside the source PDF throws instead, which aborts the mixed writer.
    /// </summary>
    private static bool TryImportPdfPageDirect(
        PdfDocument output,
        DownloadedDocument document,
        DocumentPageProperty page,
        IDictionary<string, PdfDocument> sourcePdfs,
        out PdfPage? importedPage)
    {
        importedPage = null;
        if (string.IsNullOrWhiteSpace(page.ContentPath))
        {
            return false;
        }

        string path = document.ResolvePath(page.ContentPath);
        if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
        {
            return false;
        }

        // PdfSharp only copies pages from a document opened in Import mode. The opened source
        // stays cached for later pages that use the same file.
        if (!sourcePdfs.TryGetValue(path, out PdfDocument? sourcePdf))
        {
            sourcePdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            sourcePdfs[path] = sourcePdf;
        }

        int sourcePageIndex = page.LocationInContent;
        if (sourcePageIndex < 0 || sourcePageIndex >= sourcePdf.PageCount)
        {
            // The message ends with the one-based page index over the page count, for example "5 /
            // 4".
            throw new InvalidDataException(LocalizedText.Format("VectorPdfWriter_F7BFE179DB", Path.GetFileName(path)) + $"{sourcePageIndex + 1} / {sourcePdf.PageCount}" );
        }

        PdfPage sourcePage = sourcePdf.Pages[sourcePageIndex];
        if (!IsSourcePageGeometryCompatible(sourcePage, page))
        {
            return false;
        }

        // Adding a page that belongs to another document imports a copy, which keeps its existing
        // /Rotate and boxes.
        importedPage = output.AddPage(sourcePage);
        if (page.NormalizedRotation != 0)
        {
            importedPage.Rotate = NormalizeRotation(importedPage.Rotate + page.NormalizedRotation);
        }

        return true;
    }

    /// <summary>
    /// Compares the source page's visible size, un-rotated by its own /Rotate, with
    /// UnrotatedSizeMm, within 1 point per side. For example, a 841.89 by 595.28 point box with
    /// /Rotate 90 swaps to 595.28 by 841.89 and matches A4, which is 210 by 297 mm.
    /// </summary>
    private static bool IsSourcePageGeometryCompatible(PdfPage sourcePage, DocumentPageProperty propertyPage)
    {
        PdfRectangle visibleBox = GetVisiblePageBox(sourcePage);
        double sourceVisibleWidthPt = Math.Abs(visibleBox.X2 - visibleBox.X1);
        double sourceVisibleHeightPt = Math.Abs(visibleBox.Y2 - visibleBox.Y1);
        // A degenerate box is treated as incompatible, so such pages are redrawn rather than
        // imported.
        if (sourceVisibleWidthPt <= 0 || sourceVisibleHeightPt <= 0)
        {
            return false;
        }

        int sourceRotation = NormalizeRotation(sourcePage.Rotate);
        double sourceWidthPt = sourceRotation is 90 or 270 ? sourceVisibleHeightPt : sourceVisibleWidthPt;
        double sourceHeightPt = sourceRotation is 90 or 270 ? sourceVisibleWidthPt : sourceVisibleHeightPt;
        SizeF expectedMm = propertyPage.UnrotatedSizeMm;
        double expectedWidthPt = MmToPoint(expectedMm.Width);
        double expectedHeightPt = MmToPoint(expectedMm.Height);
        return Math.Abs(sourceWidthPt - expectedWidthPt) <= 1 && Math.Abs(sourceHeightPt - expectedHeightPt) <= 1;
    }

    /// <summary>
    /// Uses the CropBox when the page dictionary has one and it is wider and taller than 0.01
    /// points. Otherwise it uses the MediaBox. Viewers show this box, and handwriting is placed
    /// relative to it.
    /// </summary>
    private static PdfRectangle GetVisiblePageBox(PdfPage page)
    {
        if (page.Elements.ContainsKey("/CropBox"))
        {
            PdfRectangle cropBox = page.CropBox;
            double width = Math.Abs(cropBox.X2 - cropBox.X1);
            double height = Math.Abs(cropBox.Y2 - cropBox.Y1);
            if (width > 0.01 && height > 0.01)
            {
                return cropBox;
            }
        }

        return page.MediaBox;
    }

    /// <summary>
    /// A page with no handwriting path gets status MissingOrInvalid and null data, the same status
    /// as a file that fails to load. HasRasterFallback therefore treats both cases alike.
    /// </summary>
    private static HandwriteVectorFileResult LoadHandwrite(DownloadedDocument document, DocumentPageProperty page)
    {
        if (string.IsNullOrWhiteSpace(page.HandwritePath))
        {
            return new HandwriteVectorFileResult(HandwriteVectorFileStatus.MissingOrInvalid, null);
        }

        return HandwriteVectorFile.Load(document.ResolvePath(page.HandwritePath));
    }

    /// <summary>
    /// Raster handwriting is used only when the vector data is missing or invalid and the raster
    /// file exists. When true, this sends the page to the redraw path.
    /// </summary>
    private static bool HasRasterFallback(DownloadedDocument document, DocumentPageProperty page, HandwriteVectorFileResult handwrite)
    {
        return handwrite.Status == HandwriteVectorFileStatus.MissingOrInvalid &&
               !string.IsNullOrWhiteSpace(page.HandwriteRasterPath) &&
               File.Exists(document.ResolvePath(page.HandwriteRasterPath));
    }

    /// <summary>
    /// A page with no content path stays blank. A content path that points to a missing file
    /// throws. PDF content is stretched to the source size, and images are aspect-fitted inside it.
    /// </summary>
    private static void DrawBaseContent(
        XGraphics gfx,
        DownloadedDocument document,
        DocumentPageProperty page,
        double sourceWidthPt,
        double sourceHeightPt,
        IDictionary<string, XPdfForm> pdfForms,
        IDictionary<string, XImage> images)
    {
        if (string.IsNullOrWhiteSpace(page.ContentPath))
        {
            return;
        }

        string path = document.ResolvePath(page.ContentPath);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(LocalizedText.Get("VectorPdfWriter_794C3F4784"), path);
        }

        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            if (!pdfForms.TryGetValue(path, out XPdfForm? form))
            {
                form = XPdfForm.FromFile(path);
                pdfForms[path] = form;
            }

            // XPdfForm page numbers are one-based. The checked addition turns an index of
            // int.MaxValue into an OverflowException instead of a negative number.
            int pageNumber = checked(page.LocationInContent + 1);
            if (pageNumber < 1 || pageNumber > form.PageCount)
            {
                throw new InvalidDataException(LocalizedText.Format("VectorPdfWriter_F7BFE179DB", Path.GetFileName(path)) + $"{pageNumber} / {form.PageCount}" );
            }

            // The cached form is shared by all pages from this file, so the page number must be
            // set again before every draw.
            form.PageNumber = pageNumber;
            gfx.DrawImage(form, 0, 0, sourceWidthPt, sourceHeightPt);
            return;
        }

        if (!images.TryGetValue(path, out XImage? image))
        {
            image = XImage.FromFile(path);
            images[path] = image;
        }

        // The floor of 1 avoids dividing by zero for images whose size rounds to 0 points.
        XRect target = AspectFit(Math.Max(1, image.PointWidth), Math.Max(1, image.PointHeight), sourceWidthPt, sourceHeightPt);
        gfx.DrawImage(image, target);
    }

    /// <summary>
    /// The callers only reach this after HasRasterFallback, which guarantees a non-empty raster
    /// path. A file deleted in the meantime is skipped without drawing.
    /// </summary>
    private static void DrawHandwriteRasterFallback(
        XGraphics gfx,
        DownloadedDocument document,
        DocumentPageProperty page,
        double sourceWidthPt,
        double sourceHeightPt,
        IDictionary<string, XImage> images)
    {
        string path = document.ResolvePath(page.HandwriteRasterPath!);
        if (!File.Exists(path))
        {
            return;
        }

        if (!images.TryGetValue(path, out XImage? image))
        {
            image = XImage.FromFile(path);
            images[path] = image;
        }

        // The raster handwriting covers the full source area without aspect fitting, because its
        // pixels map one-to-one onto the page.
        gfx.DrawImage(image, 0, 0, sourceWidthPt, sourceHeightPt);
    }

    /// <summary>
    /// Writes all strokes of one page as a single new content stream appended after the page's
    /// existing content, so the ink is drawn on top. The mapPoint delegate decides which coordinate
    /// space the path uses.
    /// </summary>
    private static void AppendVectorHandwrite(
        PdfDocument output,
        PdfPage pdfPage,
        HandwriteFileDto dto,
        DocumentPageProperty page,
        double sourceWidthPt,
        double sourceHeightPt,
        Func<HandwritePointDto, PdfPoint> mapPoint)
    {
        if (dto.Strokes.Count == 0)
        {
            return;
        }

        // The blend mode is per page. All strokes on a page use either Multiply or Normal.
        bool multiply = page.HandwriteBlendMode.Equals("multiply", StringComparison.OrdinalIgnoreCase);
        // One graphics-state resource is created per distinct alpha on each call. Strokes that
        // share an alpha reuse its resource name.
        Dictionary<byte, string> gsNamesByAlpha = [];

        // Round caps and joins; stroke alpha and Multiply blending use PDF
        // graphics state resources rather than raster pixels.
        StringBuilder content = new(Math.Max(1024, dto.Strokes.Count * 192));
        // The q here and the Q at the end keep the caps, width, colour and alpha from leaking into
        // content added later.
        content.Append("q\n1 J\n1 j\n");

        foreach (HandwriteStrokeDto stroke in dto.Strokes)
        {
            if (stroke.Points.Count == 0)
            {
                continue;
            }

            // The top byte of Argb is the alpha. For example, 0x80FF0000 gives alpha 128, about
            // 0.502, and a red stroke.
            byte alpha = (byte)((stroke.Argb >> 24) & 0xFF);
            if (!gsNamesByAlpha.TryGetValue(alpha, out string? gsName))
            {
                PdfExtGState graphicsState = new(output)
                {
                    StrokeAlpha = alpha / 255d,
                    NonStrokeAlpha = alpha / 255d
                };
                graphicsState.Elements.SetName("/BM", multiply ? "/Multiply" : "/Normal");
                gsName = pdfPage.Resources.AddExtGState(graphicsState);
                gsNamesByAlpha[alpha] = gsName;
            }

            double radius = MapRadius(dto, stroke.Radius, sourceWidthPt, sourceHeightPt);
            // The line width is the mapped diameter, floored at 0.1 points so that very thin
            // strokes stay visible.
            double lineWidth = Math.Max(0.1, radius * 2);
            double red = ((stroke.Argb >> 16) & 0xFF) / 255d;
            double green = ((stroke.Argb >> 8) & 0xFF) / 255d;
            double blue = (stroke.Argb & 0xFF) / 255d;

            content.Append(gsName).Append(" gs\n");
            AppendNumber(content, lineWidth).Append(" w\n");
            AppendNumber(content, red).Append(' ');
            AppendNumber(content, green).Append(' ');
            AppendNumber(content, blue).Append(" RG\n");

            PdfPoint[] points = new PdfPoint[stroke.Points.Count];
            for (int index = 0; index < stroke.Points.Count; index++)
            {
                points[index] = mapPoint(stroke.Points[index]);
            }

            AppendStrokePath(content, points);
            // S strokes the path without filling it.
            content.Append("S\n");
        }

        content.Append("Q\n");
        // ASCII is enough because the stream holds only operators, invariant-culture numbers and
        // resource names.
        byte[] bytes = Encoding.ASCII.GetBytes(content.ToString());
        PdfContent appended = pdfPage.Contents.AppendContent();
        appended.CreateStream(bytes);
        appended.Compressed = true;
    }

    /// <summary>
    /// Emits the move and draw operators for one stroke. One point becomes a 0.01 point line, so
    /// the round caps render a dot. Two points become a straight line. Three or more are smoothed.
    /// </summary>
    private static void AppendStrokePath(StringBuilder content, IReadOnlyList<PdfPoint> points)
    {
        if (points.Count == 0)
        {
            return;
        }

        AppendPoint(content, points[0]).Append(" m\n");
        if (points.Count == 1)
        {
            AppendNumber(content, points[0].X + 0.01).Append(' ');
            AppendNumber(content, points[0].Y).Append(" l\n");
            return;
        }

        if (points.Count == 2)
        {
            AppendPoint(content, points[1]).Append(" l\n");
            return;
        }

        // Midpoint quadratic Bezier smoothing avoids the sharp-corner
        // appearance of polylines.
        PdfPoint? currentStart = points[0];
        // Each interior point is the control point of a curve that ends at the midpoint to its
        // next point. For points A, B, C, D this gives A to mid(B,C) with control B, then mid(B,C)
        // to mid(C,D) with control C.
        for (int index = 1; index < points.Count - 1; index++)
        {
            PdfPoint control = points[index];
            PdfPoint next = points[index + 1];
            PdfPoint midpoint = new((control.X + next.X) * 0.5, (control.Y + next.Y) * 0.5);
            AppendQuadraticAsCubic(content, currentStart!.Value, control, midpoint);
            currentStart = midpoint;
        }

        // The final segment runs from the last midpoint to the last point, using the
        // second-to-last point as its control.
        AppendQuadraticAsCubic(content, currentStart!.Value, points[^2], points[^1]);
    }

    /// <summary>
    /// PDF has only cubic curves, so the quadratic is raised to a cubic. Its two controls lie two
    /// thirds of the way from each end toward the quadratic control. For example, start (0,0),
    /// control (3,0) and end (3,3) give the controls (2,0) and (3,1).
    /// </summary>
    private static void AppendQuadraticAsCubic(StringBuilder content, PdfPoint start, PdfPoint control, PdfPoint end)
    {
        PdfPoint first = new(start.X + (control.X - start.X) * 2.0 / 3.0, start.Y + (control.Y - start.Y) * 2.0 / 3.0);
        PdfPoint second = new(end.X + (control.X - end.X) * 2.0 / 3.0, end.Y + (control.Y - end.Y) * 2.0 / 3.0);
        AppendPoint(content, first).Append(' ');
        AppendPoint(content, second).Append(' ');
        AppendPoint(content, end).Append(" c\n");
    }

    /// <summary>
    /// Flips the top-left coordinates to PDF's bottom-left origin on a new page. The result is
    /// clamped between minus twice and three times the output size, which bounds stray points.
    /// </summary>
    private static PdfPoint MapPointToOutputPdf(
        HandwriteFileDto dto,
        HandwritePointDto point,
        int rotation,
        double sourceWidthPt,
        double sourceHeightPt,
        double outputWidthPt,
        double outputHeightPt)
    {
        PdfPoint topLeft = MapPointToOutputTopLeft(dto, point, rotation, sourceWidthPt, sourceHeightPt);
        double x = Math.Clamp(topLeft.X, -outputWidthPt * 2.0, outputWidthPt * 3.0);
        double y = Math.Clamp(outputHeightPt - topLeft.Y, -outputHeightPt * 2.0, outputHeightPt * 3.0);
        return new PdfPoint(x, y);
    }

    /// <summary>
    /// Does the same as MapPointToOutputPdf, then expresses the point in the raw page space. It
    /// offsets by the visible box origin and undoes the page's /Rotate, which viewers apply
    /// clockwise.
    /// </summary>
    private static PdfPoint MapPointToRawPdfPage(
        HandwriteFileDto dto,
        HandwritePointDto point,
        int appRotation,
        double sourceWidthPt,
        double sourceHeightPt,
        double outputWidthPt,
        double outputHeightPt,
        PdfRectangle visiblePageBox,
        int finalPageRotation)
    {
        PdfPoint topLeft = MapPointToOutputTopLeft(dto, point, appRotation, sourceWidthPt, sourceHeightPt);
        double x = Math.Clamp(topLeft.X, -outputWidthPt * 2.0, outputWidthPt * 3.0);
        double y = Math.Clamp(outputHeightPt - topLeft.Y, -outputHeightPt * 2.0, outputHeightPt * 3.0);

        double pageX = visiblePageBox.X1;
        double pageY = visiblePageBox.Y1;
        double visibleWidth = visiblePageBox.X2 - visiblePageBox.X1;
        double visibleHeight = visiblePageBox.Y2 - visiblePageBox.Y1;

        // For example, a 0,0,595,842 box with /Rotate 90 maps the displayed point (100,50) to the
        // raw point (545,100).
        return NormalizeRotation(finalPageRotation) switch
        {
            90 => new PdfPoint(pageX + visibleWidth - y, pageY + x),
            180 => new PdfPoint(pageX + visibleWidth - x, pageY + visibleHeight - y),
            270 => new PdfPoint(pageX + y, pageY + visibleHeight - x),
            _ => new PdfPoint(pageX + x, pageY + y)
        };
    }

    /// <summary>
    /// Rotates a source point clockwise inside top-left coordinates, matching ApplyPageRotation.
    /// For example, on a 100 by 200 source rotated 90, the point (10,20) becomes (180,10).
    /// </summary>
    private static PdfPoint MapPointToOutputTopLeft(
        HandwriteFileDto dto,
        HandwritePointDto point,
        int rotation,
        double sourceWidthPt,
        double sourceHeightPt)
    {
        PdfPoint source = MapPoint(dto, point, sourceWidthPt, sourceHeightPt);
        return NormalizeRotation(rotation) switch
        {
            90 => new PdfPoint(sourceHeightPt - source.Y, source.X),
            180 => new PdfPoint(sourceWidthPt - source.X, sourceHeightPt - source.Y),
            270 => new PdfPoint(source.Y, sourceWidthPt - source.X),
            _ => source
        };
    }

    /// <summary>
    /// "normalized-width" scales both axes by the width, which keeps the aspect ratio. For example,
    /// width 595 and point (0.5,1) give (297.5,595). "normalized-page" scales each axis by its own
    /// side.
    /// </summary>
    internal static PdfPoint MapPoint(HandwriteFileDto dto, HandwritePointDto point, double width, double height)
    {
        if (dto.CoordinateSystem.Equals("normalized-width", StringComparison.OrdinalIgnoreCase))
        {
            return new PdfPoint(point.X * width, point.Y * width);
        }

        if (dto.CoordinateSystem.Equals("normalized-page", StringComparison.OrdinalIgnoreCase))
        {
            return new PdfPoint(point.X * width, point.Y * height);
        }

        // Pixel coordinates from a known canvas are scaled per axis. Without a positive canvas
        // size, values are taken as points unchanged.
        if (dto.SourceCanvasWidth is > 0 && dto.SourceCanvasHeight is > 0)
        {
            return new PdfPoint(
                point.X * width / dto.SourceCanvasWidth.Value,
                point.Y * height / dto.SourceCanvasHeight.Value);
        }

        return new PdfPoint(point.X, point.Y);
    }

    /// <summary>
    /// Mirrors MapPoint. Where the axes scale differently, the smaller scale is used so that a
    /// stroke never grows wider than its shorter axis allows.
    /// </summary>
    internal static double MapRadius(HandwriteFileDto dto, double radius, double width, double height)
    {
        if (dto.CoordinateSystem.Equals("normalized-width", StringComparison.OrdinalIgnoreCase))
        {
            return radius * width;
        }

        if (dto.CoordinateSystem.Equals("normalized-page", StringComparison.OrdinalIgnoreCase))
        {
            return radius * Math.Min(width, height);
        }

        if (dto.SourceCanvasWidth is > 0 && dto.SourceCanvasHeight is > 0)
        {
            return radius * Math.Min(width / dto.SourceCanvasWidth.Value, height / dto.SourceCanvasHeight.Value);
        }

        return radius;
    }

    /// <summary>
    /// XGraphics applies the rotation first and the translation second. For 90 degrees this maps
    /// (x,y) to (h−y, x), matching MapPointToOutputTopLeft so that redrawn content and vector ink
    /// line up.
    /// </summary>
    private static void ApplyPageRotation(XGraphics gfx, int rotation, double sourceWidthPt, double sourceHeightPt)
    {
        switch (NormalizeRotation(rotation))
        {
            case 90:
                gfx.TranslateTransform(sourceHeightPt, 0);
                gfx.RotateTransform(90);
                break;
            case 180:
                gfx.TranslateTransform(sourceWidthPt, sourceHeightPt);
                gfx.RotateTransform(180);
                break;
            case 270:
                gfx.TranslateTransform(0, sourceWidthPt);
                gfx.RotateTransform(-90);
                break;
        }
    }

    /// <summary>
    /// Scales the content to fit the target and centres it. For example, 200 by 100 content in a
    /// 400 by 400 target gets scale 2, size 400 by 200, and a y offset of 100.
    /// </summary>
    private static XRect AspectFit(double contentWidth, double contentHeight, double targetWidth, double targetHeight)
    {
        double scale = Math.Min(targetWidth / Math.Max(1, contentWidth), targetHeight / Math.Max(1, contentHeight));
        double width = contentWidth * scale;
        double height = contentHeight * scale;
        return new XRect((targetWidth - width) * 0.5, (targetHeight - height) * 0.5, width, height);
    }

    /// <summary>
    /// Negative values wrap around, so -90 becomes 270. Any angle that is not a quarter turn, such
    /// as 45, becomes 0.
    /// </summary>
    private static int NormalizeRotation(int rotation)
    {
        int value = ((rotation % 360) + 360) % 360;
        return value is 0 or 90 or 180 or 270 ? value : 0;
    }

    /// <summary>
    /// Uses 72 points per inch and floors the result at 1 point. For example, 210 mm becomes about
    /// 595.28 points.
    /// </summary>
    private static double MmToPoint(double mm)
    {
        return Math.Max(1, mm / 25.4 * 72.0);
    }

    private static StringBuilder AppendPoint(StringBuilder builder, PdfPoint point)
    {
        AppendNumber(builder, point.X).Append(' ');
        AppendNumber(builder, point.Y);
        return builder;
    }

    private static StringBuilder AppendNumber(StringBuilder builder, double value)
    {
        // The invariant culture keeps the decimal separator a period, as PDF requires. The custom
        // format allows up to five decimals and never uses exponent notation.
        builder.Append(value.ToString("0.#####", CultureInfo.InvariantCulture));
        return builder;
    }

    /// <summary>
    /// Coordinates are in PDF points.
    /// </summary>
    internal readonly record struct PdfPoint(double X, double Y);
}
