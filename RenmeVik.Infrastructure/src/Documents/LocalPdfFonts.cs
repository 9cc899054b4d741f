/*
 * Resolves the font families that PDF export asks for to local TrueType files and hands their
 * bytes to PdfSharpCore. Initialize installs the resolver process-wide, and PdfSharpCore then
 * calls ResolveTypeface to pick a face file name and GetFont to load it. On Linux each family maps
 * to an ordered list of DejaVu, Liberation or Carlito fallbacks searched in fixed directories, and
 * on other systems to Office font files in the system Fonts folder. Unsupported families and
 * missing files raise InvalidDataException with a German user message, and EnsureAvailable lets
 * callers check a font before rendering.
 */
using System.Runtime.InteropServices;

namespace RenmeVik.Infrastructure.Documents;

internal sealed class LocalPdfFonts : PdfSharpCore.Fonts.IFontResolver
{
    internal static readonly object Sync = new();
    private static readonly string[] LinuxDirectories =
    [
        "/usr/share/fonts/truetype/dejavu",
        "/usr/share/fonts/truetype/liberation",
        "/usr/share/fonts/truetype/liberation2",
        "/usr/share/fonts/truetype/carlito",
        "/usr/share/fonts/dejavu",
        "/usr/share/fonts/liberation",
        "/usr/share/fonts/TTF"
    ];
    /// <summary>
    /// Each face array is ordered regular, bold, italic, bold italic, matching StyleIndex.
    /// </summary>
    private static readonly string[] DejaVuSans =
        ["DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf"];
    private static readonly string[] DejaVuSerif =
        ["DejaVuSerif.ttf", "DejaVuSerif-Bold.ttf", "DejaVuSerif-Italic.ttf", "DejaVuSerif-BoldItalic.ttf"];
    private static readonly string[] DejaVuMono =
        ["DejaVuSansMono.ttf", "DejaVuSansMono-Bold.ttf", "DejaVuSansMono-Oblique.ttf", "DejaVuSansMono-BoldOblique.ttf"];
    internal static void Initialize()
    {
        // The resolver is process-wide, so a resolver that is already installed is kept. PdfSharpCore's
        // getter puts in its own default resolver when none is set, so that one counts as none.
        if (PdfSharpCore.Fonts.GlobalFontSettings.FontResolver is PdfSharpCore.Utils.FontResolver)
            PdfSharpCore.Fonts.GlobalFontSettings.FontResolver = new LocalPdfFonts();
        // MigraDocCore and PdfSharpCore read images through this process-wide back end.
        MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
    }

    /// <summary>
    /// On Linux a missing file already throws inside ResolveTypeface, so the FindPath check mainly
    /// matters elsewhere, where ResolveTypeface only maps names and never touches the disk.
    /// </summary>
    internal static void EnsureAvailable(string family, bool bold, bool italic)
    {
        var resolved = new LocalPdfFonts().ResolveTypeface(family, bold, italic);
        if (FindPath(resolved.FaceName) is null)
            throw new InvalidDataException("Lokale Schrift fehlt: " + family + ". Eine verfügbare unterstützte Schrift in der Vorlage wählen.");
    }

    public string DefaultFontName => "Arial";

    /// <summary>
    /// Family names are matched after trimming and lowercasing, so " Arial " and "ARIAL" resolve
    /// alike.
    /// </summary>
    public PdfSharpCore.Fonts.FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var name = familyName.Trim().ToLowerInvariant();
        if (OperatingSystem.IsLinux()) return ResolveLinuxTypeface(name, familyName, bold, italic);
        var faces = name switch
        {
            "meltevio sans" or "renmevik sans" or "renmeviks sans" or "segoe ui" => new[] { "segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf" },
            "arial" => new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf" },
            "calibri" => new[] { "calibri.ttf", "calibrib.ttf", "calibrii.ttf", "calibriz.ttf" },
            "times new roman" => new[] { "times.ttf", "timesbd.ttf", "timesi.ttf", "timesbi.ttf" },
            "courier new" => new[] { "cour.ttf", "courbd.ttf", "couri.ttf", "courbi.ttf" },
            "verdana" => new[] { "verdana.ttf", "verdanab.ttf", "verdanai.ttf", "verdanaz.ttf" },
            "tahoma" => new[] { "tahoma.ttf", "tahomabd.ttf", "tahoma.ttf", "tahomabd.ttf" },
            _ => throw new InvalidDataException("Schrift im direkten PDF-Export nicht unterstützt: " + familyName + ". Arial, Calibri, Segoe UI, Times New Roman, Courier New, Verdana oder Tahoma verwenden; alternativ DOCX/ODT ausgeben."),
        };
        // Tahoma has no italic files, so its italic slots reuse the upright files and the italic
        // flag is simulated; for example, Tahoma bold italic gives tahomabd.ttf with simulated
        // italic.
        return new(faces[StyleIndex(bold, italic)], false, italic && familyName.Equals("Tahoma", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Candidates are tried in order, and within each the exact style comes before the same weight
    /// with simulated italic. For "arial" bold italic that is LiberationSans-BoldItalic.ttf, then
    /// LiberationSans-Bold.ttf with simulated italic, then DejaVuSans-BoldOblique.ttf, then
    /// DejaVuSans-Bold.ttf.
    /// </summary>
    private static PdfSharpCore.Fonts.FontResolverInfo ResolveLinuxTypeface(string family, string originalName, bool bold, bool italic)
    {
        var faces = family switch
        {
            "meltevio sans" or "renmevik sans" or "renmeviks sans" or "segoe ui" or "verdana" or "tahoma" or "dejavu sans" =>
                new[] { DejaVuSans, RegularSuffixes("LiberationSans") },
            "liberation sans" or "arial" => new[] { RegularSuffixes("LiberationSans"), DejaVuSans },
            "calibri" or "carlito" => new[] { RegularSuffixes("Carlito"), RegularSuffixes("LiberationSans"), DejaVuSans },
            "times new roman" or "liberation serif" => new[] { RegularSuffixes("LiberationSerif"), DejaVuSerif },
            "dejavu serif" => new[] { DejaVuSerif },
            "liberation mono" or "courier new" => new[] { RegularSuffixes("LiberationMono"), DejaVuMono },
            "dejavu sans mono" => new[] { DejaVuMono },
            _ => throw new InvalidDataException("Schrift im direkten PDF-Export nicht unterstützt: " + originalName + ". Eine unterstützte Vorlage mit DejaVu-, Liberation- oder Office-Standardschrift wählen."),
        };
        foreach (var candidate in faces)
        {
            var requested = candidate[StyleIndex(bold, italic)];
            if (FindPath(requested) is not null) return new(requested);
            // StyleIndex(bold, false) keeps the weight and drops only the italic bit, so a bold
            // request falls back to the bold upright file.
            var regular = candidate[StyleIndex(bold, false)];
            if (italic && FindPath(regular) is not null) return new(regular, false, true);
        }
        throw new InvalidDataException("Lokale PDF-Schrift fehlt: " + originalName + ". Die passenden DejaVu- oder Liberation-Schriften installieren.");
    }

    /// <summary>
    /// faceName is whatever ResolveTypeface returned, so it is looked up again here and the whole
    /// file is read into memory.
    /// </summary>
    public byte[] GetFont(string faceName) => File.ReadAllBytes(FindPath(faceName)
        ?? throw new InvalidDataException("Benötigte lokale Schrift fehlt: " + faceName + ". Vorlage auf eine verfügbare unterstützte Schrift umstellen."));

    private static string? FindPath(string faceName)
    {
        // Any name with directory parts is rejected, so lookups never leave the font directories.
        if (Path.GetFileName(faceName) != faceName) return null;
        if (OperatingSystem.IsLinux())
            return LinuxDirectories.Select(directory => Path.Combine(directory, faceName)).FirstOrDefault(File.Exists);
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName);
        return File.Exists(path) ? path : null;
    }
    /// <summary>
    /// Bold sets bit 0 and italic sets bit 1: regular 0, bold 1, italic 2, bold italic 3.
    /// </summary>
    private static int StyleIndex(bool bold, bool italic) => (bold ? 1 : 0) | (italic ? 2 : 0);
    private static string[] RegularSuffixes(string stem) => [stem + "-Regular.ttf", stem + "-Bold.ttf", stem + "-Italic.ttf", stem + "-BoldItalic.ttf"];
}
