/*
 * Keeps DATEV export batches in SQLite and tracks how each one was written to a file. It works in
 * three steps. First, a preview is built from the company's ledger, which covers its accounts,
 * posted journal entries, fiscal years and tax revisions. Second, `PrepareAsync` rebuilds that
 * preview inside a write transaction and stores a JSON manifest with the CSV bytes, each with a
 * SHA-256 hash. Third, `StartWriteAsync` and `FinishWriteAsync` append numbered events that show
 * the outcome of writing the file. Each public call runs in its own context and transaction
 * through `TransactionAsync`, and stored artifacts are checked again by rebuilding them from their
 * manifest before they are handed out.
 */
using RenmeVik.Application.Datev;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Datev;
using RenmeVik.Infrastructure.Configuration;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace RenmeVik.Infrastructure.Datev;
public sealed class SqliteDatevStore : IDatevStore {
    readonly IDbContextFactory<LedgerDbContext> factory;
    readonly string actor;
    readonly TimeProvider clock;
    public SqliteDatevStore(IDbContextFactory<LedgerDbContext> factory, string actor, TimeProvider? clock = null) {
        // The length limit is checked before trimming, so surrounding spaces count toward the 200
        // characters. Any control character, such as a newline, is rejected.
        if (string.IsNullOrWhiteSpace(actor) || actor.Length > 200 || actor.Any(char.IsControl)) throw new ArgumentException("Gültiger lokaler Akteur erforderlich.");
        this.factory = factory; this.actor = actor.Trim(); this.clock = clock ?? TimeProvider.System;
    }
    /// <summary>
    /// History comes back newest first. The settings returned are taken from the manifest of the
    /// export with the highest sequence, or are null when the company has no exports.
    /// </summary>
    public Task<DatevCatalog> LoadAsync(Guid company, CancellationToken ct)
        => TransactionAsync(false, async db => {
            var source = await SourceAsync(db, company, ct);
            var exports = await db.DatevExports.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Sequence).ToArrayAsync(ct);
            var events = await db.DatevExportEvents.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Sequence).ToArrayAsync(ct);
            var history = exports.Select(x => {
                var m = Manifest(x); var g = events.Where(e => e.ExportId == x.Id).ToArray();
                // Only the event with the highest sequence matters here. A `WriteStarted` with no
                // later event means the result of that write is unknown, and an export with no
                // events counts as prepared only.
                var result = g.LastOrDefault()?.Status switch { "Written" => "Datei geschrieben – Import ungeprüft", "WriteFailed" => "Dateischreiben fehlgeschlagen", "WriteStarted" => "Schreibergebnis ungewiss", _ => "Vorbereitet – keine Datei bestätigt" };
                // The printed row number is the list index plus three, so the first row shows as
                // 3. `GU` prints 1 unless `GeneralReversal` is explicitly false. The tax rate is
                // basis points divided by 100, so 1900 prints as 19. The mapping lookup uses
                // `Single`, so it throws if a mapped account is missing from the stored source.
                var detail = $"Export-ID {x.Id} · {x.TimestampUtc:O} · {x.Actor}\nEXTF 700/21/13 · Windows-1252 · keine Festschreibung im Ziel\nBerater {m.Settings.Advisor} · Mandant {m.Settings.Client} · Sachkontenlänge {m.Settings.AccountLength}\nGeschäftsjahr ab {m.Settings.YearStart:dd.MM.yyyy} · Zeitraum {m.Settings.From:dd.MM.yyyy}–{m.Settings.Until:dd.MM.yyyy}\nPrüfvermerk: {m.Settings.ReviewNote}\nSHA-256: {x.Sha256}\nWiederholte Exportstände: {string.Join(", ", m.Repeats)}\nSchreibhistorie:\n{string.Join("\n", g.Select(e => $"{e.Version} · {e.TimestampUtc:O} · {e.Actor} · {e.Status} · {e.Path}"))}\nGespeicherte Zielkontozuordnung:\n{string.Join("\n", m.Settings.Mappings.Select(a => $"{m.Source.Accounts.Single(s => s.Id == a.AccountId).Number} ({a.AccountId}) → {a.Target}"))}\nCSV-Zeilen / Journalquellen (Positionsnummern ab 0):\n{string.Join("\n", m.Rows.Select((r, i) => { var text = $"{i + 3}: {r.Amount:0.00} {r.Side} {r.Account}/{r.CounterAccount} · {r.Date:dd.MM.yyyy} · {r.Number} · {r.Text} · GU {(r.GeneralReversal != false ? 1 : 0)} · Journal {r.JournalId} · Original {r.ReversesId} · Sollposition {r.DebitPosition} · Habenposition {r.CreditPosition}"; return text + (r.AutomaticTax is { } tax ? $" · DATEV-Steuerautomatik · Steuerposition {tax.Position} · Zielsteuerkonto {tax.Target} · {tax.Amount:0.00} EUR bei {(decimal)tax.RateBasisPoints/100:0.##} %" : " · BU 0040"); }))}";
                return new DatevExportInfo(x.Id, x.TimestampUtc, x.Actor, m.Settings.From, m.Settings.Until, m.Settings.Label, m.Rows.Count, x.Sha256, result, detail);
            }).Reverse().ToArray();
            return new DatevCatalog(source, history, exports.LastOrDefault()is null?null:Manifest(exports.Last()).Settings);
        }, ct);
    public Task<DatevPreview> PreviewAsync(Guid company, DatevSettings settings, CancellationToken ct)
        => TransactionAsync(false, async db => (await PreviewCoreAsync(db, company, settings, ct)).Preview, ct);
    /// <summary>
    /// Requires a fiscal year that starts on `YearStart` and ends on 31 December of that same year.
    /// The source hash covers the whole company source plus the tax profile, so any ledger or tax
    /// change moves it, even one unrelated to these rows.
    /// </summary>
    static async Task<(DatevPreview Preview, DatevSource Source, DatevTaxProfile TaxProfile)> PreviewCoreAsync(LedgerDbContext db, Guid company, DatevSettings settings, CancellationToken ct) {
        var source = await SourceAsync(db, company, ct);
        if (!source.Years.Any(x => x.From == settings.YearStart && x.Until == new DateOnly(settings.YearStart.Year, 12, 31))) throw new Domain.DomainValidationException("Passendes vollständiges Kalendergeschäftsjahr im Mandanten fehlt.");
        var taxProfile = await ReadTaxProfileAsync(db, company, ct);
        var rows = DatevBatch.Build(company, settings, source.Accounts, source.Journal, taxProfile);
        // The CSV is built here only to detect text that cannot be encoded. The bytes and the
        // current time used for this build are thrown away.
        try { DatevCsv.Create(settings, rows, DateTime.UtcNow); } catch (EncoderFallbackException) { throw new Domain.DomainValidationException("Ein Buchungstext enthält Zeichen außerhalb von Windows-1252. Keine Ersetzung oder Kürzung; dieser Stapel kann nicht exportiert werden."); }
        var ids = rows.Select(x => x.JournalId).ToHashSet(); var overlaps = new List<Guid>();
        // An earlier export overlaps when its manifest contains a row for any journal entry in
        // this batch. Such exports are listed in sequence order.
        foreach (var row in await db.DatevExports.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Sequence).ToArrayAsync(ct)) if (Manifest(row).Rows.Any(x => ids.Contains(x.JournalId))) overlaps.Add(row.Id);
        return (new DatevPreview(settings, Hash(JsonSerializer.Serialize(new { source, taxProfile })), rows, overlaps), source, taxProfile);
    }
    public Task<DatevArtifact> PrepareAsync(Guid company, DatevPreview preview, bool repeatConfirmed, CancellationToken ct)
        => TransactionAsync(true, async db => {
            // The preview is recomputed inside the write transaction. What gets stored is
            // therefore what this transaction sees, not what the caller's preview saw.
            var previewed = await PreviewCoreAsync(db, company, preview.Settings, ct);
            var current = previewed.Preview; var source = previewed.Source;
            // Rows are compared by their JSON form. Any difference in a row, or in the source
            // hash, rejects the preview.
            if (current.SourceHash != preview.SourceHash || JsonSerializer.Serialize(current.Rows) != JsonSerializer.Serialize(preview.Rows)) throw new Domain.DomainValidationException("Journal, Kontenzuordnung oder Steuerkonfiguration seit der Vorschau geändert. Neue Vorschau erforderlich.");
            if (current.OverlappingExports.Count > 0 && !repeatConfirmed) throw new Domain.DomainValidationException("Diese Journale sind bereits in einem Exportstand enthalten. Wiederholung ausdrücklich bestätigen; doppelten DATEV-Import vermeiden.");
            // The originals of reversal entries are added to the set. This keeps the entries they
            // reverse inside the manifest's source.
            var ids = current.Rows.Select(x => x.JournalId).Concat(current.Rows.Where(x => x.ReversesId is not null).Select(x => x.ReversesId!.Value)).ToHashSet();
            // Mapped accounts are kept even when no line uses them, because the history view looks
            // each mapping's account up in the stored source.
            var journal = source.Journal.Where(x => ids.Contains(x.Id)).ToArray(); var accountIds = journal.SelectMany(x => x.Lines).Select(x => x.AccountId).Concat(preview.Settings.Mappings.Select(x => x.AccountId)).ToHashSet();
            // Only the fiscal year starting at `YearStart` is stored. `ValidateArtifact` needs it
            // to end on 31 December of that year.
            var exported = new DatevSource(company, source.Accounts.Where(x => accountIds.Contains(x.Id)).ToArray(), journal, source.Years.Where(x => x.From == preview.Settings.YearStart).ToArray());
            var now = clock.GetUtcNow().UtcDateTime;
            var releasedTax = current.Rows.All(row => row.AutomaticTax is null) ? null : previewed.TaxProfile;
            // The manifest version is 1 when no row uses automatic tax and the profile is left
            // out, and 2 when the profile is stored. `ValidateArtifact` checks this pairing.
            var manifest = JsonSerializer.Serialize(new DatevManifest(releasedTax is null ? 1 : 2, exported, preview.Settings, current.Rows, current.OverlappingExports, now, releasedTax));
            // The same `now` goes into both the manifest and the record. Validation rebuilds the
            // CSV from the record's timestamp and must match these bytes exactly.
            var bytes = DatevCsv.Create(preview.Settings, current.Rows, now);
            var record = new DatevExportRow { Id = Guid.NewGuid(), CompanyId = company, Actor = actor, TimestampUtc = now, ManifestJson = manifest, ManifestHash = Hash(manifest), Content = bytes, Sha256 = Hash(bytes) };
            db.DatevExports.Add(record); await db.SaveChangesAsync(ct); return new DatevArtifact(record.Id, record.Sha256, bytes);
        }, ct);
    public Task<DatevArtifact> ReadArtifactAsync(Guid company, Guid export, CancellationToken ct)
        => TransactionAsync(false, async db => { var row = await FindAsync(db, company, export, ct); ValidateArtifact(row); return new DatevArtifact(row.Id, row.Sha256, row.Content); }, ct);
    /// <summary>
    /// Versions start at 1 and grow by one per event of that export. The path is normalised to a
    /// `.csv` file first. `FindAsync` rejects exports that belong to another company before any
    /// event is added.
    /// </summary>
    public Task<int> StartWriteAsync(Guid company, Guid export, string path, CancellationToken ct)
        => TransactionAsync(true, async db => { var full = LocalFilePaths.Normalize(path, ".csv"); await FindAsync(db, company, export, ct); var last = await db.DatevExportEvents.Where(x => x.ExportId == export).OrderByDescending(x => x.Version).FirstOrDefaultAsync(ct); var version = checked((last?.Version ?? 0) + 1); db.DatevExportEvents.Add(Event(company, export, version, "WriteStarted", full)); await db.SaveChangesAsync(ct); return version; }, ct);
    public async Task FinishWriteAsync(Guid company, Guid export, int version, bool success, CancellationToken ct) {
        // This succeeds only if the newest event is the `WriteStarted` with the given version. The
        // result is then stored as version plus one with the same path. A second finish, or a
        // newer start in between, is rejected.
        await TransactionAsync(true, async db => { var last = await db.DatevExportEvents.Where(x => x.CompanyId == company && x.ExportId == export).OrderByDescending(x => x.Version).FirstOrDefaultAsync(ct); if (last?.Version != version || last.Status != "WriteStarted") throw new Domain.DomainValidationException("Export-Schreibstand geändert; Ergebnis bleibt gegebenenfalls ungewiss."); db.DatevExportEvents.Add(Event(company, export, checked(version + 1), success ? "Written" : "WriteFailed", last.Path)); await db.SaveChangesAsync(ct); return true; }, ct);
    }
    DatevExportEventRow Event(Guid company, Guid export, int version, string status, string path) => new() { CompanyId = company, ExportId = export, Version = version, Status = status, Path = path, Actor = actor, TimestampUtc = clock.GetUtcNow().UtcDateTime };
    /// <summary>
    /// A missing export and one owned by another company produce the same error.
    /// </summary>
    static async Task<DatevExportRow> FindAsync(LedgerDbContext db, Guid company, Guid export, CancellationToken ct) => await db.DatevExports.AsNoTracking().SingleOrDefaultAsync(x => x.Id == export && x.CompanyId == company, ct) ?? throw new Domain.DomainValidationException("Exportstand fehlt oder gehört einem anderen Mandanten.");
    /// <summary>
    /// Accounts and journal entries are ordered by Id, and lines by position, so the serialised
    /// source and its hash are stable. Only posted entries are included. Cents are converted to
    /// decimal amounts.
    /// </summary>
    internal static async Task<DatevSource> SourceAsync(LedgerDbContext db, Guid company, CancellationToken ct) {
        if (!await db.Companies.AnyAsync(x => x.Id == company, ct)) throw new Domain.DomainValidationException("Mandant fehlt.");
        var personal = await db.PersonalAccounts.AsNoTracking().Where(x => x.CompanyId == company).Select(x => x.AccountId).ToArrayAsync(ct);
        var rows = await db.Accounts.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Id).ToArrayAsync(ct);
        var accounts = rows.Select(x => new DatevAccount(x.Id, company, x.Number, x.Name, personal.Contains(x.Id))).ToArray();
        var entries = await db.JournalEntries.AsNoTracking().Include(x => x.Lines).Where(x => x.CompanyId == company && x.IsPosted).OrderBy(x => x.Id).ToArrayAsync(ct);
        var journal = entries.Select(x => new DatevJournal(x.Id, company, x.BookingDate, x.DocumentNumber, x.Description, x.ReversesEntryId, x.Lines.OrderBy(l => l.Position).Select(l => new DatevLine(l.Position, l.AccountId, MoneyCents.ToDecimal(l.DebitCents), MoneyCents.ToDecimal(l.CreditCents))).ToArray())).ToArray();
        var years = (await db.FiscalYears.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.StartsOn).ToArrayAsync(ct)).Select(x => new DatevYear(x.StartsOn, x.EndsOn)).ToArray();
        return new DatevSource(company, accounts, journal, years);
    }
    /// <summary>
    /// Revisions are read in ascending version order, capped at `version` when one is given. Tax
    /// account ids are gathered from every revision, approved or not.
    /// </summary>
    internal static async Task<DatevTaxProfile?> ReadTaxProfileAsync(LedgerDbContext db, Guid company, CancellationToken ct, int? version = null) {
        var query = db.TaxRevisions.AsNoTracking().Where(row => row.CompanyId == company);
        if (version is int number) query = query.Where(row => row.Version <= number);
        var revisions = query.OrderBy(row => row.Version).AsAsyncEnumerable().WithCancellation(ct);
        var knownTaxAccounts = new HashSet<Guid>(); var latestVersion = 0; var rules = new List<DatevTaxRule>();
        await foreach (var row in revisions) {
            var configuration = SqliteConfigurationStore.ReadRevision(row.Payload, row.Sha256);
            knownTaxAccounts.UnionWith(configuration.Keys.Where(key => key.TaxAccountId is not null).Select(key => key.TaxAccountId!.Value));
            // Rules are cleared for each revision, so only the last revision's rules survive. If
            // that revision is unapproved, the rule list is empty.
            latestVersion = row.Version; rules.Clear();
            if (!configuration.Approved) continue;
            foreach (var assignment in configuration.Assignments) {
                // `Single` throws unless exactly one key with this code spans the whole assignment
                // period.
                var key = configuration.Keys.Single(key => key.Code == assignment.Code && key.From <= assignment.From && key.Until >= assignment.Until);
                if (key.TaxAccountId is not Guid taxAccount) continue;
                // Each rule covers the overlap of assignment and period. For example, an
                // assignment from 1 January to 31 December and a period from 1 April to 30 June
                // give a rule from 1 April to 30 June.
                foreach (var period in configuration.Periods.Where(period => period.From <= assignment.Until && assignment.From <= period.Until)) rules.Add(new DatevTaxRule(assignment.AccountId, taxAccount, assignment.From > period.From ? assignment.From : period.From, assignment.Until < period.Until ? assignment.Until : period.Until, key.Category, key.RateBasisPoints));
            }
        }
        // The result is null only when no revision ever named a tax account. The account ids are
        // sorted.
        return knownTaxAccounts.Count == 0 ? null : new DatevTaxProfile(latestVersion, [.. knownTaxAccounts.Order()], rules.ToArray());
    }
    /// <summary>
    /// Each call gets a new context. The connection is opened explicitly so that the transaction
    /// begun on the raw SQLite connection is the one EF Core enlists.
    /// </summary>
    async Task<T> TransactionAsync<T>(bool write, Func<LedgerDbContext, Task<T>> action, CancellationToken ct) {
        await using var db = await factory.CreateDbContextAsync(ct); await db.Database.OpenConnectionAsync(ct);
        // Writes begin a non-deferred transaction, which takes the write lock at the start. Reads
        // stay deferred.
        await using var transaction = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(!write);
        await using var enlistment = await db.Database.UseTransactionAsync(transaction, ct);
        // The commit happens only after the action completes. If the action throws, disposal
        // discards the transaction without committing.
        var result = await action(db); await transaction.CommitAsync(ct); return result;
    }
    /// <summary>
    /// A manifest that deserialises to null throws `InvalidDataException`.
    /// </summary>
    internal static DatevManifest Manifest(DatevExportRow row) => JsonSerializer.Deserialize<DatevManifest>(row.ManifestJson)??throw new InvalidDataException("Exportnachweis fehlt.");
    internal static void ValidateArtifact(DatevExportRow row) {
        // Both hashes, the version and tax-profile pairing, the owning company, the timestamp and
        // the calendar fiscal year are checked. The rows are also rebuilt from the stored source
        // and compared as JSON, and the CSV is regenerated and compared byte for byte.
        try { var m = Manifest(row); if (Hash(row.ManifestJson)!=row.ManifestHash || Hash(row.Content)!=row.Sha256 || m.Version != (m.TaxProfile is null ? 1 : 2) || m.Source.CompanyId!=row.CompanyId || m.TimestampUtc!=row.TimestampUtc || !m.Source.Years.Any(x=>x.From==m.Settings.YearStart&&x.Until==new DateOnly(m.Settings.YearStart.Year,12,31)) || JsonSerializer.Serialize(DatevBatch.Build(row.CompanyId,m.Settings,m.Source.Accounts,m.Source.Journal,m.TaxProfile))!=JsonSerializer.Serialize(m.Rows) || !DatevCsv.Create(m.Settings,m.Rows,row.TimestampUtc).AsSpan().SequenceEqual(row.Content)) throw new InvalidDataException("Exportinhalt oder Nachweis verändert."); }
        catch(Exception ex)when(ex is not OperationCanceledException) { throw new InvalidDataException("DATEV-Exportstand hat die Integritätsprüfung nicht bestanden.",ex); }
    }
    /// <summary>
    /// Strings are hashed as UTF-8. The result is uppercase hexadecimal, as produced by
    /// `Convert.ToHexString`.
    /// </summary>
    internal static string Hash(string value) => Hash(Encoding.UTF8.GetBytes(value));
    internal static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value));
}
