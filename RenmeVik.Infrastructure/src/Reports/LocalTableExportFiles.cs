/*
 * Turns an ExportTable into the bytes of a CSV, xlsx or ods file in memory, then hands them to the
 * document file writer. SaveAsync chooses the builder. Each builder walks the same sequence from
 * Lines, so the caption, blank and header rows sit at the same row numbers in all three formats.
 * The xlsx and ods files are ZIP packages assembled from XML parts by the shared Xml and Zip
 * helpers. Display text uses German formatting, while the machine-read number and date values in
 * spreadsheet cells use the invariant culture.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using RenmeVik.Application.Reports;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Documents;

namespace RenmeVik.Infrastructure.Reports;

/// <summary>
/// Saves a report table as CSV, Excel (.xlsx) or OpenDocument (.ods), chosen by the file's
/// extension, into a new file; an existing file is never overwritten. Every format starts with
/// title, company and scope, then an empty row, the headers and the rows. Rows shorter than the
/// headers get empty cells and values beyond them are dropped, as in the PDF output.
/// </summary>
public sealed class LocalTableExportFiles : ITableExportFiles
{
    /// <summary>
    /// Gives the decimal comma and dd.MM.yyyy for text meant for readers.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// The whole file is built in memory before anything is written. A format error or an
    /// unsupported extension therefore leaves no partial file.
    /// </summary>
    public async Task SaveAsync(ExportTable table, string path, CancellationToken ct = default)
    {
        // Lowercasing lets ".CSV" or ".Xlsx" match the cases below.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var bytes = extension switch
        {
            ".csv" => Csv(table),
            ".xlsx" => Xlsx(table),
            ".ods" => Ods(table),
            _ => throw new ArgumentException("Bitte eine Datei mit der Endung .csv, .xlsx oder .ods wählen."),
        };
        // The lowercased extension goes along with the path, so the new file keeps the format that
        // was chosen.
        await new LocalDocumentFiles().ExportAsync(LocalFilePaths.NewFile(path, extension), bytes, ct);
    }

    /// <summary>The lines of the file: the three caption rows, an empty row, headers, then rows.</summary>
    private static IEnumerable<IReadOnlyList<object?>> Lines(ExportTable table) =>
        new IReadOnlyList<object?>[] { [table.Title], [table.Company], [table.Scope], [null], [.. table.Headers] }
            .Concat(table.Rows.Select(row => (IReadOnlyList<object?>)Enumerable.Range(0, table.Headers.Count).Select(c => c < row.Count ? row[c] : null).ToArray()));

    /// <summary>
    /// UTF-8 with BOM, semicolons and CRLF for German spreadsheet programs. Amounts are written
    /// as 1234,50 and dates as 31.12.2026. Text is quoted, and text starting with =, +, - or @
    /// (after spaces) or with an apostrophe gets a leading apostrophe so it is never run as a
    /// formula.
    /// </summary>
    private static byte[] Csv(ExportTable table)
    {
        // Numbers, dates and booleans are written without quotes, so a negative amount such as -3
        // becomes -3,00 and never gets the apostrophe. Only other values pass through Quote.
        static string Cell(object? value) => value switch
        {
            null => "",
            decimal amount => amount.ToString("0.00", German),
            int or long or double => Convert.ToString(value, German)!,
            DateOnly date => date.ToString("dd.MM.yyyy", German),
            bool flag => flag ? "Ja" : "Nein",
            _ => Quote(Convert.ToString(value, German) ?? ""),
        };
        // Quotes a text cell. Doubling inner quotes lets semicolons and line breaks inside it
        // survive.
        static string Quote(string s)
        {
            // For example, " =SUM(A1)" becomes "' =SUM(A1)", because the test ignores leading
            // spaces but the apostrophe is added before them.
            if (s.StartsWith('\'') || s.TrimStart() is ['=' or '+' or '-' or '@', ..]) s = "'" + s;
            // a"b is written as "a""b".
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
        // Every line, including the last, ends with CRLF.
        var text = string.Concat(Lines(table).Select(line => string.Join(";", line.Select(Cell)) + "\r\n"));
        // The UTF-8 preamble (EF BB BF) comes before the text, so umlauts are read correctly.
        return [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(text)];
    }

    /// <summary>
    /// A one-sheet workbook with inline strings. Amounts are numbers shown as #,##0.00, dates are
    /// date serials shown in the reader's date format, captions and headers are bold.
    /// </summary>
    private static byte[] Xlsx(ExportTable table)
    {
        // The SpreadsheetML, relationship, package relationship and content-type namespaces that
        // the parts below need.
        XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships",
            pkg = "http://schemas.openxmlformats.org/package/2006/relationships", types = "http://schemas.openxmlformats.org/package/2006/content-types";
        // Turns a zero-based column index into a letter name in base 26 without a zero digit. 0
        // gives A and 25 gives Z. For 26 the count becomes 27: (27-1)%26 = 0 gives A and leaves 1,
        // which gives A again, so the result is AA.
        static string Column(int index) { var name = ""; for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name; return name; }
        // Null cells are left out. The explicit r reference, such as B6, still keeps later cells
        // in their columns. Only text cells get bold style 3, so numbers in bold rows stay plain.
        XElement? Cell(object? value, string reference, bool bold) => value switch
        {
            null => null,
            decimal amount => new(main + "c", new XAttribute("r", reference), new XAttribute("s", 2), new XElement(main + "v", amount.ToString(CultureInfo.InvariantCulture))),
            int or long or double => new(main + "c", new XAttribute("r", reference), new XElement(main + "v", Convert.ToString(value, CultureInfo.InvariantCulture))),
            DateOnly date => new(main + "c", new XAttribute("r", reference), new XAttribute("s", 1), new XElement(main + "v", date.DayNumber - new DateOnly(1899, 12, 30).DayNumber)),
            _ => new(main + "c", new XAttribute("r", reference), new XAttribute("t", "inlineStr"), bold ? new XAttribute("s", 3) : null,
                new XElement(main + "is", new XElement(main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value is bool flag ? (flag ? "Ja" : "Nein") : Convert.ToString(value, German)))),
        };
        // Zero-based row indexes 0 to 2 are the captions and 4 is the header, so r is < 3 or 4
        // makes them bold and skips the blank row 3. This depends on the order produced by Lines.
        var rows = Lines(table).Select((line, r) => new XElement(main + "row", new XAttribute("r", r + 1), line.Select((value, c) => Cell(value, Column(c) + (r + 1), r is < 3 or 4))));
        // The Type is the relationships namespace plus a suffix, such as
        // ".../relationships/worksheet".
        XElement Relationship(string id, string type, string target) => new(pkg + "Relationship", new XAttribute("Id", id), new XAttribute("Type", rel.NamespaceName + "/" + type), new XAttribute("Target", target));
        // applyNumberFormat is set only for non-zero formats, and applyFont is 1 exactly for the
        // bold font 1.
        XElement Xf(int format, int font) => new(main + "xf", new XAttribute("numFmtId", format), new XAttribute("fontId", font), new XAttribute("fillId", 0), new XAttribute("borderId", 0), new XAttribute("xfId", 0), new XAttribute("applyNumberFormat", format > 0 ? 1 : 0), new XAttribute("applyFont", font));
        // Font 0 is regular and font 1 is bold, both Calibri 11.
        XElement Font(bool bold) => new(main + "font", bold ? new XElement(main + "b") : null, new XElement(main + "sz", new XAttribute("val", 11)), new XElement(main + "name", new XAttribute("val", "Calibri")));
        // The keys are the ZIP entry paths. They must agree with the PartName overrides and
        // relationship targets, or readers will not find the parts.
        var parts = new Dictionary<string, XElement>
        {
            ["[Content_Types].xml"] = new(types + "Types",
                new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(types + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                new XElement(types + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")),
                new XElement(types + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"))),
            ["_rels/.rels"] = new(pkg + "Relationships", Relationship("rId1", "officeDocument", "xl/workbook.xml")),
            ["xl/workbook.xml"] = new(main + "workbook", new XAttribute(XNamespace.Xmlns + "r", rel),
                new XElement(main + "sheets", new XElement(main + "sheet", new XAttribute("name", SheetName(table.Title)), new XAttribute("sheetId", 1), new XAttribute(rel + "id", "rId1")))),
            ["xl/_rels/workbook.xml.rels"] = new(pkg + "Relationships", Relationship("rId1", "worksheet", "worksheets/sheet1.xml"), Relationship("rId2", "styles", "styles.xml")),
            // Cell styles: 0 plain, 1 date (format 14), 2 amount (format 4 = #,##0.00), 3 bold text.
            ["xl/styles.xml"] = new(main + "styleSheet",
                new XElement(main + "fonts", Font(false), Font(true)),
                new XElement(main + "fills", new XElement(main + "fill", new XElement(main + "patternFill", new XAttribute("patternType", "none"))), new XElement(main + "fill", new XElement(main + "patternFill", new XAttribute("patternType", "gray125")))),
                new XElement(main + "borders", new XElement(main + "border", new XElement(main + "left"), new XElement(main + "right"), new XElement(main + "top"), new XElement(main + "bottom"), new XElement(main + "diagonal"))),
                new XElement(main + "cellStyleXfs", new XElement(main + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
                new XElement(main + "cellXfs", Xf(0, 0), Xf(14, 0), Xf(4, 0), Xf(0, 1)),
                new XElement(main + "cellStyles", new XElement(main + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0)))),
            ["xl/worksheets/sheet1.xml"] = new(main + "worksheet", new XElement(main + "sheetData", rows)),
        };
        // Each part is serialized to UTF-8 bytes and stored under its key.
        return Zip(parts.Select(part => (part.Key, Xml(part.Value))));
    }

    /// <summary>
    /// A one-table spreadsheet. Amounts are floats and dates are dates, each with the German text
    /// as display; a line break in text starts a new paragraph in the cell.
    /// </summary>
    private static byte[] Ods(ExportTable table)
    {
        // The office, table, text and manifest namespaces of OpenDocument.
        XNamespace office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0", tab = "urn:oasis:names:tc:opendocument:xmlns:table:1.0",
            text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0", manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
        // Builds one table-cell. A null value still yields an empty cell, so the following cells
        // keep their positions.
        XElement Cell(object? value)
        {
            var cell = new XElement(tab + "table-cell");
            if (value is null) return cell;
            // The visible text: for example, 1234.50m shows as 1.234,50 with a thousands dot,
            // unlike the CSV output, which writes 1234,50.
            var shown = value switch { decimal amount => amount.ToString("N2", German), DateOnly date => date.ToString("dd.MM.yyyy", German), bool flag => flag ? "Ja" : "Nein", _ => Convert.ToString(value, German) ?? "" };
            // The stored value uses the invariant culture, so 1234.50m is kept as 1234.50. Dates
            // are kept as yyyy-MM-dd.
            cell.Add(value switch
            {
                decimal or int or long or double => new object[] { new XAttribute(office + "value-type", "float"), new XAttribute(office + "value", Convert.ToString(value, CultureInfo.InvariantCulture)!) },
                DateOnly date => new object[] { new XAttribute(office + "value-type", "date"), new XAttribute(office + "date-value", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) },
                _ => new object[] { new XAttribute(office + "value-type", "string") },
            });
            // CRLF is folded to LF first, so no stray carriage return stays in a paragraph.
            // "a\r\nb" gives two paragraphs.
            cell.Add(shown.Replace("\r\n", "\n").Split('\n').Select(line => new XElement(text + "p", line)));
            return cell;
        }
        // The same string is used for the mimetype entry and the manifest's root entry, and the
        // two must match.
        const string mediaType = "application/vnd.oasis.opendocument.spreadsheet";
        var content = new XElement(office + "document-content", new XAttribute(XNamespace.Xmlns + "office", office), new XAttribute(XNamespace.Xmlns + "table", tab), new XAttribute(XNamespace.Xmlns + "text", text), new XAttribute(office + "version", "1.2"),
            new XElement(office + "body", new XElement(office + "spreadsheet", new XElement(tab + "table", new XAttribute(tab + "name", SheetName(table.Title)),
                new XElement(tab + "table-column", new XAttribute(tab + "number-columns-repeated", Math.Max(1, table.Headers.Count))),
                Lines(table).Select(line => new XElement(tab + "table-row", line.Select(Cell)))))));
        // Lists the package root and content.xml with their media types.
        var files = new XElement(manifest + "manifest", new XAttribute(XNamespace.Xmlns + "manifest", manifest), new XAttribute(manifest + "version", "1.2"),
            new XElement(manifest + "file-entry", new XAttribute(manifest + "full-path", "/"), new XAttribute(manifest + "version", "1.2"), new XAttribute(manifest + "media-type", mediaType)),
            new XElement(manifest + "file-entry", new XAttribute(manifest + "full-path", "content.xml"), new XAttribute(manifest + "media-type", "text/xml")));
        // The mimetype entry must come first and stay uncompressed so readers can identify the file.
        return Zip([("mimetype", Encoding.ASCII.GetBytes(mediaType)), ("content.xml", Xml(content)), ("META-INF/manifest.xml", Xml(files))]);
    }

    /// <summary>Sheet names hold at most 31 characters and none of [ ] : * ? / \.</summary>
    private static string SheetName(string title)
    {
        // Forbidden characters and control characters become spaces. For example, "Salden [Q1]"
        // becomes "Salden  Q1".
        var name = new string(title.Select(c => "[]:*?/\\".Contains(c) || char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        // Trimming again after the cut drops a trailing space, so the name may end up shorter than
        // 31 characters.
        name = name.Length > 31 ? name[..31].Trim() : name;
        // A title made only of forbidden characters or spaces falls back to "Auswertung".
        return name.Length == 0 ? "Auswertung" : name;
    }

    /// <summary>
    /// Serializes an XML part to bytes.
    /// </summary>
    private static byte[] Xml(XElement root)
    {
        using var stream = new MemoryStream();
        // UTF8Encoding(false) writes no BOM. The writer must be disposed before ToArray, or
        // buffered output would be missing.
        using (var writer = System.Xml.XmlWriter.Create(stream, new System.Xml.XmlWriterSettings { Encoding = new UTF8Encoding(false) })) root.Save(writer);
        return stream.ToArray();
    }

    /// <summary>
    /// Packs the entries into a ZIP in the given order.
    /// </summary>
    private static byte[] Zip(IEnumerable<(string Name, byte[] Content)> entries)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. Disposing the archive
        // writes the central directory, which must happen before ToArray.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, content) in entries)
            {
                // Any entry named mimetype is stored uncompressed, and only the ods builder uses
                // that name.
                using var output = zip.CreateEntry(name, name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
                output.Write(content);
            }
        // Read after the archive is closed, so the ZIP is complete.
        return stream.ToArray();
    }
}
