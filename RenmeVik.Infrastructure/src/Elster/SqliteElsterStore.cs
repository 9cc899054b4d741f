/*
 * Keeps each company's ELSTER preparation evidence in SQLite as an append-only chain of records,
 * where each record's SHA-256 seal covers the previous record's seal. Every public operation runs
 * inside Transaction. It first rebuilds and fully re-verifies the company's chain with the static
 * ReadAsync, and write operations then add exactly one record through Append. Writes based on
 * something the caller saw earlier are checked against current data: either a revision number (the
 * record count) or a preview rebuilt and compared byte for byte as JSON. A separate per-company
 * state row counts the records and must match the number of stored rows.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RenmeVik.Application.Elster;
using RenmeVik.Application.Vat;
using RenmeVik.Domain;
using RenmeVik.Domain.Elster;
using RenmeVik.Domain.Vat;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.Infrastructure.Elster;

/// <summary>Append-only ELSTER preparation/pre-check evidence, chained by SHA-256 hashes.</summary>
public sealed class SqliteElsterStore : IElsterStore
{
    private readonly IDbContextFactory<LedgerDbContext> factory;
    private readonly string actor;
    /// <summary>
    /// Checks ERiC package manifests when a profile is saved; when none is injected, a
    /// LocalEricPackageInspector is used.
    /// </summary>
    private readonly IEricPackageInspector inspector;
    public SqliteElsterStore(IDbContextFactory<LedgerDbContext> factory, string actor, IEricPackageInspector? inspector = null)
    {
        // The actor is checked with the same text rule used for notes, here with a 200-character
        // limit, before it is stamped on every appended record.
        VatCalculator.Text(actor, 200);
        this.factory = factory;
        this.actor = actor;
        this.inspector = inspector ?? new LocalEricPackageInspector();
    }
    private static byte[] Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);
    /// <summary>
    /// Structural equality by serialized form: two values are equal only if their JSON UTF-8 bytes
    /// match exactly, so a difference in any serialized property makes them unequal.
    /// </summary>
    private static bool Equal<T>(T a, T b) => Bytes(a).AsSpan().SequenceEqual(Bytes(b));
    private static T Decode<T>(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes) ?? throw new InvalidDataException("Leeres ELSTER-Vorbereitungsartefakt.");
    /// <summary>
    /// The hash covers every stored column except Sha256 itself, with the payload base64-encoded,
    /// so a change to any of these fields, including the timestamp or the previous hash, changes
    /// the seal.
    /// </summary>
    private static string Seal(ElsterRecordRow r) => Convert.ToHexString(SHA256.HashData(Bytes(new { r.Id, r.CompanyId, r.Sequence, r.Kind, r.SubjectId, r.Version, r.VatRecordId, r.ProfileRecordId, r.PreviousHash, r.TimestampUtc, r.Actor, Payload = Convert.ToBase64String(r.Payload) })));
    public Task<ElsterWorkspace> LoadAsync(Guid company, CancellationToken ct) => Transaction(false, db => ReadAsync(db, company, ct), ct);
    public async Task SaveProfileAsync(Guid company, int revision, ElsterProfileDraft draft, CancellationToken ct) => await Transaction(true, async db =>
    {
        var data = await ReadAsync(db, company, ct);
        // Optimistic concurrency: the revision is the current record count, so any append since
        // the caller loaded the workspace makes this throw.
        Revision(data, revision);
        ElsterService.ValidateProfile(draft);
    // The package is inspected again from its root folder, and the fresh manifest must serialize
    // identically to the submitted one, so a file that changed on disk is rejected.
    if (draft.Package is { } package && !Equal(await inspector.InspectAsync(package.Root, ct), package)) throw new DomainValidationException("Paketnachweis wurde verändert oder Paketinhalt ist nicht mehr aktuell. Erneut prüfen.");
        var id = Guid.NewGuid();
        // The profile id doubles as the record id, and its version is one more than the existing
        // profile count; ReadAsync later requires both of these relations.
        var profile = new ElsterProfile(id, data.Profiles.Count + 1, draft.ManufacturerId.Trim(), draft.RegistrationConfirmed, draft.TermsReviewed, draft.SourceNote.Trim(), draft.Package);
        // Profile records use the company as subject, carry no VAT or profile reference, and use
        // SourceNote as the note, which is exactly what ReadAsync checks.
        await Append(db, company, data, "Profil", company, profile.Version, null, null, id, new ElsterPayload("Profil", profile, null, null, profile.SourceNote, "NICHT AUSGEFÜHRT", false), ct);
        // The value is a dummy, returned only to fit the generic Transaction signature.
        return true;
    }, ct);
    public Task<ElsterPreview> PreviewAsync(Guid company, Guid vatReport, string note, CancellationToken ct) => Transaction(false, db => CreatePreview(db, company, vatReport, note, ct), ct);
    /// <summary>
    /// Shared by PreviewAsync and SavePreparationAsync, so a saved preparation must match what a
    /// fresh preview would produce at save time.
    /// </summary>
    private static async Task<ElsterPreview> CreatePreview(LedgerDbContext db, Guid company, Guid vatReport, string note, CancellationToken ct)
    {
        VatCalculator.Text(note, 1000);
        var data = await ReadAsync(db, company, ct);
        // The newest profile is always the one embedded in the preview.
        var profile = data.Profiles.LastOrDefault() ?? throw new DomainValidationException("Zuerst einen lokalen Hersteller-/Voraussetzungsstand dokumentieren; fehlende Voraussetzungen dürfen ausdrücklich offen bleiben.");
        var vat = await RenmeVik.Infrastructure.Vat.SqliteVatStore.ReadAsync(db, company, ct);
        var source = await Source(db, company, vatReport, ct);
        var year = source.Payload.Result.Year;
        // The chosen report must still be the latest one saved for its year, frequency and period,
        // and the year's current VAT input must equal the input frozen into that report.
        var report = vat.Reports.LastOrDefault(x => x.Year == year && x.Frequency == source.Payload.Result.Frequency && x.PeriodCode == source.Payload.Result.PeriodCode);
        if (report is null || report.Id != vatReport || !Equal(vat.Input(year), source.Payload.Input)) throw new DomainValidationException("UStVA-Stand ist überholt oder seine Quellen wurden geändert. Zuerst einen aktuellen Stand unter UStVA speichern.");
        var preparation = ElsterPreparation.Create(company, vatReport, source.Sha256, source.Payload.Result);
        var payload = new ElsterPayload("Vorbereitung", profile, preparation, null, note.Trim(), "NICHT AUSGEFÜHRT", false);
        // Including the workspace revision and the VAT fingerprint makes a later comparison detect
        // appends or VAT changes made after the preview.
        return new ElsterPreview(data.Revision, vat.Fingerprint, payload);
    }
    public Task<Guid> SavePreparationAsync(Guid company, ElsterPreview preview, CancellationToken ct) => Transaction(true, async db =>
    {
        var report = (preview.Payload.Preparation ?? throw new DomainValidationException("Zuerst eine lokale Übergabe prüfen.")).VatReportId;
        // The preview is rebuilt inside the write transaction and compared as a whole, so any
        // change to the profile, the VAT sources, the revision or the note rejects the save.
        if (!Equal(await CreatePreview(db, company, report, preview.Payload.Note, ct), preview)) throw new DomainValidationException("Profil, UStVA-Quellen oder Vorschau wurden geändert. Neu prüfen.");
        var data = await ReadAsync(db, company, ct);
        var id = Guid.NewGuid();
        // Subject and VAT reference are both the report id, and the version counts earlier
        // preparations of the same report: the second preparation of a report gets version 2.
        await Append(db, company, data, "Vorbereitung", report, data.History.Count(x => x.Kind == "Vorbereitung" && x.VatReportId == report) + 1, report, preview.Payload.Profile!.Id, id, preview.Payload, ct);
        return id;
    }, ct);
    public Task<Guid> RunSelfTestAsync(Guid company, int revision, string note, CancellationToken ct) => Transaction(true, async db =>
    {
        VatCalculator.Text(note, 1000);
        var data = await ReadAsync(db, company, ct);
        Revision(data, revision);
        var id = Guid.NewGuid();
        // A self-test may run before any profile exists, in which case both the profile reference
        // and the payload profile stay null.
        var profile = data.Profiles.LastOrDefault();
        // ReadAsync compares the stored results with a fresh ElsterSyntheticTests.Run(), so a
        // stored self-test stays valid only while Run() gives the same serialized result.
        await Append(db, company, data, "Selbsttest", company, data.History.Count(x => x.Kind == "Selbsttest") + 1, null, profile?.Id, id, new ElsterPayload("Selbsttest", profile, null, ElsterSyntheticTests.Run(), note.Trim(), "NICHT AUSGEFÜHRT", false), ct);
        return id;
    }, ct);
    public Task<ElsterSavedRecord> ReadAsync(Guid company, Guid id, CancellationToken ct) => Transaction(false, async db =>
    {
        var data = await ReadAsync(db, company, ct);
        // The id is looked up in the verified history, which holds only this company's records,
        // before the raw row is read.
        var info = data.History.SingleOrDefault(x => x.Id == id) ?? throw new DomainValidationException("Vorbereitungsstand desselben Mandanten auswählen.");
        var row = await db.ElsterRecords.AsNoTracking().SingleAsync(x => x.Id == id && x.CompanyId == company, ct);
        return new ElsterSavedRecord(info, Decode<ElsterPayload>(row.Payload), row.Sha256);
    }, ct);
    internal static async Task<ElsterWorkspace> ReadAsync(LedgerDbContext db, Guid company, CancellationToken ct)
    {
        var vat = await RenmeVik.Infrastructure.Vat.SqliteVatStore.ReadAsync(db, company, ct);
        var rows = await db.ElsterRecords.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Sequence).ToArrayAsync(ct);
        var amounts = await db.ElsterAmounts.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Position).ToArrayAsync(ct);
        // A missing state row counts as zero, which matches a company with no records.
        var count = (await db.ElsterStates.Where(x => x.CompanyId == company).Select(x => (int?)x.Count).SingleOrDefaultAsync(ct)).GetValueOrDefault();
        if (count != rows.Length) throw new InvalidDataException("ELSTER-Vorbereitungshistorie ist unvollständig.");
        var profiles = new List<ElsterProfile>();
        var history = new List<ElsterRecordInfo>();
        // An empty string is the expected previous hash of the first record, matching what Append
        // writes when no row exists yet.
        var previous = "";
        foreach (var row in rows)
        {
            // For example, the third row must have Sequence 3, a PreviousHash equal to the second
            // row's Sha256, and a Sha256 equal to its own recomputed seal.
            if (row.Sequence != history.Count + 1 || row.PreviousHash != previous || Seal(row) != row.Sha256) throw new InvalidDataException("ELSTER-Vorbereitungskette beschädigt.");
            previous = row.Sha256;
            var payload = Decode<ElsterPayload>(row.Payload);
            VatCalculator.Text(payload.Note, 1000);
            // No local artifact may claim official validation or transmission.
            if (payload.Kind != row.Kind || payload.OfficialValidationStatus != "NICHT AUSGEFÜHRT" || payload.Transmitted) throw new InvalidDataException("Unzulässiger amtlicher Status in einem lokalen Vorbereitungsartefakt.");
            var lines = amounts.Where(x => x.RecordId == row.Id).ToArray();
            if (row.Kind == "Profil")
            {
                var p = payload.Profile ?? throw new InvalidDataException("Profil fehlt.");
                ElsterService.ValidateProfile(new ElsterProfileDraft(p.ManufacturerId, p.RegistrationConfirmed, p.TermsReviewed, p.SourceNote, p.Package));
                if (p.Package is { } package)
                {
                    // The manifest fingerprint is recomputed from the file list, and the paths
                    // must already be in ordinal order.
                    if (LocalEricPackageInspector.Fingerprint(package.Files) != package.Fingerprint || !package.Files.Select(x => x.Path).SequenceEqual(package.Files.Select(x => x.Path).OrderBy(x => x, StringComparer.Ordinal))) throw new InvalidDataException("Paketmanifest beschädigt.");
                }
                if (row.SubjectId != company || row.VatRecordId is not null || row.ProfileRecordId is not null || p.Id != row.Id || p.Version != profiles.Count + 1 || row.Version != p.Version || payload.Preparation is not null || payload.SelfTest is not null || lines.Length != 0 || payload.Note != p.SourceNote) throw new InvalidDataException("Profilhistorie beschädigt.");
                profiles.Add(p);
            }
            else
            {
                if (row.ProfileRecordId is { } profileId)
                {
                    // A referenced profile must appear earlier in the chain, and the embedded copy
                    // must serialize identically to it.
                    if (!profiles.Any(x => x.Id == profileId && Equal(x, payload.Profile))) throw new InvalidDataException("Historischer Profilbezug beschädigt.");
                }
                else
                {
                    if (payload.Profile is not null) throw new InvalidDataException("Fehlender Profilbezug.");
                }
                if (row.Kind == "Vorbereitung")
                {
                    var p = payload.Preparation ?? throw new InvalidDataException("Übergabe fehlt.");
                    p.Validate();
                    // A missing VAT reference falls back to Guid.Empty, which Source cannot find
                    // and therefore throws for.
                    var source = await Source(db, company, row.VatRecordId ?? Guid.Empty, ct);
                    // The preparation is derived again from the stored VAT record, so changing
                    // that record makes this chain entry fail.
                    var expected = ElsterPreparation.Create(company, row.VatRecordId!.Value, source.Sha256, source.Payload.Result);
                    if (!Equal(p, expected) || row.SubjectId != p.VatReportId || row.ProfileRecordId is null || payload.SelfTest is not null || row.Version != history.Count(x => x.Kind == "Vorbereitung" && x.VatReportId == row.VatRecordId) + 1 || lines.Length != p.Fields.Count) throw new InvalidDataException("UStVA-Übergabe oder Quellenbezug beschädigt.");
                    for (var i = 0; i < lines.Length; i++)
                    {
                        var l = lines[i]; var f = p.Fields[i];
                        // Amount row i must mirror field i; the field value is parsed with the
                        // invariant culture, so "1234.56" is read with a dot as the decimal
                        // separator, exactly as Append did.
                        if (l.Position != i || l.Code != f.Code || l.WholeEuros != f.WholeEuros || l.ValueCents != MoneyCents.FromDecimal(decimal.Parse(f.Value, CultureInfo.InvariantCulture))) throw new InvalidDataException("ELSTER-Kennzahlen-Centwerte beschädigt.");
                    }
                }
                else if (row.Kind == "Selbsttest")
                {
                    if (row.SubjectId != company || row.VatRecordId is not null || row.Version != history.Count(x => x.Kind == "Selbsttest") + 1 || payload.Preparation is not null || !Equal(payload.SelfTest, ElsterSyntheticTests.Run()) || lines.Length != 0) throw new InvalidDataException("Synthetischer Selbsttestnachweis beschädigt.");
                }
                else throw new InvalidDataException("Unbekanntes Vorbereitungsereignis.");
            }
            history.Add(new(row.Id, row.Sequence, row.Kind, row.Version, row.VatRecordId, row.TimestampUtc, row.Actor, payload.Note));
        }
        // The verified record count becomes the workspace revision that callers pass back on
        // writes.
        return new(count, profiles, history, vat.Reports);
    }
    private async Task Append(LedgerDbContext db, Guid company, ElsterWorkspace data, string kind, Guid subject, int version, Guid? vat, Guid? profile, Guid id, ElsterPayload payload, CancellationToken ct)
    {
        var bytes = Bytes(payload);
        // The serialized payload may be at most 10 × 1024 × 1024 = 10,485,760 bytes.
        if (bytes.Length > 10 * 1024 * 1024) throw new DomainValidationException("Vorbereitungsartefakt überschreitet 10 MiB.");
        var state = await db.ElsterStates.SingleOrDefaultAsync(x => x.CompanyId == company, ct);
        if (state is null)
        {
            state = new() { CompanyId = company };
            db.ElsterStates.Add(state);
            // The state row is saved before the record so that the final count update has a
            // persisted row to modify.
            await db.SaveChangesAsync(ct);
        }
        // The link hash comes from the database's highest sequence, not from the workspace.
        var last = await db.ElsterRecords.AsNoTracking().Where(x => x.CompanyId == company).OrderByDescending(x => x.Sequence).FirstOrDefaultAsync(ct);
        // Sequence is revision plus one, and checked makes it throw instead of wrapping at
        // int.MaxValue. The timestamp is set before sealing so the hash covers it.
        var row = new ElsterRecordRow { Id = id, CompanyId = company, Sequence = checked(data.Revision + 1), Kind = kind, SubjectId = subject, Version = version, VatRecordId = vat, ProfileRecordId = profile, Payload = bytes, PreviousHash = last?.Sha256 ?? "", TimestampUtc = DateTime.UtcNow, Actor = actor };
        row.Sha256 = Seal(row);
        db.ElsterRecords.Add(row);
        // The record is saved before its amount rows, which reference it by RecordId.
        await db.SaveChangesAsync(ct);
        if (payload.Preparation is { } p)
            for (var i = 0; i < p.Fields.Count; i++)
            {
                var f = p.Fields[i];
                db.ElsterAmounts.Add(new() { RecordId = id, CompanyId = company, Position = i, Code = f.Code, WholeEuros = f.WholeEuros, ValueCents = MoneyCents.FromDecimal(decimal.Parse(f.Value, CultureInfo.InvariantCulture)) });
            }
        await db.SaveChangesAsync(ct);
        // The count is raised last so that it equals the row count after commit; everything
        // commits or rolls back together in Transaction.
        state.Count++;
        await db.SaveChangesAsync(ct);
    }
    private static void Revision(ElsterWorkspace data, int expected) { if (data.Revision != expected) throw new DomainValidationException("Vorbereitungsstand wurde geändert. Neu laden."); }
    private static async Task<(VatReportPayload Payload, string Sha256)> Source(LedgerDbContext db, Guid company, Guid id, CancellationToken ct)
    {
        // The lookup is restricted to this company and to one record kind, so ids from another
        // company are rejected.
        var r = await db.VatRecords.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id && x.CompanyId == company && x.Kind == 3, ct) ?? throw new DomainValidationException("Gespeicherter UStVA-Auswertungsstand fehlt oder gehört einem anderen Mandanten.");
        return (Decode<VatReportPayload>(r.Payload), r.Sha256);
    }
    private async Task<T> Transaction<T>(bool write, Func<LedgerDbContext, Task<T>> action, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.Database.OpenConnectionAsync(ct);
        var conn = (Microsoft.Data.Sqlite.SqliteConnection)db.Database.GetDbConnection();
        // SqliteConnection.BeginTransaction(deferred): reads use a deferred transaction, while
        // writes take the write lock at once, so concurrent writers serialize instead of failing
        // later when they upgrade the lock.
        await using var tx = conn.BeginTransaction(!write);
        // EF Core enlists in the same transaction, so its queries and SaveChanges share one
        // snapshot and one commit.
        await using var efTx = await db.Database.UseTransactionAsync(tx, ct);
        try
        {
            // If the action throws, no commit happens and disposing the transaction discards every
            // SaveChanges made so far.
            var result = await action(db);
            await tx.CommitAsync(ct);
            return result;
        }
        catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.Sqlite.SqliteException sql && sql.SqliteErrorCode == 19)
        {
            throw new DomainValidationException("Vorbereitungsstand widerspricht einer Schutzregel oder wurde parallel geändert. Neu laden und prüfen.");
        }
    }
}
