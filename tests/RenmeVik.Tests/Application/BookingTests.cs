/*
 * Checks booking rules in two ways: draft checks through WorkspaceService.ValidateDraft against a
 * fixed snapshot, and posting and reversal through BookingService over MemoryLedger. MemoryLedger
 * serves as account catalog, period gate and journal store at once, so what a post saves is what a
 * later reversal finds and checks for an earlier reversal.
 */
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Periods;

namespace RenmeVik.Tests.Application;

public class BookingTests
{
    private static readonly Guid Company = Guid.NewGuid();
    private static readonly Account Bank = new(Guid.NewGuid(), Company, "1200", "Bank", AccountType.Asset);
    private static readonly Account Rent = new(Guid.NewGuid(), Company, "4210", "Miete", AccountType.Expense);
    /// <summary>
    /// The false argument makes this account inactive: the draft test expects the inactive-account
    /// message for it.
    /// </summary>
    private static readonly Account Old = new(Guid.NewGuid(), Company, "4211", "Miete alt", AccountType.Expense, false);
    /// <summary>
    /// Same number range but a different company id, so it must fail as a foreign account.
    /// </summary>
    private static readonly Account Foreign = new(Guid.NewGuid(), Guid.NewGuid(), "4212", "Miete fremd", AccountType.Expense);

    /// <summary>
    /// Debits 100 to the expense account and credits the bank; a credit other than 100 makes the
    /// entry unbalanced.
    /// </summary>
    private static CreateBookingCommand Rent100(DateOnly date, Account expense, decimal credit = 100m, string number = "BK-1", Guid? document = null) =>
        new(Company, date, number, "Miete", [new JournalLine(expense.Id, 100m, 0m), new JournalLine(Bank.Id, 0m, credit)], document);

    [Fact]
    public void DraftNeedsBalancedLinesActiveOwnAccountsAndAnOpenPeriod()
    {
        var year = new FiscalYear(Guid.NewGuid(), Company, new(2026, 1, 1), new(2026, 12, 31));
        // Only the January period has both flags false, so it is the only one that accepts
        // bookings. April falls inside the fiscal year but has no period.
        var snapshot = new WorkspaceSnapshot([Bank, Rent, Old, Foreign], [year],
        [
            new(Guid.NewGuid(), year.Id, new(2026, 1, 1), new(2026, 1, 31), false, false),
            new(Guid.NewGuid(), year.Id, new(2026, 2, 1), new(2026, 2, 28), true, false),
            new(Guid.NewGuid(), year.Id, new(2026, 3, 1), new(2026, 3, 31), false, true)
        ], []);
        const string NoPeriod = "Für das Buchungsdatum fehlt eine offene Buchungsperiode oder das Geschäftsjahr ist gesperrt.", Inactive = "Bitte nur aktive Konten des gewählten Mandanten verwenden.";
        string Draft(int month, int day, Account expense, decimal credit = 100m, string number = "BK-1") => WorkspaceService.ValidateDraft(Rent100(new(2026, month, day), expense, credit, number), snapshot);
        // An empty string means the draft passed every check.
        Assert.Equal("", Draft(1, 31, Rent));
        Assert.Equal("Soll und Haben sind nicht ausgeglichen.", Draft(1, 31, Rent, 99.99m));
        Assert.Equal(Inactive, Draft(1, 31, Old));
        Assert.Equal(Inactive, Draft(1, 31, Foreign));
        Assert.Equal(NoPeriod, Draft(2, 1, Rent));
        Assert.Equal(NoPeriod, Draft(3, 15, Rent));
        Assert.Equal(NoPeriod, Draft(4, 1, Rent));
        // 101 characters is one over the limit for a document number.
        Assert.StartsWith("Belegnummer höchstens 100", Draft(1, 31, Rent, number: new string('1', 101)));
    }

    [Fact]
    public async Task PostAndReverseSaveOnlyWhenPeriodAndAccountsAllowAndReverseOnce()
    {
        // February is closed here, while March is open, unlike in the draft snapshot.
        var store = new MemoryLedger([Bank, Rent, Old, Foreign], open: date => date.Month != 2);
        var service = new BookingService(store, store, store);
        var posted = await service.PostAsync(Rent100(new(2026, 1, 15), Rent));
        Assert.Same(posted, Assert.Single(store.Saved));

        await Assert.ThrowsAsync<DomainValidationException>(() => service.PostAsync(Rent100(new(2026, 2, 15), Rent)));
        await Assert.ThrowsAsync<DomainValidationException>(() => service.PostAsync(Rent100(new(2026, 1, 15), Old)));
        // An empty document id is rejected even though the date and accounts are valid.
        await Assert.ThrowsAsync<DomainValidationException>(() => service.PostAsync(Rent100(new(2026, 1, 15), Rent, document: Guid.Empty)));
        // None of the three failed posts reached the store.
        Assert.Single(store.Saved);

        // No reversal into a locked period; then exactly one reversal.
        await Assert.ThrowsAsync<DomainValidationException>(() => service.ReverseAsync(posted.Id, new(2026, 2, 1), "ST-1"));
        var reversal = await service.ReverseAsync(posted.Id, new(2026, 3, 1), "ST-1");
        // The reversal swaps the sides, so the original 100 debit on rent becomes a 100 credit.
        Assert.Equal((posted.Id, 0m, 100m), (reversal.ReversesEntryId!.Value, reversal.Lines[0].Debit, reversal.Lines[0].Credit));
        // Fails because HasReversalAsync now finds the saved reversal.
        await Assert.ThrowsAsync<DomainValidationException>(() => service.ReverseAsync(posted.Id, new(2026, 3, 2), "ST-2"));
        Assert.Equal(2, store.Saved.Count);
    }

    private sealed class MemoryLedger(IReadOnlyList<Account> accounts, Func<DateOnly, bool> open) : IAccountCatalog, IBookingPeriodGate, IJournalStore
    {
        public List<JournalEntry> Saved { get; } = [];
        /// <summary>
        /// Returns inactive and foreign accounts too, so BookingService itself must reject them.
        /// </summary>
        public Task<IReadOnlyList<Account>> FindByIdsAsync(IEnumerable<Guid> ids, CancellationToken ct) => Task.FromResult<IReadOnlyList<Account>>(accounts.Where(x => ids.Contains(x.Id)).ToArray());
        public Task<bool> IsOpenAsync(Guid companyId, DateOnly day, CancellationToken ct) => Task.FromResult(open(day));
        public Task SavePostedAsync(JournalEntry entry, CancellationToken ct) { Saved.Add(entry); return Task.CompletedTask; }
        public Task<JournalEntry?> FindAsync(Guid entryId, CancellationToken ct) => Task.FromResult(Saved.SingleOrDefault(x => x.Id == entryId));
        public Task<bool> HasReversalAsync(Guid originalId, CancellationToken ct) => Task.FromResult(Saved.Any(x => x.ReversesEntryId == originalId));
    }
}
