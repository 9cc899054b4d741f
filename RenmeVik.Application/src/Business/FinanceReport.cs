/*
 * Records for a finance report: monthly figures plus receivable, payable and due payable totals.
 */
using System.Collections.Generic;

namespace RenmeVik.Application.Business;

public sealed record FinanceMonth(
    int Month,
    decimal Receipts,
    decimal Payments,
    decimal Revenue,
    decimal Expense)
{
    /// <summary>
    /// Uses only Revenue and Expense, so 500 revenue and 300 expense give 200.
    /// </summary>
    public decimal Result => Revenue - Expense;
}

public sealed record FinanceReport(
    IReadOnlyList<FinanceMonth> Months,
    decimal Receivables,
    decimal Payables,
    decimal DuePayables);
