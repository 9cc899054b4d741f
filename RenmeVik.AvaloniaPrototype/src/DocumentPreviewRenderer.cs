/*
 * Renders one page of a PDF, PNG, JPEG or TIFF document into an Avalonia bitmap, either as an
 * on-screen preview or at a larger size for OCR. Both entry points pass through one dispatcher
 * that picks a path by media type. PDFs are drawn by PDFium under a global lock. Raster images are
 * decoded into a pixel buffer and handed to a shared copy step that uprights and downscales them.
 * Every path sizes its output with DisplaySize, and detected failures are thrown as
 * InvalidDataException with a German message for the user.
 */
using System.Buffers;
using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using BitMiracle.LibTiff.Classic;

using PDFiumCore;

using SkiaSharp;

namespace RenmeVik.AvaloniaPrototype;

internal static class DocumentPreviewRenderer
{
    /// <summary>
    /// Longest output edge, in pixels, for on-screen previews.
    /// </summary>
    private const int MaximumPreviewEdge = 2200;
    /// <summary>
    /// Longest output edge, in pixels, for OCR renders.
    /// </summary>
    private const int MaximumOcrEdge = 4000;
    /// <summary>
    /// Upper bound on decoded source area for PNG, JPEG and TIFF, checked before any full-size
    /// buffer is allocated; for example, 8000 by 6000 is exactly at the limit.
    /// </summary>
    private const long MaximumImagePixels = 48000000;
    /// <summary>
    /// PDFium error code that separates a password-protected file from other load failures.
    /// </summary>
    private const ulong PdfPasswordRequired = 4;
    /// <summary>
    /// Serializes all PDFium use, because each render initializes and tears down the library.
    /// </summary>
    private static readonly object PdfiumLock = new();

    /// <summary>
    /// Only these exact lowercase strings match, and the list must stay in step with the switch in
    /// RenderPage, which throws for anything else.
    /// </summary>
    internal static bool Supports(string mediaType)
    {
        return mediaType is "application/pdf" or "image/png" or "image/jpeg" or "image/tiff";
    }

    internal static PreviewPage Render(byte[] original, string mediaType, int pageIndex)
    {
        // For PDFs the scale is pixels per point (1/72 inch). An A4 page of 595 by 842 points
        // becomes 1428 by 2021 pixels, which is under the 2200 cap.
        return RenderPage(original, mediaType, pageIndex, MaximumPreviewEdge, 2.4);
    }

    internal static PreviewPage RenderForOcr(byte[] original, string mediaType, int pageIndex)
    {
        // This scale is about 300 dpi, so an A4 page becomes 2479 by 3508 pixels, which is under
        // the 4000 cap.
        return RenderPage(original, mediaType, pageIndex, MaximumOcrEdge, 4.166666666666667);
    }

    private static PreviewPage RenderPage(
        byte[] original,
        string mediaType,
        int pageIndex,
        int maximumEdge,
        double pdfScale)
    {
        // Raster formats ignore pdfScale and are only ever shrunk. PNG and JPEG also ignore
        // pageIndex and report one page.
        return mediaType switch
        {
            "application/pdf" => RenderPdf(original, pageIndex, maximumEdge, pdfScale),
            "image/tiff" => RenderTiff(original, pageIndex, maximumEdge),
            "image/png" or "image/jpeg" => RenderImage(original, maximumEdge),
            _ => throw new InvalidDataException("Für dieses Belegformat gibt es keine Vorschau.")
        };
    }

    private static PreviewPage RenderPdf(
        byte[] original,
        int pageIndex,
        int maximumEdge,
        double scale)
    {
        // The lock spans initialization through FPDF_DestroyLibrary, so one thread cannot shut the
        // library down while another is still rendering.
        lock (PdfiumLock)
        {
            fpdfview.FPDF_InitLibrary();
            // PDFium reads the document from this memory while the document is open, so the array
            // stays pinned until after FPDF_CloseDocument in the finally block.
            var pin = GCHandle.Alloc(original, GCHandleType.Pinned);
            FpdfDocumentT? document = null;
            FpdfPageT? page = null;
            FpdfBitmapT? bitmap = null;
            try
            {
                document = fpdfview.FPDF_LoadMemDocument64(
                    pin.AddrOfPinnedObject(),
                    (ulong)original.Length,
                    null);
                if (document is null)
                {
                    // GetLastError is read right after the failed load, before any other PDFium
                    // call can overwrite it.
                    throw new InvalidDataException(
                        fpdfview.FPDF_GetLastError() == PdfPasswordRequired
                            ? "Diese PDF-Datei ist passwortgeschützt."
                            : "Die PDF-Datei konnte nicht gelesen werden.");
                }

                var pageCount = fpdfview.FPDF_GetPageCount(document);
                // The index is checked against the page count before FPDF_LoadPage, so an
                // out-of-range page gets its own message.
                if (pageIndex < 0 || pageIndex >= pageCount)
                {
                    throw new InvalidDataException("Die PDF-Datei enthält die ausgewählte Seite nicht.");
                }

                page = fpdfview.FPDF_LoadPage(document, pageIndex)
                    ?? throw new InvalidDataException("Diese PDF-Seite konnte nicht gelesen werden.");
                var size = DisplaySize(
                    fpdfview.FPDF_GetPageWidthF(page),
                    fpdfview.FPDF_GetPageHeightF(page),
                    scale,
                    maximumEdge);
                // The last argument 0 requests a bitmap without an alpha channel, which is why the
                // Avalonia bitmap below is declared opaque.
                bitmap = fpdfview.FPDFBitmapCreate(size.Width, size.Height, 0)
                    ?? throw new InvalidDataException("Für diese PDF-Seite konnte keine Vorschau erstellt werden.");
                // The bitmap is filled with opaque white (0xFFFFFFFF) first, so page areas the
                // page content leaves undrawn appear white.
                if (fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, size.Width, size.Height, 0xFFFFFFFF) == 0)
                {
                    throw new InvalidDataException("Für diese PDF-Seite konnte keine Vorschau erstellt werden.");
                }

                // Rotation 0 and flags 0 draw the page in its own orientation with no extra
                // options.
                fpdfview.FPDF_RenderPageBitmap(
                    bitmap,
                    page,
                    0,
                    0,
                    size.Width,
                    size.Height,
                    0,
                    0);
                // The PDFium buffer is destroyed in the finally block as soon as this returns, so
                // the Bitmap is built from it before cleanup runs.
                var image = new Bitmap(
                    PixelFormats.Bgra8888,
                    AlphaFormat.Opaque,
                    fpdfview.FPDFBitmapGetBuffer(bitmap),
                    size,
                    new Vector(96, 96),
                    fpdfview.FPDFBitmapGetStride(bitmap));
                return new PreviewPage(image, pageCount);
            }
            finally
            {
                // Cleanup runs in reverse order of creation, and handles still null after an early
                // throw are skipped.
                if (bitmap is not null)
                {
                    fpdfview.FPDFBitmapDestroy(bitmap);
                }

                if (page is not null)
                {
                    fpdfview.FPDF_ClosePage(page);
                }

                if (document is not null)
                {
                    fpdfview.FPDF_CloseDocument(document);
                }

                pin.Free();
                fpdfview.FPDF_DestroyLibrary();
            }
        }
    }

    private static PreviewPage RenderImage(byte[] original, int maximumEdge)
    {
        using var stream = new SKMemoryStream(original);
        using var codec = SKCodec.Create(stream)
            ?? throw new InvalidDataException("Das Bild konnte nicht gelesen werden.");
        var sourceWidth = codec.Info.Width;
        var sourceHeight = codec.Info.Height;
        // Only the header has been read at this point, so oversized images are rejected before the
        // full buffer is allocated.
        CheckImageSize(sourceWidth, sourceHeight);
        var sourceInfo = new SKImageInfo(
            sourceWidth,
            sourceHeight,
            SKColorType.Bgra8888,
            SKAlphaType.Premul);
        using var source = new SKBitmap(sourceInfo);
        // A zero pixel pointer means the allocation failed. Any decode result other than Success,
        // including incomplete input, is rejected.
        if (source.GetPixels() == nint.Zero
            || codec.GetPixels(sourceInfo, source.GetPixels(), source.RowBytes, SKCodecOptions.Default) != SKCodecResult.Success)
        {
            throw new InvalidDataException("Das Bild konnte nicht vollständig gelesen werden.");
        }

        return new PreviewPage(
            CopyRaster(sourceInfo, source.GetPixels(), source.RowBytes, codec.EncodedOrigin, maximumEdge),
            1);
    }

    private static PreviewPage RenderTiff(byte[] original, int pageIndex, int maximumEdge)
    {
        using var stream = new MemoryStream(original, writable: false);
        using var tiff = Tiff.ClientOpen(
            "Beleg",
            "r",
            stream,
            new TiffStream())
            ?? throw new InvalidDataException("Die TIFF-Datei konnte nicht gelesen werden.");

        // Each TIFF directory is treated as one page.
        var pageCount = tiff.NumberOfDirectories();
        if (pageIndex < 0 || pageIndex >= pageCount || !tiff.SetDirectory((short)pageIndex))
        {
            throw new InvalidDataException("Diese TIFF-Seite konnte nicht gelesen werden.");
        }

        // A missing width or height tag yields 0, which CheckImageSize rejects.
        var width = tiff.GetField(TiffTag.IMAGEWIDTH)?[0].ToInt() ?? 0;
        var height = tiff.GetField(TiffTag.IMAGELENGTH)?[0].ToInt() ?? 0;
        CheckImageSize(width, height);
        // CheckImageSize has capped the area at 48,000,000, so this int product cannot overflow.
        var raster = new int[width * height];
        // Rows are returned from the top-left, so CopyRaster receives TopLeft and applies no
        // further rotation; with stopOnError, a partial read fails instead of returning a
        // half-filled raster.
        if (!tiff.ReadRGBAImageOriented(
            width,
            height,
            raster,
            Orientation.TOPLEFT,
            stopOnError: true))
        {
            throw new InvalidDataException("Diese TIFF-Seite konnte nicht vollständig gelesen werden.");
        }

        // The raster is pinned so the pointer given to Skia stays valid while CopyRaster draws
        // from it.
        var handle = GCHandle.Alloc(raster, GCHandleType.Pinned);
        try
        {
            var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
            return new PreviewPage(
                CopyRaster(info, handle.AddrOfPinnedObject(), info.RowBytes, SKEncodedOrigin.TopLeft, maximumEdge),
                pageCount);
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// Draws the source pixels into a new BGRA bitmap that is scaled to fit maximumEdge and turned
    /// upright according to orientation.
    /// </summary>
    private static Bitmap CopyRaster(
        SKImageInfo info,
        nint pixels,
        int stride,
        SKEncodedOrigin orientation,
        int maximumEdge)
    {
        var sourceWidth = info.Width;
        var sourceHeight = info.Height;
        // These four origins swap the axes, so the output's width and height are swapped too.
        var rotates = orientation is SKEncodedOrigin.LeftTop
            or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom
            or SKEncodedOrigin.LeftBottom;
        var orientedWidth = rotates ? sourceHeight : sourceWidth;
        var orientedHeight = rotates ? sourceWidth : sourceHeight;
        // A scale of 1 means raster images are shrunk to fit but never enlarged.
        var displaySize = DisplaySize(orientedWidth, orientedHeight, scale: 1, maximumEdge);
        using var source = new SKPixmap(info, pixels, stride);
        using var image = SKImage.FromPixels(source)
            ?? throw new InvalidDataException("Das Bild konnte nicht dargestellt werden.");
        using var copy = new SKBitmap(new SKImageInfo(
            displaySize.Width,
            displaySize.Height,
            SKColorType.Bgra8888,
            SKAlphaType.Premul));
        if (copy.GetPixels() == nint.Zero)
        {
            throw new InvalidDataException("Für dieses Bild konnte keine Vorschau erstellt werden.");
        }

        using (var canvas = new SKCanvas(copy))
        {
            canvas.Clear(SKColors.Transparent);
            // The scale is applied before the orientation matrix, so points are first reoriented
            // in source-pixel units and then scaled to the display size.
            canvas.Scale(
                displaySize.Width / (float)orientedWidth,
                displaySize.Height / (float)orientedHeight);
            // Each matrix maps a source pixel to oriented coordinates. For example, with RightTop
            // and a 4000 by 3000 source, pixel (0,0) maps to (3000,0), the top-right of the 3000
            // by 4000 result.
            canvas.Concat(orientation switch
            {
                SKEncodedOrigin.TopRight => new SKMatrix(-1f, 0f, sourceWidth, 0f, 1f, 0f, 0f, 0f, 1f),
                SKEncodedOrigin.BottomRight => new SKMatrix(
                    -1f,
                    0f,
                    sourceWidth,
                    0f,
                    -1f,
                    sourceHeight,
                    0f,
                    0f,
                    1f),
                SKEncodedOrigin.BottomLeft => new SKMatrix(1f, 0f, 0f, 0f, -1f, sourceHeight, 0f, 0f, 1f),
                SKEncodedOrigin.LeftTop => new SKMatrix(0f, 1f, 0f, 1f, 0f, 0f, 0f, 0f, 1f),
                SKEncodedOrigin.RightTop => new SKMatrix(0f, -1f, sourceHeight, 1f, 0f, 0f, 0f, 0f, 1f),
                SKEncodedOrigin.RightBottom => new SKMatrix(
                    0f,
                    -1f,
                    sourceHeight,
                    -1f,
                    0f,
                    sourceWidth,
                    0f,
                    0f,
                    1f),
                SKEncodedOrigin.LeftBottom => new SKMatrix(0f, 1f, 0f, -1f, 0f, sourceWidth, 0f, 0f, 1f),
                _ => SKMatrix.Identity
            });
            // Linear filtering smooths the downscaled image.
            canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Linear), null);
        }

        // The Bitmap is built before copy is disposed at the end of the method, and Premul matches
        // the layout of copy.
        return new Bitmap(
            PixelFormats.Bgra8888,
            AlphaFormat.Premul,
            copy.GetPixels(),
            new PixelSize(displaySize.Width, displaySize.Height),
            new Vector(96, 96),
            copy.RowBytes);
    }

    private static void CheckImageSize(int width, int height)
    {
        // The area is multiplied as a long, because a product such as 50000 by 50000 would
        // overflow int.
        if (width <= 0 || height <= 0 || width * (long)height > MaximumImagePixels)
        {
            throw new InvalidDataException("Die Bildabmessungen sind für die Vorschau ungültig oder zu groß.");
        }
    }

    /// <summary>
    /// The factor is the smaller of scale and maximumEdge divided by the longer side. For example,
    /// 3000 by 4000 with scale 1 and a cap of 2200 gives a factor of 0.55, so the output is 1650 by
    /// 2200.
    /// </summary>
    private static PixelSize DisplaySize(double width, double height, double scale, int maximumEdge)
    {
        var edge = Math.Max(width, height);
        // NaN or infinite sizes make edge non-finite and are rejected here.
        if (width <= 0 || height <= 0 || !double.IsFinite(edge))
        {
            throw new InvalidDataException("Die Seite hat ungültige Abmessungen.");
        }

        var factor = Math.Min(scale, maximumEdge / edge);
        // The clamp keeps each side at least 1 pixel and stops rounding from pushing a side past
        // maximumEdge.
        return new PixelSize(
            Math.Clamp((int)Math.Round(width * factor), 1, maximumEdge),
            Math.Clamp((int)Math.Round(height * factor), 1, maximumEdge));
    }
}

/// <summary>
/// PageCount is the document's total page count, not the index of the rendered page.
/// </summary>
internal readonly record struct PreviewPage(Bitmap Image, int PageCount);
