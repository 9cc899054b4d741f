/*
 * Holds a company's fiscal year with an inclusive date range, rejecting empty IDs, a default start
 * date and an end before the start.
 */
namespace RenmeVik.Domain.Periods;

public sealed class FiscalYear
{
    public Guid Id { get; }
    public Guid CompanyId { get; }
    public DateOnly StartsOn { get; }
    public DateOnly EndsOn { get; }
    public bool IsClosed { get; }

    public FiscalYear(Guid id, Guid companyId, DateOnly startsOn, DateOnly endsOn, bool isClosed = false)
    {
        if (id == Guid.Empty || companyId == Guid.Empty)
            throw new DomainValidationException("Geschäftsjahr und Mandant benötigen gültige IDs.");
        // Equal start and end dates are allowed. A default end always fails here, because it can
        // only equal or precede a non-default start.
        if (startsOn == default || endsOn < startsOn)
            throw new DomainValidationException("Ungültiger Zeitraum für das Geschäftsjahr.");

        Id = id;
        CompanyId = companyId;
        StartsOn = startsOn;
        EndsOn = endsOn;
        IsClosed = isClosed;
    }
}
