/*
 * Produces a trial balance for one company: it checks the request, loads data up to the end date,
 * confirms the data belongs to that company, then calculates.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Reports;

namespace RenmeVik.Application.Reports;

public sealed class TrialBalanceService(ITrialBalanceSource source)
{
    public async Task<TrialBalanceResult> GetAsync(
        Guid companyId,
        DateOnly? from = null,
        DateOnly? until = null,
        CancellationToken ct = default)
    {
        TrialBalanceCalculator.ValidateRequest(companyId, from, until);
        var data = await source.LoadAsync(companyId, until, ct);
        // Stops data the source returned for another company from flowing into this company's
        // result.
        if (data.CompanyId != companyId)
            throw new DomainValidationException("Die Auswertungsdaten gehören zu einem anderen Mandanten.");
        return TrialBalanceCalculator.Calculate(
            companyId, from, until, data.Accounts, data.Postings);
    }
}
