/*
 * Carries one company's accounts and trial-balance postings from the source to the calculator.
 */
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Reports;

namespace RenmeVik.Application.Reports;

public sealed record TrialBalanceData(
    Guid CompanyId,
    IReadOnlyList<Account> Accounts,
    IReadOnlyList<TrialBalancePosting> Postings);
