/*
 * Keeps each company's dunning history as an append-only chain of SQLite records and rebuilds a
 * checked workspace from it. Every public operation runs inside Transaction and first replays and
 * verifies the whole chain through ReadAsync. Writes then compare the caller's revision or preview
 * against that fresh state and add exactly one record through Append. Record kinds follow the
 * writers: 1 settings, 2 block, 3 issued document, 4 void, 5 export attempt, and 6 or 7 export
 * result. Issued documents also get a rendered PDF in a separate archive with its own counter,
 * which ReadAsync verifies as well.
 */
using RenmeVik.Application.Dunning;
using RenmeVik.Domain.Dunning;
using RenmeVik.Domain;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenmeVik.Infrastructure.Dunning;

public sealed class SqliteDunningStore : IDunningStore
{
    readonly IDbContextFactory<LedgerDbContext> factory;
    readonly string actor;
    /// <summary>
    /// Used twice: to validate a new export path in BeginExportAsync, and to check the recorded
    /// path of kind 5 records during replay.
    /// </summary>
    static readonly string[] ExportExtensions = [".html", ".pdf", ".docx", ".odt"];

    public SqliteDunningStore(IDbContextFactory<LedgerDbContext> factory, string actor)
    {
        // The actor is checked once here, because it is written into every record and every PDF
        // row and is covered by the record seal.
        DunningRules.Text(actor, 200);
        this.factory = factory; this.actor = actor;
    }

    static byte[] Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);
    static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value));
    /// <summary>
    /// Two values count as equal only when their JSON serializations match byte for byte, so member
    /// order and every serialized member matter, while members the serializer skips are ignored.
    /// </summary>
    static bool Equal<T>(T a, T b) => Bytes(a).AsSpan().SequenceEqual(Bytes(b));
    /// <summary>
    /// A payload whose JSON is the literal null deserializes to null and is reported as a damaged
    /// record instead of returning null.
    /// </summary>
    static DunningPayload Decode(DunningRecordRow row) => JsonSerializer.Deserialize<DunningPayload>(row.Payload) ?? throw new InvalidDataException("Leeres Mahnartefakt.");
    /// <summary>
    /// Hashes every stored column except Sha256 itself, serialized in this fixed order with the
    /// payload as Base64. Renaming or reordering these members changes every seal, so existing
    /// chains would then fail verification.
    /// </summary>
    static string Seal(DunningRecordRow r) => Hash(Bytes(new { r.Id, r.CompanyId, r.Sequence, r.Kind, r.InvoiceId, r.PartnerId, r.RelatedId, r.RemainingCents, r.PreviousHash, r.TimestampUtc, r.Actor, Payload = Convert.ToBase64String(r.Payload) }));

    /// <summary>
    /// LoadAsync passes write false, so it opens a deferred read-only transaction.
    /// </summary>
    public Task<DunningWorkspace> LoadAsync(Guid company, DateOnly date, CancellationToken ct) => Transaction(false, db => ReadAsync(db, company, date, ct), ct);

    public async Task SaveSettingsAsync(Guid company, int revision, DunningSettings settings, CancellationToken ct) => await Transaction(true, async db =>
    {
        // The chain is replayed for today's date only to obtain the current revision. A caller
        // holding an older revision is rejected before anything is written.
        Revision(await ReadAsync(db, company, DateOnly.FromDateTime(DateTime.Today), ct), revision);
        DunningRules.Settings(settings);
        // A settings value with a VAT id is refused unless that named migration has been applied
        // to this database file.
        if (settings.VatId is not null && !(await db.Database.GetAppliedMigrationsAsync(ct)).Contains("20261023170000_PersistentVatIdentities"))
            throw new DomainValidationException("Datei vor Speicherung einer Absender-USt-IdNr. mit der aktuellen Programmfassung aktualisieren.");
        // The note is stored both inside the settings and as the payload note, because replay of
        // kind 1 requires the two to be equal. The lambda returns true only because Transaction
        // needs a result type.
        await Append(db, company, 1, null, null, null, new(settings, null, null, settings.Note, null), 0, ct); return true;
    }, ct);

    public async Task SaveBlockAsync(Guid company, int revision, DunningBlock block, CancellationToken ct) => await Transaction(true, async db =>
    {
        Revision(await ReadAsync(db, company, DateOnly.FromDateTime(DateTime.Today), ct), revision);
        DunningRules.Block(block);
        // The target is checked against the current partner and invoice tables. Replay checks it
        // again the same way.
        await ValidateBlockTarget(db, company, block, ct);
        // The row's invoice and partner columns are copied from the block, because replay rejects
        // a kind 2 record where they differ.
        await Append(db, company, 2, block.InvoiceId, block.PartnerId, null, new(null, block, null, block.Note, null), 0, ct); return true;
    }, ct);

    public Task<DunningPreview> PreviewAsync(Guid company, DunningRequest request, CancellationToken ct) => Transaction(false, async db => MakePreview(await ReadAsync(db, company, request.Date, ct), request), ct);

    static DunningPreview MakePreview(DunningWorkspace data, DunningRequest request)
    {
        // Items only cover registered outgoing invoices of this company (see BuildItems), so any
        // other invoice id fails here.
        var item = data.Items.SingleOrDefault(x => x.InvoiceId == request.InvoiceId) ?? throw new DomainValidationException("Ausgangsrechnung desselben Mandanten auswählen.");
        var settings = data.Settings ?? throw new DomainValidationException("Absender, Zahlungsangaben und drei geprüfte Vorlagen zuerst speichern.");
        var input = new DunningInput(data.CompanyId, data.CompanyName, data.SettingsVersion, settings, item, request,
            data.Documents.Any(x => x.InvoiceId == request.InvoiceId && x.Stage == request.Stage && !x.Voided));
        DunningRules.Preview(input, data.Blocks);
        var (text, html) = DunningRenderer.Render(input);
        // The preview carries the workspace revision and fingerprint, so any later change to
        // settings, blocks, documents or items makes it differ from a recomputed preview.
        return new(data.Revision, data.Fingerprint, input, text, html);
    }

    public Task<Guid> SaveAsync(Guid company, DunningPreview preview, bool reviewed, bool repeatConfirmed, CancellationToken ct) => Transaction(true, async db =>
    {
        if (!reviewed) throw new DomainValidationException("Vollständige Vorschau einschließlich Empfänger, offenem Betrag, Stufe und Zahlungsfrist ausdrücklich fachlich freigeben.");
        // The preview is rebuilt from the database inside this write transaction. The serialized
        // comparison then rejects a caller's preview that has gone stale or been altered.
        var actual = MakePreview(await ReadAsync(db, company, preview.Input.Request.Date, ct), preview.Input.Request);
        if (!Equal(actual, preview)) throw new DomainValidationException("Vorschau oder Quellen wurden geändert. Neu laden und erneut prüfen.");
        if (actual.Input.RepeatedStage && !repeatConfirmed) throw new DomainValidationException("Für diese Rechnung/Stufe gibt es bereits ein lokales Dokument. Wiederholung ausdrücklich freigeben.");
        var item = actual.Input.Item;
        // The record id is the request id, which replay requires. Remaining is stored in cents so
        // replay can compare it with the item.
        await Append(db, company, 3, item.InvoiceId, item.PartnerId, null, new(null, null, new(
            actual, true, repeatConfirmed), actual.Input.Request.Note, null), MoneyCents.FromDecimal(item.Remaining), ct, actual.Input.Request.Id);
        // The document is read back and its PDF archived in the same transaction, so the record
        // and its PDF commit or roll back together.
        var source = await Find(db, company, actual.Input.Request.Id, 3, ct);
        await ArchivePdf(db, source, ct);
        return actual.Input.Request.Id;
    }, ct);

    public Task<DunningDocument> ReadDocumentAsync(Guid company, Guid id, CancellationToken ct) => Transaction(false, async db =>
    {
        await ReadAsync(db, company, DateOnly.FromDateTime(DateTime.Today), ct);
        // Document is non-null for kind 3 records, because replay rejects a kind 3 payload without
        // one.
        return Decode(await Find(db, company, id, 3, ct)).Document!;
    }, ct);

    /// <summary>
    /// This runs as a write transaction because, when no archived PDF exists yet for the document,
    /// one is rendered and stored here.
    /// </summary>
    public Task<DunningPdf> ReadPdfAsync(Guid company, Guid id, CancellationToken ct) => Transaction<DunningPdf>(true, async db =>
    {
        await ReadAsync(db, company, DateOnly.FromDateTime(DateTime.Today), ct);
        var pdf = await db.DunningPdfs.AsNoTracking().SingleOrDefaultAsync(x => x.CompanyId == company && x.DocumentId == id, ct)
            ?? await ArchivePdf(db, await Find(db, company, id, 3, ct), ct);
        return new(pdf.Content, pdf.Sha256);
    }, ct);

    async Task<DunningPdfRow> ArchivePdf(LedgerDbContext db, DunningRecordRow source, CancellationToken ct)
    {
        // The PDF is rendered from the stored preview input, not from current data, so it reflects
        // the document as issued.
        var content = DunningPdfRenderer.Render(Decode(source).Document!.Preview.Input);
        var state = await db.DunningPdfStates.SingleOrDefaultAsync(x => x.CompanyId == source.CompanyId, ct);
        // The counter row is created and saved on first use so that it is tracked before the
        // increment below.
        if (state is null) { state = new() { CompanyId = source.CompanyId }; db.DunningPdfStates.Add(state); await db.SaveChangesAsync(ct); }
        var row = new DunningPdfRow
        {
            DocumentId = source.Id, CompanyId = source.CompanyId, Sequence = checked(state.Count + 1), RendererVersion = 1,
            SourceSha256 = source.Sha256, Content = content, ByteCount = content.Length, Sha256 = Hash(content),
            TimestampUtc = DateTime.UtcNow, Actor = actor
        };
        db.DunningPdfs.Add(row); await db.SaveChangesAsync(ct);
        // The counter is raised only after the PDF row has been saved. ReadAsync requires the
        // counter to equal the number of PDF rows.
        state.Count++; await db.SaveChangesAsync(ct);
        return row;
    }

    public async Task VoidAsync(Guid company, int revision, Guid id, string note, CancellationToken ct) => await Transaction(true, async db =>
    {
        var data = await ReadAsync(db, company, DateOnly.FromDateTime(DateTime.Today), ct);
        Revision(data, revision);
        DunningRules.Text(note, 1000);
        // Only a non-voided document of this company can be voided. Voiding the same document
        // twice is refused here and again during replay.
        if (!data.Documents.Any(x => x.Id == id && !x.Voided)) throw new DomainValidationException("Aktives lokales Mahndokument desselben Mandanten auswählen.");
        // The voided document is referenced through RelatedId, which replay looks up among the
        // active documents.
        await Append(db, company, 4, null, null, id, new(null, null, null, note, null), 0, ct); return true;
    }, ct);

    public async Task<Guid> BeginExportAsync(Guid company, Guid id, string path, CancellationToken ct) => await Transaction(true, async db =>
    {
        // No revision check is made here; the document only has to exist and be active.
        if (!(await ReadAsync(db, company, DateOnly.FromDateTime(DateTime.Today), ct)).Documents.Any(x => x.Id == id && !x.Voided))
            throw new DomainValidationException("Aufgehobene oder fremde Mahndokumente nicht exportieren.");
        var full = Path.GetFullPath(path);
        // Accepts only a fully qualified path that does not start with \\, is not on a network
        // drive, has an extension from ExportExtensions and does not exist yet. A relative path
        // fails even though GetFullPath would resolve it.
        if (!Path.IsPathFullyQualified(path) || full.StartsWith(@"\\", StringComparison.Ordinal) ||
            new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network ||
            !ExportExtensions.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase) || File.Exists(full))
            throw new DomainValidationException("Neuen lokalen Dateinamen mit Endung .pdf, .docx oder .odt wählen; vorhandene Ziele bleiben erhalten.");
        // Office formats additionally need the named migration to be applied.
        if (new[] { ".docx", ".odt" }.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase) &&
            !(await db.Database.GetAppliedMigrationsAsync(ct)).Contains("20261023143000_OfficeDocumentExports"))
            throw new DomainValidationException("Datei vor einer Office-Ausgabe über den aktuellen Dateistart aktualisieren.");
        // The returned id of this kind 5 record identifies the attempt that EndExportAsync later
        // closes.
        return await Append(db, company, 5, null, null, id, new(null, null, null, "Lokalen Datei-Schreibversuch begonnen.", full), 0, ct);
    }, ct);

    public async Task EndExportAsync(Guid company, Guid attempt, bool success, CancellationToken ct) => await Transaction(true, async db =>
    {
        await ReadAsync(db, company, DateOnly.FromDateTime(DateTime.Today), ct);
        // The attempt must be a kind 5 record of the same company.
        await Find(db, company, attempt, 5, ct);
        // At most one result, success or failure, may be recorded per attempt. Replay enforces the
        // same rule.
        if (await db.DunningRecords.AsNoTracking().AnyAsync(x => x.CompanyId == company && x.RelatedId == attempt && (x.Kind == 6 || x.Kind == 7), ct))
            throw new DomainValidationException("Für diesen Exportversuch ist bereits ein Ergebnis erfasst.");
        await Append(db, company, success ? 6 : 7, null, null, attempt, new(null, null, null, success
            ? "Lokale Dateiausgabe abgeschlossen; kein Versand." : "Lokale Dateiausgabe fehlgeschlagen/abgebrochen; Ziel prüfen.", null), 0, ct); return true;
    }, ct);

    /// <summary>
    /// Id, company and kind must all match, so an id belonging to another company or to another
    /// record kind is reported as not found.
    /// </summary>
    static async Task<DunningRecordRow> Find(LedgerDbContext db, Guid company, Guid id, int kind, CancellationToken ct) =>
        await db.DunningRecords.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id && x.CompanyId == company && x.Kind == kind, ct)
        ?? throw new DomainValidationException("Mahndatensatz desselben Mandanten auswählen.");
    /// <summary>
    /// Optimistic concurrency check: the workspace revision must still equal the one the caller
    /// loaded.
    /// </summary>
    static void Revision(DunningWorkspace data, int expected) { if (data.Revision != expected) throw new DomainValidationException("Mahnstand wurde geändert. Neu laden und prüfen."); }
    static async Task ValidateBlockTarget(LedgerDbContext db, Guid company, DunningBlock b, CancellationToken ct)
    {
        // The partner must belong to this company with role 1. When the block names an invoice,
        // that invoice must belong to the same company and partner, with kind 1 and nature 1.
        if (!await db.BusinessPartners.AnyAsync(x => x.Id == b.PartnerId && x.CompanyId == company && x.Role == 1, ct) ||
            (b.InvoiceId is { } id && !await db.Invoices.AnyAsync(x => x.Id == id && x.CompanyId == company && x.PartnerId == b.PartnerId && x.Kind == 1 && x.Nature == 1, ct)))
            throw new DomainValidationException("Mahnsperre benötigt passenden Kunden bzw. dessen Ausgangsrechnung.");
    }
    internal static IReadOnlyList<DunningItem> BuildItems(Application.Invoices.InvoiceCatalog inv, DateOnly date)
    {
        // Only invoices that have a Registered event become dunning items.
        var registered = inv.Events.Where(x => x.Action == Domain.Invoices.InvoiceAction.Registered).Select(x => x.InvoiceId).ToHashSet();
        // Sorting by number key and then id gives a stable item order, which matters because items
        // are part of the fingerprint.
        return inv.Invoices.Where(x => registered.Contains(x.Id) && x.Kind == Domain.Invoices.InvoiceKind.Outgoing && x.Nature == Domain.Invoices.InvoiceNature.Invoice)
            .OrderBy(x => x.NumberKey).ThenBy(x => x.Id).Select(i =>
        {
            // Paid, discount, offset, remaining and void state are projected from the events as of
            // the dunning date.
            var op = Domain.Invoices.InvoiceRules.Project(i, inv.Events, date);
            var partner = inv.Partners.Partners.Single(x => x.Id == i.Partner.PartnerId);
            // This collects all of the partner's outgoing invoices, registered or not. It is used
            // to flag events dated after the dunning date.
            var related = inv.Invoices.Where(x => x.Partner.PartnerId == partner.Id && x.Kind == Domain.Invoices.InvoiceKind.Outgoing).Select(x => x.Id).ToHashSet();
            // Credit is the sum of the projected remaining amounts of the partner's registered
            // outgoing credit notes at the same date.
            decimal credit = inv.Invoices.Where(x => registered.Contains(x.Id) && x.Partner.PartnerId == partner.Id && x.Kind == Domain.Invoices.InvoiceKind.Outgoing && x.Nature == Domain.Invoices.InvoiceNature.Credit)
                .Sum(x => Domain.Invoices.InvoiceRules.Project(x, inv.Events, date).Remaining);
            // The invoice counts as not yet booked when its projection says so or when its invoice
            // date lies after the dunning date. The item also records the catalog revision and
            // every event id so that replay can rebuild the invoice state at issue.
            return new DunningItem(i.Id, i.CompanyId, partner.Id, i.Number, i.InvoiceDate, i.BookingDate, i.DueDate, i.Gross, op.Paid, op.Discount,
                op.Offset, op.Remaining, credit, op.Voided, op.NotYetBooked || i.InvoiceDate > date, inv.Events.Any(e => related.Contains(e.InvoiceId) && e.Date > date),
                inv.Journal.Single(x => x.Journal.Id == i.JournalEntryId).Journal.Reversed, partner.IsActive,
                inv.Accounts.Single(x => x.Id == i.PersonalAccountId).IsActive, i.Partner, partner.Snapshot(), inv.Revision, inv.Events.Select(x => x.Id).ToArray());
        }).ToArray();
    }

    internal static async Task<DunningWorkspace> ReadAsync(LedgerDbContext db, Guid company, DateOnly date, CancellationToken ct, bool includePdf = true)
    {
        // A default date is refused, because items, previews and the fingerprint are all computed
        // for this date.
        if (date == default) throw new DomainValidationException("Gültigen Mahnstichtag eingeben.");
        var inv = await Invoices.SqliteInvoiceStore.ReadAsync(db, company, ct);
        string name = await db.Companies.Where(x => x.Id == company).Select(x => x.Name).SingleAsync(ct);
        var rows = await db.DunningRecords.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Sequence).ToArrayAsync(ct);
        // A missing state row counts as 0, so a company with no records passes. Any other mismatch
        // means records were removed or added outside Append.
        var state = await db.DunningStates.AsNoTracking().Where(x => x.CompanyId == company).Select(x => (int?)x.Count).SingleOrDefaultAsync(ct);
        if ((state ?? 0) != rows.Length) throw new InvalidDataException("Mahnhistorie ist unvollständig.");
        // The empty string is the expected PreviousHash of the first record.
        DunningSettings? settings = null; int settingsVersion = 0; string previousHash = "";
        var blocks = new List<DunningBlock>(); var docs = new List<DunningDocumentInfo>(); var history = new List<DunningHistory>();
        foreach (var row in rows)
        {
            // Each record must have sequence history count + 1, carry the previous record's hash,
            // and hash to its own stored seal.
            if (row.Sequence != history.Count + 1 || row.PreviousHash != previousHash || row.Sha256 != Seal(row))
                throw new InvalidDataException("Mahnprüfkette ist beschädigt.");
            var p = Decode(row); DunningRules.Text(p.Note, 1000);
            // Each optional payload part must be present exactly for its kind. For example, a kind
            // 4 record with a Path fails.
            if (p.Settings is null != (row.Kind != 1) || p.Block is null != (row.Kind != 2) ||
                p.Document is null != (row.Kind != 3) || (p.Path is null) != (row.Kind != 5))
                throw new InvalidDataException("Mahnereignis enthält widersprüchliche Felder.");
            switch (row.Kind)
            {
                // Later settings replace earlier ones. settingsVersion becomes this record's
                // sequence, which documents must reference.
                case 1: DunningRules.Settings(p.Settings!); if (p.Note != p.Settings!.Note) throw new InvalidDataException("Vorlagenvermerk widersprüchlich."); settings = p.Settings; settingsVersion = row.Sequence; break;
                case 2: { DunningRules.Block(p.Block!); await ValidateBlockTarget(db, company, p.Block!, ct); if (row.InvoiceId != p.Block!.InvoiceId || row.PartnerId != p.Block.PartnerId || p.Note != p.Block.Note) throw new InvalidDataException("Mahn-Sperrbezug beschädigt."); blocks.Add(p.Block!); break; }
                case 3:
                {
                    var document = p.Document!;
                    var app = document.Preview; var input = app.Input; var item = input.Item;
                    // The preview revision must equal sequence - 1, meaning no record was added
                    // between preview and save. The document must also use the settings in force
                    // at that point of the chain.
                    if (!document.Reviewed || app.Revision != row.Sequence - 1 || input.Request.Id != row.Id ||
                        input.CompanyId != company || row.InvoiceId != item.InvoiceId || row.PartnerId != item.PartnerId ||
                        row.RemainingCents != MoneyCents.FromDecimal(item.Remaining) || input.SettingsVersion != settingsVersion ||
                        !Equal(input.Settings, settings) || input.Request.Note != p.Note)
                        throw new InvalidDataException("Mahndokument widerspricht seinen Metadaten.");
                    // The events with sequence up to the item's invoice revision must be exactly
                    // the stored event ids, and the last of them must carry that revision (0 when
                    // there are none).
                    var events = inv.Events.Where(x => x.Sequence <= item.InvoiceRevision).ToArray();
                    if (!events.Select(x => x.Id).SequenceEqual(item.EventIds) || item.InvoiceRevision != (events.LastOrDefault()?.Sequence ?? 0))
                        throw new InvalidDataException("Mahn-OP-Quellstand fehlt.");
                    // The catalog is truncated to those events so the item can be rebuilt as it
                    // was at issue.
                    var catalogAtIssue = inv with { Events = events, Revision = item.InvoiceRevision };
                    // Recipient, active flags and journal reversal are taken from the stored item
                    // before comparing. The stored recipient version may not be newer than the
                    // partner's current version.
                    if (!Equal(BuildItems(catalogAtIssue, input.Request.Date).Single(x => x.InvoiceId == item.InvoiceId) with { Recipient = item.Recipient, ActivePartner = item.ActivePartner, ActiveAccount = item.ActiveAccount, JournalReversed = item.JournalReversed }, item)
                        || item.Recipient.Version > inv.Partners.Partners.Single(x => x.Id == item.PartnerId).Version)
                        throw new InvalidDataException("Mahndokument widerspricht seinem OP-Nachweis.");
                    // The repeat flag is recomputed from the documents replayed so far. A repeat
                    // must also carry confirmation.
                    bool repeat = docs.Any(x => x.InvoiceId == item.InvoiceId && x.Stage == input.Request.Stage && !x.Voided);
                    if (repeat != input.RepeatedStage || (repeat && !document.RepeatConfirmed)) throw new InvalidDataException("Wiederholter Mahnstand ohne Freigabe.");
                    DunningRules.Preview(input, blocks);
                    // The stored text and HTML must still match what the renderer produces for the
                    // stored input.
                    if (!DunningRenderer.MatchesStored(input, app.Text, app.Html)) throw new InvalidDataException("Mahndokument wurde verändert.");
                    docs.Add(new(row.Id, item.InvoiceId, item.Number, input.Request.Stage, input.Request.Date, item.Remaining, false, 0, p.Note));
                    break;
                }
                case 4:
                {
                    // Only a currently active document can be voided. A second void of the same
                    // document finds no match and fails.
                    var old = docs.SingleOrDefault(x => x.Id == row.RelatedId && !x.Voided) ?? throw new InvalidDataException("Ungültige Mahndokument-Aufhebung.");
                    docs[docs.IndexOf(old)] = old with { Voided = true };
                    break;
                }
                case 5:
                    // The document must still be active at the moment of the attempt.
                    if (!docs.Any(x => x.Id == row.RelatedId && !x.Voided) || !LocalFilePaths.HasRecordedLocalExtension(p.Path, ExportExtensions))
                        throw new InvalidDataException("Ungültiger Mahn-Exportbezug.");
                    break;
                case 6: case 7:
                {
                    // The attempt must be an earlier kind 5 record.
                    var attempt = rows.SingleOrDefault(x => x.Id == row.RelatedId && x.Kind == 5 && x.Sequence < row.Sequence)
                        ?? throw new InvalidDataException("Mahn-Exportversuch fehlt.");
                    if (history.Any(x => x.RelatedId == attempt.Id && x.Kind is 6 or 7))
                        throw new InvalidDataException("Doppeltes Mahn-Exportergebnis.");
                    if (row.Kind == 6)
                    {
                        // The document is looked up by id alone, so a success is counted even if
                        // the document was voided after the attempt.
                        var old = docs.Single(x => x.Id == attempt.RelatedId);
                        docs[docs.IndexOf(old)] = old with { Exports = old.Exports + 1 };
                    }
                    break;
                }
                default: throw new InvalidDataException("Unbekannte Mahnereignisart.");
            }
            history.Add(new(row.Id, row.Sequence, row.Kind, row.InvoiceId, row.PartnerId, row.RelatedId, p.Note, row.TimestampUtc, row.Actor, row.Sha256));
            // The next record must chain to this one's seal.
            previousHash = row.Sha256;
        }
        if (includePdf)
        {
            var pdfs = await db.DunningPdfs.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Sequence).ToArrayAsync(ct);
            // A missing PDF state row counts as 0, as with the record counter.
            if ((await db.DunningPdfStates.AsNoTracking().Where(x => x.CompanyId == company).Select(x => (int?)x.Count).SingleOrDefaultAsync(ct) ?? 0) != pdfs.Length)
                throw new InvalidDataException("PDF-Dokumentarchiv ist unvollständig.");
            for (int i = 0; i < pdfs.Length; i++)
            {
                var pdf = pdfs[i]; var source = rows.SingleOrDefault(x => x.Id == pdf.DocumentId && x.Kind == 3);
                // Each PDF must be numbered in order, reference an existing kind 3 record by its
                // current seal, have a matching size and hash, be at least 100 bytes long and
                // start with the %PDF- header.
                if (pdf.Sequence != i + 1 || pdf.RendererVersion != 1 || source?.Sha256 != pdf.SourceSha256 ||
                    pdf.ByteCount != pdf.Content.Length || pdf.Sha256 != Hash(pdf.Content) ||
                    pdf.Content.Length < 100 || !pdf.Content.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
                    throw new InvalidDataException("PDF-Dokument oder Quellnachweis ist beschädigt.");
            }
        }
        // Items are built for the requested date from the full, current catalog.
        var items = BuildItems(inv, date);
        // The fingerprint covers company, name, counter, settings, items, blocks and documents,
        // but not history or PDFs. Because documents hold export counts, a successful export still
        // changes it.
        string fingerprint = Hash(Bytes(new { company, name, state, settingsVersion, settings, items, blocks, docs }));
        return new(company, name, state ?? 0, settingsVersion, settings, items, blocks, docs, history, fingerprint);
    }

    async Task<Guid> Append(LedgerDbContext db, Guid company, int kind, Guid? invoice, Guid? partner, Guid? related, DunningPayload payload, long remaining, CancellationToken ct, Guid? id = null)
    {
        var state = await db.DunningStates.SingleOrDefaultAsync(x => x.CompanyId == company, ct);
        // The state row is saved first so the counter row exists and is tracked before it is
        // incremented below.
        if (state is null) { state = new DunningStateRow { CompanyId = company }; db.DunningStates.Add(state); await db.SaveChangesAsync(ct); }
        // The previous hash comes from the highest-sequence record, while the new sequence comes
        // from the counter. Replay requires the two to agree.
        var previous = await db.DunningRecords.AsNoTracking().Where(x => x.CompanyId == company).OrderByDescending(x => x.Sequence).FirstOrDefaultAsync(ct);
        var row = new DunningRecordRow { Id = id ?? Guid.NewGuid(), CompanyId = company, Sequence = checked(state.Count + 1), Kind = kind,
            InvoiceId = invoice, PartnerId = partner, RelatedId = related, Payload = Bytes(payload), RemainingCents = remaining,
            PreviousHash = previous?.Sha256 ?? "", TimestampUtc = DateTime.UtcNow, Actor = actor };
        // The seal is computed after every other column has been set, because it covers all of
        // them.
        row.Sha256 = Seal(row); db.DunningRecords.Add(row); await db.SaveChangesAsync(ct);
        // checked makes an int overflow throw instead of wrapping to a negative sequence.
        state.Count = checked(state.Count + 1); await db.SaveChangesAsync(ct);
        return row.Id;
    }

    async Task<T> Transaction<T>(bool write, Func<LedgerDbContext, Task<T>> action, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.Database.OpenConnectionAsync(ct);
        // Microsoft.Data.Sqlite's BeginTransaction takes a deferred flag: reads start deferred,
        // while writes start immediate and take the write lock at once. Two writers therefore
        // cannot both replay the same state and then both append.
        await using var sqlite = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(!write);
        await using var tx = await db.Database.UseTransactionAsync(sqlite, ct);
        // Commit happens only after the action succeeds. Any exception leaves the transaction
        // uncommitted and it is discarded on disposal. SQLite error code 19 (constraint violation)
        // is turned into a domain message asking the user to reload.
        try { var r = await action(db); await sqlite.CommitAsync(ct); return r; }
        catch (DbUpdateException ex) when (ex.InnerException is SqliteException { SqliteErrorCode: 19 })
        { throw new DomainValidationException("Mahnstand widerspricht einer Schutzregel oder wurde parallel geändert. Neu laden und prüfen."); }
    }
}
