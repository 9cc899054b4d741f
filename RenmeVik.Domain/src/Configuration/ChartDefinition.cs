/*
 * Validates configuration records when they are built, so a chart of accounts, its account rows
 * and a taxation-method period exist only in checked, normalized form. Each text field goes
 * through ConfigurationText.Required, which trims it and enforces a length limit. Every failure
 * raises a DomainValidationException with a German message. ChartDefinition stores trimmed copies
 * of its accounts rather than the caller's rows, then rejects duplicate numbers.
 */
using RenmeVik.Domain.Accounts;

namespace RenmeVik.Domain.Configuration;

public sealed record ChartAccount(string Number, string Name, AccountType Type);

public sealed class ChartDefinition
{
    public string Name { get; }
    public string Edition { get; }
    public string Source { get; }
    public string UsageNote { get; }
    public IReadOnlyList<ChartAccount> Accounts { get; }

    public ChartDefinition(string name, string edition, string source, string usageNote,
        IEnumerable<ChartAccount> accounts)
    {
        Name = ConfigurationText.Required(name, 240, "Planname");
        Edition = ConfigurationText.Required(edition, 100, "Planversion");
        Source = ConfigurationText.Required(source, 1000, "Quelle");
        UsageNote = ConfigurationText.Required(usageNote, 1000, "Nutzungsnachweis");
        // The input is enumerated once into an array, and a null list is rejected before the count
        // check.
        var values = accounts?.ToArray() ?? throw new DomainValidationException("Kontenliste fehlt.");
        if (values.Length is < 1 or > 10_000) throw new DomainValidationException("Ein Plan benötigt 1 bis 10.000 Konten.");
        Accounts = Array.AsReadOnly(values.Select(x =>
        {
            if (x is null) throw new DomainValidationException("Ungültige Kontenzeile.");
            var number = ConfigurationText.Required(x.Number, 20, "Kontonummer");
            var text = ConfigurationText.Required(x.Name, 240, "Kontobezeichnung");
            if (!Enum.IsDefined(x.Type)) throw new DomainValidationException("Ungültiger Kontotyp im Plan.");
            // The with-expression yields a trimmed copy, so the stored row can differ from the
            // caller's instance.
            return x with { Number = number, Name = text };
        }).ToArray());
        // This runs after trimming, so " 4400" and "4400" count as duplicates. The comparison is
        // ordinal and therefore case-sensitive.
        if (Accounts.Select(x => x.Number).Distinct(StringComparer.Ordinal).Count() != Accounts.Count)
            throw new DomainValidationException("Der Plan enthält doppelte Kontonummern.");
    }
}

internal static class ConfigurationText
{
    public static string Required(string? value, int max, string field)
    {
        // Null becomes empty and is rejected like blank input; the length limit applies to the
        // trimmed text.
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length == 0 || normalized.Length > max || normalized.Any(char.IsControl))
            throw new DomainValidationException($"{field}: 1 bis {max} Zeichen ohne Steuerzeichen erforderlich.");
        return normalized;
    }

    public static string Code(string? value)
    {
        // Letters are uppercased before the character check, so "ab-1" is stored as "AB-1".
        var normalized = Required(value, 20, "Steuerschlüssel").ToUpperInvariant();
        if (normalized.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
            throw new DomainValidationException("Steuerschlüssel: nur ASCII-Buchstaben/Ziffern, Punkt, Unterstrich und Bindestrich.");
        return normalized;
    }

    public static void Dates(DateOnly start, DateOnly end)
    {
        // Both bounds are inclusive, so a start equal to the end is a valid one-day period, while
        // a default start date is refused.
        if (start == default || end < start) throw new DomainValidationException("Ein gültiger inklusiver Zeitraum von/bis ist erforderlich.");
    }
}

public sealed record TaxPolicyPeriod
{
    public DateOnly From { get; }
    public DateOnly Until { get; }
    public TaxationMethod Method { get; }
    public string Evidence { get; }

    public TaxPolicyPeriod(DateOnly from, DateOnly until, TaxationMethod method, string evidence)
    {
        ConfigurationText.Dates(from, until);
        if (!Enum.IsDefined(method)) throw new DomainValidationException("Soll oder Ist ausdrücklich auswählen.");
        From = from;
        Until = until;
        Method = method;
        Evidence = ConfigurationText.Required(evidence, 1000, "Nachweis der Versteuerungsart");
    }
}
