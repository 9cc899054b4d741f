/*
 * Checks how DatevBatch.Build turns one company's balanced journals into export rows. It does so
 * once with tax exported as separate rows and once with an automatic tax profile that folds net
 * and tax into one gross row. The fixtures share four accounts, March 2026 settings mapping each
 * account to a target number, and one 19 % rule from revenue to VAT. Journal helpers number lines
 * by list order, and reversals mirror an original by swapping sides, so each case varies one input
 * and expects Build to throw.
 */
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Datev;
using static RenmeVik.Tests.Check;

namespace RenmeVik.Tests.Domain;

public class DatevBatchTests
{
    private static readonly Guid Company = Guid.NewGuid();
    /// <summary>
    /// Only the debtor is built with the flag true, and only its mapping has five digits.
    /// </summary>
    private static readonly DatevAccount Debtor = new(Guid.NewGuid(), Company, "10000", "Meier GmbH", true);
    private static readonly DatevAccount Revenue = new(Guid.NewGuid(), Company, "8400", "Erlöse 19 %", false);
    private static readonly DatevAccount Vat = new(Guid.NewGuid(), Company, "1776", "Umsatzsteuer 19 %", false);
    private static readonly DatevAccount Bank = new(Guid.NewGuid(), Company, "1200", "Bank", false);
    private static readonly DatevAccount[] Accounts = [Debtor, Revenue, Vat, Bank];
    // With account length 4 the personal account gets five digits.
    private static readonly DatevSettings March = new(1001, 1, 4, new(2026, 1, 1), new(2026, 3, 1), new(2026, 3, 31), "Maerz 2026", true, "Zielkonten geprüft",
        [new(Debtor.Id, "10000"), new(Revenue.Id, "8400"), new(Vat.Id, "1776"), new(Bank.Id, "1200")]);
    /// <summary>
    /// The VAT account is listed for the automatic, and a rule valid for all of 2026 ties revenue
    /// to it under output VAT at 1900.
    /// </summary>
    private static readonly DatevTaxProfile Automatic = new(1, [Vat.Id], [new(Revenue.Id, Vat.Id, new(2026, 1, 1), new(2026, 12, 31), TaxCategory.OutputVat, 1900)]);

    /// <summary>
    /// All three days fall inside the March settings period.
    /// </summary>
    private static readonly DateOnly Day5 = new(2026, 3, 5), Day10 = new(2026, 3, 10), Day20 = new(2026, 3, 20);

    /// <summary>
    /// Positions are list indices starting at 0, which the reversal checks rely on.
    /// </summary>
    private static DatevJournal Journal(DateOnly date, string number, params (DatevAccount Account, decimal Debit, decimal Credit)[] lines) =>
        new(Guid.NewGuid(), Company, date, number, "Buchung " + number, null, [.. lines.Select((x, i) => new DatevLine(i, x.Account.Id, x.Debit, x.Credit))]);
    /// <summary>
    /// With the defaults the debtor is debited 119 = 100 + 19.
    /// </summary>
    private static DatevJournal Sale(DateOnly date, decimal net = 100m, decimal tax = 19m) => Journal(date, "AR-1", (Debtor, net + tax, 0m), (Revenue, 0m, net), (Vat, 0m, tax));
    /// <summary>
    /// Keeps the original's positions, swaps each line's sides and links back through ReversesId.
    /// </summary>
    private static DatevJournal Reversal(DatevJournal original, DateOnly date) =>
        original with { Id = Guid.NewGuid(), Date = date, Number = "ST-1", ReversesId = original.Id, Lines = [.. original.Lines.Select(x => x with { Debit = x.Credit, Credit = x.Debit })] };
    /// <summary>
    /// Projects rows to tuples so whole batches can be compared in order.
    /// </summary>
    private static IEnumerable<(int, int, decimal, string, string, bool)> Rows(IReadOnlyList<DatevRow> rows) =>
        rows.Select(x => (x.DebitPosition, x.CreditPosition, x.Amount, x.Account, x.CounterAccount, x.GeneralReversal));

    [Fact]
    public void SplitsOneToManyEntriesIntoRowsAndExportsReversalsFromTheOriginal()
    {
        var sale = Sale(Day5);
        var payment = Journal(Day10, "BK-1", (Bank, 119m, 0m), (Debtor, 0m, 119m));
        var february = Sale(new(2026, 2, 27));
        // The February sale is passed in but yields no row.
        var rows = DatevBatch.Build(Company, March, Accounts, [sale, payment, february, Reversal(sale, Day20)]);
        // The sale's single debit (position 0) pairs with each credit: 100 against position 1 and
        // 19 against position 2. Reversal rows repeat the original pairs with the general-reversal
        // flag instead of swapped accounts.
        Assert.Equal([(0, 1, 100m, "10000", "8400", false), (0, 2, 19m, "10000", "1776", false), (0, 1, 119m, "1200", "10000", false),
            (0, 1, 100m, "10000", "8400", true), (0, 2, 19m, "10000", "1776", true)], Rows(rows));
        // Row 3 is the first reversal row.
        Assert.Equal(sale.Id, rows[3].ReversesId);

        void Rejects(DatevSettings settings, params DatevJournal[] journal) => Fails(() => DatevBatch.Build(Company, settings, Accounts, journal));
        // Many debits against many credits have no unique pairing; a reversal must mirror its original.
        Rejects(March, Journal(Day5, "X-1", (Bank, 60m, 0m), (Revenue, 59m, 0m), (Debtor, 0m, 100m), (Vat, 0m, 19m)));
        var wrongReversal = Reversal(sale, Day20);
        // Sides still mirror, but revenue and VAT have traded positions, so the lines no longer
        // match the original by position.
        Rejects(March, sale, wrongReversal with { Lines = [wrongReversal.Lines[0], wrongReversal.Lines[2] with { Position = 1 }, wrongReversal.Lines[1] with { Position = 2 }] });
        // Alone, the February sale makes the batch fail, although alongside March journals it was
        // simply left out.
        Rejects(March, february);
        // This differs from a valid payment only by the space in its number.
        Rejects(March, Journal(Day5, "X 1", (Bank, 1m, 0m), (Debtor, 0m, 1m)));
        // Settings: the personal account needs five digits, every account a mapping, the period one month, and tax functions confirmed.
        Rejects(March with { Mappings = [.. March.Mappings.Select(x => x.AccountId == Debtor.Id ? x with { Target = "1000" } : x)] }, sale);
        // The error names the source account number that has no mapping.
        Assert.Contains("10000", Fails(() => DatevBatch.Build(Company, March with { Mappings = [.. March.Mappings.Where(x => x.AccountId != Debtor.Id)] }, Accounts, [sale])).Message);
        // An end of 30 April stretches the period beyond one month.
        Rejects(March with { Until = new(2026, 4, 30) }, sale);
        // Clearing the confirmation alone makes the otherwise valid sale fail.
        Rejects(March with { ManualTaxConfirmed = false }, sale);
    }

    [Fact]
    public void AutomaticTaxHandsOverGrossRowsOnlyWhenNetTaxAndRuleAgree()
    {
        var sale = Sale(Day5);
        var payment = Journal(Day10, "BK-1", (Bank, 119m, 0m), (Debtor, 0m, 119m));
        // With the profile, the sale and its reversal each become one gross row against revenue.
        var rows = DatevBatch.Build(Company, March, Accounts, [sale, payment, Reversal(sale, Day20)], Automatic);
        // The 19 of tax no longer appears as its own row.
        Assert.Equal([(0, 1, 119m, "10000", "8400", false), (0, 1, 119m, "1200", "10000", false), (0, 1, 119m, "10000", "8400", true)], Rows(rows));
        // The record carries the VAT target, the rate 1900 and the 19 taken from the folded tax
        // line.
        Assert.Equal(new DatevAutomaticTax(2, "1776", 1900, 19m), rows[0].AutomaticTax);
        // The payment touches no rule's revenue account, so it carries no automatic tax.
        Assert.Null(rows[1].AutomaticTax);

        void Rejects(DatevTaxProfile profile, params DatevJournal[] journal) => Fails(() => DatevBatch.Build(Company, March, Accounts, journal, profile));
        // 119.00 gross at 19 % means a net of exactly 100.00.
        Rejects(Automatic, Sale(Day5, 100.01m, 18.99m));
        // A tax line without its base, or split over more lines, cannot be handed to the automatic.
        Rejects(Automatic, Journal(Day5, "X-1", (Debtor, 19m, 0m), (Vat, 0m, 19m)));
        // The base is split 50 + 50, which matches 100 in sum but is still refused.
        Rejects(Automatic, Journal(Day5, "X-1", (Debtor, 119m, 0m), (Revenue, 0m, 50m), (Revenue, 0m, 50m), (Vat, 0m, 19m)));
        // A reversal needs the same rule still valid on its own date.
        Rejects(Automatic with { Rules = [Automatic.Rules[0] with { Until = new(2026, 3, 15) }] }, sale, Reversal(sale, Day20));
    }
}
