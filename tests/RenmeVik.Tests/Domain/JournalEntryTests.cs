/*
 * Checks that JournalEntry.Create trims its texts, totals both sides and throws on entries that
 * are unbalanced, single-lined or not cent-exact. It also checks that Reverse builds a dated
 * mirror entry which itself cannot be reversed again.
 */
using RenmeVik.Domain.Bookings;
using static RenmeVik.Tests.Check;

namespace RenmeVik.Tests.Domain;

public class JournalEntryTests
{
    private static readonly Guid Company = Guid.NewGuid();
    private static readonly Guid Receivable = Guid.NewGuid(), Revenue = Guid.NewGuid(), Vat = Guid.NewGuid();

    [Fact]
    public void CreateAcceptsOnlyBalancedExactEntriesAndReverseSwapsSidesOnce()
    {
        var entry = JournalEntry.Create(Company, new(2026, 3, 1), " RE-1 ", " Beratung ", [new(Receivable, 119m, 0m), new(Revenue, 0m, 100m), new(Vat, 0m, 19m)]);
        // The padded number and description are stored trimmed.
        Assert.Equal(("RE-1", "Beratung", 119m, 119m), (entry.DocumentNumber, entry.Description, entry.TotalDebit, entry.TotalCredit));

        // The credits add up to 118.99 against a debit of 119.
        Fails(() => JournalEntry.Create(Company, new(2026, 3, 1), "RE-1", "Beratung", [new(Receivable, 119m, 0m), new(Revenue, 0m, 100m), new(Vat, 0m, 18.99m)]));
        // A single line cannot form an entry.
        Fails(() => JournalEntry.Create(Company, new(2026, 3, 1), "RE-1", "Beratung", [new(Receivable, 119m, 0m)]));
        // Each line has exactly one positive, cent-exact side.
        Fails(() => new JournalLine(Receivable, 10m, 10m));
        // 1.005 holds a fraction of a cent.
        Fails(() => new JournalLine(Receivable, 1.005m, 0m));
        // 10^27 + 0.01 cannot be held exactly by decimal; the lost cent must not let an unbalanced entry pass.
        Fails(() => JournalEntry.Create(Company, new(2026, 3, 1), "RE-1", "Groß",
            [new(Receivable, 1_000_000_000_000_000_000_000_000_000m, 0m), new(Receivable, 0.01m, 0m), new(Revenue, 0m, 1_000_000_000_000_000_000_000_000_000m)]));

        var reversal = JournalEntry.Reverse(entry, new(2026, 3, 5), "ST-1");
        // The reversal refers to the original, takes the date it is given and names the original
        // number in its description.
        Assert.Equal((entry.Id, "Storno zu RE-1", new DateOnly(2026, 3, 5)), (reversal.ReversesEntryId!.Value, reversal.Description, reversal.BookingDate));
        // Every line keeps its account and order and swaps debit with credit.
        Assert.Equal([(Receivable, 0m, 119m), (Revenue, 100m, 0m), (Vat, 19m, 0m)], reversal.Lines.Select(x => (x.AccountId, x.Debit, x.Credit)));
        // Reversing a reversal is refused.
        Fails(() => JournalEntry.Reverse(reversal, new(2026, 3, 6), "ST-2"));
    }
}
