/*
 * Validates payment terms, computes due dates and fills payment-text templates. DueOn and Render
 * both call Validate first, so they only work with terms that pass. Validate limits placeholders
 * to the fixed token list, which lets Render look up every matched placeholder without a
 * missing-key check.
 */
using System.Text.RegularExpressions;

namespace RenmeVik.Domain.Business;

public static class PaymentTermRules
{
    private static readonly string[] Tokens = ["rechnungsnummer", "betrag", "faellig_am", "iban", "kunde", "firmenname"];
    public const string DefaultTemplate = "Bitte zahlen Sie {betrag} bis zum {faellig_am} unter Angabe der Rechnungsnummer {rechnungsnummer}.";
    public static void Validate(PaymentTerms terms)
    {
        // DueDays must lie within 0..3650; CustomerId may be null but never empty, and it is
        // required when UseCompany is set.
        if (terms.DueDays is < 0 or > 3650 || terms.CustomerId == Guid.Empty || (terms.UseCompany && terms.CustomerId is null)) throw new DomainValidationException("Zahlungsbedingungen: 0 bis 3650 Tage und einen gültigen Kunden wählen.");
        if (terms.Template is null) throw new DomainValidationException("Zahlungstext darf nicht null sein.");
        BusinessRules.Text(terms.Template, 1000, "Zahlungstext", true);
        // Known placeholders are removed and unknown ones kept. With "{betrag} {foo}" the result
        // still holds "{foo}", and any stray brace also remains, so the next line rejects both
        // cases.
        var unknown = Regex.Replace(terms.Template, @"\{([^{}]+)\}", m => Tokens.Contains(m.Groups[1].Value) ? "" : m.Value);
        if (unknown.Contains('{') || unknown.Contains('}')) throw new DomainValidationException("Unbekannter Platzhalter im Zahlungstext. Erlaubt: " + string.Join(", ", Tokens.Select(t=>"{"+t+"}")) + ".");
    }

    public static DateOnly DueOn(DateOnly date, PaymentTerms terms)
    {
        Validate(terms);
        // Compares day numbers instead of adding first, so a date too close to DateOnly.MaxValue
        // is rejected before AddDays could overflow.
        if (date == default || date.DayNumber > DateOnly.MaxValue.DayNumber - terms.DueDays) throw new DomainValidationException("Rechnungsdatum und Zahlungsziel ergeben kein gültiges Fälligkeitsdatum.");
        return date.AddDays(terms.DueDays);
    }

    public static string Render(PaymentTerms terms, string number, decimal gross, DateOnly due, string iban, string customer, string company)
    {
        Validate(terms);
        // An empty invoice number renders as a fixed bracketed note. The amount always uses German
        // number formatting, while the date format is culture-independent.
        var values = new Dictionary<string,string>{["rechnungsnummer"]=number.Length>0?number:"[Nummer bei Ausstellung]",["betrag"]=gross.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))+" EUR",["faellig_am"]=due.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),["iban"]=iban,["kunde"]=customer,["firmenname"]=company};
        // Validate has already removed every other placeholder, so each match is one of the six
        // keys in values.
        return Regex.Replace(terms.Template, @"\{([^{}]+)\}", m => values[m.Groups[1].Value]);
    }
}
