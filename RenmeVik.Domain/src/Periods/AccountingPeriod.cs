/*
 * Describes a period inside a fiscal year. The company and fiscal-year IDs are taken from the
 * given FiscalYear, so they cannot disagree with it.
 */
namespace RenmeVik.Domain.Periods;

public sealed class AccountingPeriod
{
    public Guid Id { get; }
    public Guid CompanyId { get; }
    public Guid FiscalYearId { get; }
    public DateOnly StartsOn { get; }
    public DateOnly EndsOn { get; }
    public bool IsClosed { get; }

    public AccountingPeriod(
        Guid id,
        FiscalYear fiscalYear,
        DateOnly startsOn,
        DateOnly endsOn,
        bool isClosed = false)
    {
        ArgumentNullException.ThrowIfNull(fiscalYear);
        if (id == Guid.Empty)
            throw new DomainValidationException("Die Perioden-ID fehlt.");
        // The DateOnly default 0001-01-01 counts as a missing start. A one-day period with equal
        // dates passes, and both ends must lie within the fiscal year's inclusive bounds.
        if (startsOn == default || endsOn < startsOn || startsOn < fiscalYear.StartsOn || endsOn > fiscalYear.EndsOn)
            throw new DomainValidationException("Die Periode muss innerhalb des Geschäftsjahres liegen.");

        Id = id;
        CompanyId = fiscalYear.CompanyId;
        FiscalYearId = fiscalYear.Id;
        StartsOn = startsOn;
        EndsOn = endsOn;
        IsClosed = isClosed;
    }
}
