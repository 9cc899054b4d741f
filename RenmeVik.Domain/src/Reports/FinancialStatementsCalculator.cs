/*
 * Builds balance sheet and income statement figures from a trial balance computed by
 * TrialBalanceCalculator over the given accounts and postings. Each row is classified by its
 * account's type and summed per type in cents. Asset, liability and equity accounts use the
 * closing balance, while revenue and expense accounts use only the period movement. The opening
 * balances of revenue and expense accounts form a prior result, which joins the period result on
 * the equity-and-liabilities side. Difference is assets minus that side, and any decimal overflow
 * is reported as a DomainValidationException.
 */
using RenmeVik.Domain.Accounts;

namespace RenmeVik.Domain.Reports;

public static class FinancialStatementsCalculator
{
    public static FinancialStatementsResult Calculate(Guid companyId, DateOnly? from, DateOnly? until, IEnumerable<Account> accounts, IEnumerable<TrialBalancePosting> postings)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        var accountList = accounts.ToArray();
        var trialBalance = TrialBalanceCalculator.Calculate(companyId, from, until, accountList, postings);
        // ToDictionary throws if two accounts share an Id, and the indexer below throws for a row
        // whose account is not in accounts.
        var byId = accountList.ToDictionary(x => x.Id, x => x.Type);
        // Every enum value gets an entry up front, so Section can read any type even when no row
        // has it.
        var groups = Enum.GetValues<AccountType>().ToDictionary(x => x, _ => new List<StatementAccount>());
        var totals = Enum.GetValues<AccountType>().ToDictionary(x => x, _ => 0m);
        var priorResultCents = 0m;
        try
        {
            foreach (var row in trialBalance.Rows)
            {
                var type = byId[row.AccountId];
                var cumulativeCents = row.Amounts.ClosingDebit * 100 - row.Amounts.ClosingCredit * 100;
                var periodCents = row.Amounts.PeriodDebit * 100 - row.Amounts.PeriodCredit * 100;
                // Signs make each figure positive on its natural side: closing debit 150 and
                // credit 50 on an asset gives 10000 cents (100.00); closing credit 200 on a
                // liability gives 20000 cents; period credit 80 on revenue gives 8000 cents.
                var effective = type switch { AccountType.Asset => cumulativeCents, AccountType.Liability or AccountType.Equity => -cumulativeCents, AccountType.Revenue => -periodCents, AccountType.Expense => periodCents, _ => throw new DomainValidationException("Ein Konto hat keine gültige Auswertungszuordnung.") };
                totals[type] += effective;
                groups[type].Add(new StatementAccount(row.AccountId, row.Number, row.Name, row.IsActive, effective / 100m));
                if (type is AccountType.Revenue or AccountType.Expense)
                    priorResultCents += row.Amounts.OpeningCredit * 100 - row.Amounts.OpeningDebit * 100;
            }
            var periodResultCents = totals[AccountType.Revenue] - totals[AccountType.Expense];
            var totalEquityAndLiabilitiesCents = totals[AccountType.Liability] + totals[AccountType.Equity] + priorResultCents + periodResultCents;
            var differenceCents = totals[AccountType.Asset] - totalEquityAndLiabilitiesCents;
            return new FinancialStatementsResult(companyId, from, until, Section(AccountType.Asset),
                Section(AccountType.Liability), Section(AccountType.Equity), Section(AccountType.Revenue), Section(AccountType.Expense),
                priorResultCents / 100m, periodResultCents / 100m, totalEquityAndLiabilitiesCents / 100m, differenceCents / 100m);

            StatementSection Section(AccountType type) => new(groups[type].AsReadOnly(), totals[type] / 100m);
        }
        catch (OverflowException)
        {
            // Decimal arithmetic throws OverflowException on overflow, including in the times-100
            // products and the running totals.
            throw new DomainValidationException("Die Bilanz-/GuV-Summe ist zu groß, um sie centgenau als Decimal darzustellen.");
        }
    }
}
