/*
 * Carries the five statement sections and derived totals; Difference of zero means assets equal
 * total passives.
 */
using RenmeVik.Domain.Accounts;

namespace RenmeVik.Domain.Reports;

public sealed record FinancialStatementsResult(
    Guid CompanyId,
    DateOnly? From,
    DateOnly? Until,
    StatementSection Assets,
    StatementSection Liabilities,
    StatementSection Equity,
    StatementSection Revenue,
    StatementSection Expenses,
    // Ergebnis der Erfolgskonten vor Beginn des gewählten Zeitraums.
    decimal PriorResult,
    decimal PeriodResult,
    decimal TotalPassives,
    decimal Difference)
{
    public bool IsBalanced => Difference == 0;

    /// <summary>
    /// Flags any single account shown with a negative amount, such as an asset in credit.
    /// </summary>
    public bool HasNegativeAmounts => new[] { Assets, Liabilities, Equity, Revenue, Expenses }.Any(section => section.Accounts.Any(account => account.Amount < 0));
}
