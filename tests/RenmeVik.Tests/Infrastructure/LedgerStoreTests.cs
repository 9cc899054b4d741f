/*
 * Runs the workspace, booking, partner and invoice stores against a newly created plain ledger
 * file from LedgerFolder, with each service built over the same LocalLedgerDatabase the way the
 * programs build it. SetUpAsync seeds one company with a fiscal year, two monthly periods and
 * three accounts, and every test starts from that seed, writes through a service and reloads to
 * check what the file kept. Partner and invoice writes carry a version or revision read from an
 * earlier load, and several steps check that a stale one is refused, so the order of load and
 * write calls matters.
 */
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Partners;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Invoices;
using RenmeVik.Infrastructure.Partners;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.Tests.Infrastructure;

/// <summary>Each store family against a real ledger file, with the services built as the programs build them.</summary>
public class LedgerStoreTests : LedgerFolder
{

    /// <summary>A company with the year 2026, open periods January and February and the accounts bank, revenue and VAT.</summary>
    private static async Task<(WorkspaceService Workspace, Guid Company, Dictionary<string, Guid> Accounts, IReadOnlyList<PeriodInfo> Periods)> SetUpAsync(LocalLedgerDatabase database)
    {
        // Built over the same database as the test's later services, so everything seeded here is
        // visible to them.
        var workspace = new WorkspaceService(new SqliteWorkspaceStore(database));
        var company = (await workspace.CreateCompanyAsync("Muster GmbH")).Id;
        await workspace.AddFiscalYearAsync(company, new(2026, 1, 1), new(2026, 12, 31));
        // AddFiscalYearAsync hands back no year here, so the snapshot is reloaded to get it;
        // Assert.Single also fails if the seed ever produced more than one year.
        var year = Assert.Single((await workspace.LoadAsync(company)).Years);
        // Only January and February get periods, so the rest of the year has none; the overlap
        // check in the first test relies on the February period.
        await workspace.AddPeriodAsync(year, new(2026, 1, 1), new(2026, 1, 31));
        await workspace.AddPeriodAsync(year, new(2026, 2, 1), new(2026, 2, 28));
        await workspace.AddAccountAsync(company, "1200", "Bank", AccountType.Asset);
        await workspace.AddAccountAsync(company, "8400", "Erlöse 19 %", AccountType.Revenue);
        await workspace.AddAccountAsync(company, "1776", "Umsatzsteuer 19 %", AccountType.Liability);
        // Reloaded after the accounts are added so the dictionary maps each number to its stored
        // Id; ToDictionary would throw on a duplicate number, which the store refuses anyway.
        var snapshot = await workspace.LoadAsync(company);
        return (workspace, company, snapshot.Accounts.ToDictionary(x => x.Number, x => x.Id), snapshot.Periods);
    }

    [Fact]
    public async Task WorkspaceKeepsYearPeriodsAndAccountsReportsAClosedPeriodAndNamesConstraintFaults()
    {
        var session = await CreatePlainAsync();
        var (workspace, company, _, periods) = await SetUpAsync(session.Database);
        // periods[0] is January, which the month order asserted below confirms.
        await workspace.SetPeriodClosedAsync(company, periods[0].Id, true);

        var snapshot = await workspace.LoadAsync(company);
        // The accounts were added as 1200, 8400, 1776 but are expected back ordered by number.
        Assert.Equal(["1200", "1776", "8400"], snapshot.Accounts.Select(x => x.Number));
        Assert.Equal((new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31)), (snapshot.Years[0].StartsOn, snapshot.Years[0].EndsOn));
        Assert.Equal([(1, true), (2, false)], snapshot.Periods.Select(x => (x.StartsOn.Month, x.IsClosed)));

        // The file's constraints come back as the user's message.
        var duplicate = await Assert.ThrowsAsync<DomainValidationException>(() => workspace.AddAccountAsync(company, "1200", "Kasse", AccountType.Asset));
        // Adding 1200 a second time for the same company hits the file's unique constraint, which
        // comes back as this German message rather than a database error.
        Assert.Equal("Diese Kontonummer existiert für den Mandanten bereits.", duplicate.Message);
        // From mid-February to mid-March runs into the existing February period, so the store
        // rejects it even though the range stays inside the fiscal year.
        var overlap = await Assert.ThrowsAsync<DomainValidationException>(() => workspace.AddPeriodAsync(snapshot.Years[0], new(2026, 2, 15), new(2026, 3, 15)));
        Assert.Equal("Der Zeitraum überschneidet sich mit einem vorhandenen Geschäftsjahr oder einer Periode.", overlap.Message);
    }

    [Fact]
    public async Task PostedBookingIsReversedOnceAndAClosedPeriodTakesNoBooking()
    {
        var session = await CreatePlainAsync();
        var (workspace, company, accounts, periods) = await SetUpAsync(session.Database);
        var bookings = Bookings(session.Database);
        // A balanced cash sale: bank debit 119 equals revenue credit 100 plus VAT credit 19.
        JournalLine[] sale = [new(accounts["1200"], 119m, 0m), new(accounts["8400"], 0m, 100m), new(accounts["1776"], 0m, 19m)];
        var entry = await bookings.PostAsync(new(company, new(2026, 1, 10), "B-1", "Barverkauf", sale));
        // The reversal is dated in February, which is still open at this point.
        await bookings.ReverseAsync(entry.Id, new(2026, 2, 3), "S-1");

        // A second reversal of the same entry is refused, so each booking can be reversed only
        // once.
        await Assert.ThrowsAsync<DomainValidationException>(() => bookings.ReverseAsync(entry.Id, new(2026, 2, 4), "S-2"));
        // Closing February before the post below makes the period the only reason it fails, since
        // the same lines posted fine in January.
        await workspace.SetPeriodClosedAsync(company, periods[1].Id, true);
        await Assert.ThrowsAsync<DomainValidationException>(() => bookings.PostAsync(new(company, new(2026, 2, 10), "B-2", "Barverkauf", sale)));

        var journal = (await workspace.LoadAsync(company)).Journal;
        // The reversal S-1 is listed before the original B-1, and the original now has the status
        // Storniert; both total 119.
        Assert.Equal([("S-1", "Storno", 119m), ("B-1", "Storniert", 119m)], journal.Select(x => (x.DocumentNumber, x.Status, x.Total)));
        // The reversal mirrors the sale line by line, swapping debit and credit: bank credit 119,
        // revenue debit 100, VAT debit 19.
        Assert.Equal([("1200", 0m, 119m), ("8400", 100m, 0m), ("1776", 19m, 0m)], journal[0].Lines.Select(x => (x.AccountNumber, x.Debit, x.Credit)));
    }

    [Fact]
    public async Task CustomerGetsItsOwnPersonalAccountAndKeepsItsHistory()
    {
        var session = await CreatePlainAsync();
        var (_, company, _, _) = await SetUpAsync(session.Database);
        // The partner store is given the same actor string that LedgerFolder's journal store uses.
        var partners = new PartnerService(new SqlitePartnerStore(session.Database, Actor));
        var profile = new PartnerProfile("Kunde AG", city: "Berlin", vatId: "DE123456789");
        // The number is passed as "k-100" but is expected back as "K-100", so the store uppercases
        // partner numbers.
        var id = await partners.CreateAsync(company, "k-100", PartnerRole.Customer, profile);
        // Version 1 is the partner's version at creation; linking the account moves it to 2.
        await partners.CreateAccountAsync(company, id, 1, "10000", "Kunde AG");

        // Version 1 is stale after the link, and a second personal account is refused.
        await Assert.ThrowsAsync<DomainValidationException>(() => partners.UpdateAsync(company, id, 1, profile, false));
        // This call passes the current version 2, so the refusal comes from the
        // one-personal-account rule, not from staleness.
        await Assert.ThrowsAsync<DomainValidationException>(() => partners.CreateAccountAsync(company, id, 2, "10001", "Kunde AG 2"));

        var catalog = await partners.LoadAsync(company);
        var partner = Assert.Single(catalog.Partners);
        // After one link the partner is at version 2 and still active, and its profile equals the
        // record it was created with.
        Assert.Equal(("K-100", 2, true, profile), (partner.Number, partner.Version, partner.IsActive, partner.Profile));
        var account = Assert.Single(catalog.PersonalAccounts);
        // The customer's personal account is created as an asset account.
        Assert.Equal((id, "10000", AccountType.Asset), (account.PartnerId, account.Number, account.Type));
        // An account linked as a personal account is no longer offered among the accounts free to
        // link.
        Assert.DoesNotContain(catalog.AvailableAccounts, x => x.Id == account.AccountId);
        // History holds two events in order: creation, which carries no account, then the link,
        // which carries the new account's Id.
        Assert.Equal([("Created", null), ("AccountLinked", account.AccountId)], catalog.History.Select(x => (x.EventType, x.AccountId)));
    }

    [Fact]
    public async Task OutgoingInvoiceIsPaidInPartUndoneAndVoided()
    {
        var session = await CreatePlainAsync();
        var (_, company, accounts, _) = await SetUpAsync(session.Database);
        var partners = new PartnerService(new SqlitePartnerStore(session.Database, Actor));
        var customer = await partners.CreateAsync(company, "K-1", PartnerRole.Customer, new PartnerProfile("Kunde AG"));
        await partners.CreateAccountAsync(company, customer, 1, "10000", "Kunde AG");
        // The debtor is the customer's personal account; the sale and the payment below are posted
        // against it.
        var debtor = Assert.Single((await partners.LoadAsync(company)).PersonalAccounts).AccountId;
        var bookings = Bookings(session.Database);
        var sale = await bookings.PostAsync(new(company, new(2026, 1, 10), "AR-1", "Beratung", [new(debtor, 119m, 0m), new(accounts["8400"], 0m, 100m), new(accounts["1776"], 0m, 19m)]));
        // A partial payment: bank debit 50, debtor credit 50, leaving 69 of the 119 open.
        var payment = await bookings.PostAsync(new(company, new(2026, 1, 20), "BA-1", "Zahlung Kunde AG", [new(accounts["1200"], 50m, 0m), new(debtor, 0m, 50m)]));

        var invoices = new InvoiceService(new SqliteInvoiceStore(session.Database, Actor));
        // RegisterAsync needs the invoice catalog's current revision, so it is loaded first.
        var start = await invoices.LoadAsync(company);
        // The 2 is the customer's version after its account link, and sale.Id ties the invoice to
        // the posted sale; its single line gives 100 net with 19 tax.
        var id = await invoices.RegisterAsync(company, start.Revision, new InvoiceDraft(customer, 2, InvoiceKind.Outgoing, InvoiceNature.Invoice, "RE-2026-1",
            new(2026, 1, 10), new(2026, 1, 24), "Beratung Januar", "Geprüft", sale.Id, null, null, [new InvoiceLine("Beratung", 100m, 19m, TaxCategory.OutputVat, 1900, "19 % USt")]));
        var registered = await invoices.LoadAsync(company);
        // Pays 50 of the invoice against the payment journal and the bank account.
        var pay = new InvoiceAllocation(id, InvoiceAction.Payment, 50m, payment.Id, accounts["1200"], null, default, false, "Teilzahlung");
        await invoices.AllocateAsync(company, registered.Revision, pay);
        // A write based on an outdated load is refused.
        await Assert.ThrowsAsync<DomainValidationException>(() => invoices.AllocateAsync(company, registered.Revision, pay with { Amount = 1m }));

        // A fresh load is needed both to see the allocation and to get the revision for the undo
        // below.
        var paid = await invoices.LoadAsync(company);
        var invoice = Assert.Single(paid.Invoices);
        // Net, tax and gross come from the invoice line, 100 + 19 = 119, and the personal account
        // comes from the customer.
        Assert.Equal((debtor, 100m, 19m, 119m), (invoice.PersonalAccountId, invoice.Net, invoice.Tax, invoice.Gross));
        var item = InvoiceRules.Project(invoice, paid.Events, new(2026, 1, 31));
        // At month end 50 is paid and 119 - 50 = 69 remains; the due date given at registration
        // has passed by then, hence Überfällig.
        Assert.Equal((50m, 69m, "Überfällig"), (item.Paid, item.Remaining, item.Status));

        var allocation = paid.Events.Single(x => x.Action == InvoiceAction.Payment).Id;
        // The undo names the payment event by Id and is dated after the payment.
        await invoices.UndoAsync(company, paid.Revision, allocation, new(2026, 1, 25), "Fehlbuchung");
        var undone = await invoices.LoadAsync(company);
        // Undoing the allocation restores the full 119 as remaining.
        Assert.Equal(119m, InvoiceRules.Project(invoice, undone.Events, new(2026, 1, 31)).Remaining);
        await invoices.VoidAsync(company, undone.Revision, id, new(2026, 1, 26), "Doppelt erfasst");
        var voided = InvoiceRules.Project(invoice, (await invoices.LoadAsync(company)).Events, new(2026, 1, 31));
        // A voided invoice projects as voided with nothing remaining.
        Assert.Equal((true, 0m, "Erfassung aufgehoben"), (voided.Voided, voided.Remaining, voided.Status));
    }
}
