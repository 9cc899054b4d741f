/*
 * Turns an uploaded bank file into a BankStatement, picking the reader by file extension: wrapped
 * ".ldbank" files go through FlexibleBankCsv, ".csv" files go through the strict ReadCsv tokenizer
 * and a fixed header, and ".xml" files are read as camt.053.001.08. Parse checks size and file
 * name first, dispatches, and then calls Validate on the result. Listed low-level failures from
 * any path become one generic DomainValidationException. SourceText uses the same extension split
 * to return readable source text.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using RenmeVik.Domain;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Business;
using RenmeVik.Application.Banking;
using RenmeVik.Infrastructure.Business;

namespace RenmeVik.Infrastructure.Banking;

public sealed class LocalBankParser : IBankParser
{
    /// <summary>
    /// Used as the byte limit in Parse and as MaxCharactersInDocument for every XML reader here.
    /// </summary>
    public const int MaximumBytes = 10 * 1024 * 1024;
    public const string Header = "Konto;Bankreferenz;Buchungsdatum;Valuta;Betrag;Waehrung;Name;Gegenkonto;Verwendungszweck;EndToEndReferenz;Storno";
    /// <summary>
    /// Returns displayable text and does no size check of its own. The ".ldbank" test is
    /// case-sensitive, while ".csv" ignores case. XML input is re-serialized through XDocument, so
    /// the returned text can differ from the original bytes.
    /// </summary>
    public static string SourceText(string name, byte[] bytes)
    {
        if (Path.GetExtension(name) == ".ldbank") return FlexibleBankCsv.OriginalText(FlexibleBankCsv.Unwrap(bytes));
        // Passing true as the second UTF8Encoding argument makes invalid byte sequences throw
        // instead of being replaced.
        if (Path.GetExtension(name).Equals(".csv", StringComparison.OrdinalIgnoreCase)) return new System.Text.UTF8Encoding(false, true).GetString(bytes);
        using var m = new MemoryStream(bytes, false);
        using var r = XmlReader.Create(m, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumBytes });
        return XDocument.Load(r).ToString();
    }

    public BankStatement Parse(string fileName, byte[] bytes)
    {
        // Empty files and files over 10 MiB are refused before any decoding takes place.
        if (bytes.Length is < 1 or > MaximumBytes) throw new DomainValidationException("Bankdatei muss 1 Byte bis 10 MiB groß sein.");
        BankRules.Text(fileName, 240, required: true);
        // A name with a directory part, such as "a/b.csv", differs from its GetFileName and is
        // rejected.
        if (Path.GetFileName(fileName) != fileName) throw new DomainValidationException("Ungültiger Quelldateiname.");
        try
        {
            // The extension is lowercased, so ".CSV" and ".Xml" are accepted here.
            var statement = Path.GetExtension(fileName).ToLowerInvariant() switch
            {
                ".ldbank" => Mapped(bytes),
                ".csv" => Csv(bytes),
                ".xml" => Camt(bytes),
                _ => throw new DomainValidationException("Nur CSV oder camt-XML wählen.")
            };
            statement.Validate(); return statement;
        }
        catch (Exception e) when (e is XmlException or System.Text.DecoderFallbackException or FormatException or OverflowException or InvalidOperationException)
        {
            // Filtered exceptions are mapped to this message, for example a FormatException from
            // Date or an InvalidOperationException from Single in Camt. DomainValidationExceptions
            // thrown inside pass through unchanged.
            throw new DomainValidationException("Bankdatei entspricht nicht dem unterstützten sicheren Format. Beträge, Referenzen, Daten und Struktur prüfen.");
        }
    }
    public byte[] WrapCsv(string name, CsvProfile profile, byte[] bytes) => FlexibleBankCsv.Wrap(name, profile, bytes);

    private static BankStatement Mapped(byte[] bytes)
    {
        var source = FlexibleBankCsv.Unwrap(bytes); return FlexibleBankCsv.Parse(source.Profile, source.Original);
    }

    /// <summary>
    /// Accepts only a four-digit year with two-digit month and day, separated by hyphens, and
    /// throws FormatException on anything else.
    /// </summary>
    private static DateOnly Date(string value) => DateOnly.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static decimal Amount(string value, bool csv = false)
    {
        // Allows digits, at most one minus sign (only in front), and the separator for the format:
        // ',' for CSV and '.' for camt. Repeated separators pass this check, but decimal.Parse
        // then throws FormatException.
        if (value.Length is < 1 or > 24 || value.Any(c => !char.IsAsciiDigit(c) && c != '-' && c != (csv ? ',' : '.')) || value.Count(c => c == '-') > 1 || (value.Contains('-') && !value.StartsWith('-'))) throw new DomainValidationException("Betrag ohne Tausenderzeichen oder Exponent im dokumentierten Format erforderlich.");
        // For CSV, "-12,50" becomes "-12.50" and parses to -12.50m.
        var v = decimal.Parse(csv ? value.Replace(',', '.') : value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        // Rejects sub-cent values: Round(1.005m, 2) gives 1.00, which is not equal to 1.005.
        // "1.500" passes, because 1.50 equals 1.500 as a decimal.
        if (Math.Abs(v) > 92233720368547758.07m || decimal.Round(v, 2) != v) throw new DomainValidationException("Betrag nicht centgenau oder zu groß.");
        return v;
    }

    private static BankStatement Csv(byte[] bytes)
    {
        // A leading byte-order mark is removed after strict UTF-8 decoding.
        var rows = ReadCsv(new System.Text.UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'));
        // The first row must match the header exactly, column by column, and at least one data row
        // is required.
        if (rows.Count < 2 || !rows[0].SequenceEqual(Header.Split(';'))) throw new DomainValidationException("CSV benötigt exakt den RenmeVik-CSV-1-Kopf. Siehe BANK-FORMAT.md.");
        var items = new List<BankMovement>(); string? account = null;
        foreach (var r in rows.Skip(1))
        {
            // Index 5 is the currency and index 10 is the Storno flag, which must be lowercase
            // "true" or "false".
            if (r.Length != 11 || r[5] != "EUR" || r[10] is not ("true" or "false")) throw new DomainValidationException("CSV: 11 Spalten, EUR und Storno true/false erforderlich.");
            // The first data row fixes the account, and every later row must repeat it.
            account ??= r[0]; if (r[0] != account) throw new DomainValidationException("Eine Bankdatei darf nur eine Kontokennung enthalten.");
            items.Add(new(r[1], Date(r[2]), Date(r[3]), Amount(r[4], true), r[6], r[7], r[8], r[9], r[10] == "true"));
        }
        // CSV carries no statement id or balances, so these are empty or null.
        return new("RenmeVik-CSV-1", account, "", null, null, items);
    }

    /// <summary>
    /// A character-level state machine: quoted means inside quotes, ended means a closing quote was
    /// seen (so only ';' or a line end may follow), and start means no character of the field has
    /// been read yet.
    /// </summary>
    private static List<string[]> ReadCsv(string text)
    {
        var rows = new List<string[]>(); var row = new List<string>(); var field = new System.Text.StringBuilder();
        bool quoted = false, ended = false, start = true;
        void Field() { row.Add(field.ToString()); field.Clear(); ended = false; start = true; }
        // The limit allows the header plus 10,000 data rows.
        void Row() { Field(); rows.Add(row.ToArray()); row.Clear(); if (rows.Count > 10_001) throw new DomainValidationException("Zu viele CSV-Umsätze."); }
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // A doubled quote inside a quoted field becomes one literal quote, so "a""b"
                // yields a"b.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') { quoted = false; ended = true; }
                else { if (char.IsControl(c)) throw new DomainValidationException("Keine Zeilenumbrüche/Steuerzeichen in CSV-Feldern."); field.Append(c); }
            }
            else if (c == ';') Field();
            else if (c is '\n' or '\r') { if (c == '\r' && (i + 1 >= text.Length || text[++i] != '\n')) throw new DomainValidationException("CSV-Zeilenende ungültig."); Row(); }
            else if (c == '"' && start && !ended) { quoted = true; start = false; }
            else { if (ended || c == '"' || char.IsControl(c)) throw new DomainValidationException("Ungültige CSV-Textbegrenzung."); field.Append(c); start = false; }
            // Checked after every character, so a field over 4,000 characters or a 12th column
            // fails at once.
            if (field.Length > 4_000 || row.Count > 11) throw new DomainValidationException("CSV-Feld/Spaltenzahl überschritten.");
        }
        if (quoted) throw new DomainValidationException("CSV-Textbegrenzung nicht geschlossen.");
        // Flushes a last row that has no trailing line break. After a final newline nothing is
        // pending, unless the last field was an empty quoted "".
        if (field.Length > 0 || row.Count > 0 || ended) Row();
        return rows;
    }

    private static BankStatement Camt(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        using (var r = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumBytes, IgnoreComments = true }))
        { int n = 0; while (r.Read()) { if (++n > 200_000 || r.Depth > 64 || r.AttributeCount > 100 || r.NodeType == XmlNodeType.ProcessingInstruction) throw new DomainValidationException("XML-Struktur nicht sicher unterstützt."); } }
        // XmlReaderSettings.CloseInput defaults to false, so disposing the first reader leaves the
        // stream open for rewinding.
        stream.Position = 0;
        using var reader = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumBytes });
        var doc = XDocument.Load(reader);
        XNamespace ns = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08";
        if (doc.Root?.Name != ns + "Document" || doc.Root.Elements().Count() != 1) throw new DomainValidationException("Nur camt.053.001.08 ohne Fremdumschlag unterstützt.");
        var group = doc.Root.Element(ns + "BkToCstmrStmt") ?? throw new DomainValidationException("camt-Kontoauszug fehlt.");
        if (group.Elements(ns + "Stmt").Count() != 1 || group.Element(ns + "SplmtryData") != null) throw new DomainValidationException("Genau ein Auszug, keine Ergänzungsdaten erforderlich.");
        var statement = group.Elements(ns + "Stmt").Single();
        // Every element under Stmt must be in the camt namespace. The listed core names may not
        // repeat among siblings, so R's first-match lookup is unambiguous.
        foreach (var e in statement.DescendantsAndSelf()) { if (e.Name.Namespace != ns || e.Elements().GroupBy(x => x.Name).Any(g => g.Count() > 1 && new[] { "Acct", "Id", "IBAN", "Ccy", "Amt", "CdtDbtInd", "RvslInd", "Sts", "BookgDt", "ValDt", "Dt", "AcctSvcrRef", "NtryRef", "Tp", "CdOrPrtry", "Cd" }.Contains(g.Key.LocalName))) throw new DomainValidationException("Mehrdeutige oder fremde camt-Kernstruktur."); }
        if (statement.Element(ns + "StmtPgntn") != null || statement.Element(ns + "SplmtryData") != null) throw new DomainValidationException("Geteilte/ergänzte Auszüge werden nicht unterstützt.");
        // Follows the child path step by step, and any missing step yields "".
        string R(XElement element, params string[] path) { XElement? x = element; foreach (var p in path) x = x?.Element(ns + p); return x?.Value ?? ""; }
        // Amounts must not be negative. For example, Amt 25.00 with DBIT gives -25.00, and CRDT
        // keeps the value positive.
        decimal Signed(XElement element) { decimal a = Amount(R(element, "Amt")); if (a < 0) throw new DomainValidationException("camt-Betrag muss nicht negativ sein."); return R(element, "CdtDbtInd") switch { "CRDT" => a, "DBIT" => -a, _ => throw new DomainValidationException("Soll/Haben-Kennzeichen fehlt.") }; }
        string account = R(statement, "Acct", "Id", "IBAN");
        if (R(statement, "Acct", "Ccy") != "EUR") throw new DomainValidationException("Nur ein EUR-IBAN-Konto unterstützt.");
        // Only an unformatted IBAN is accepted: uppercase letters and digits, 15 to 34 characters.
        if (account.Length is < 15 or > 34 || account.Any(c => (c < 'A' || c > 'Z') && (c < '0' || c > '9'))) throw new DomainValidationException("camt-Kontokennung muss eine unformatierte IBAN in Großbuchstaben sein.");
        // Checks every Amt at any depth, including nested transaction amounts.
        if (statement.Descendants(ns + "Amt").Any(x => x.Attribute("Ccy")?.Value != "EUR")) throw new DomainValidationException("Fremdwährungen/Umrechnungen werden nicht unterstützt.");
        if (statement.Descendants(ns + "XchgRate").Any()) throw new DomainValidationException("Währungsumrechnungen nicht unterstützt.");
        var items = new List<BankMovement>();
        foreach (var entry in statement.Elements(ns + "Ntry"))
        {
            if (R(entry, "Sts", "Cd") != "BOOK" || entry.Element(ns + "SplmtryData") != null) throw new DomainValidationException("Nur gebuchte, nicht ergänzte Umsätze unterstützt.");
            // Falls back to NtryRef when AcctSvcrRef is empty or "NOTPROVIDED".
            string id = R(entry, "AcctSvcrRef"); if (id.Length == 0 || id == "NOTPROVIDED") id = R(entry, "NtryRef");
            var details = entry.Elements(ns + "NtryDtls").SelectMany(x => x.Elements(ns + "TxDtls")).ToArray();
            // Collects every descendant with the tag from all TxDtls, removes duplicates, and
            // joins them with " | ".
            string Join(string tag) => string.Join(" | ", details.SelectMany(x => x.Descendants(ns + tag)).Select(x => x.Value).Distinct());
            // Empty parts are dropped, so no stray separators appear.
            string purpose = string.Join(" | ", new[] { R(entry, "AddtlNtryInf"), Join("Ustrd"), Join("Ref"), Join("AddtlTxInf") }.Where(x => x.Length > 0));
            string reversal = R(entry, "RvslInd");
            // Accepts the XML boolean spellings, and an absent indicator means not reversed.
            if (reversal is not ("" or "true" or "false" or "0" or "1")) throw new DomainValidationException("Ungültiges Stornokennzeichen.");
            items.Add(new(id, Date(R(entry, "BookgDt", "Dt")), Date(R(entry, "ValDt", "Dt")), Signed(entry), Join("Nm"), Join("IBAN"), purpose, Join("EndToEndId"), reversal is "true" or "1"));
        }
        // Single throws if there is no balance with the code, or more than one, and Parse maps
        // that to its generic message.
        decimal Balance(string code) => Signed(statement.Elements(ns + "Bal").Single(x => R(x, "Tp", "CdOrPrtry", "Cd") == code));
        return new("camt.053.001.08-LD1", account, R(statement, "Id"), Balance("OPBD"), Balance("CLBD"), items);
    }
}
