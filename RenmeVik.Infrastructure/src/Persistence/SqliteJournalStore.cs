/*
 * Persists posted journal entries to the ledger database through Entity Framework Core on SQLite
 * and reads them back as domain entries. The three public save methods all lead into one core
 * routine that works inside a transaction. It checks the accounting period, optionally links a
 * document and consumes an OCR draft, and stages the entry unposted with its lines and an audit
 * event. It then checks a reversal against its original, saves, and only then flags the entry as
 * posted. Reads go through one loader that returns posted entries only.
 */
using RenmeVik.Application.Bookings;
using RenmeVik.Domain.Bookings;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace RenmeVik.Infrastructure.Persistence;

public sealed class SqliteJournalStore : IJournalStore
{
    private readonly IDbContextFactory<LedgerDbContext> factory;
    /// <summary>
    /// The trimmed actor is written as Actor on document events and as ActorId on audit events.
    /// </summary>
    private readonly string actorId;
    /// <summary>
    /// Supplies the UTC timestamps for document and audit events, and defaults to the system clock
    /// when none is passed.
    /// </summary>
    private readonly System.TimeProvider clock;
    public SqliteJournalStore(IDbContextFactory<LedgerDbContext> factory, string actorId, System.TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // Rejects empty or whitespace-only actors and actors longer than 200 characters after
        // trimming. For example, "  ops  " passes and is stored as "ops".
        if (string.IsNullOrWhiteSpace(actorId) || actorId.Trim().Length > 200) throw new ArgumentException("Ein lokaler Akteur für die Auditierung ist erforderlich.", nameof(actorId));
        this.factory = factory; this.actorId = actorId.Trim(); this.clock = clock ?? System.TimeProvider.System;
    }
    /// <summary>
    /// The public saves differ only in what reaches SaveCoreAsync: no document, a document, or a
    /// document plus the OCR draft version to consume.
    /// </summary>
    public Task SavePostedAsync(JournalEntry entry, CancellationToken cancellationToken) => SaveCoreAsync(entry, null, null, cancellationToken);
    public Task SavePostedWithDocumentAsync(JournalEntry entry, System.Guid documentId, CancellationToken cancellationToken) => SaveCoreAsync(entry, documentId, null, cancellationToken);
    public Task SavePostedWithOcrDraftAsync(JournalEntry entry, System.Guid documentId, System.Guid draftVersion, CancellationToken cancellationToken) => SaveCoreAsync(entry, documentId, draftVersion, cancellationToken);
    private async Task SaveCoreAsync(JournalEntry entry, System.Guid? documentId, System.Guid? draftVersion, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await using LedgerDbContext db = await factory.CreateDbContextAsync(cancellationToken);
        // A raw SQLite transaction is begun only when the context's connection is already open.
        // Otherwise this stays null and only the EF transaction below is used.
        await using SqliteTransaction? transaction = db.Database.GetDbConnection() is SqliteConnection connection && connection.State == System.Data.ConnectionState.Open ? connection.BeginTransaction() : null;
        // If the method throws before the commit, disposing this uncommitted transaction rolls
        // back everything staged.
        await using var trx = await db.Database.BeginTransactionAsync(cancellationToken);
        // SingleAsync throws when no company period, or more than one, covers the booking date, so
        // such a date fails before anything is staged.
        AccountingPeriodRow period = await db.AccountingPeriods.AsNoTracking().SingleAsync(x => x.CompanyId == entry.CompanyId && x.StartsOn <= entry.BookingDate && entry.BookingDate <= x.EndsOn, cancellationToken);
        if (period.IsClosed) throw new InvalidOperationException("Die Buchungsperiode ist festgeschrieben.");
        if (documentId.HasValue)
        {
            System.Guid selectedDocument = documentId.Value;
            // The account check runs only on the document path, and duplicates are collapsed
            // first. Lines on A, A and B give the ids {A, B}, so exactly 2 active company accounts
            // must match.
            System.Guid[] ids = entry.Lines.Select(x => x.AccountId).Distinct().ToArray();
            int count = await db.Accounts.CountAsync(x => x.CompanyId == entry.CompanyId && x.IsActive && ids.Contains(x.Id), cancellationToken);
            if (count != ids.Length) throw new InvalidOperationException("Ein verwendetes Konto ist nicht verfügbar.");
            // Throws when the document does not exist or belongs to another company.
            DocumentRow document = await db.Documents.AsNoTracking().SingleAsync(x => x.Id == selectedDocument && x.CompanyId == entry.CompanyId, cancellationToken);
            // The document is linked to the entry in the same save, so a document whose latest
            // event for some entry is still Assigned cannot be booked a second time.
            List<DocumentEventRow> links = await db.DocumentEvents.AsNoTracking().Where(x => x.DocumentId == document.Id && x.JournalEntryId != null).OrderBy(x => x.Sequence).ToListAsync(cancellationToken);
            // Events are grouped per journal entry, and the last one by Sequence decides. Only an
            // entry whose history ends with Assigned blocks the document.
            if (links.GroupBy(x => x.JournalEntryId).Any(x => x.Last().EventType == "Assigned")) throw new InvalidOperationException("Der Beleg ist bereits verarbeitet oder nicht bearbeitbar.");
            db.DocumentEvents.Add(new() { CompanyId = entry.CompanyId, DocumentId = document.Id, JournalEntryId = entry.Id, EventType = "Assigned", TimestampUtc = clock.GetUtcNow().UtcDateTime, Actor = actorId });
            // The OCR draft that proposed this booking is removed in the same transaction.
            if (draftVersion is { } version) await RenmeVik.Infrastructure.Documents.SqliteOcrBookingDraftStore.ConsumeAsync(db, entry.CompanyId, document.Id, version, cancellationToken);
        }
        // Position is the zero-based index in entry.Lines, which LoadAsync uses to restore the
        // order. Amounts are stored as integer cents.
        List<JournalLineRow> lines = entry.Lines.Select((x, position) => new JournalLineRow { JournalEntryId = entry.Id, CompanyId = entry.CompanyId, Position = position, AccountId = x.AccountId, DebitCents = MoneyCents.FromDecimal(x.Debit), CreditCents = MoneyCents.FromDecimal(x.Credit) }).ToList();
        // The ledger guards expect the entry staged unposted with its lines and its one audit
        // event; it is flagged as posted only after that save.
        db.JournalEntries.Add(new() { Id = entry.Id, CompanyId = entry.CompanyId, AccountingPeriodId = period.Id, DocumentNumber = entry.DocumentNumber, BookingDate = entry.BookingDate, Description = entry.Description, ReversesEntryId = entry.ReversesEntryId, IsPosted = false, Lines = lines });
        // Details holds the document number, the reversed entry id and the linked document id,
        // which is null on posts without a document.
        db.AuditEvents.Add(new() { Id = System.Guid.NewGuid(), CompanyId = entry.CompanyId, JournalEntryId = entry.Id, EventType = entry.ReversesEntryId is null ? "JournalEntryPosted" : "JournalEntryReversed", ActorId = actorId, TimestampUtc = clock.GetUtcNow().UtcDateTime, Details = System.Text.Json.JsonSerializer.Serialize(new { entry.DocumentNumber, entry.ReversesEntryId, documentId }) });
        if (entry.ReversesEntryId is { } originalId)
        {
            // The loader sees posted entries only, so an original that is missing or unposted
            // yields null and is rejected.
            JournalEntry? original = await LoadAsync(db, originalId, cancellationToken);
            // Each line i must mirror original line i on the same account with debit and credit
            // swapped. For example, an original 100.00 debit on X needs a 100.00 credit on X at
            // the same position.
            if (original is null || lines.Count != original.Lines.Count || original.Lines.Where((line, i) => line.AccountId != entry.Lines[i].AccountId || line.Debit != entry.Lines[i].Credit || line.Credit != entry.Lines[i].Debit).Any()) throw new InvalidOperationException("Die Korrektur ist unzulässig.");
        }
        // A failure naming the numbering indexes or the coverage trigger in any colon-separated
        // part of the base message becomes a sequence error. Any other SQLite constraint failure,
        // code 19, is reported as an outdated proposal. Because the sequence filter is checked
        // first, it wins when both match.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
            // ExecuteUpdate sets IsPosted directly in the database, outside the change tracker,
            // after the staged rows are written.
            await db.JournalEntries.Where(x => x.Id == entry.Id).ExecuteUpdateAsync(x => x.SetProperty(e => e.IsPosted, true), cancellationToken);
            await trx.CommitAsync(cancellationToken);
            // The raw transaction, if one exists, commits only after the EF transaction.
            if (transaction is not null) await transaction.CommitAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (System.Linq.Enumerable.Any(ex.GetBaseException().Message.Split(':'), x => x.Trim().Contains("IX_JournalEntries_CompanyId_FiscalYear_Sequence") || x.Trim().Contains("IX_JournalEntries_CompanyId_DocumentNumber") || x.Trim().Contains("journal_sequence_coverage"))) { throw new InvalidOperationException("Die Belegnummer entspricht nicht der fortlaufenden Reihenfolge."); }
        catch (DbUpdateException ex) when (ex.InnerException is SqliteException { SqliteErrorCode: 19 }) { throw new InvalidOperationException("Der Buchungsvorschlag ist nicht mehr aktuell."); }
    }
    /// <summary>
    /// Each read opens its own context and disposes it afterwards.
    /// </summary>
    public async Task<JournalEntry?> FindAsync(System.Guid entryId, CancellationToken cancellationToken)
    { await using LedgerDbContext db = await factory.CreateDbContextAsync(cancellationToken); return await LoadAsync(db, entryId, cancellationToken); }
    /// <summary>
    /// Returns true only when a posted entry reverses the given id, so staged, unposted entries do
    /// not count.
    /// </summary>
    public async Task<bool> HasReversalAsync(System.Guid originalId, CancellationToken cancellationToken)
    { await using LedgerDbContext db = await factory.CreateDbContextAsync(cancellationToken); return await db.JournalEntries.AsNoTracking().AnyAsync(x => x.IsPosted && x.ReversesEntryId == originalId, cancellationToken); }
    /// <summary>
    /// Returns null when the id is unknown or the entry is not posted. Otherwise the lines are
    /// ordered by Position and converted back from cents before the domain entry is rebuilt.
    /// </summary>
    private static async Task<JournalEntry?> LoadAsync(LedgerDbContext db, System.Guid id, CancellationToken cancellationToken)
    { JournalEntryRow? row = await db.JournalEntries.AsNoTracking().Include(x => x.Lines).SingleOrDefaultAsync(x => x.Id == id && x.IsPosted, cancellationToken); return row == null ? null : JournalEntry.Restore(row.Id, row.CompanyId, row.BookingDate, row.DocumentNumber, row.Description, row.Lines.OrderBy(x => x.Position).Select(x => new JournalLine(x.AccountId, MoneyCents.ToDecimal(x.DebitCents), MoneyCents.ToDecimal(x.CreditCents))), row.ReversesEntryId); }
}
