namespace RenmeVik.Application.Workspace;

public sealed record CompanyInfo(Guid Id, string Name);
public sealed record PeriodInfo(Guid Id, Guid FiscalYearId, DateOnly StartsOn, DateOnly EndsOn, bool IsClosed, bool YearClosed);
public sealed record JournalLineInfo(string AccountNumber, string AccountName, decimal Debit, decimal Credit);

public static class JournalSearch
{
    /// <summary>
    /// Both date bounds are inclusive and null is open. The text matches, ignoring case, the
    /// document number, the booking text or an account number or name of a line.
    /// </summary>
    public static IEnumerable<JournalInfo> Apply(IEnumerable<JournalInfo> entries, string? text, DateOnly? from, DateOnly? to)
    {
        var term = text?.Trim() ?? "";
        return entries.Where(x => (from is null || x.BookingDate >= from) && (to is null || x.BookingDate <= to)
            && (term.Length == 0 || Has(x.DocumentNumber, term) || Has(x.Description, term)
                || x.Lines.Any(l => Has(l.AccountNumber, term) || Has(l.AccountName, term))));
    }

    private static bool Has(string value, string term) => value.Contains(term, StringComparison.OrdinalIgnoreCase);
}
