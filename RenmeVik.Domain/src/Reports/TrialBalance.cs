/*
 * Builds a trial balance for one company: each account gets opening, period and closing debit and
 * credit amounts, plus a totals line. Calculate validates the request and sums postings per
 * account in whole cents. It places postings before From in the opening columns and those up to
 * Until in the period columns, then derives balances and rows sorted by account number.
 */
namespace RenmeVik.Domain.Reports;

using RenmeVik.Domain.Accounts;

public sealed record TrialBalanceRow(
    Guid AccountId,
    string Number,
    string Name,
    bool IsActive,
    TrialBalanceAmounts Amounts)
{
    /// <summary>
    /// True when any of the six amounts is non-zero, so an account whose period debit and credit
    /// cancel out still counts as having values.
    /// </summary>
    public bool HasValues =>
        Amounts.OpeningDebit != 0m ||
        Amounts.OpeningCredit != 0m ||
        Amounts.PeriodDebit != 0m ||
        Amounts.PeriodCredit != 0m ||
        Amounts.ClosingDebit != 0m ||
        Amounts.ClosingCredit != 0m;
}

public sealed record TrialBalanceResult(
    Guid CompanyId,
    DateOnly? From,
    DateOnly? Until,
    IReadOnlyList<TrialBalanceRow> Rows,
    TrialBalanceAmounts Totals);

public static class TrialBalanceCalculator
{
    public static void ValidateRequest(Guid companyId, DateOnly? from, DateOnly? until)
    {
        if (companyId == Guid.Empty)
            throw new DomainValidationException("Bitte einen Mandanten auswählen.");
        // A null bound compares unequal to default and stays open-ended; only an explicit
        // 0001-01-01 is rejected.
        if (from == default(DateOnly) || until == default(DateOnly))
            throw new DomainValidationException("Das Auswertungsdatum ist ungültig.");
        if (from.HasValue && until.HasValue && from > until)
            throw new DomainValidationException("Das Von-Datum darf nicht nach dem Bis-Datum liegen.");
    }

    public static TrialBalanceResult Calculate(
        Guid companyId,
        DateOnly? from,
        DateOnly? until,
        IEnumerable<Account> accounts,
        IEnumerable<TrialBalancePosting> postings)
    {
        ValidateRequest(companyId, from, until);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(postings);

        var accountRows = accounts.ToArray();
        if (accountRows.Any(x => x.CompanyId != companyId))
            throw new DomainValidationException("Die Auswertung enthält ein mandantenfremdes Konto.");
        // Creates one Cents accumulator per account ID. ToDictionary throws on duplicate account
        // IDs.
        var totals = accountRows.ToDictionary(x => x.Id, _ => new Cents());

        try
        {
            foreach (var posting in postings)
            {
                // Cents is a class, so the instance returned by TryGetValue is updated in place
                // inside the dictionary.
                if (posting.CompanyId != companyId || !totals.TryGetValue(posting.AccountId, out var total))
                    throw new DomainValidationException(
                        "Eine Auswertungszeile gehört nicht zum ausgewählten Mandanten oder Konto.");
                // Each posting must have exactly one positive side. This check runs before the
                // Until filter, so an invalid posting dated after Until still fails.
                if (posting.BookingDate == default ||
                    posting.Debit < 0 ||
                    posting.Credit < 0 ||
                    (posting.Debit == 0 && posting.Credit == 0) ||
                    (posting.Debit > 0 && posting.Credit > 0))
                    throw new DomainValidationException("Die Auswertung enthält eine ungültige Buchungszeile.");
                if (until is { } beforeOrAt && posting.BookingDate > beforeOrAt)
                    continue;
                var debit = ToCents(posting.Debit);
                var credit = ToCents(posting.Credit);
                if (from is { } startsAt && posting.BookingDate < startsAt)
                {
                    total.OpeningDebit += debit;
                    total.OpeningCredit += credit;
                }
                else
                {
                    total.PeriodDebit += debit;
                    total.PeriodCredit += credit;
                }
            }

            var rows = new List<TrialBalanceRow>();
            var sums = new decimal[6];
            // Ordinal sorting puts "10" before "9". The ID breaks ties between equal numbers,
            // which keeps the row order stable.
            foreach (var account in accountRows.OrderBy(x => x.Number, StringComparer.Ordinal).ThenBy(x => x.Id))
            {
                var total = totals[account.Id];
                // Example: 100.00 debit before From and 30.00 credit in the period give an opening
                // balance of 10000 cents (opening debit 100.00) and a closing balance of 7000
                // cents (closing debit 70.00). A negative balance goes to the credit column
                // instead.
                var openingBalance = total.OpeningDebit - total.OpeningCredit;
                var closingBalance = total.OpeningDebit + total.PeriodDebit -
                                     (total.OpeningCredit + total.PeriodCredit);
                var values = new[]
                {
                    Math.Max(openingBalance, 0m),
                    Math.Max(-openingBalance, 0m),
                    total.PeriodDebit,
                    total.PeriodCredit,
                    Math.Max(closingBalance, 0m),
                    Math.Max(-closingBalance, 0m)
                };
                // Totals add each row's one-sided balances, so the closing debit and credit totals
                // are not netted against each other.
                for (var i = 0; i < values.Length; i++) sums[i] += values[i];
                rows.Add(new TrialBalanceRow(account.Id, account.Number, account.Name, account.IsActive, ToAmounts(values)));
            }

            return new TrialBalanceResult(
                companyId,
                from,
                until,
                rows.AsReadOnly(),
                ToAmounts(sums));
        }
        catch (OverflowException)
        {
            // Turns overflow from ToCents' multiplication or from the running sums into a
            // DomainValidationException.
            throw new DomainValidationException(
                "Die Auswertungssumme ist zu groß, um sie centgenau als Decimal darzustellen.");
        }
    }

    private static decimal ToCents(decimal amount)
    {
        // Rejects amounts with more than two decimals, such as 1.005, which differs from its
        // rounded value 1.00.
        if (amount != decimal.Round(amount, 2))
            throw new DomainValidationException("Die Auswertung enthält einen nicht centgenauen Betrag.");
        var scaled = amount * 100m;
        if (scaled / 100m != amount) throw new DomainValidationException("Ein Auswertungsbetrag ist nicht verlustfrei darstellbar.");
        // Truncate drops the scale left by the multiplication, so 12.50 becomes 1250 rather than
        // 1250.00.
        return decimal.Truncate(scaled);
    }

    /// <summary>
    /// Divides the six cent sums back into currency amounts, in the order opening, period, closing,
    /// with debit before credit.
    /// </summary>
    private static TrialBalanceAmounts ToAmounts(decimal[] cents)
        => new(cents[0] / 100m, cents[1] / 100m, cents[2] / 100m, cents[3] / 100m, cents[4] / 100m, cents[5] / 100m);

    private sealed class Cents
    {
        public decimal OpeningDebit;
        public decimal OpeningCredit;
        public decimal PeriodDebit;
        public decimal PeriodCredit;
    }
}
