/*
 * Keeps a company's receivable and payable invoices, with their line items and an insert-only
 * event history, in SQLite through EF Core. ReadAsync builds a company-scoped InvoiceCatalog,
 * including partners, accounts, journal entries and documents; LoadAsync runs it inside a deferred
 * snapshot transaction. Each public write goes through WriteAsync, which opens a transaction,
 * reloads the catalog, rejects a stale expectedRevision, runs the action and commits. It also
 * turns SQLite constraint failures into DomainValidationException. Writes never update rows: a
 * re-registered number adds a new record version that points at the one it replaces, and
 * allocations, undos and voids are added as events. The internal methods take an open context and
 * an already read catalog and leave committing to their caller.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace RenmeVik.Infrastructure.Invoices;

/// <summary>Durable, exclusive-writer-guarded AR/AP store. It never rewrites immutable invoice or event rows.</summary>
public sealed class SqliteInvoiceStore : IInvoiceStore
{
    /// <summary>
    /// The actor is written into every invoice, event and document-event row, and the clock
    /// supplies their UTC timestamps.
    /// </summary>
    private readonly IDbContextFactory<LedgerDbContext> factory; private readonly string actor; private readonly TimeProvider clock;
    /// <summary>
    /// The actor must be non-blank, at most 200 characters after trimming and free of control
    /// characters, and is stored trimmed; without a clock the system clock is used.
    /// </summary>
    public SqliteInvoiceStore(IDbContextFactory<LedgerDbContext> factory, string actor, TimeProvider? clock = null)
    { if (string.IsNullOrWhiteSpace(actor) || actor.Trim().Length > 200 || actor.Any(char.IsControl)) throw new ArgumentException("Gültiger lokaler Audit-Akteur erforderlich."); this.factory = factory; this.actor = actor.Trim(); this.clock = clock ?? TimeProvider.System; }

    public async Task<InvoiceCatalog> LoadAsync(Guid companyId, CancellationToken ct)
    {
        // The connection is opened explicitly so the hand-made transaction and EF Core share it.
        await using var db = await factory.CreateDbContextAsync(ct); await db.Database.OpenConnectionAsync(ct);
        // A deferred transaction takes no write lock, so all queries in ReadAsync see one
        // consistent database state without blocking writers.
        await using var snapshot = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(deferred: true);
        await using var enlistment = await db.Database.UseTransactionAsync(snapshot, ct);
        var data = await ReadAsync(db, companyId, ct); await snapshot.CommitAsync(ct); return data;
    }
    /// <summary>
    /// RegisterIntoAsync only runs after WriteAsync has matched the revision, so the catalog it
    /// receives is current inside the same transaction.
    /// </summary>
    public Task<Guid> RegisterAsync(Guid companyId, long expectedRevision, InvoiceDraft draft, CancellationToken ct) => WriteAsync(companyId, expectedRevision, (db, data) => RegisterIntoAsync(db, companyId, data, draft, ct), ct);
    internal async Task<Guid> RegisterIntoAsync(LedgerDbContext db, Guid companyId, InvoiceCatalog data, InvoiceDraft draft, CancellationToken ct)
    {
        // The partner must match both id and version, so a draft built from an older partner state
        // is rejected rather than snapshotting changed data.
        var partner = data.Partners.Partners.SingleOrDefault(x => x.Id == draft.PartnerId && x.Version == draft.PartnerVersion) ?? throw new DomainValidationException("Kunde/Lieferant fehlt oder wurde inzwischen geändert. Bitte neu laden.");
        var link = data.Partners.PersonalAccounts.SingleOrDefault(x => x.PartnerId == partner.Id) ?? throw new DomainValidationException("Zuerst unter Kunden/Lieferanten ein Personenkonto zuordnen.");
        partner.ValidateAccount(data.Accounts.Single(x => x.Id == link.AccountId));
        var journal = FindJournal(data, draft.JournalEntryId);
        if (draft.DocumentId != null && !data.Documents.Any(x => x.Id == draft.DocumentId)) throw new DomainValidationException("Originalbeleg fehlt oder gehört einem anderen Mandanten.");
        // Numbers are compared trimmed and upper-cased; outgoing invoices share one company-wide
        // scope (Guid.Empty), while incoming ones are scoped per partner, so two suppliers may use
        // the same number.
        var key = draft.Number?.Trim().ToUpperInvariant(); var scope = draft.Kind == InvoiceKind.Outgoing ? Guid.Empty : partner.Id;
        // The newest record with the same kind, scope and key is the one being replaced; none
        // means this is the first version.
        var supersedes = data.Invoices.Where(x => x.Kind == draft.Kind && x.NumberScope == scope && x.NumberKey == key).OrderBy(x => x.RecordVersion).LastOrDefault();
        // RecordVersion + 1 would overflow at int.MaxValue, so registration stops there.
        if (supersedes?.RecordVersion == int.MaxValue) throw new DomainValidationException("Die Erfassungsversionsgrenze ist erreicht.");
        // For example, if versions 1 and 2 exist, the new invoice gets RecordVersion 3 and
        // ReplacesInvoiceId of version 2.
        var invoice = new Invoice(Guid.NewGuid(), companyId, draft.Kind, draft.Nature, draft.Number, partner.Snapshot(), link.AccountId, draft.InvoiceDate, journal.Date, draft.DueDate, draft.ServiceDescription, draft.ReviewNote, journal.Id, draft.DocumentId, draft.OriginalInvoiceId, draft.Lines, supersedes is null ? 1 : supersedes.RecordVersion + 1, supersedes?.Id);
        InvoiceRules.ValidateInvoiceJournal(invoice, journal); InvoiceRules.ValidateRegistration(invoice, data.Invoices, data.Events);
        // The partner snapshot is frozen as JSON and hashed, and ReadInvoice recomputes this hash
        // to detect altered snapshots.
        var snapshotJson = JsonSerializer.Serialize(invoice.Partner); var timestampUtc = clock.GetUtcNow().UtcDateTime;
        db.Invoices.Add(new InvoiceRow { Id = invoice.Id, CompanyId = companyId, PartnerId = partner.Id, PersonalAccountId = link.AccountId, Kind = (int)invoice.Kind, Nature = (int)invoice.Nature, Number = invoice.Number, NumberKey = invoice.NumberKey, NumberScope = invoice.NumberScope, RecordVersion = invoice.RecordVersion, ReplacesInvoiceId = invoice.ReplacesInvoiceId, OriginalInvoiceId = invoice.OriginalInvoiceId, JournalEntryId = journal.Id, DocumentId = invoice.DocumentId, InvoiceDate = invoice.InvoiceDate, BookingDate = invoice.BookingDate, DueDate = invoice.DueDate, ServiceDescription = invoice.ServiceDescription, ReviewNote = invoice.ReviewNote, PartnerSnapshotJson = snapshotJson, SnapshotHash = Hash(snapshotJson), NetCents = MoneyCents.FromDecimal(invoice.Net), TaxCents = MoneyCents.FromDecimal(invoice.Tax), GrossCents = MoneyCents.FromDecimal(invoice.Gross), LineCount = invoice.Lines.Count, TimestampUtc = timestampUtc, Actor = actor });
        // Positions are numbered from 0 in list order, which is exactly the sequence ReadInvoice
        // demands when reloading.
        db.InvoiceLines.AddRange(invoice.Lines.Select((x, n) => new InvoiceLineRow { InvoiceId = invoice.Id, CompanyId = companyId, Position = n, Description = x.Description, NetCents = MoneyCents.FromDecimal(x.Net), TaxCents = MoneyCents.FromDecimal(x.Tax), Category = (int)x.Category, RateBasisPoints = x.RateBasisPoints, TaxNote = x.TaxNote }));
        // The invoice and its lines are saved first, and the event that refers to invoice.Id is
        // added in a later save.
        await db.SaveChangesAsync(ct);
        // A replacing version's Registered event is dated no earlier than the last date of the
        // replaced invoice's full projection (DateOnly.MaxValue means all events). If that
        // projection ends after the new booking date, the later date wins.
        var registrationEffectiveDate = supersedes is null ? invoice.BookingDate
            : new[] { invoice.BookingDate, InvoiceRules.Project(supersedes, data.Events, DateOnly.MaxValue).LastDate }.Max();
        db.InvoiceEvents.Add(Event(data, invoice.Id, InvoiceAction.Registered, registrationEffectiveDate, 0, invoice.ReviewNote));
        if (invoice.DocumentId is { } doc)
        {
            // Only the most recent event for this document and journal entry counts, found by
            // highest Sequence.
            var later = await db.DocumentEvents.Where(x => x.DocumentId == doc && x.JournalEntryId == journal.Id).OrderByDescending(x => x.Sequence).Select(x => x.EventType).FirstOrDefaultAsync(ct);
            // An "Assigned" event is added unless the latest one already is "Assigned", so
            // repeated registrations on the same pair do not stack duplicates.
            if (later != "Assigned") db.DocumentEvents.Add(new DocumentEventRow { CompanyId = companyId, DocumentId = doc, JournalEntryId = journal.Id, EventType = "Assigned", TimestampUtc = timestampUtc, Actor = actor });
        }
        await db.SaveChangesAsync(ct);
        return invoice.Id;
    }
    /// <summary>
    /// The true result only satisfies WriteAsync's generic return type.
    /// </summary>
    public async Task AllocateAsync(Guid companyId, long expectedRevision, InvoiceAllocation command, CancellationToken ct) => await WriteAsync(companyId, expectedRevision, async (db, data) => { await AppendAllocationAsync(db, data, command, ct); return true; }, ct);
    internal async Task<Guid> AppendAllocationAsync(LedgerDbContext db, InvoiceCatalog data, InvoiceAllocation command, CancellationToken ct)
    {
        var invoice = FindInvoice(data, command.InvoiceId); var journal = command.JournalEntryId is { } journalId ? FindJournal(data, journalId) : null;
        // Cash accounts are all accounts not linked to any partner as a personal account.
        var cashAccounts = data.Accounts.Where(x => !data.Partners.PersonalAccounts.Any(p => p.AccountId == x.Id)).ToArray();
        // ValidateAllocation checks the command and yields the date the event takes effect.
        var effectiveDate = InvoiceRules.ValidateAllocation(command, invoice, data.Invoices, data.Events, journal, cashAccounts);
        var row = Event(data, invoice.Id, command.Action, effectiveDate, command.Amount, command.Note);
        row.JournalEntryId = command.JournalEntryId; row.CashAccountId = command.CashAccountId; row.CreditInvoiceId = command.CreditInvoiceId; row.TaxReviewed = command.TaxReviewed;
        db.InvoiceEvents.Add(row); await db.SaveChangesAsync(ct);
        // The business store gets the same context, so its follow-up changes join this transaction
        // and commit or roll back with the event.
        await new SqliteBusinessStore(factory, actor, clock).SyncAdvanceAsync(db, invoice.CompanyId, invoice.Id, effectiveDate, ct);
        return row.Id;
    }
    public async Task UndoAsync(Guid companyId, long expectedRevision, Guid eventId, DateOnly date, string? note, CancellationToken ct) => await WriteAsync(companyId, expectedRevision, async (db, data) =>
    {
        // Events in the catalog are company-scoped, so an id from another company is reported as
        // missing.
        var original = data.Events.SingleOrDefault(x => x.Id == eventId) ?? throw new DomainValidationException("Zuordnung fehlt oder gehört einem anderen Mandanten.");
        var invoice = FindInvoice(data, original.InvoiceId); InvoiceRules.ValidateUndo(original, invoice, data.Invoices, data.Events, date, note);
        // An undo never deletes the original; it adds a zero-amount Undo event that points at it
        // through ReversesEventId.
        var undo = Event(data, invoice.Id, InvoiceAction.Undo, date, 0, note); undo.ReversesEventId = original.Id; db.InvoiceEvents.Add(undo); await db.SaveChangesAsync(ct);
        // The business side is resynchronised from the undo date on the same context and
        // transaction.
        await new SqliteBusinessStore(factory, actor, clock).SyncAdvanceAsync(db, companyId, invoice.Id, date, ct);
        return true;
    }, ct);
    public async Task VoidAsync(Guid companyId, long expectedRevision, Guid invoiceId, DateOnly date, string? note, CancellationToken ct) => await WriteAsync(companyId, expectedRevision, async (db, data) =>
    {
        // An invoice with an issued business document cannot be voided here and is sent to the
        // invoicing area instead.
        if ((await Infrastructure.Business.SqliteBusinessStore.ReadAsync(db, companyId, ct)).Documents.Any(x => x.InvoiceId == invoiceId && x.State == Domain.Business.DocumentState.Issued))
            throw new DomainValidationException("Ausgestellte eigene Rechnung unter Faktura & Auswertungen nachvollziehbar stornieren.");
        await VoidIntoAsync(db, data, invoiceId, date, note, ct); return true;
    }, ct);
    /// <summary>
    /// Voiding adds a zero-amount Void event and leaves the invoice row untouched.
    /// </summary>
    internal async Task VoidIntoAsync(LedgerDbContext db, InvoiceCatalog data, Guid invoiceId, DateOnly date, string? note, CancellationToken ct)
    {
        var invoice = FindInvoice(data, invoiceId);
        InvoiceRules.ValidateVoid(invoice, data.Invoices, data.Events, date, note);
        db.InvoiceEvents.Add(Event(data, invoice.Id, InvoiceAction.Void, date, 0, note));
        await db.SaveChangesAsync(ct);
    }
    /// <summary>
    /// Version is one above the highest version among this invoice's events, so the first event is
    /// 1. CompanyId comes from the first account, or the first invoice if there are no accounts.
    /// </summary>
    private InvoiceEventRow Event(InvoiceCatalog data, Guid invoice, InvoiceAction action, DateOnly date, decimal amount, string? note) => new() { Id = Guid.NewGuid(), CompanyId = data.Accounts.FirstOrDefault()?.CompanyId ?? data.Invoices.First().CompanyId, InvoiceId = invoice, Version = data.Events.Where(x => x.InvoiceId == invoice).Select(x => x.Version).DefaultIfEmpty(0).Max() + 1, Action = (int)action, EffectiveDate = date, AmountCents = MoneyCents.FromDecimal(amount), Note = note!.Trim(), TimestampUtc = clock.GetUtcNow().UtcDateTime, Actor = actor };
    /// <summary>
    /// The catalog only holds one company's rows, so "not found" covers both missing and foreign
    /// ids.
    /// </summary>
    private static Invoice FindInvoice(InvoiceCatalog data, Guid id) => data.Invoices.SingleOrDefault(x => x.Id == id) ?? throw new DomainValidationException("Rechnung fehlt oder gehört einem anderen Mandanten.");
    private static InvoiceJournal FindJournal(InvoiceCatalog data, Guid id) => data.Journal.SingleOrDefault(x => x.Journal.Id == id)?.Journal ?? throw new DomainValidationException("Buchung fehlt oder gehört einem anderen Mandanten.");
    /// <summary>
    /// Every public write funnels through here: optimistic revision check, action, then commit, all
    /// in one transaction.
    /// </summary>
    private async Task<T> WriteAsync<T>(Guid companyId, long expectedRevision, Func<LedgerDbContext, InvoiceCatalog, Task<T>> action, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        try
        {
            await db.Database.OpenConnectionAsync(ct);
            // The parameterless BeginTransaction on a SQLite connection is not deferred, so the
            // write lock is taken at the start, unlike LoadAsync's snapshot.
            await using var transaction = db.Database.GetDbConnection().BeginTransaction();
            await using var enlistment = await db.Database.UseTransactionAsync(transaction, ct);
            // Revision is the highest event Sequence, and each write path here adds an event, so
            // any committed write changes it. A mismatch means the caller's view is stale, and
            // nothing is written.
            var current = await ReadAsync(db, companyId, ct); if (current.Revision != expectedRevision) throw new DomainValidationException("Rechnungen/OP wurden inzwischen geändert. Bitte neu laden und erneut prüfen."); var result = await action(db, current); await transaction.CommitAsync(ct); return result;
        }
        catch (DbUpdateException exception) when (exception.InnerException is SqliteException { SqliteErrorCode: 19 })
        {
            // Error code 19 is SQLite's constraint failure; by the time this runs, the transaction
            // has been disposed without a commit. The two markers in the message get specific
            // guidance, and any other constraint failure gets the general message below.
            if (exception.InnerException.Message.Contains("ledger:undo-bank-match-first", StringComparison.Ordinal))
                throw new DomainValidationException("Diese Zahlung ist aktiv mit Bankdaten abgeglichen. Zuerst unter Bankdaten den Abgleich nachvollziehbar aufheben.");
            if (exception.InnerException.Message.Contains("ledger:bank-payment-capacity", StringComparison.Ordinal))
                throw new DomainValidationException("Die Bankseite dieser Journalbuchung ist bereits abgeglichen. Unter Bankdaten die bestehende Zuordnung prüfen; keine zweite OP-Zahlung erfassen.");
            throw new DomainValidationException("Rechnung/Zuordnung widerspricht einer bestehenden Nummer, Kontenzuordnung oder Schutzregel. Bitte neu laden.");
        }
    }
    /// <summary>
    /// Queries use AsNoTracking, so nothing read here is tracked when write actions later add rows
    /// on the same context.
    /// </summary>
    internal static async Task<InvoiceCatalog> ReadAsync(LedgerDbContext db, Guid companyId, CancellationToken ct)
    {
        // An unknown company fails explicitly instead of producing an empty catalog.
        if (!await db.Companies.AnyAsync(x => x.Id == companyId, ct)) throw new DomainValidationException("Mandant existiert nicht.");
        var rows = await db.Invoices.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.TimestampUtc).ThenBy(x => x.Id).ToListAsync(ct);
        // Ordering by Position matters: ReadInvoice requires each invoice's lines in exact
        // sequence 0..n-1.
        var lines = await db.InvoiceLines.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Position).ToListAsync(ct);
        var events = await db.InvoiceEvents.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Sequence).ToListAsync(ct);
        var partnerRows = await db.BusinessPartners.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Number).ToListAsync(ct);
        var linkRows = await db.PersonalAccounts.AsNoTracking().Where(x => x.CompanyId == companyId).ToListAsync(ct);
        var accounts = (await db.Accounts.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Number).ToListAsync(ct)).Select(x => new Domain.Accounts.Account(x.Id, x.CompanyId, x.Number, x.Name, (AccountType)x.Type, x.IsActive)).ToArray();
        var history = await db.PartnerEvents.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Sequence).ToArrayAsync(ct);
        // The VAT id is taken from the partner event whose version equals the partner's current
        // version; without such an event, null is passed.
        var partners = partnerRows.Select(x => { var latest = history.LastOrDefault(e => e.PartnerId == x.Id && e.Version == x.Version); return Infrastructure.Partners.SqlitePartnerStore.ToDomain(x, latest is null ? null : Infrastructure.Partners.SqlitePartnerStore.ReadSnapshot(latest.AfterJson).Profile.VatId); }).ToArray();
        var links = linkRows.Select(x => { var account = accounts.Single(a => a.Id == x.AccountId); return new Application.Partners.PersonalAccountInfo(x.PartnerId, account.Id, account.Number, account.Name, account.Type, account.IsActive); }).ToArray();
        var journalRows = await db.JournalEntries.AsNoTracking().Include(x => x.Lines).Where(x => x.CompanyId == companyId).OrderBy(x => x.BookingDate).ThenBy(x => x.Id).ToListAsync(ct);
        // An entry counts as reversed when any other entry names it in ReversesEntryId.
        var reversed = journalRows.Where(x => x.ReversesEntryId.HasValue).Select(x => x.ReversesEntryId!.Value).ToHashSet();
        var journal = journalRows.Select(x => new Application.Invoices.InvoiceJournalChoice(new InvoiceJournal(x.Id, companyId, x.BookingDate, x.IsPosted, reversed.Contains(x.Id), x.ReversesEntryId, [.. x.Lines.OrderBy(l => l.Position).Select(l => new InvoiceJournalLine(l.AccountId, MoneyCents.ToDecimal(l.DebitCents), MoneyCents.ToDecimal(l.CreditCents)))]), x.DocumentNumber, x.Description)).ToArray();
        var documents = await db.Documents.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.FileName).Select(x => new Application.Documents.DocumentInfo(x.Id, x.FileName, x.MediaType, x.ByteCount, x.Sha256, new DateTimeOffset(x.CreatedUtc), x.PreviousDocumentId)).ToListAsync(ct);
        var invoices = rows.Select(x => ReadInvoice(x, lines.Where(l => l.InvoiceId == x.Id).ToArray())).ToArray();
        var invoiceEvents = events.Select(ReadEvent).ToArray();
        // The revision is the last event's Sequence, or 0 with no events. The partner part
        // receives only active accounts that are not yet linked to a partner.
        return new(events.LastOrDefault()?.Sequence ?? 0, invoices, invoiceEvents, new(partners, links, [.. accounts.Where(x => x.IsActive && !linkRows.Any(l => l.AccountId == x.Id))], []), journal, documents, accounts);
    }
    internal static Invoice ReadInvoice(InvoiceRow row, IReadOnlyList<InvoiceLineRow> lines)
    {
        // Integrity checks before rebuilding: snapshot hash, non-null profile, matching partner
        // id, and line positions equal to 0..LineCount-1. For example, LineCount 3 requires
        // positions 0, 1, 2 with none missing or extra.
        try { if (Hash(row.PartnerSnapshotJson) != row.SnapshotHash) throw new InvalidDataException("Rechnungs-Stammdatensnapshot hat die Hashprüfung nicht bestanden."); var snapshot = JsonSerializer.Deserialize<PartnerSnapshot>(row.PartnerSnapshotJson) ?? throw new InvalidDataException("Rechnungssnapshot fehlt."); if (snapshot.Profile is null || snapshot.PartnerId != row.PartnerId || lines.Count != row.LineCount || !lines.Select(x => x.Position).SequenceEqual(Enumerable.Range(0, row.LineCount))) throw new InvalidDataException("Rechnungssnapshot/Positionen sind unvollständig.");
            var invoice = new Invoice(row.Id, row.CompanyId, (InvoiceKind)row.Kind, (InvoiceNature)row.Nature, row.Number, snapshot, row.PersonalAccountId, row.InvoiceDate, row.BookingDate, row.DueDate, row.ServiceDescription, row.ReviewNote, row.JournalEntryId, row.DocumentId, row.OriginalInvoiceId, lines.Select(x => new InvoiceLine(x.Description, MoneyCents.ToDecimal(x.NetCents), MoneyCents.ToDecimal(x.TaxCents), (TaxCategory)x.Category, x.RateBasisPoints, x.TaxNote)), row.RecordVersion, row.ReplacesInvoiceId);
            // Stored totals and number identity must equal what the rebuilt Invoice computes from
            // its lines and number; any difference means inconsistent data.
            if (invoice.Net != MoneyCents.ToDecimal(row.NetCents) || invoice.Tax != MoneyCents.ToDecimal(row.TaxCents) || invoice.Gross != MoneyCents.ToDecimal(row.GrossCents) || invoice.NumberKey != row.NumberKey || invoice.NumberScope != row.NumberScope) throw new InvalidDataException("Rechnungssummen oder Nummernidentität sind widersprüchlich.");
            return invoice; }
        catch (Exception exception) when (exception is JsonException or DomainValidationException) { throw new InvalidDataException("Gespeicherte Rechnungsdaten sind ungültig.", exception); }
    }
    /// <summary>
    /// Amounts are stored as cents and converted back to decimal.
    /// </summary>
    internal static InvoiceEvent ReadEvent(InvoiceEventRow x) => new(x.Sequence, x.Id, x.CompanyId, x.InvoiceId, x.Version, (InvoiceAction)x.Action, x.EffectiveDate, MoneyCents.ToDecimal(x.AmountCents), x.JournalEntryId, x.CashAccountId, x.CreditInvoiceId, x.ReversesEventId, x.TaxReviewed, x.Note, new DateTimeOffset(x.TimestampUtc), x.Actor);
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 bytes; writing and checking both use this method, so the
    /// formats match.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
