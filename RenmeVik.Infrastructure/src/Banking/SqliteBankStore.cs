/*
 * Stores bank statement imports per company in SQLite, matches their movements to journal bookings
 * and invoice payments, and records undos of those matches. Every public operation runs inside
 * TransactionAsync on a fresh context. Each one reloads the company's whole catalog with
 * ReadAsync, then uses Revision to compare the reloaded state with the revisions the caller last
 * saw, so changes made concurrently are rejected instead of overwritten. Matches and undos are
 * only ever appended as rows, never edited, and each one raises the EventCount of the affected
 * bank entry. Invoice side effects are written through the invoice and business stores on the same
 * context, so they share the transaction.
 */
using System.Security.Cryptography;
using RenmeVik.Application.Banking;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Invoices;
using RenmeVik.Infrastructure.Invoices;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace RenmeVik.Infrastructure.Banking;

/// <summary>
/// Implements IBankStore on top of LedgerDbContext, mapping between the persistence rows and the
/// domain records.
/// </summary>
public sealed class SqliteBankStore : IBankStore
{
    /// <summary>
    /// Creates one context per transaction; it is also handed to the invoice and business stores
    /// that this class instantiates.
    /// </summary>
    private readonly IDbContextFactory<LedgerDbContext> factory;
    /// <summary>
    /// Recorded as Actor on every import, match and invoice event written here.
    /// </summary>
    private readonly string actor;
    /// <summary>
    /// Source of every TimestampUtc written; it defaults to the system clock when none is injected.
    /// </summary>
    private readonly TimeProvider clock;
    private readonly LocalBankParser parser = new();

    public SqliteBankStore(IDbContextFactory<LedgerDbContext> factory, string actor, TimeProvider? clock = null)
    {
        // The actor is checked with BankRules.Text against a limit of 200 before the store can be
        // used.
        BankRules.Text(actor, 200, true);
        this.factory = factory;
        this.actor = actor;
        this.clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Runs as a deferred read transaction, so all queries in ReadAsync see one consistent
    /// snapshot.
    /// </summary>
    public Task<BankCatalog> LoadAsync(Guid company, CancellationToken ct) => TransactionAsync(false, db => ReadAsync(db, company, ct), ct);

    public Task<Guid> ImportAsync(BankPreview preview, CancellationToken ct) => TransactionAsync(true, async db =>
    {
        BankCatalog data = await ReadAsync(db, preview.CompanyId, ct);
        // A preview built against an older catalog is rejected before any parsing or writing
        // happens.
        Revision(data, preview.Revision);
        BankStatement statement = parser.Parse(preview.FileName, preview.Content);
        // The hash is recomputed from the submitted bytes, so content changed after the preview
        // was shown fails here.
        if (Hash(preview.Content) != preview.Sha256) throw new DomainValidationException("Bankvorschau wurde verändert. Datei neu prüfen.");
        Account? bank = data.Invoices.Accounts.SingleOrDefault(x => x.Id == preview.AccountId);
        RequireBank(data, bank);
        // The && checks bind tighter than ||. An import is refused if a stored import ties this
        // external account to another ledger account, or ties this ledger account to another
        // external account, which keeps the pairing one-to-one.
        if (data.Imports.Any(x => x.ExternalAccount == statement.ExternalAccount && x.AccountId != preview.AccountId || x.AccountId == preview.AccountId && x.ExternalAccount != statement.ExternalAccount))
            throw new DomainValidationException("Kontokennung und Journalbankkonto sind bereits anders verbunden. Keine stille Umzuordnung.");
        // Holds each not-yet-stored movement together with its index in the statement, which is
        // persisted as Position.
        List<(int Position, BankMovement Movement)> missing = [];
        for (int i = 0; i < statement.Movements.Count; i++)
        {
            BankMovement movement = statement.Movements[i];
            // Deduplication is keyed on external account plus reference. Example: with three
            // movements where the second is already stored with identical content, missing ends up
            // holding positions 0 and 2.
            BankEntry? old = data.Entries.SingleOrDefault(x => x.ExternalAccount == statement.ExternalAccount && x.Movement.Reference == movement.Reference);
            if (old is null) missing.Add((i, movement));
            else if (old.AccountId != preview.AccountId || old.Movement != movement) throw new DomainValidationException("Bereits gespeicherte Bankreferenz mit widersprüchlichem Inhalt. Keine Übernahme.");
        }
        // Re-importing a file whose movements are all known already is an error, not a silent
        // no-op.
        if (missing.Count == 0) throw new DomainValidationException("Alle Bankumsätze sind bereits vorhanden. Keine zusätzliche Übernahme.");
        Guid id = Guid.NewGuid();
        db.BankImports.Add(new()
        {
            Id = id,
            CompanyId = preview.CompanyId,
            AccountId = preview.AccountId,
            ExternalAccount = statement.ExternalAccount,
            FileName = preview.FileName,
            Content = [.. preview.Content],
            Sha256 = Hash(preview.Content),
            NewCount = missing.Count,
            TimestampUtc = clock.GetUtcNow().UtcDateTime,
            Actor = actor
        });
        // The import row is saved first so that it exists before the entries that reference it
        // through ImportId.
        await db.SaveChangesAsync(ct);
        foreach ((int position, BankMovement movement) in missing)
            db.BankEntries.Add(new()
            {
                Id = Guid.NewGuid(),
                CompanyId = preview.CompanyId,
                AccountId = preview.AccountId,
                ImportId = id,
                ExternalAccount = statement.ExternalAccount,
                Position = position,
                Reference = movement.Reference,
                BookingDate = movement.BookingDate,
                ValueDate = movement.ValueDate,
                AmountCents = MoneyCents.FromDecimal(movement.Amount),
                Name = movement.Name,
                CounterAccount = movement.CounterAccount,
                Purpose = movement.Purpose,
                EndToEnd = movement.EndToEnd,
                Reversal = movement.Reversal
            });
        await db.SaveChangesAsync(ct);
        return id;
    }, ct);

    /// <summary>
    /// Needs both the bank revision and the invoice revision to be current, because a match can add
    /// an invoice payment.
    /// </summary>
    public async Task MatchAsync(Guid company, long revision, long invoiceRevision, BankMatchCommand command, CancellationToken ct)
    {
        await TransactionAsync(true, async db =>
        {
            BankCatalog data = await ReadAsync(db, company, ct);
            Revision(data, revision, invoiceRevision);
            BankEntry entry = data.Entries.SingleOrDefault(x => x.Id == command.EntryId) ?? throw new DomainValidationException("Bankumsatz fehlt oder gehört einem anderen Mandanten.");
            // Uses Single, so an entry whose account is missing from the catalog throws instead of
            // being rejected with a message.
            Account bank = data.Invoices.Accounts.Single(x => x.Id == entry.AccountId);
            RequireBank(data, bank);
            InvoiceJournal journal = data.Invoices.Journal.SingleOrDefault(x => x.Journal.Id == command.JournalId)?.Journal ?? throw new DomainValidationException("Journalbuchung fehlt.");
            // Passing DateOnly.MaxValue takes the invoice events that are active with no date
            // cutoff.
            IReadOnlyList<InvoiceEvent> active = InvoiceRules.Active(data.Invoices.Events, DateOnly.MaxValue);
            BankRules.ValidateMatch(company, entry.Id, entry.Movement, bank, journal, command.Amount, command.Note, data.History, active, command.ExistingPaymentId);
            Guid? paymentId = command.ExistingPaymentId;
            // A match either creates a new payment on an invoice or points to an existing one;
            // supplying both is refused.
            if (command.InvoiceId is not null)
            {
                if (command.ExistingPaymentId is not null) throw new DomainValidationException("Neue OP-Zahlung oder vorhandene Zahlung wählen.");
                Guid invoice = command.InvoiceId.Value;
                SqliteInvoiceStore store = new(factory, actor, clock);
                // The allocation is written through the invoice store on this same context, so it
                // commits or rolls back together with the match.
                paymentId = await store.AppendAllocationAsync(db, data.Invoices, new(invoice, InvoiceAction.Payment, command.Amount, journal.Id, bank.Id, null, journal.Date, false, command.Note), ct);
            }
            db.BankMatches.Add(new()
            {
                Id = Guid.NewGuid(),
                CompanyId = company,
                EntryId = entry.Id,
                AccountId = bank.Id,
                AmountCents = MoneyCents.FromDecimal(command.Amount),
                JournalId = journal.Id,
                PaymentId = paymentId,
                CreatedPayment = command.InvoiceId is not null,
                Date = journal.Date,
                InvoiceRevision = data.Invoices.Revision,
                Note = command.Note.Trim(),
                TimestampUtc = clock.GetUtcNow().UtcDateTime,
                Actor = actor
            });
            await db.SaveChangesAsync(ct);
            // The entry counter is raised only after the match row has been saved.
            await AdvanceEntryAsync(db, entry.Id, ct);
            return true;
        }, ct);
    }

    /// <summary>
    /// An undo is appended as a new match row that points to the original through ReversesId;
    /// nothing is deleted.
    /// </summary>
    public async Task UndoAsync(Guid company, long revision, long invoiceRevision, Guid matchId, DateOnly date, string note, CancellationToken ct) =>
        await TransactionAsync<bool>(true, async db =>
        {
            BankCatalog data = await ReadAsync(db, company, ct);
            Revision(data, revision, invoiceRevision);
            BankRules.Text(note, 1000, true);
            IReadOnlyList<BankMatch> active = BankRules.Active(data.History);
            BankMatch match = active.SingleOrDefault(x => x.Id == matchId) ?? throw new DomainValidationException("Nur einen aktiven Bankabgleich desselben Mandanten aufheben.");
            // The undo date may not precede the match date, nor any history row for the same
            // movement. For example, a later match on that movement dated after the requested date
            // blocks the undo.
            if (date < match.Date || data.History.Where(x => x.MovementId == match.MovementId).Any(x => x.Date > date)) throw new DomainValidationException("Aufhebungsdatum liegt vor dem letzten Bankabgleich.");
            InvoiceEvent? payment = null;
            Invoice? invoice = null;
            // Only payments created by the match are reversed; existing payments that were only
            // linked are left untouched.
            if (match.CreatedPayment)
            {
                payment = data.Invoices.Events.Single(x => x.Id == match.PaymentId);
                invoice = data.Invoices.Invoices.Single(x => x.Id == payment.InvoiceId);
                InvoiceRules.ValidateUndo(payment, invoice, data.Invoices.Invoices, data.Invoices.Events, date, note);
            }
            db.BankMatches.Add(new()
            {
                Id = Guid.NewGuid(),
                CompanyId = company,
                EntryId = match.MovementId,
                AccountId = match.AccountId,
                Undo = true,
                ReversesId = match.Id,
                Date = date,
                InvoiceRevision = data.Invoices.Revision,
                Note = note.Trim(),
                TimestampUtc = clock.GetUtcNow().UtcDateTime,
                Actor = actor
            });
            await db.SaveChangesAsync(ct);
            await AdvanceEntryAsync(db, match.MovementId, ct);
            if (payment is not null)
            {
                db.InvoiceEvents.Add(new()
                {
                    Id = Guid.NewGuid(),
                    CompanyId = company,
                    InvoiceId = invoice!.Id,
                    Version = data.Invoices.Events.Count(x => x.InvoiceId == invoice.Id) + 1,
                    Action = (int)InvoiceAction.Undo,
                    EffectiveDate = date,
                    ReversesEventId = payment.Id,
                    Note = note.Trim(),
                    TimestampUtc = clock.GetUtcNow().UtcDateTime,
                    Actor = actor
                });
                await db.SaveChangesAsync(ct);
            }
            // Runs after the undo event is saved, so the business store reads the reversal within
            // the same transaction.
            if (payment is not null) await new Business.SqliteBusinessStore(factory, actor, clock).SyncAdvanceAsync(db, company, invoice!.Id, date, ct);
            return true;
        }, ct);

    /// <summary>
    /// Reads everything untracked. Every call re-parses each stored import from its raw content.
    /// </summary>
    internal static async Task<BankCatalog> ReadAsync(LedgerDbContext db, Guid company, CancellationToken ct)
    {
        InvoiceCatalog invoices = await SqliteInvoiceStore.ReadAsync(db, company, ct);
        BankImportRow[] imports = await db.BankImports.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.TimestampUtc).ThenBy(x => x.Id).ToArrayAsync(ct);
        BankEntryRow[] entries = await db.BankEntries.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.BookingDate).ThenBy(x => x.Id).ToArrayAsync(ct);
        BankMatchRow[] history = await db.BankMatches.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Sequence).ToArrayAsync(ct);
        return new(
            checked((history.LastOrDefault()?.Sequence ?? 0) + imports.Length),
            [.. imports.Select(x => new BankImport(x.Id, x.AccountId, x.ExternalAccount, x.FileName, x.Sha256, x.TimestampUtc, x.Actor, new LocalBankParser().Parse(x.FileName, x.Content), LocalBankParser.SourceText(x.FileName, x.Content)))],
            [.. entries.Select(ReadEntry)],
            [.. history.Select(ReadMatch)],
            invoices);
    }

    internal static BankEntry ReadEntry(BankEntryRow x) => new(x.Id, x.ImportId, x.AccountId, x.ExternalAccount, x.Position, new(x.Reference, x.BookingDate, x.ValueDate, MoneyCents.ToDecimal(x.AmountCents), x.Name, x.CounterAccount, x.Purpose, x.EndToEnd, x.Reversal));
    internal static BankMatch ReadMatch(BankMatchRow x) => new(x.Sequence, x.Id, x.CompanyId, x.EntryId, x.AccountId, x.Undo, MoneyCents.ToDecimal(x.AmountCents), x.JournalId, x.PaymentId, x.CreatedPayment, x.ReversesId, x.Date, x.InvoiceRevision, x.Note, x.TimestampUtc, x.Actor);
    /// <summary>
    /// Produces uppercase hex, which is the format preview.Sha256 must use for the comparison in
    /// ImportAsync to succeed.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Loads the row tracked so the incremented counter is written by the following save.
    /// </summary>
    private static async Task AdvanceEntryAsync(LedgerDbContext db, Guid entry, CancellationToken ct)
    {
        BankEntryRow row = await db.BankEntries.SingleAsync(x => x.Id == entry, ct);
        row.EventCount = checked(row.EventCount + 1);
        await db.SaveChangesAsync(ct);
    }
    private static void RequireBank(BankCatalog data, Account? bank)
    {
        // Accepts only an active asset account that is not used as any partner's personal account.
        if (bank is null || !bank.IsActive || bank.Type != AccountType.Asset || data.Invoices.Partners.PersonalAccounts.Any(x => x.AccountId == bank.Id))
            throw new DomainValidationException("Aktives separates Bank-Aktivkonto auswählen. Keine Personenkonten.");
    }
    private static void Revision(BankCatalog data, long expected, long? invoiceRevision = null)
    {
        // The invoice revision is compared only when the caller supplies one, as MatchAsync and
        // UndoAsync do.
        if (data.Revision != expected || (invoiceRevision is not null && data.Invoices.Revision != invoiceRevision.Value)) throw new DomainValidationException("Bank-/OP-Stand wurde geändert. Neu laden und erneut prüfen.");
    }
    private async Task<T> TransactionAsync<T>(bool write, Func<LedgerDbContext, Task<T>> action, CancellationToken ct)
    {
        await using LedgerDbContext db = await factory.CreateDbContextAsync(ct);
        await db.Database.OpenConnectionAsync(ct);
        // The flag passed is the deferred mode, so reads start deferred while writes take the
        // write lock immediately.
        await using SqliteTransaction tx = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(!write);
        await using IDbContextTransaction? scope = await db.Database.UseTransactionAsync(tx, ct);
        // Commit happens only if the action finishes; on any exception the transaction is disposed
        // uncommitted and rolls back.
        try { T value = await action(db); await tx.CommitAsync(ct); return value; }
        catch (DbUpdateException ex) when (ex.InnerException is SqliteException { SqliteErrorCode: 19 }) { throw new DomainValidationException("Bankabgleich widerspricht einer bestehenden Referenz, Zuordnung oder Schutzregel. Neu laden und prüfen."); }
    }
}
