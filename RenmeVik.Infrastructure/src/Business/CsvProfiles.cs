/*
 * Turns a bank's CSV export into a validated bank statement of EUR movements, using a profile that
 * maps column names, delimiter, date format, decimal separator and encoding. Wrap runs the full
 * parse only to reject bad input, then stores the file name, profile and original bytes as JSON,
 * so that Unwrap and OriginalText can decode them again later. Rows is a quote-aware tokenizer
 * that Parse builds on. PaymentQrImage renders a payment QR as a PNG after checking that it
 * matches payment data rebuilt from its fields and can be loaded as a square PDF image.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenmeVik.Domain;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Business;
using PdfSharpCore.Drawing;
using QRCoder;
namespace RenmeVik.Infrastructure.Business;

public static class FlexibleBankCsv
{
    public static void Validate(CsvProfile p)
    {
        BusinessRules.Text(p.Name, 120, "Profilname", false); BusinessRules.Text(p.Account, 100, "Externe Kontokennung", false);
        if (p.Delimiter is not (";" or "," or "\t") || p.DecimalSeparator is not ("," or ".") ||
            p.DateFormat is not ("dd.MM.yyyy" or "dd.MM.yy" or "yyyy-MM-dd" or "MM/dd/yyyy" or "dd/MM/yyyy") ||
            p.Encoding is not ("utf-8" or "windows-1252")) throw new DomainValidationException("CSV: unterstütztes Trennzeichen, Datumsformat, Dezimalzeichen und Zeichensatz wählen.");
        foreach (var column in new[] { p.DateColumn, p.ReferenceColumn }) BusinessRules.Text(column, 120, "Datum/Bankreferenz-Spalte", false);
        // Exactly one mode must be mapped: an amount column alone, or both debit and credit
        // columns with no amount column. For example, an empty amount column with only a debit
        // column set fails the second clause.
        if ((p.AmountColumn.Length > 0) == (p.DebitColumn.Length > 0 || p.CreditColumn.Length > 0) || (p.AmountColumn.Length == 0 && (p.DebitColumn.Length == 0 || p.CreditColumn.Length == 0)))
            throw new DomainValidationException("Entweder Betragsspalte oder getrennte Soll-/Habenspalten zuordnen.");
        foreach (var column in new[] { p.ValueDateColumn, p.AmountColumn, p.DebitColumn, p.CreditColumn, p.NameColumn, p.CounterAccountColumn, p.PurposeColumn, p.ReferenceColumn, p.CurrencyColumn }) BusinessRules.Text(column, 120, "Spaltenname", true);
    }
    public static byte[] Wrap(string name, CsvProfile profile, byte[] bytes)
    {
        if (bytes.Length is < 1 or > Banking.LocalBankParser.MaximumBytes) throw new DomainValidationException("CSV muss 1 Byte bis 10 MiB groß sein.");
        // The result is discarded, so a file that does not parse under the profile is never
        // wrapped.
        Parse(profile, bytes);
        var out_ = JsonSerializer.SerializeToUtf8Bytes(new Source(Path.GetFileName(name), profile, bytes));
        // The serialized form is larger than the raw file because System.Text.Json writes byte
        // arrays as base64, so this can fail even after the first size check passed.
        if (out_.Length > Banking.LocalBankParser.MaximumBytes) throw new DomainValidationException("Original und CSV-Profil überschreiten zusammen 10 MiB. Datei in kleinere Auszüge aufteilen.");
        return out_;
    }
    public static Source Unwrap(byte[] bytes) => JsonSerializer.Deserialize<Source>(bytes) ?? throw new DomainValidationException("CSV-Original und Importprofil fehlen.");
    /// <summary>
    /// windows-1252 needs the code pages provider on .NET. Both decoders throw on invalid bytes
    /// instead of substituting characters, so choosing the wrong encoding fails.
    /// </summary>
    public static string OriginalText(Source s) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return (s.Profile.Encoding == "utf-8" ? new UTF8Encoding(false, throwOnInvalidBytes: true) : Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)).GetString(s.Original); }
    [SuppressMessage("SonarAnalyzer.CSharp", "S6561", Justification = "CSV culture and bank fallback are controlled by explicit profile and bounded by import limits.")]
    public static BankStatement Parse(CsvProfile p, byte[] bytes)
    {
        Validate(p);
        // The decoder keeps a leading BOM, so it is trimmed here. Every allowed delimiter is one
        // character.
        var rows = Rows(OriginalText(new Source("", p, bytes)).TrimStart('\uFEFF'), p.Delimiter[0]);
        if (rows.Count < 2) throw new DomainValidationException("CSV-Kopf und mindestens ein Umsatz erforderlich.");
        var head = rows[0].Select(x => x.Trim()).ToArray();
        // Raw finds a column by its first matching header, so duplicate headers would be
        // ambiguous.
        if (head.Distinct(StringComparer.Ordinal).Count() != head.Length) throw new DomainValidationException("Spaltenüberschriften sind mehrdeutig.");
        string[] current = Array.Empty<string>();
        // An empty column name means the column is not mapped and returns the fallback. A mapped
        // name that is missing from the header throws.
        string Raw(string column, string fallback = "") => column.Length == 0 ? fallback : Array.IndexOf(head, column) is var i and >= 0 ? current[i].Trim() : throw new DomainValidationException("CSV-Spalte fehlt: " + column);
        // With "," as the decimal separator, "1.234,56" splits into "1.234" and "56", and the
        // integer part matches the thousands pattern, giving 1234.56. "1.23,4" and "1,2,3" are
        // rejected as ambiguous. With empty true, a blank value counts as 0.
        decimal Dec(string raw, bool empty = false) { if (empty && raw.Length == 0) return 0; var sep = p.DecimalSeparator == "," ? "." : ","; var parts = raw.Trim().Split(p.DecimalSeparator, StringSplitOptions.None); if (parts.Length > 2 || parts.Length == 2 && parts[1].Contains(sep, StringComparison.Ordinal) || parts[0].Contains(sep, StringComparison.Ordinal) && !Regex.IsMatch(parts[0], "^[+-]?\\d{1,3}(" + Regex.Escape(sep) + "\\d{3})+$")) throw new DomainValidationException("CSV-Betrag ist mehrdeutig."); if (!decimal.TryParse(raw.Replace(sep, "").Replace(p.DecimalSeparator, "."), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d)) throw new DomainValidationException("CSV-Betrag ist ungültig."); BusinessRules.Money(d, false); return d; }
        DateOnly Day(string raw) => DateOnly.TryParseExact(raw, p.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : throw new DomainValidationException("CSV-Datum passt nicht zum Profil.");
        var movements = new List<BankMovement>();
        foreach (var row in rows.Skip(1))
        {
            // Raw indexes into current by header position, so every row must have the same width
            // as the header.
            if (row.Length != head.Length) throw new DomainValidationException("CSV-Zeile hat eine abweichende Spaltenzahl.");
            current = row;
            var booking = Day(Raw(p.DateColumn)); var debit = p.AmountColumn.Length == 0 ? Dec(Raw(p.DebitColumn), true) : 0m; var credit = p.AmountColumn.Length == 0 ? Dec(Raw(p.CreditColumn), true) : 0m;
            if (debit < 0 || credit < 0 || debit > 0 && credit > 0) throw new DomainValidationException("Soll/Haben müssen positive getrennte Beträge enthalten.");
            // In debit/credit mode, a debit of 12,50 with an empty credit gives -12.50.
            var amount = p.AmountColumn.Length > 0 ? Dec(Raw(p.AmountColumn)) : credit - debit;
            // Without a mapped currency column, every row counts as EUR.
            if (Raw(p.CurrencyColumn, "EUR") != "EUR") throw new DomainValidationException("Nur EUR-Umsätze werden unterstützt.");
            // If no value-date column is mapped, the booking-date text is parsed again as the
            // value date.
            movements.Add(new(Raw(p.ReferenceColumn), booking, Day(Raw(p.ValueDateColumn, Raw(p.DateColumn))), amount, Raw(p.NameColumn), Raw(p.CounterAccountColumn), Raw(p.PurposeColumn), "", false));
        }
        var statement = new BankStatement("RenmeVik-CSV-Mapped-1", p.Account, "", null, null, movements); statement.Validate(); return statement;
    }
    /// <summary>
    /// A quote may open a field only when it is empty. A doubled quote inside quotes yields one
    /// quote, and after a closing quote only a separator or line break may follow.
    /// </summary>
    public static IReadOnlyList<string[]> Rows(string text, char separator)
    {
        var rows = new List<string[]>(); var row = new List<string>(); var value = new StringBuilder(); bool quoted = false, ended = false;
        void Field() { row.Add(value.ToString()); value.Clear(); ended = false; }
        // Rows whose fields are all empty are dropped. The limit allows a header plus 10,000 data
        // rows.
        void Row() { Field(); if (row.Any(x => x.Length > 0)) rows.Add(row.ToArray()); row.Clear(); if (rows.Count > 10_001) throw new DomainValidationException("Zu viele CSV-Zeilen."); }
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted) { if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; } else { quoted = false; ended = true; } } else value.Append(c); }
            else if (c == separator) Field();
            else if (c is '\n' or '\r') { if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; Row(); }
            else if (c == '"' && value.Length == 0 && !ended) quoted = true;
            else { if (ended || c == '"') throw new DomainValidationException("CSV-Anführungszeichen sind ungültig."); value.Append(c); }
            if (value.Length > 100_000) throw new DomainValidationException("CSV-Feld zu lang.");
        }
        if (quoted) throw new DomainValidationException("CSV-Anführungszeichen sind nicht geschlossen.");
        // Flushes a last row that has no trailing line break. ended covers a final quoted empty
        // field such as "".
        if (row.Count > 0 || value.Length > 0 || ended) Row();
        return rows;
    }
    public sealed record Source(string Name, CsvProfile Profile, byte[] Original);
}
public static class PaymentQrImage
{
    public static byte[] Png(PaymentQr payment)
    {
        // Rebuilding the record from its own fields and comparing by value catches a payload that
        // no longer matches the stored name, IBAN, amount or reference.
        if (PaymentQrRules.Create(payment.Name, payment.Iban, payment.Bic, payment.Amount, payment.Reference) != payment) throw new DomainValidationException("Zahlungs-QR stimmt nicht mit seinen festgehaltenen Zahlungsdaten überein.");
        // Uses error-correction level M. Versions above 13 are rejected as too large.
        using var gen = new QRCodeGenerator(); using var data = gen.CreateQrCode(payment.Payload, QRCodeGenerator.ECCLevel.M, forceUtf8: true); if (data.Version > 13) throw new DomainValidationException("Zahlungs-QR überschreitet die unterstützte EPC-Codegröße.");
        // Each module is 8 pixels, black on white with quiet zones. The PNG is loaded back through
        // XImage to confirm it is square and at least 21 pixels wide before returning.
        using var code = new PngByteQRCode(data); var bytes = code.GetGraphic(8, new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 }, drawQuietZones: true); using var image = XImage.FromStream(() => new MemoryStream(bytes)); if (image.PixelWidth != image.PixelHeight || image.PixelWidth < 21) throw new InvalidDataException("Zahlungs-QR kann nicht als PDF-Bild eingebettet werden."); return bytes;
    }
}
