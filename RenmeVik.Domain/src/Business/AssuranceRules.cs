/*
 * Static validation rules for a company's setup profile and for shifting a recurring payment into
 * the neighbouring year, plus helpers that normalize country text. Validate runs the profile
 * checks in a fixed order and throws DomainValidationException at the first failure. Field lengths
 * are enforced through BusinessRules.Text, and the VAT id is compared against
 * VatIdentity.Normalize. Validate uses Country to accept only German-seated companies.
 */
using RenmeVik.Domain.Partners;

namespace RenmeVik.Domain.Business;

public static class AssuranceRules
{
    /// <summary>
    /// Trims and upper-cases the input, so " germany " and "Deutschland" both become "DE"; any
    /// other value is returned upper-cased rather than rejected.
    /// </summary>
    public static string Country(string country)
    {
        string normalized = country.Trim().ToUpperInvariant();
        return normalized is "DEUTSCHLAND" or "GERMANY" ? "DE" : normalized;
    }

    public static void Validate(CompanyProfile p)
    {
        // Version must be at least 1, ValidFrom must be set, and every enum value must be a
        // defined member.
        if (p.Version < 1 || p.ValidFrom == default || !Enum.IsDefined(p.LegalForm) || !Enum.IsDefined(p.VatStatus)
            || !Enum.IsDefined(p.ProfitMethod))
            throw new DomainValidationException("Gültigkeitsdatum, Version, Rechtsform und steuerliche Einordnung prüfen.");
        foreach (var (text, max, name) in new[]
        {
            (p.LegalName, 240, "Rechtlicher Unternehmensname"), (p.Street, 240, "Straße"), (p.PostalCode, 20, "Postleitzahl"),
            (p.City, 120, "Ort"), (p.Evidence, 1000, "Einrichtungs-/Steuernachweis")
        })
            BusinessRules.Text(text, max, name);
        if (Country(p.Country) != "DE")
            throw new DomainValidationException("Der Einrichtungsassistent unterstützt derzeit in Deutschland ansässige Unternehmen (DE).");
        // These fields share a 2000-character limit and pass the extra flag; the stricter
        // per-field rules below still apply.
        foreach (string text in new[] { p.Seat, p.RegisterCourt, p.RegisterNumber, p.Representatives, p.TaxNumber, p.Contact, p.Iban,
            p.AccountHolder, p.PaymentTerms })
            BusinessRules.Text(text, 2000, "Unternehmensangabe", true);
        // At least one tax identifier is required, so an empty tax number is accepted only when a
        // VAT id is given.
        if (p.TaxNumber.Length == 0 && string.IsNullOrEmpty(p.VatId))
            throw new DomainValidationException("Steuernummer oder USt-IdNr. des Unternehmens ergänzen.");
        // For example "12/345/67890" passes with exactly ten digits; any letter or other separator
        // fails.
        if (p.TaxNumber.Length > 0 && (p.TaxNumber.Count(char.IsAsciiDigit) < 10 || p.TaxNumber.Any(c => !char.IsAsciiDigit(c) && c != '/' && c != ' ')))
            throw new DomainValidationException("Steuernummer mit mindestens zehn Ziffern laut Finanzamt eingeben; keine persönliche Steuer-ID verwenden.");
        // The VAT id must already be in normalized form, because it is compared rather than
        // rewritten.
        if (p.VatId != VatIdentity.Normalize(p.VatId))
            throw new DomainValidationException("USt-IdNr. normiert eingeben.");
        // GmbH and UG must also supply seat, register court, register number and management, each
        // up to 500 characters.
        if (p.LegalForm is CompanyLegalForm.GmbH or CompanyLegalForm.UG)
            foreach (var (text, type) in new[] { (p.Seat, "Sitz"), (p.RegisterCourt, "Registergericht"), (p.RegisterNumber, "Registernummer"),
                (p.Representatives, "Geschäftsführung") })
                BusinessRules.Text(text, 500, type);
        if (p.LegalForm == CompanyLegalForm.Other)
            BusinessRules.Text(p.Representatives, 2000, "Rechtsformbezogene Geschäftsbriefangaben");
        if (p.Iban.Length > 0)
        {
            // The IBAN is checked only when one is entered, after removing spaces and upper-casing
            // it.
            string iban = p.Iban.Replace(" ", "").ToUpperInvariant();
            if (iban.Length is < 15 or > 34 || !iban[..2].All(char.IsAsciiLetter) || !iban.Substring(2, 2).All(char.IsAsciiDigit) || !iban.All(char.IsAsciiLetterOrDigit))
                throw new DomainValidationException("IBAN prüfen.");
            int remainder = 0;
            // Mod-97 check: the first four characters move to the end, and each letter becomes two
            // digits ('A' is 65, minus 55 gives 10). The remainder is folded digit by digit to
            // avoid a huge number, and a valid IBAN leaves 1.
            foreach (char c in iban[4..] + iban[..4])
            {
                string value = char.IsAsciiDigit(c) ? c.ToString() : (c - 55).ToString(System.Globalization.CultureInfo.InvariantCulture);
                foreach (char d in value) remainder = (remainder * 10 + d - '0') % 97;
            }
            if (remainder != 1) throw new DomainValidationException("IBAN-Prüfziffer stimmt nicht.");
            BusinessRules.Text(p.AccountHolder, 240, "Kontoinhaber");
        }
    }

    public static void ValidateTiming(EuerTiming timing, DateOnly paid)
    {
        BusinessRules.Text(timing.Evidence, 1000, "Nachweis zur wirtschaftlichen Zugehörigkeit");
        if (!timing.Recurring || Math.Abs(timing.TargetYear - paid.Year) != 1 || timing.TargetYear is < 2000 or > 9997)
            throw new DomainValidationException("Jahresverschiebung nur für bestätigte regelmäßig wiederkehrende Zahlungen in das angrenzende Jahr.");
        // The window is centred on 1 January of the later year. For payment 2024-12-28 with target
        // 2025, it runs from 2024-12-22 to 2025-01-10, and the due date must fall in it too.
        var windowStart = new DateOnly(Math.Max(paid.Year, timing.TargetYear), 1, 1);
        var earliest = windowStart.AddDays(-10);
        var latest = windowStart.AddDays(9);
        if (paid < earliest || paid > latest || timing.DueDate < earliest || timing.DueDate > latest)
            throw new DomainValidationException("Zahlung und Fälligkeit müssen innerhalb des Zehn-Tage-Zeitraums um denselben Jahreswechsel liegen.");
    }

    // UN/ECE codes commonly used on German commercial invoices.
    public static string Unit(string unit) => unit.Trim().ToUpperInvariant() switch
    {
        "STÜCK" or "STK" or "STK." => "C62",
        "STD" or "STD." or "STUNDE" or "STUNDEN" => "HUR",
        "TAG" or "TAGE" => "DAY",
        "MONAT" or "MONATE" => "MON",
        "JAHR" => "ANN",
        "KG" => "KGM",
        "L" => "LTR",
        "M" => "MTR",
        "M²" => "MTK",
        "M³" => "MTQ",
        var value => value,
    };
}
