/*
 * Loads trial balance data for a company, optionally up to a date.
 */
namespace RenmeVik.Application.Reports;

public interface ITrialBalanceSource
{
    Task<TrialBalanceData> LoadAsync(Guid companyId,DateOnly? until,CancellationToken ct);
}
