/*
 * Produces financial statements for one company. It validates the request, loads trial-balance
 * data from the source, rejects data belonging to another company, and passes the accounts and
 * postings to the calculator.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Reports;
namespace RenmeVik.Application.Reports;
public sealed class FinancialStatementsService
{
 private readonly ITrialBalanceSource source;
 public FinancialStatementsService(ITrialBalanceSource source){this.source=source;}
 public async Task<FinancialStatementsResult> GetAsync(Guid companyId,DateOnly?from=null,DateOnly?until=null,CancellationToken ct=default)
 {
  // The loader receives only the end date, and only the calculator receives the start date. A
  // company id mismatch throws before any calculation runs.
  TrialBalanceCalculator.ValidateRequest(companyId,from,until); var d=await source.LoadAsync(companyId,until,ct); if(d.CompanyId!=companyId)throw new DomainValidationException("Die Bilanz-/GuV-Daten gehören zu einem anderen Mandanten."); return FinancialStatementsCalculator.Calculate(companyId,from,until,d.Accounts,d.Postings);
 }
}
