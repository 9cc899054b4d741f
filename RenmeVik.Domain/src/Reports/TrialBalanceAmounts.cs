/*
 * One account's opening, period and closing debit/credit sums; balanced only when every pair
 * matches.
 */
namespace RenmeVik.Domain.Reports;

public sealed record TrialBalanceAmounts(decimal OpeningDebit, decimal OpeningCredit, decimal PeriodDebit, decimal PeriodCredit, decimal ClosingDebit, decimal ClosingCredit)
{
    public bool IsBalanced => OpeningDebit == OpeningCredit && PeriodDebit == PeriodCredit && ClosingDebit == ClosingCredit;
}
