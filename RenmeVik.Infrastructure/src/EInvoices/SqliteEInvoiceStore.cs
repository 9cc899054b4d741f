/*
 * Stores incoming e-invoices in the ledger database as an original document, a receipt row and a
 * versioned chain of validation records. Each validation record holds a JSON-serialized assessment
 * with its hash. Every public operation runs inside TransactionAsync, which opens a fresh context
 * and SQLite transaction and commits only if the delegate completes. ArchiveAsync creates the
 * document and a receipt at version 1, and AddValidationAsync appends the next version. LoadAsync
 * and ReadAsync read records back through Decode, so an altered hash, payload or status surfaces
 * as InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenmeVik.Application.EInvoices;
using RenmeVik.Domain.Documents;
using RenmeVik.Domain.EInvoices;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace RenmeVik.Infrastructure.EInvoices;

public sealed class SqliteEInvoiceStore(IDbContextFactory<LedgerDbContext> factory, string actor, TimeProvider? clock = null): IEInvoiceStore
{
    /// <summary>
    /// The actor must be non-blank, at most 200 characters before trimming and free of control
    /// characters; it is stored trimmed.
    /// </summary>
    private readonly string actor = string.IsNullOrWhiteSpace(actor) || actor.Length > 200 || actor.Any(char.IsControl) ? throw new ArgumentException("Gültiger lokaler Akteur erforderlich.") : actor.Trim();
    private readonly TimeProvider time = clock ?? TimeProvider.System;

    public Task<IReadOnlyList<EInvoiceInfo>> LoadAsync(Guid company, CancellationToken ct) => TransactionAsync(false, async db =>
    {
        var receipts = await db.EInvoiceReceipts.AsNoTracking().Where(x => x.CompanyId == company).OrderByDescending(x => x.ReceivedUtc).ThenBy(x => x.DocumentId).ToArrayAsync(ct);
        var result = new List<EInvoiceInfo>();
        foreach (var receipt in receipts)
        {
            var document = await db.Documents.AsNoTracking().SingleAsync(x => x.Id == receipt.DocumentId && x.CompanyId == company, ct);
            // Picks the validation row whose version equals the receipt's current version, so the
            // list shows the latest assessment.
            var validation = await db.EInvoiceValidations.AsNoTracking().SingleAsync(x => x.DocumentId == receipt.DocumentId && x.Version == receipt.Version, ct);
            result.Add(Info(receipt, document, Decode(validation)));
        }
        return (IReadOnlyList<EInvoiceInfo>)result;
    }, ct);

    public Task<EInvoiceDetail> ReadAsync(Guid company, Guid document, CancellationToken ct) => TransactionAsync(false, async db =>
    {
        var receipt = await db.EInvoiceReceipts.AsNoTracking().SingleOrDefaultAsync(x => x.CompanyId == company && x.DocumentId == document, ct) ?? throw new Domain.DomainValidationException("E-Rechnung fehlt oder gehört einem anderen Mandanten.");
        var original = await db.Documents.AsNoTracking().SingleAsync(x => x.Id == document && x.CompanyId == company, ct);
        var history = (await db.EInvoiceValidations.AsNoTracking().Where(x => x.DocumentId == document && x.CompanyId == company).OrderBy(x => x.Version).ToArrayAsync(ct)).Select(x => new EInvoiceValidationInfo(x.Version, x.TimestampUtc, x.Actor, Decode(x))).ToArray();
        // Versions start at 1 and each added validation raises the receipt by one, so version 3
        // needs exactly three rows, and history[^1] is then the current assessment.
        if (history.Length != receipt.Version) throw new InvalidDataException("E-Rechnungs-Prüfhistorie unvollständig.");
        return new EInvoiceDetail(Info(receipt, original, history[^1].Assessment), history);
    }, ct);

    public Task<EInvoiceArchiveResult> ArchiveAsync(OriginalDocument document, EInvoiceAssessment assessment, CancellationToken ct) => TransactionAsync(true, async db =>
    {
        if (!await db.Companies.AnyAsync(x => x.Id == document.CompanyId, ct)) throw new Domain.DomainValidationException("Mandant fehlt.");
        ValidateAssessment(assessment, document.Sha256);
        // For XML originals, the XML inside the assessment must be byte-identical to the uploaded
        // content.
        if (document.MediaType == "application/xml" && !document.CopyContent().AsSpan().SequenceEqual(assessment.Xml)) throw new InvalidDataException("Prüfnachweis enthält eine andere Original-XML.");
        // Documents are deduplicated by content hash per company, so the returned Id can differ
        // from document.Id.
        var original = await db.Documents.SingleOrDefaultAsync(x => x.CompanyId == document.CompanyId && x.Sha256 == document.Sha256, ct);
        if (original is not null && !original.Content.AsSpan().SequenceEqual(document.CopyContent())) throw new InvalidDataException("Gespeichertes Original stimmt nicht mit dem Inhaltshash überein.");
        if (original is null)
        {
            original = new DocumentRow { Id = document.Id, CompanyId = document.CompanyId, FileName = document.FileName, Content = document.CopyContent(), Sha256 = document.Sha256, ByteCount = document.ByteCount, MediaType = document.MediaType, CreatedUtc = document.CreatedAt.UtcDateTime };
            db.Documents.Add(original);
            // The document is saved before the event row that references its Id is added.
            await db.SaveChangesAsync(ct);
            db.DocumentEvents.Add(new DocumentEventRow { CompanyId = document.CompanyId, DocumentId = original.Id, EventType = "Imported", TimestampUtc = time.GetUtcNow().UtcDateTime, Actor = actor });
            await db.SaveChangesAsync(ct);
        }
        // An already archived invoice keeps its existing history: no new validation is stored, and
        // true marks the duplicate.
        if (await db.EInvoiceReceipts.AnyAsync(x => x.DocumentId == original.Id, ct)) return new EInvoiceArchiveResult(original.Id, true);
        var receipt = new EInvoiceReceiptRow { DocumentId = original.Id, CompanyId = document.CompanyId, Version = 1, ReceivedUtc = time.GetUtcNow().UtcDateTime, Actor = actor };
        db.EInvoiceReceipts.Add(receipt);
        await db.SaveChangesAsync(ct);
        // Row copies the receipt's version, here 1, and the receipt is saved before the validation
        // row.
        db.EInvoiceValidations.Add(Row(receipt, assessment));
        await db.SaveChangesAsync(ct);
        return new EInvoiceArchiveResult(original.Id, false);
    }, ct);

    public async Task AddValidationAsync(Guid company, Guid document, int expectedVersion, EInvoiceAssessment assessment, CancellationToken ct)
    {
        await TransactionAsync(true, async db =>
        {
            var receipt = await db.EInvoiceReceipts.SingleOrDefaultAsync(x => x.CompanyId == company && x.DocumentId == document, ct) ?? throw new Domain.DomainValidationException("E-Rechnung fehlt oder gehört einem anderen Mandanten.");
            // Optimistic check: a caller that loaded version 2 fails if another validation already
            // moved the receipt to 3.
            if (receipt.Version != expectedVersion) throw new Domain.DomainValidationException("Prüfstand inzwischen geändert. Neu laden und erneut prüfen.");
            var original = await db.Documents.AsNoTracking().SingleAsync(x => x.Id == document && x.CompanyId == company, ct);
            ValidateAssessment(assessment, original.Sha256);
            if (original.MediaType == "application/xml" && !original.Content.AsSpan().SequenceEqual(assessment.Xml)) throw new InvalidDataException("Prüfnachweis enthält eine andere Original-XML.");
            // Overflows with OverflowException instead of wrapping past int.MaxValue.
            var next = checked(receipt.Version + 1);
            var row = Row(receipt, assessment);
            row.Version = next;
            db.EInvoiceValidations.Add(row);
            await db.SaveChangesAsync(ct);
            // The validation row is saved first, then the receipt is raised to the same version,
            // keeping the history length equal to the receipt version.
            receipt.Version = next;
            await db.SaveChangesAsync(ct);
            return true;
        }, ct);
    }

    private EInvoiceValidationRow Row(EInvoiceReceiptRow receipt, EInvoiceAssessment assessment)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(assessment);
        return new() { DocumentId = receipt.DocumentId, CompanyId = receipt.CompanyId, Version = receipt.Version, Actor = actor, TimestampUtc = time.GetUtcNow().UtcDateTime, Payload = payload, Sha256 = SafeInvoiceXml.Hash(payload), Status = (int)assessment.Status };
    }

    /// <summary>
    /// A missing Reading yields empty number, seller and buyer.
    /// </summary>
    private static EInvoiceInfo Info(EInvoiceReceiptRow row, DocumentRow original, EInvoiceAssessment a) => new(row.DocumentId, original.FileName, original.Sha256, row.ReceivedUtc, a.Reading?.Number ?? "", a.Reading?.Seller ?? "", a.Reading?.Buyer ?? "", a.Status, row.Version);

    internal static EInvoiceAssessment Decode(EInvoiceValidationRow row)
    {
        // The payload hash is checked before deserializing, so a changed payload fails here.
        if (SafeInvoiceXml.Hash(row.Payload) != row.Sha256) throw new InvalidDataException("Prüfnachweis-Hash verändert.");
        var assessment = JsonSerializer.Deserialize<EInvoiceAssessment>(row.Payload) ?? throw new InvalidDataException("Prüfnachweis fehlt.");
        // Checked only against its own InputHash, because the document's hash is not loaded here.
        ValidateAssessment(assessment, assessment.InputHash);
        if ((int)assessment.Status != row.Status) throw new InvalidDataException("Prüfstatus passt nicht zum Nachweis.");
        return assessment;
    }

    internal static void ValidateAssessment(EInvoiceAssessment assessment, string originalHash)
    {
        assessment.Validate();
        // An empty Xml requires an empty XmlHash; otherwise the XmlHash must equal the hash of the
        // Xml bytes.
        if (assessment.InputHash != originalHash || (assessment.Xml.Length == 0 ? assessment.XmlHash != "" : SafeInvoiceXml.Hash(assessment.Xml) != assessment.XmlHash)) throw new InvalidDataException("Prüfnachweis passt nicht zum Original/XML.");
        if (assessment.Xml.Length != 0)
        {
            var recorded = JsonSerializer.Serialize(assessment.Reading);
            // The recorded Reading must equal the serialized projection of the Xml, either with
            // the default argument or with "\n".
            if (JsonSerializer.Serialize(SafeInvoiceXml.Project(assessment.Xml)) != recorded && JsonSerializer.Serialize(SafeInvoiceXml.Project(assessment.Xml, "\n")) != recorded) throw new InvalidDataException("Lesbarer Stand passt nicht zur strukturierten XML.");
        }
    }

    // Reads and storage updates stay within one connection-local transaction.
    private async Task<T> TransactionAsync<T>(bool write, Func<LedgerDbContext, Task<T>> action, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.Database.OpenConnectionAsync(ct);
        // BeginTransaction's flag is deferred, so reads start a deferred transaction and writes
        // take the write lock immediately.
        await using var transaction = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(!write);
        await using (await db.Database.UseTransactionAsync(transaction, ct))
        {
            // If the action throws, CommitAsync is skipped and disposing the transaction rolls
            // back every SaveChanges made inside it.
            var result = await action(db);
            await transaction.CommitAsync(ct);
            return result;
        }
    }
}
