// Stand-in for the PDFiumCore binding, which no package registry serves. It declares only what
// the Avalonia program's DocumentPreviewRenderer calls: the `fpdfview` static calls and the three handle types,
// over the native PDFium library "pdfium" (libpdfium.so from the NuGet package
// bblanchon.PDFium.Linux). Written from the callers and PDFium's C interface (fpdfview.h).
using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>An open PDF document (FPDF_DOCUMENT). A NULL native handle is returned as null.</summary>
public sealed class FpdfDocumentT
{
    internal FpdfDocumentT(IntPtr pointer) => Pointer = pointer;
    internal IntPtr Pointer { get; }
    internal static FpdfDocumentT? From(IntPtr pointer) => pointer == IntPtr.Zero ? null : new(pointer);
}

/// <summary>A loaded page (FPDF_PAGE). A NULL native handle is returned as null.</summary>
public sealed class FpdfPageT
{
    internal FpdfPageT(IntPtr pointer) => Pointer = pointer;
    internal IntPtr Pointer { get; }
    internal static FpdfPageT? From(IntPtr pointer) => pointer == IntPtr.Zero ? null : new(pointer);
}

/// <summary>A device-independent bitmap (FPDF_BITMAP), BGRx without alpha. NULL is returned as null.</summary>
public sealed class FpdfBitmapT
{
    internal FpdfBitmapT(IntPtr pointer) => Pointer = pointer;
    internal IntPtr Pointer { get; }
    internal static FpdfBitmapT? From(IntPtr pointer) => pointer == IntPtr.Zero ? null : new(pointer);
}

/// <summary>
/// The PDFium calls of fpdfview.h in the binding's names. FPDF_DWORD and the result of
/// FPDF_GetLastError are C "unsigned long", hence CULong; size_t is nuint.
/// </summary>
#pragma warning disable CS8981 // the binding's lower-case class name, as the callers use it
public static class fpdfview
#pragma warning restore CS8981
{
    private const string Library = "pdfium";

    public static void FPDF_InitLibrary() => Native.FPDF_InitLibrary();
    public static void FPDF_DestroyLibrary() => Native.FPDF_DestroyLibrary();

    public static FpdfDocumentT? FPDF_LoadMemDocument64(IntPtr dataBuf, ulong size, string? password) =>
        FpdfDocumentT.From(Native.FPDF_LoadMemDocument64(dataBuf, (nuint)size, password));

    public static ulong FPDF_GetLastError() => Native.FPDF_GetLastError().Value;
    public static int FPDF_GetPageCount(FpdfDocumentT document) => Native.FPDF_GetPageCount(document.Pointer);
    public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT document, int pageIndex) =>
        FpdfPageT.From(Native.FPDF_LoadPage(document.Pointer, pageIndex));
    public static float FPDF_GetPageWidthF(FpdfPageT page) => Native.FPDF_GetPageWidthF(page.Pointer);
    public static float FPDF_GetPageHeightF(FpdfPageT page) => Native.FPDF_GetPageHeightF(page.Pointer);

    public static FpdfBitmapT? FPDFBitmapCreate(int width, int height, int alpha) =>
        FpdfBitmapT.From(Native.FPDFBitmap_Create(width, height, alpha));

    /// <summary>Returns PDFium's FPDF_BOOL: 0 on failure.</summary>
    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color) =>
        Native.FPDFBitmap_FillRect(bitmap.Pointer, left, top, width, height, new CULong(color));

    public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags) =>
        Native.FPDF_RenderPageBitmap(bitmap.Pointer, page.Pointer, startX, startY, sizeX, sizeY, rotate, flags);

    public static IntPtr FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => Native.FPDFBitmap_GetBuffer(bitmap.Pointer);
    public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => Native.FPDFBitmap_GetStride(bitmap.Pointer);
    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => Native.FPDFBitmap_Destroy(bitmap.Pointer);
    public static void FPDF_ClosePage(FpdfPageT page) => Native.FPDF_ClosePage(page.Pointer);
    public static void FPDF_CloseDocument(FpdfDocumentT document) => Native.FPDF_CloseDocument(document.Pointer);

    private static class Native
    {
        [DllImport(Library)] internal static extern void FPDF_InitLibrary();
        [DllImport(Library)] internal static extern void FPDF_DestroyLibrary();
        [DllImport(Library, CharSet = CharSet.Ansi, BestFitMapping = false)]
        internal static extern IntPtr FPDF_LoadMemDocument64(IntPtr dataBuf, nuint size, string? password);
        [DllImport(Library)] internal static extern CULong FPDF_GetLastError();
        [DllImport(Library)] internal static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport(Library)] internal static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
        [DllImport(Library)] internal static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(Library)] internal static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport(Library)] internal static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
        [DllImport(Library)] internal static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, CULong color);
        [DllImport(Library)] internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport(Library)] internal static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport(Library)] internal static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        [DllImport(Library)] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport(Library)] internal static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Library)] internal static extern void FPDF_CloseDocument(IntPtr document);
    }
}
