/*
 * Renders a restricted Word or OpenDocument text template into PDF/A bytes with MigraDocCore.
 * Render opens the package as a zip and loads the body and styles XML with DTDs prohibited. It
 * rejects any element, header, footer or page layout outside a fixed whitelist by throwing
 * Unsupported, then lets OfficeDocumentFiles.Replace fill the fields into each paragraph. Each
 * paragraph's Format comes from resolving its style chain through WordProperties or OdtProperties,
 * and its runs or ODT spans are added as formatted text by AddText. Number, Length and ColorValue
 * check each layout value, and the PDF is built while holding LocalPdfFonts.Sync.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using RenmeVik.Application;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;

namespace RenmeVik.Infrastructure.Documents;

/// <summary>
/// Direct local PDF renderer for constrained DOCX/ODT templates. LibreOffice is never executed.
/// </summary>
public static class OfficePdfRenderer
{
    /// <summary>
    /// W is the WordprocessingML main namespace; T, S, F and O are the ODF text, style,
    /// XSL-FO-compatible and office namespaces used to address element and attribute names.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace S = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace F = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private static readonly XNamespace O = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";

    /// <summary>
    /// Resolved formatting, with lengths in points and Line as a multiple of single spacing. The
    /// defaults apply when no docDefaults or paragraph default-style exists, and inheritance copies
    /// the record with `with` so a parent's value is never changed.
    /// </summary>
    private sealed record Format(
        string Font = "Arial", double Size = 11, bool Bold = false, bool Italic = false, string Color = "000000",
        string Align = "left", double Before = 0, double After = 7, double Line = 1.1,
        bool Keep = false, bool Break = false, double Left = 0, double Right = 0, double First = 0);

    /// <summary>
    /// Every rejection builds its exception here, so the caller gets an InvalidDataException naming
    /// the feature and the render fails instead of dropping content.
    /// </summary>
    private static InvalidDataException Unsupported(string detail) => new(
        $"Vorlage für den direkten ZUGFeRD-PDF-Export vereinfachen: {detail}. Unterstützt werden Textabsätze, Schriftgröße/-farbe, fett/kursiv, Ausrichtung, Abstände und Seitenränder. DOCX/ODT bleibt für komplexe Vorlagen verfügbar; es wird nichts still weggelassen.");

    public static byte[] Render(ReadOnlyMemory<byte> template, IReadOnlyDictionary<string, string> fields, string title, string author, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The Word path is taken only when Validate reports ".dotx"; any other accepted template
        // is read with ODT part names.
        var word = OfficeDocumentFiles.Validate(template, null) == ".dotx";
        using var input = new MemoryStream(template.ToArray(), false);
        using var zip = new ZipArchive(input, ZipArchiveMode.Read);
        // Loads one package entry and throws if it is missing. Prohibited DTDs, a null resolver
        // and a 20M character cap bound the parse, and whitespace is preserved so spaces inside
        // text survive.
        XDocument Xml(string name)
        {
            var stream = zip.GetEntry(name)?.Open() ?? throw new InvalidDataException($"Vorlagenbestandteil fehlt: {name}");
            // The entry stream is disposed separately because the reader is created without
            // closing its input.
            using var _ = stream;
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 20 * 1024 * 1024,
            });
            return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        var content = Xml(word ? "word/document.xml" : "content.xml");
        var styles = Xml(word ? "word/styles.xml" : "styles.xml");
        // Word paragraphs sit directly under w:body, while ODT text sits under
        // office:body/office:text.
        var body = word ? content.Root?.Element(W + "body") : content.Root?.Element(O + "body")?.Element(O + "text");
        if (body is null) throw new InvalidDataException("Vorlagentext fehlt.");
        // Only top-level paragraphs, plus ODT headings, become rendered blocks; the whitelist loop
        // below still checks every other element.
        var blocks = body.Elements().Where(word
            ? (Func<XElement, bool>)(x => x.Name == W + "p")
            : x => x.Name == T + "p" || x.Name == T + "h").ToArray();
        if (blocks.Length is < 1 or > 1000) throw Unsupported("Höchstens 1.000 Textabsätze verwenden");

        // Word elements are allowed by local name only. Anything not listed here, or not in the W
        // namespace, causes a rejection.
        const string wordAllowed = "body p pPr pStyle r rPr rStyle t br cr tab b i sz szCs color rFonts lang jc spacing ind keepNext keepLines widowControl pageBreakBefore contextualSpacing sectPr pgSz pgMar cols docGrid lastRenderedPageBreak bookmarkStart bookmarkEnd proofErr noProof rtl bidi";
        // Walks the body and all of its descendants, so content nested at any depth is checked.
        foreach (var e in body.DescendantsAndSelf())
        {
            ct.ThrowIfCancellationRequested();
            if (word)
            {
                if (e.Name.Namespace != W || !wordAllowed.Split(' ').Contains(e.Name.LocalName)) throw Unsupported("Nicht unterstütztes Element " + e.Name.LocalName);
                // sectPr is allowed only as a direct child of the body, which rules out section
                // changes mid-document; cols passes only when num is absent or "1".
                if ((e.Name == W + "sectPr" && e.Parent != body) || (e.Name == W + "cols" && ((string?)e.Attribute(W + "num") ?? "1") != "1") || e.Name == W + "rtl" || e.Name == W + "bidi") throw Unsupported("Mehrspaltige oder wechselnde Abschnittslayouts und Rechts-nach-links-Text");
            }
            else if (e.Name != O + "text" && e.Name != T + "p" && e.Name != T + "h" && e.Name != T + "span" && e.Name != T + "line-break" && e.Name != T + "s" && e.Name != T + "tab" && e.Name != T + "soft-page-break" && e.Name != T + "bookmark" && e.Name != T + "bookmark-start" && e.Name != T + "bookmark-end") throw Unsupported("Nicht unterstütztes Element " + e.Name.LocalName);
        }
        // Word headers and footers are found by part name, for example word/header1.xml, and ODT
        // ones by their elements in styles.xml.
        if (word && zip.Entries.Any(x => Regex.IsMatch(x.FullName, @"^word/(header|footer)\d*\.xml$"))) throw Unsupported("Kopf-/Fußzeilen");
        if (!word && styles.Descendants().Any(x => x.Name == S + "header" || x.Name == S + "footer" || x.Name == S + "header-left" || x.Name == S + "footer-left")) throw Unsupported("Kopf-/Fußzeilen");
        // Exactly one page layout and one master page are required, so the single geometry read
        // later applies to the whole document.
        if (!word && (styles.Descendants(S + "page-layout").Count() != 1 || styles.Descendants(S + "master-page").Count() != 1)) throw Unsupported("Mehrere Seiten-/Abschnittslayouts");

        // The same 4 MiB budget variable is passed by ref to every Replace call, so whatever one
        // paragraph uses carries over to the next.
        var byteBudget = 4L * 1024 * 1024;
        foreach (var b in blocks) OfficeDocumentFiles.Replace(b, fields, word, ref byteBudget);
        // ODT automatic styles from content.xml follow those in styles.xml, and Resolve takes the
        // last match, so a same-named content.xml style wins.
        var definitions = (word ? styles.Descendants(W + "style") : styles.Descendants(S + "style").Concat(content.Descendants(S + "style"))).ToArray();
        // Resolves the parent chain first and then layers the style's own properties on top. For
        // example, Heading basedOn Normal gives Resolve(Heading) → Resolve(Normal) →
        // Resolve(null), which returns basis; Normal is applied to that, then Heading. A depth
        // above 20 is treated as a cycle.
        Format Resolve(string? name, Format basis, int depth = 0)
        {
            if (string.IsNullOrEmpty(name)) return basis;
            if (depth > 20) throw Unsupported("Zyklische Formatvorlagen");
            var definition = definitions.LastOrDefault(x => (string?)x.Attribute(word ? W + "styleId" : S + "name") == name) ?? throw Unsupported("Unbekannte Formatvorlage " + name);
            var parent = word ? (string?)definition.Element(W + "basedOn")?.Attribute(W + "val") : (string?)definition.Attribute(S + "parent-style-name");
            var inherited = Resolve(parent, basis, depth + 1);
            return word ? WordProperties(inherited, definition) : OdtProperties(inherited, definition);
        }
        // Base formatting comes from w:docDefaults or from the ODT paragraph default-style;
        // without either, the record defaults (Arial, 11 pt) stand.
        var defaults = word ? WordProperties(new(), styles.Descendants(W + "docDefaults").FirstOrDefault()) : OdtProperties(new(), styles.Descendants(S + "default-style").FirstOrDefault(x => (string?)x.Attribute(S + "family") == "paragraph"));

        // Font setup and rendering run under the shared font lock, so concurrent Render calls are
        // serialized for this stage.
        lock (LocalPdfFonts.Sync)
        {
            ct.ThrowIfCancellationRequested();
            LocalPdfFonts.Initialize();
            var document = new MigraDocCore.DocumentObjectModel.Document();
            document.Info.Title = title;
            document.Info.Author = author;
            document.Info.Subject = "Vorhandene Ausgangsrechnung · direkter lokaler PDF-Export";
            document.Styles["Normal"].Font.Name = "Arial";
            var section = document.AddSection();
            // A4 with 20 mm vertical and 25 mm horizontal margins is used when the template has no
            // geometry element.
            section.PageSetup.PageFormat = PageFormat.A4;
            section.PageSetup.TopMargin = section.PageSetup.BottomMargin = Unit.FromMillimeter(20);
            section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromMillimeter(25);
            XElement? geometry = word ? body.Element(W + "sectPr") : styles.Descendants(S + "page-layout-properties").FirstOrDefault();
            if (geometry is not null)
            {
                // Word pgMar is in twips (1/20 pt), so the point fallback is multiplied by 20 and
                // the result divided back; top="1134" gives 56.7 pt, which is 20 mm. ODT
                // fo:margin-* values go through Length.
                double Margin(string key, double fallback) => word
                    ? Number((string?)geometry.Element(W + "pgMar")?.Attribute(W + key), fallback * 20, 0, 40_000) / 20
                    : Length((string?)geometry.Attribute(F + $"margin-{key}"), fallback);
                section.PageSetup.TopMargin = Unit.FromPoint(Margin("top", 56.7));
                section.PageSetup.BottomMargin = Unit.FromPoint(Margin("bottom", 56.7));
                section.PageSetup.LeftMargin = Unit.FromPoint(Margin("left", 70.9));
                section.PageSetup.RightMargin = Unit.FromPoint(Margin("right", 70.9));
                // The Word fallbacks 11906×16838 twips equal A4 at 595.3×841.9 pt, the same as the
                // ODT fallbacks.
                var width = word ? Number((string?)geometry.Element(W + "pgSz")?.Attribute(W + "w"), 11_906, 0, 40_000) / 20 : Length((string?)geometry.Attribute(F + "page-width"), 595.3, 0, 1500);
                var height = word ? Number((string?)geometry.Element(W + "pgSz")?.Attribute(W + "h"), 16_838, 0, 40_000) / 20 : Length((string?)geometry.Attribute(F + "page-height"), 841.9, 0, 1500);
                if (width is < 200 or > 1200 || height is < 200 or > 1500) throw Unsupported("Ungeeignete Seitengröße");
                section.PageSetup.PageWidth = Unit.FromPoint(width);
                section.PageSetup.PageHeight = Unit.FromPoint(height);
                // At least 100 pt of text area must remain each way. On A4 with 70.9 pt side
                // margins, 141.8 ≤ 595.3 − 100 passes.
                if (section.PageSetup.LeftMargin.Point + section.PageSetup.RightMargin.Point > width - 100 || section.PageSetup.TopMargin.Point + section.PageSetup.BottomMargin.Point > height - 100) throw Unsupported("Seitenränder lassen zu wenig Textfläche");
            }
            foreach (var block in blocks)
            {
                ct.ThrowIfCancellationRequested();
                // Word reads pPr/pStyle and ODT reads text:style-name; a missing name leaves the
                // defaults.
                var styleName = word ? (string?)block.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val") : (string?)block.Attribute(T + "style-name");
                var style = Resolve(styleName, defaults);
                // Direct Word paragraph properties override the resolved style; ODT paragraphs
                // carry only a style name.
                if (word) style = WordProperties(style, block.Element(W + "pPr"));
                LocalPdfFonts.EnsureAvailable(style.Font, style.Bold, style.Italic);
                var p = section.AddParagraph();
                p.Format.Font.Name = style.Font;
                p.Format.Font.Size = Unit.FromPoint(style.Size);
                p.Format.Font.Bold = style.Bold;
                p.Format.Font.Italic = style.Italic;
                // MigraDocCore reads "#RRGGBB" as an error, so the colour goes in as opaque 0xFFRRGGBB.
                p.Format.Font.Color = Color.Parse("0xFF" + style.Color);
                p.Format.Alignment = Align(style.Align);
                p.Format.SpaceBefore = Unit.FromPoint(style.Before);
                p.Format.SpaceAfter = Unit.FromPoint(style.After);
                p.Format.KeepWithNext = style.Keep;
                // Paragraphs may split across pages, because keepLines is not mapped.
                p.Format.KeepTogether = false;
                // Right after the first AddParagraph the count is 1, so the first paragraph never
                // gets a page break before it.
                p.Format.PageBreakBefore = style.Break && section.Elements.Count > 1;
                p.Format.LeftIndent = Unit.FromPoint(style.Left);
                p.Format.RightIndent = Unit.FromPoint(style.Right);
                p.Format.FirstLineIndent = Unit.FromPoint(style.First);
                // Line is a multiple, so Word line="276" becomes 276/240 = 1.15.
                p.Format.LineSpacingRule = LineSpacingRule.Multiple;
                p.Format.LineSpacing = Unit.FromPoint(style.Line);
                if (word)
                {
                    // Only w:r children produce output; whitelisted bookmarks, proofErr and
                    // similar elements render nothing.
                    foreach (var run in block.Elements(W + "r"))
                    {
                        // The run's rStyle chain is resolved over the paragraph format, and the
                        // run's direct rPr is then applied on top.
                        var runStyle = Resolve((string?)run.Element(W + "rPr")?.Element(W + "rStyle")?.Attribute(W + "val"), style);
                        runStyle = WordProperties(runStyle, run.Element(W + "rPr"));
                        foreach (var child in run.Elements())
                        {
                            if (child.Name == W + "t") AddText(child.Value, runStyle, p);
                            else if (child.Name == W + "br" || child.Name == W + "cr")
                            {
                                var type = (string?)child.Attribute(W + "type");
                                // A br with no type, or with textWrapping, becomes a line break,
                                // while page and column breaks are rejected.
                                if (type is "page" or "column") throw Unsupported("Seitenumbruch innerhalb eines Textlaufs");
                                p.AddLineBreak();
                            }
                            else if (child.Name == W + "tab") throw Unsupported("Tabulatoren im Text");
                        }
                    }
                }
                else RenderOdt(block, style, p, (name, basis) => Resolve(name, basis));
            }
            // True writes all text as Unicode, so characters outside WinAnsi and the zero-width
            // spaces from BreakLongTokens keep their own glyphs.
            var render = new MigraDocCore.Rendering.PdfDocumentRenderer(true) { Document = document };
            // The page limit is checked after layout, so a template that expands past 200 pages
            // fails before any bytes are returned.
            render.RenderDocument();
            render.PdfDocument.SetPdfA();
            if (render.PageCount > 200) throw Unsupported("Mehr als 200 PDF-Seiten");
            ct.ThrowIfCancellationRequested();
            using var output = new MemoryStream();
            // Passing false keeps the stream open so ToArray can read it afterwards.
            render.PdfDocument.Save(output, false);
            return output.ToArray();
        }
    }

    /// <summary>
    /// Layers one pPr, rPr, style or docDefaults element over format, taking each property from its
    /// first matching descendant and otherwise keeping the inherited value. Units are half-points
    /// for sz, twips for spacing and indents, and 240ths of a line for line spacing.
    /// </summary>
    private static Format WordProperties(Format format, XElement? root)
    {
        if (root is null) return format;
        // Because the search covers every descendant, one style element supplies both its
        // paragraph and its run properties.
        string? V(string name, string attribute = "val") => (string?)root.DescendantsAndSelf(W + name).FirstOrDefault()?.Attribute(W + attribute);
        // Word toggle rule: an element without val means true, "0", "false" or "off" mean false,
        // and an absent element keeps the fallback.
        bool B(string name, bool fallback)
        {
            var e = root.DescendantsAndSelf(W + name).FirstOrDefault();
            if (e is null) return fallback;
            var value = (string?)e.Attribute(W + "val");
            return value is not "0" and not "false" and not "off";
        }
        var spacing = root.DescendantsAndSelf(W + "spacing").FirstOrDefault();
        var underline = V("u"); if ((underline is not null and not "none") || B("strike", false) || B("vanish", false) || B("rtl", false) || B("bidi", false) || root.Descendants(W + "numPr").Any() || root.Descendants(W + "tabs").Any() || root.Descendants(W + "pBdr").Any()) throw Unsupported("Unterstreichung, Durchstreichung, unsichtbarer Text, Listen, Tabstopps oder Absatzrahmen");
        // Exact and atLeast rules are rejected because Line is always used as a multiple.
        var rule = (string?)spacing?.Attribute(W + "lineRule"); if (rule is "exact" or "atLeast") throw Unsupported("Feste Zeilenhöhen");
        // "auto" maps to black; any other value must be six hex digits.
        var color = V("color") ?? format.Color; if (color == "auto") color = "000000"; ColorValue(color);
        return format with
        {
            Font = V("rFonts", "ascii") ?? V("rFonts", "hAnsi") ?? format.Font,
            Size = Number(V("sz"), format.Size * 2, 12, 96) / 2,
            Bold = B("b", format.Bold), Italic = B("i", format.Italic), Color = color, Align = V("jc") ?? format.Align,
            Before = Number((string?)spacing?.Attribute(W + "before"), format.Before * 20, 0, 1440) / 20,
            After = Number((string?)spacing?.Attribute(W + "after"), format.After * 20, 0, 1440) / 20,
            Line = Number((string?)spacing?.Attribute(W + "line"), format.Line * 240, 120, 720) / 240,
            Keep = B("keepNext", format.Keep), Break = B("pageBreakBefore", format.Break),
            Left = Number(V("ind", "left"), format.Left * 20, 0, 2880) / 20,
            Right = Number(V("ind", "right"), format.Right * 20, 0, 2880) / 20,
            First = Number(V("ind", "firstLine"), format.First * 20, 0, 2880) / 20,
        };
    }

    /// <summary>
    /// Reads only the direct style:text-properties and style:paragraph-properties children, so fo
    /// lengths must be in pt, cm, mm or in.
    /// </summary>
    private static Format OdtProperties(Format format, XElement? root)
    {
        if (root is null) return format;
        string? Text(string name) => (string?)root.Element(S + "text-properties")?.Attribute(F + name);
        string? TextStyle(string name) => (string?)root.Element(S + "text-properties")?.Attribute(S + name);
        string? Para(string name) => (string?)root.Element(S + "paragraph-properties")?.Attribute(F + name);
        var color = Text("color")?.TrimStart('#') ?? format.Color; ColorValue(color);
        if ((TextStyle("text-underline-style") is not null and not "none") || (TextStyle("text-line-through-style") is not null and not "none") || Text("display") == "none") throw Unsupported("Unterstrichener, durchgestrichener oder unsichtbarer Text");
        // "normal" becomes 1.0 and a percentage becomes a multiple, so "115%" gives 1.15 within
        // 50–300%; any fixed length is rejected.
        var lineHeight = Para("line-height"); if (lineHeight is not null and not "normal" && !lineHeight.EndsWith('%')) throw Unsupported("Feste Zeilenhöhen");
        if (root.Element(S + "paragraph-properties")?.Element(S + "tab-stops") is not null || Para("border") is not null and not "none" || Para("writing-mode") is not null and not ("lr-tb" or "page")) throw Unsupported("Tabstopps, Rahmen oder Schreibrichtung");
        // Bold is true only for exactly "bold", so a numeric weight such as "700" yields false.
        // Quotes are trimmed from the font name, and the size must be 6–48 pt.
        return format with
        {
            Font = (TextStyle("font-name") ?? Text("font-family") ?? format.Font).Trim('\''), Size = Length(Text("font-size"), format.Size, 6, 48),
            Bold = Text("font-weight") is string fw ? fw == "bold" : format.Bold, Italic = Text("font-style") is string fs ? fs == "italic" : format.Italic, Color = color,
            Align = Para("text-align") ?? format.Align,
            Before = Length(Para("margin-top"), format.Before), After = Length(Para("margin-bottom"), format.After),
            Line = lineHeight is null ? format.Line : lineHeight == "normal" ? 1.0 : Number(lineHeight[..^1], 110, 50, 300) / 100,
            Keep = Para("keep-with-next") is string k ? k == "always" : format.Keep,
            Break = Para("break-before") is string b ? b == "page" : format.Break,
            Left = Length(Para("margin-left"), format.Left), Right = Length(Para("margin-right"), format.Right), First = Length(Para("text-indent"), format.First),
        };
    }

    /// <summary>
    /// Word uses "both" and ODT uses "justify". start and end map to left and right, and any other
    /// value is rejected.
    /// </summary>
    private static MigraDocCore.DocumentObjectModel.ParagraphAlignment Align(string value) => value switch
    {
        "left" or "start" => MigraDocCore.DocumentObjectModel.ParagraphAlignment.Left,
        "right" or "end" => MigraDocCore.DocumentObjectModel.ParagraphAlignment.Right,
        "center" => MigraDocCore.DocumentObjectModel.ParagraphAlignment.Center,
        "both" or "justify" => MigraDocCore.DocumentObjectModel.ParagraphAlignment.Justify,
        _ => throw Unsupported("Textausrichtung " + value),
    };

    /// <summary>
    /// Parses with the invariant culture. A null value returns the fallback unchecked; an
    /// unparsable, infinite or out-of-range value throws.
    /// </summary>
    private static double Number(string? value, double fallback, double min = 0, double max = 40_000)
    {
        if (value is null) return fallback;
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) || !double.IsFinite(result) || result < min || result > max)
            throw Unsupported("Ungültige Layoutmaße");
        return result;
    }

    /// <summary>
    /// Accepts an unsigned decimal with a pt, cm, mm or in suffix and converts it to points: "2cm"
    /// gives 2×72/2.54 ≈ 56.7 and "1.5in" gives 108. Units such as px or % and negative values
    /// throw, and the range is checked in points.
    /// </summary>
    private static double Length(string? value, double fallback, double min = 0, double max = 1500)
    {
        if (value is null) return fallback;
        var match = Regex.Match(value, @"^([0-9]+(?:\.[0-9]+)?)(pt|cm|mm|in)$");
        if (!match.Success) throw Unsupported("Nicht unterstütztes Längenmaß " + value);
        var number = Number(match.Groups[1].Value, 0, 0, 40_000);
        var result = number * match.Groups[2].Value switch { "cm" => 72 / 2.54, "mm" => 72 / 25.4, "in" => 72, _ => 1.0 };
        if (result < min || result > max) throw Unsupported("Layoutmaß außerhalb der Grenzen");
        return result;
    }

    /// <summary>
    /// Only validates; the value must be six hex digits without '#', and callers strip any '#'
    /// first.
    /// </summary>
    private static void ColorValue(string value)
    {
        if (!Regex.IsMatch(value, @"^[0-9A-Fa-f]{6}$")) throw Unsupported("Nicht unterstützte Schriftfarbe");
    }

    /// <summary>
    /// Each CR, LF or CRLF becomes a line break. Every piece carries the full run format because
    /// the paragraph format is only a default, and empty text adds nothing.
    /// </summary>
    private static void AddText(string text, Format style, MigraDocCore.DocumentObjectModel.Paragraph p)
    {
        if (text.Length == 0) return;
        LocalPdfFonts.EnsureAvailable(style.Font, style.Bold, style.Italic);
        var parts = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var index = 0; index < parts.Length; index++)
        {
            if (index > 0) p.AddLineBreak();
            var formatted = p.AddFormattedText(BreakLongTokens(parts[index]));
            formatted.Font.Name = style.Font;
            formatted.Font.Size = Unit.FromPoint(style.Size);
            formatted.Font.Bold = style.Bold;
            formatted.Font.Italic = style.Italic;
            formatted.Font.Color = Color.Parse("0xFF" + style.Color);
        }
    }

    /// <summary>
    /// Inserts a zero-width space after each 32 non-space characters when more follow, giving the
    /// line breaker a break point. A 70-character token breaks after 32 and 64, while a token of
    /// exactly 32 gets no break.
    /// </summary>
    private static string BreakLongTokens(string text) => Regex.Replace(text, @"(\S{32})(?=\S)", "$1\u200b");

    /// <summary>
    /// Walks nodes in document order, adding text with the current format. Spans resolve their
    /// style over the enclosing format and recurse, text:s expands to c spaces (default 1, range
    /// 1–1000), and bookmarks and soft page breaks add nothing.
    /// </summary>
    private static void RenderOdt(XElement parent, Format style, MigraDocCore.DocumentObjectModel.Paragraph p, Func<string?, Format, Format> resolve)
    {
        foreach (var child in parent.Nodes())
        {
            if (child is XText text) AddText(text.Value, style, p);
            else if (child is XElement e)
            {
                if (e.Name == T + "span") RenderOdt(e, resolve((string?)e.Attribute(T + "style-name"), style), p, resolve);
                else if (e.Name == T + "line-break") p.AddLineBreak();
                else if (e.Name == T + "s") AddText(new string(' ', (int)Number((string?)e.Attribute(T + "c"), 1, 1, 1000)), style, p);
                else if (e.Name == T + "tab") throw Unsupported("Tabulatoren im Text");
            }
        }
    }
}
