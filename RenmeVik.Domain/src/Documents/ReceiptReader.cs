/*
 * Pulls invoice metadata out of page texts by splitting them into trimmed lines and matching
 * line-anchored patterns against each one. Read fills one ReceiptField per key. A field gets a
 * value only when every matching line normalizes to the same value; otherwise it is left empty
 * with a status telling the user to check it. ReadBookingSuggestion accepts a broader set of
 * labels and returns nullable date, number and amount. Both entry points first validate the pages
 * through ReadRows.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace RenmeVik.Domain.Documents;

public sealed record ReceiptBookingSuggestion(
    DateOnly? Date,
    string? Number,
    decimal? Amount)
{
    /// <summary>
    /// True as soon as any one of the three suggestions was recognized.
    /// </summary>
    public bool HasValues => Date is not null || Number is not null || Amount is not null;
}

public sealed record ReceiptReading(
    IReadOnlyList<ReceiptPage> Pages,
    IReadOnlyList<ReceiptField> Fields)
{
    /// <summary>
    /// Single throws if the key is absent or appears twice. Read adds each key exactly once, and
    /// unrecognized fields carry an empty value.
    /// </summary>
    public string Value(string key) => Fields.Single(x => x.Key == key).Value;
    public string Text => string.Join("\n\n",
        Pages.Select(p => $"Seite {p.Number} · {p.Method}\n{p.Text}"));
    /// <summary>
    /// Requires the currency field to be exactly "EUR", all three totals to parse, net above zero
    /// and tax not negative, and an exact sum. For example, net "100,00" plus tax "19,00" agrees
    /// with gross "119,00" but not with "119,01".
    /// </summary>
    public bool AmountsAgree
        => Value("currency") is "EUR"
           && Amount("net", out var net) && Amount("tax", out var tax) && Amount("gross", out var gross)
           && net > 0 && tax >= 0 && net + tax == gross;

    public string TotalsStatus => AmountsAgree
        ? "Erkannte EUR-Summen stimmen rechnerisch überein. Steuersätze, Positionen und Originalbeträge trotzdem prüfen."
        : "Summen oder EUR-Währung fehlen, sind mehrdeutig oder stimmen nicht überein. Beträge werden nicht vorbelegt; am Original manuell erfassen.";

    /// <summary>
    /// An empty field value fails to parse, so a missing total makes AmountsAgree false.
    /// </summary>
    private bool Amount(string key, out decimal amount) => decimal.TryParse(
        Value(key), NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out amount);
}

public static class ReceiptReader
{
    /// <summary>
    /// The lookahead keeps a date from matching only the front of a longer run of digits.
    /// </summary>
    private const string DatePattern =
        @"(\d{1,2}\.\d{1,2}\.\d{4}|\d{4}-\d{2}-\d{2}|\d{2}/\d{2}/\d{4})(?!\d)";
    private const string InvoiceNumber =
        @"Rechnungs(?:nummer|[ -]?Nr\.?)|Invoice\s*(?:number|no\.?)";
    private const string InvoiceDate = "Rechnungsdatum|Belegdatum|Invoice date";
    private const string GrossLabel =
        @"Brutto(?:betrag|summe| gesamt)?|Gesamtbetrag|Rechnungsbetrag|Endbetrag|Summe brutto";
    private const string BookingCurrency = "[A-Z]{3}|[€$£¥]";
    /// <summary>
    /// Matches a whole line. For "Gesamtbetrag: 1.234,56 €" this yields before "", amount
    /// "1.234,56" and after "€". The amount needs exactly two decimals and may use dot, space or
    /// non-breaking space as thousands separators.
    /// </summary>
    private const string BookingTotalPattern
        = @"^(?:" + GrossLabel + @"|Gesamt(?:summe)?|Grand total|Invoice total|Total amount)\s*:?\s*"
          + @"(?:(?<before>" + BookingCurrency + @")\s*)?"
          + @"(?<amount>-?(?:\d{1,3}(?:[.\x20\u00a0\u202f]\d{3})+,\d{2}|\d+[,.]\d{2}))"
          + @"\s*(?<after>" + BookingCurrency + @")?\s*$";
    /// <summary>
    /// Each match is bounded by this timeout; Regex.Match throws a RegexMatchTimeoutException when
    /// it runs over.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// IgnoreCase lets labels and currency codes match in lower case, which is why captured codes
    /// are upper-cased later.
    /// </summary>
    private static Match Match(string text, string pattern)
        => Regex.Match(text, pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, Limit);
    public static ReceiptBookingSuggestion ReadBookingSuggestion(IReadOnlyList<ReceiptPage> pages)
    {
        var rows = ReadRows(pages);
        var number = FindNumber(rows,
            InvoiceNumber
            + @"|Beleg(?:nummer|[ -]?Nr\.?)|Receipt\s*(?:number|no\.?)"
        ).Value;
        DateOnly parsedDate;
        // FindDate has already normalized the value to yyyy-MM-dd, so only that format is parsed
        // here; an empty value becomes null.
        var date = DateOnly.TryParseExact(
            FindDate(rows, InvoiceDate + @"|Datum|Receipt date").Value,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out parsedDate)
            ? parsedDate
            : (DateOnly?)null;
        return new ReceiptBookingSuggestion(date, number.Length > 0 ? number : null,
            FindBookingTotal(rows));
    }

    private static decimal? FindBookingTotal(
        (int page, string row)[] rows)
    {
        var totals = rows.Select(row => Match(row.row, BookingTotalPattern))
            .Where(hit => hit.Success)
            .ToArray();
        if (totals.Length == 0)
        {
            return null;
        }
        // Collects currencies from the total lines and from standalone "Währung"/"Currency" lines.
        // "€" is mapped to "EUR", so "EUR" and "€" on different lines count as one currency.
        var currencies = totals.SelectMany(hit => new[]
            {
                hit.Groups["before"].Value,
                hit.Groups["after"].Value
            })
            .Concat(rows.Select(row => Match(row.row,
                @"^(?:Währung|Currency)\s*:?\s*([A-Z]{3}|[€$£¥])$").Groups[1].Value))
            .Where(value => value.Length > 0)
            .Select(value => value == "€" ? "EUR" : value.ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Yields no amount if no currency is found, if currencies are mixed, or if the only
        // currency is not EUR.
        if (currencies.Length != 1 || currencies[0] != "EUR")
        {
            return null;
        }
        // A null from parsing counts as its own distinct value, so one unparsable total next to a
        // valid one yields two entries and no amount. "Gesamt: 119,00 EUR" together with
        // "Bruttobetrag 119,00 €" gives the single value 119.00.
        var amounts = totals.Select(hit => ParseBookingTotal(hit.Groups["amount"].Value))
            .Distinct()
            .ToArray();
        return amounts.Length == 1 ? amounts[0] : null;
    }

    private static decimal? ParseBookingTotal(string value)
    {
        // A comma marks a decimal comma: "1.234,56" becomes "1234.56". Without a comma, "1234.56"
        // is read with a decimal point.
        if (value.Contains(','))
        {
            value = value
                .Replace(".", "")
                .Replace(" ", "")
                .Replace("\u00A0", "")
                .Replace("\u202F", "")
                .Replace(',', '.');
        }
        // Zero, negative values and anything above one trillion are rejected.
        if (decimal.TryParse(value,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var amount)
            && amount > 0
            && amount <= 1000000000000m)
        {
            return amount;
        }
        return null;
    }
    private static (int Page, string Text)[] ReadRows(IReadOnlyList<ReceiptPage> pages)
    {
        var pageCount = pages.Count;
        // Allows 1 to 20 pages, numbered consecutively from 1, with at most 100,000 characters
        // each; anything else throws.
        if (pageCount is < 1 or > 20
            || pages.Select((p, i) => p.Number != i + 1 || p.Text.Length > 100_000).Any(x => x))
            throw new DomainValidationException("Belegerkennung: Seiten oder Textgrenze überschritten.");
        // CR is replaced by LF so that CRLF and lone CR both split. Lines that hold only
        // whitespace survive as empty strings, which the anchored patterns do not match.
        return pages.SelectMany(p => p.Text.Replace('\r', '\n')
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => (p.Number, l.Trim()))).ToArray();
    }
    private static ReceiptField FindField((int Page, string Text)[] rows, string key, string label, string pattern, Func<string, string?> normalize)
    {
        var values = rows.Select(r => (Row: r, Match: Match(r.Text, pattern)))
            .Where(x => x.Match.Success)
            .Select(x => (x.Row, Value: normalize(x.Match.Groups[1].Value)))
            .Where(x => x.Value is not null).ToArray();
        // Distinct ignores case, so the same number repeated on several pages still counts as one
        // value. The evidence text lists up to eight matching lines.
        var unique = values.Select(x => x.Value!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return new(key, label, unique.Length == 1 ? unique[0] : "",
            string.Join("\n", values.Take(8).Select(x => $"S. {x.Row.Page}: {Snippet(x.Row.Text)}")),
            unique.Length == 1 ? "Vorschlag · prüfen" : unique.Length > 1 ? "Mehrdeutig · manuell erfassen" : "Nicht erkannt · ergänzen");
    }
    /// <summary>
    /// Accepts a trimmed value of 1 to 100 characters.
    /// </summary>
    private static string? Text(string s) => s.Trim().Length is > 0 and <= 100 ? s.Trim() : null;
    /// <summary>
    /// Converts to ISO form, for example "5.3.2024" to "2024-03-05". Slash dates are always read
    /// day first.
    /// </summary>
    private static string? Date(string s) => DateOnly.TryParseExact(s.Trim(),
        ["dd.MM.yyyy","d.M.yyyy","yyyy-MM-dd","dd/MM/yyyy"],
        CultureInfo.InvariantCulture,
        DateTimeStyles.None,
        out var d) ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    private static ReceiptField FindNumber((int Page, string Text)[] rows, string labels)
        => FindField(rows, "number", "Rechnungsnummer", "^(?:" + labels + @")\s*[:#]?\s*([^\s:][\w./ -]{0,99})$", Text);
    private static ReceiptField FindDate((int Page, string Text)[] rows, string labels)
        => FindField(rows, "date", "Rechnungsdatum", "^(?:" + labels + @")\s*:?\s*" + DatePattern, Date);
    public static ReceiptReading Read(IReadOnlyList<ReceiptPage> pages)
    {
        var rows = ReadRows(pages);
        var fields = new List<ReceiptField>
        {
            FindNumber(rows, InvoiceNumber),FindDate(rows, InvoiceDate)
        };
        AddField("due","Fällig am","^(?:Fällig(?:\\s+am)?|Zahlbar\\s+bis|Due date)\\s*:?\\s*" + DatePattern, Date);
        AddField("from","Leistung von", "^(?:Leistungsdatum|Leistungszeitraum|Leistung von)\\s*:?\\s*" + DatePattern, Date);
        // Captures the end date: the second date of a "Leistungszeitraum" range after "bis" or a
        // dash, or the date after "Leistung bis".
        AddField("until","Leistung bis", "^(?:Leistungszeitraum\\s*:?\\s*\\d{1,2}\\.\\d{1,2}\\.\\d{4}\\s*(?:bis|[-–])|Leistung bis\\s*:?)\\s*" + DatePattern, Date);
        AddField("order","Bestellnummer","^(?:Bestellnummer|Ihre Bestellung|Purchase order)\\s*:?\\s*(.{1,100})$",Text);
        AddField("supplier","Lieferant","^(?:Lieferant|Rechnungssteller|Supplier)\\s*:?\\s*(.{1,100})$",Text);
        // Not anchored, so a code right after an amount such as "119,00 EUR" anywhere in a line
        // also counts.
        AddField("currency","Währung",@"(?:^(?:Währung|Currency)\s*:?\s*|\d[.,]\d{2}\s*)(EUR|USD|GBP|CHF)\b",s=>s.ToUpperInvariant());
        // Only comma-decimal amounts are accepted, optionally with EUR or € before or after.
        AddField("net","Netto gesamt",@"^(?:Netto(?:betrag|summe| gesamt)?|Gesamtnetto|Summe netto)\s*:?\s*(?:EUR\s*|€\s*)?(-?\d{1,3}(?:[. ]\d{3})*,\d{2}|-?\d+,\d{2})(?:\s*(?:EUR|€))?\s*$",Amount);
        AddField("tax","Steuer gesamt",@"^(?:Umsatzsteuer|Mehrwertsteuer|MwSt\.?|USt\.?|Steuer(?:betrag| gesamt)?)(?:\s+\d{1,2}(?:,\d+)?\s*%)?\s*:?\s*(?:EUR\s*|€\s*)?(-?\d{1,3}(?:[. ]\d{3})*,\d{2}|-?\d+,\d{2})(?:\s*(?:EUR|€))?\s*$",Amount);
        AddField("gross","Brutto gesamt",@"^(?:Brutto(?:betrag|summe| gesamt)?|Gesamtbetrag|Rechnungsbetrag|Endbetrag|Summe brutto)\s*:?\s*(?:EUR\s*|€\s*)?(-?\d{1,3}(?:[. ]\d{3})*,\d{2}|-?\d+,\d{2})(?:\s*(?:EUR|€))?\s*$",Amount);
        return new ReceiptReading(pages.ToArray(), fields.ToArray());
        // Captures rows and fields, so the fields are appended in call order.
        void AddField(string key,string label,string pattern,Func<string,string?> normalize)
            => fields.Add(FindField(rows,key,label,pattern,normalize));
    }
    /// <summary>
    /// Spaces are removed and de-DE parsing strips dot thousands separators. "1 234,56" becomes
    /// "1234,56", without grouping. Negative values are kept as long as their magnitude is at most
    /// one trillion.
    /// </summary>
    internal static string? Amount(string s)
        => decimal.TryParse(s.Replace(" ",""), NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint|NumberStyles.AllowThousands,CultureInfo.GetCultureInfo("de-DE"),out var d) && Math.Abs(d)<=1000000000000m ? d.ToString("0.00",CultureInfo.GetCultureInfo("de-DE")):null;
    private static string Snippet(string text)
    {
        // Caps the snippet at 512 characters and steps back one character rather than cut a
        // surrogate pair in half.
        var length = Math.Min(text.Length, 512);
        if (length > 0 && char.IsHighSurrogate(text[length - 1]))
        {
            length--;
        }
        return text[..length];
    }
}
