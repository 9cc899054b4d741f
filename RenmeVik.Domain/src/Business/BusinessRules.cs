/*
 * Validates sales documents and their lines, and provides cent rounding, recurring-date stepping
 * and number formatting. ValidateDocument checks the header fields, hands title and recipient
 * checks to DocumentConvenienceRules and payment terms to PaymentTermRules, then runs ValidateLine
 * on every line with the document's incoming and non-deductible flags before checking the gross
 * total. Every failure throws DomainValidationException with a German message.
 */
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Domain.Business;

public static class BusinessRules
{
    /// <summary>
    /// Rounds half away from zero, so 2.345 gives 2.35 where the default banker's rounding would
    /// give 2.34.
    /// </summary>
    public static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    public static string Text(string? value, int max, string label, bool optional = false)
    {
        // Null becomes empty and whitespace is trimmed first, so the limits apply to the trimmed
        // text, which is also what is returned. Line breaks and tabs are the only control
        // characters allowed.
        value = value?.Trim() ?? "";
        if ((!optional && value.Length == 0) || value.Length > max || value.Any(c => char.IsControl(c) && c is not ('\n' or '\r' or '\t'))) throw new DomainValidationException($"{label}: gültigen Text bis {max} Zeichen eingeben.");
        return value;
    }

    public static void Money(decimal value, bool positive = false)
    {
        // Allows at most two decimals and an absolute value up to one trillion. When positive is
        // set, zero is also rejected.
        if ((positive && value <= 0) || Math.Abs(value) > 1_000_000_000_000m || Round(value) != value) throw new DomainValidationException("Centgenauen Betrag innerhalb des unterstützten Bereichs eingeben.");
    }

    public static void ValidateLine(SalesLine line, bool incoming = false, bool nonDeductible = false)
    {
        Text(line.Description, 500, "Position"); Text(line.Unit, 30, "Einheit"); Text(line.TaxNote, 1000, "Steuerangabe");
        // Quantity and price allow six decimals, unlike the cent-exact totals. Rates are in basis
        // points, so 1900 is 19 percent. Original amounts are allowed only on incoming lines, and
        // always as a pair.
        if (line.Quantity is <= 0 or > 1_000_000_000m || decimal.Round(line.Quantity, 6) != line.Quantity || line.Price < 0
            || decimal.Round(line.Price, 6) != line.Price || line.RateBasisPoints is < 0 or > 10_000
            || !Enum.IsDefined(line.Category) || line.AccountId == Guid.Empty || line.TaxAccountId == Guid.Empty || line.ArticleId == Guid.Empty
            || (!incoming && (line.OriginalNet.HasValue || line.OriginalTax.HasValue)) || line.OriginalNet.HasValue != line.OriginalTax.HasValue)
            throw new DomainValidationException("Menge, Preis, Konten oder Originalbeträge der Position prüfen.");
        // Exempt or out-of-scope lines need a zero rate and zero tax. The VAT direction must match
        // the document. Positive tax needs a tax account unless incoming input tax is
        // non-deductible.
        if (line.Category is TaxCategory.Exempt or TaxCategory.OutsideScope && (line.RateBasisPoints != 0 || line.Tax != 0)
            || (incoming ? line.Category == TaxCategory.OutputVat : line.Category == TaxCategory.InputVat) || line.Tax < 0
            || line.Tax > 0 && !(line.TaxAccountId.HasValue || incoming && nonDeductible)) throw new DomainValidationException("Steuerart und Steuerkonto passen nicht zur Position.");
        Money(line.Net, true); Money(line.Tax); Money(line.Gross, true);
    }

    public static void ValidateDocument(SalesDocument doc)
    {
        if (doc.Id == Guid.Empty || doc.PartnerId == Guid.Empty || doc.PartnerVersion < 1 || !Enum.IsDefined(doc.Kind) || !Enum.IsDefined(doc.State) || doc.Date == default || doc.ServiceDate == default
            || doc.PostingDate == default(DateOnly) || doc.DueDate < doc.Date || doc.Lines.Count is < 1 or > 500
            || doc.SourceId == doc.Id || doc.Advances?.Distinct().Count() != doc.Advances?.Count) throw new DomainValidationException("Dokument, Partner, Datum, Fälligkeit oder Positionen prüfen.");
        DocumentConvenienceRules.Validate(doc);
        Text(doc.Description, 1000, "Leistungsbeschreibung"); Text(doc.Sender, 3000, "Vollständiger Absender mit Steuerangaben");
        Text(doc.PaymentText, 2000, "Zahlungshinweis", true); Text(doc.ReviewNote, 1000, "Prüfvermerk", true);
        Text(doc.Number, 100, "Nummer", doc.State == DocumentState.Draft || doc.Kind == SalesKind.Incoming);
        if (doc.CustomerOrderNumber is null || doc.CustomerOrderNumber.Length > 200 || doc.CustomerOrderNumber.Any(char.IsControl))
            throw new DomainValidationException("Bestellnummer des Kunden: höchstens 200 Zeichen ohne Zeilenumbrüche eingeben.");
        if (doc.ServiceUntil is { } until && until < doc.ServiceDate) throw new DomainValidationException("Leistungszeitraum: Bis darf nicht vor Von liegen.");
        if (doc.Terms is { } t) PaymentTermRules.Validate(t);
        bool incomingDocument = doc.Kind == SalesKind.Incoming;
        bool nonDeductibleIncomingTax = doc.Assurance?.NonDeductibleInputTax == true;
        foreach (var line in doc.Lines) ValidateLine(line, incomingDocument, nonDeductibleIncomingTax);
        Money(doc.Gross, true);
    }

    public static DateOnly Next(DateOnly date, int months, int anchorDay = 0)
    {
        if (date == default || months is < 1 or > 120) throw new DomainValidationException("Wiederholung: 1 bis 120 Monate erforderlich.");
        // Stepping from the first of the month avoids clamping during AddMonths, and the day is
        // clamped afterwards. Example: 31 January plus one month gives 29 February in a leap year,
        // and anchorDay 31 lets the next step return to 31 March.
        var targetMonth = new DateOnly(date.Year, date.Month, 1).AddMonths(months);
        return new(targetMonth.Year, targetMonth.Month, Math.Min(anchorDay == 0 ? date.Day : anchorDay, DateTime.DaysInMonth(targetMonth.Year, targetMonth.Month)));
    }

    /// <summary>
    /// Example: prefix A and Next 42 give A, then the year, a hyphen and 000042. An empty prefix is
    /// rejected because Text is called as required.
    /// </summary>
    public static string Number(NumberSeries series, int year) => $"{Text(series.Prefix, 35, "Nummernpräfix")}{year}-{series.Next:000000}";
}
