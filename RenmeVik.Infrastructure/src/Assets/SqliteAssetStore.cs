/*
 * Keeps a company's fixed-asset register in SQLite through EF Core, and runs each public operation
 * in its own transaction: read-only for loading and proposals, write for registering and changing.
 * Every write first rebuilds the whole catalog with ReadAsync and compares the caller's revision,
 * so a stale view is rejected. A definition is stored once as a JSON payload with its SHA-256
 * hash, and every later change is appended as an event row. Each event links to the previous
 * event's hash and is sealed together with the definition hash. ReadAsync checks the hashes, the
 * stored columns and the domain rules again on every load.
 */
using System.IO; using System.Security.Cryptography; using System.Text; using System.Text.Json;
using RenmeVik.Application.Assets; using RenmeVik.Application.Invoices; using RenmeVik.Application.Workspace; using RenmeVik.Domain; using RenmeVik.Domain.Assets; using RenmeVik.Domain.Accounts;
using RenmeVik.Infrastructure.Invoices; using RenmeVik.Infrastructure.Persistence; using Microsoft.Data.Sqlite; using Microsoft.EntityFrameworkCore;
namespace RenmeVik.Infrastructure.Assets;
/// <summary>Company-scoped asset register; every change is appended as a hash-chained event sealed to the asset definition.</summary>
public sealed class SqliteAssetStore : IAssetStore {
    /// <summary>
    /// The actor is checked once in the constructor, then written into every event row and covered
    /// by that row's seal.
    /// </summary>
    readonly IDbContextFactory<LedgerDbContext> factory; readonly string actor;
    public SqliteAssetStore(IDbContextFactory<LedgerDbContext> factory, string actor) { AssetRules.Text(actor, 200, false); this.factory = factory; this.actor = actor; }
    /// <summary>
    /// Loading uses a deferred read transaction, so all queries in ReadAsync see one consistent
    /// snapshot.
    /// </summary>
    public Task<AssetCatalog> LoadAsync(Guid company, CancellationToken ct) => Transaction(false, db => ReadAsync(db, company, ct), ct);
    public Task<Guid> RegisterAsync(Guid company, long revision, AssetDraft draft, CancellationToken ct) => Transaction(true, async db => {
        // The whole catalog is read before registering so that the revision check, the duplicate
        // number check and the acquisition source check all see the same committed state.
        var data = await ReadAsync(db, company, ct); Revision(data, revision); Guid id = Guid.NewGuid();
        // Number and review note are trimmed before validation, so the duplicate check and the
        // stored key both use the trimmed number.
        var asset = new AssetDefinition(id, company, draft.Number.Trim(), draft.Profile, draft.Acquired, draft.InUse, draft.Cost, draft.Residual, draft.LifeMonths, draft.AssetAccountId, draft.ExpenseAccountId, draft.AcquisitionJournalId, draft.SourcePosition, draft.DocumentId, "RenmeVik.LinearMonthly/1", draft.Reviewed, draft.ReviewNote.Trim());
        AssetRules.Definition(asset); AssetRules.Accounts(asset, data.Accounts, false); Source(asset, data, false);
        // The check covers every asset of the company, including voided ones, and ignores case, so
        // "m-7" collides with an existing "M-7".
        if (data.Assets.Any(x => x.Definition.Number.ToUpperInvariant() == asset.Number.ToUpperInvariant())) throw new DomainValidationException("Anlagennummer ist für diesen Mandanten bereits vergeben, auch bei aufgehobener Erfassung.");
        // The row repeats key fields as plain columns next to the payload; ReadAsync compares each
        // column with the decoded payload and rejects any mismatch. Amounts are stored as cents
        // through MoneyCents.
        var payload = Bytes(asset); db.Assets.Add(new AssetRow { Id = id, CompanyId = company, NumberKey = asset.Number.ToUpperInvariant(), AssetAccountId = asset.AssetAccountId, ExpenseAccountId = asset.ExpenseAccountId, AcquisitionJournalId = asset.AcquisitionJournalId, SourcePosition = asset.SourcePosition, DocumentId = asset.DocumentId, CostCents = MoneyCents.FromDecimal(asset.Cost), ResidualCents = MoneyCents.FromDecimal(asset.Residual), Payload = payload, Sha256 = Hash(payload) });
        // Save first: Append queries the asset row from the database and would not find an unsaved
        // one. The opening event is version 1, Created, with the review note that the read-back
        // check expects.
        await db.SaveChangesAsync(ct); await Append(db, asset, new(Guid.NewGuid(), id, 1, AssetAction.Created, asset.Acquired, 0, null, null, null, null, null, asset.ReviewNote), ct); return id;
    }, ct);
    /// <summary>
    /// Transaction needs a result type, so the lambda returns true and the method discards it.
    /// </summary>
    public async Task ChangeAsync(Guid company, long revision, AssetChange change, CancellationToken ct) => _ = await Transaction(true, async db => {
        var data = await ReadAsync(db, company, ct); Revision(data, revision);
        // The lookup can only find assets of the given company, because ReadAsync loads nothing
        // else.
        var entry = data.Assets.SingleOrDefault(x => x.Definition.Id == change.AssetId) ?? throw new DomainValidationException("Anlage desselben Mandanten auswählen.");
        AssetRules.Change(entry.Definition, entry.Changes, change, data.Journals, data.Accounts, false);
        // A journal that is already bound to an unreversed depreciation or retirement on any asset
        // cannot be bound a second time.
        if (change.JournalId is { } journalLoaded && UsedJournal(data, journalLoaded)) throw new DomainValidationException("Journalbuchung ist bereits einer aktiven Anlagenbewegung zugeordnet.");
        // A retirement with a positive amount also needs the asset account to be of type Asset.
        if (change.Action == AssetAction.Retired && change.Amount > 0) AssetRules.RequireAccount(company, entry.Definition.AssetAccountId, AccountType.Asset, data.Accounts, false);
        await Append(db, entry.Definition, change, ct); return true;
    }, ct);
    /// <summary>
    /// Builds a posting proposal in a read-only transaction: either the next open depreciation
    /// month or a retirement, together with the journals that already match it.
    /// </summary>
    public Task<AssetProposal> ProposeAsync(Guid company, Guid asset, DateOnly date, bool retirement, bool? include, Guid? contra, CancellationToken ct) => Transaction<AssetProposal>(false, async db => {
        var data = await ReadAsync(db, company, ct); var a = data.Assets.SingleOrDefault(x => x.Definition.Id == asset) ?? throw new DomainValidationException("Anlage auswählen.");
        // Voided or already retired assets get no proposal.
        if (AssetRules.Voided(a.Changes) || AssetRules.Retirement(a.Changes) is not null) throw new DomainValidationException("Vorschlag benötigt eine aktive Anlage."); AssetRules.Accounts(a.Definition, data.Accounts, false);
        decimal amount; Guid debit;
        if (retirement) {
            // The caller must state explicitly whether the retirement month counts; null is
            // refused instead of being given a default.
            if (include is null) throw new DomainValidationException("Behandlung des Abgangsmonats ausdrücklich auswählen."); amount = AssetRules.RetirementAmount(a.Definition, a.Changes, date, include.Value);
            // A zero retirement amount needs no expense account, so the debit becomes Guid.Empty.
            // Any positive amount requires a contra account, which must be an Expense account.
            debit = amount == 0 ? Guid.Empty : contra ?? throw new DomainValidationException("Abgangs-Aufwandskonto wählen.");
            if (amount > 0) AssetRules.RequireAccount(company, debit, AccountType.Expense, data.Accounts, false);
        } else {
            // The plan is searched for the first month with a positive amount and no matched
            // journal, and the requested date must equal that month's date exactly.
            var month = AssetRules.Plan(a.Definition, a.Changes, null, true).FirstOrDefault(x => x.Amount > 0 && x.MatchedJournalId is null) ?? throw new DomainValidationException("Den nächsten offenen positiven AfA-Monat auswählen (Buchungsdatum Monatsletzter).");
            if (date != month.Date) throw new DomainValidationException("Den nächsten offenen positiven AfA-Monat auswählen (Buchungsdatum Monatsletzter)."); amount = month.Amount; debit = a.Definition.ExpenseAccountId;
        }
        // Candidate journals must be free (see UsedJournal) and pass AssetRules.MatchJournal for
        // this date, amount and debit account.
        var matches = data.Journals.Where(j => !UsedJournal(data, j.Id) && Matches(a.Definition, j, date, amount, debit)).Select(x => x.Id).ToArray();
        // The flag is true only when exactly one period with an open period and an open year
        // covers the date; no match or overlapping periods give false.
        bool unique = data.Periods.Count(x => x.StartsOn <= date && x.EndsOn >= date && !x.IsClosed && !x.YearClosed) == 1;
        // The reference is the prefix, year and month, then the asset number; for example, a
        // depreciation in month 03 of year YYYY for asset M-7 gives ANL-AFA-YYYY03-M-7, and a
        // retirement gives ANL-AB-YYYY03-M-7.
        return new(company, asset, a.Version, data.Revision, date, amount, debit, a.Definition.AssetAccountId, $"ANL-{(retirement ? "AB" : "AFA")}-{date:yyyyMM}-{a.Definition.Number}", (retirement ? "Anlagenabgang" : "Lineare AfA") + " " + a.Definition.Number, retirement, include, unique, matches);
    }, ct);
    /// <summary>
    /// Turns the validating rule into a test: a DomainValidationException means no match, and any
    /// other exception still propagates.
    /// </summary>
    static bool Matches(AssetDefinition a, AssetJournal j, DateOnly date, decimal amount, Guid debit) { try { AssetRules.MatchJournal(a, j, date, amount, debit, false); return true; } catch (DomainValidationException) { return false; } }
    /// <summary>
    /// A journal stays bound only while a Depreciation or Retired change points at it and no change
    /// reverses that change. Reversing frees it.
    /// </summary>
    static bool UsedJournal(AssetCatalog data, Guid id) => data.Assets.Any(a => a.Changes.Any(x => x.JournalId == id && x.Action is AssetAction.Depreciation or AssetAction.Retired && !a.Changes.Any(u => u.ReversesId == x.Id)));
    /// <summary>
    /// The revision is the sequence of the company's last event, so any event appended since the
    /// caller loaded, including a new registration, fails this check.
    /// </summary>
    static void Revision(AssetCatalog data, long expected) { if (data.Revision != expected) throw new DomainValidationException("Anlagenstand wurde geändert. Neu laden und prüfen."); }
    /// The acquisition cost must be covered by an unreversed positive asset debit line of the acquisition journal, and a chosen document must belong to the same company.
    static void Source(AssetDefinition a, AssetCatalog data, bool historical) { var j = data.Journals.SingleOrDefault(x => x.Id == a.AcquisitionJournalId && x.CompanyId == a.CompanyId) ?? throw new DomainValidationException("Anschaffungsjournal fehlt.");
        var line = j.Lines.SingleOrDefault(x => x.Position == a.SourcePosition) ?? throw new DomainValidationException("Anschaffungsposition fehlt.");
        // Exhaustion example: a line debit of 1000 with other active assets totalling 600 leaves
        // room for 400, so a new cost of 500 gives 1100 and is refused.
        if ((!historical && j.Reversed || j.ReversesId is not null) || line.AccountId != a.AssetAccountId || line.Credit != 0 || line.Debit < a.Cost || a.DocumentId is not null && !data.Documents.Any(x => x.Id == a.DocumentId)) throw new DomainValidationException("Anschaffung benötigt eine passende positive Anlagen-Sollposition und ggf. einen Beleg desselben Mandanten."); var used = data.Assets.Where(x => x.Definition.Id != a.Id && !AssetRules.Voided(x.Changes) && x.Definition.AcquisitionJournalId == a.AcquisitionJournalId && x.Definition.SourcePosition == a.SourcePosition).Sum(x => x.Definition.Cost); if (!historical && used + a.Cost > line.Debit) throw new DomainValidationException("Anschaffungsposition ist durch Anlagen bereits ausgeschöpft."); }
    /// Every read is company-scoped; payload hashes, predecessor hashes and event seals are verified.
    internal static async Task<AssetCatalog> ReadAsync(LedgerDbContext db, Guid company, CancellationToken ct) {
        // Accounts, partners and documents come from the invoice store's company-scoped read of
        // the same context.
        var invoices = await SqliteInvoiceStore.ReadAsync(db, company, ct);
        // Partner personal accounts are removed, so they are never available as asset or expense
        // accounts.
        var accounts = invoices.Accounts
            .Where(x => !invoices.Partners.PersonalAccounts.Any(p => p.AccountId == x.Id)).ToArray();
        var rows = await db.JournalEntries.AsNoTracking().Where(x => x.CompanyId == company && x.IsPosted).Include(x => x.Lines).OrderBy(x => x.BookingDate).ThenBy(x => x.Id).ToArrayAsync(ct);
        // A journal counts as reversed as soon as any posted journal of the company points back at
        // it.
        var reversed = rows.Where(x => x.ReversesEntryId is not null).Select(x => x.ReversesEntryId!.Value).ToHashSet();
        var journals = rows.Select(x => new AssetJournal(x.Id, company, x.BookingDate, x.DocumentNumber, reversed.Contains(x.Id), x.ReversesEntryId, x.Lines.OrderBy(l => l.Position).Select(l => new AssetJournalLine(l.Position, l.AccountId, MoneyCents.ToDecimal(l.DebitCents), MoneyCents.ToDecimal(l.CreditCents))).ToArray())).ToArray();
        // Each period is joined with its fiscal year, and both must belong to the company, so the
        // year's closed flag travels with every period.
        var periods = (await db.AccountingPeriods.AsNoTracking().Join(db.FiscalYears.AsNoTracking(), p => p.FiscalYearId, y => y.Id, (p, y) => new { p, y }).Where(x => x.p.CompanyId == company && x.y.CompanyId == company).OrderBy(x => x.p.StartsOn).Select(x => new PeriodInfo(x.p.Id, x.y.Id, x.p.StartsOn, x.p.EndsOn, x.p.IsClosed, x.y.IsClosed)).ToArrayAsync(ct));
        var assetRows = await db.Assets.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.NumberKey).ToArrayAsync(ct);
        var eventRows = await db.AssetEvents.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Sequence).ToArrayAsync(ct);
        var assets = new List<RegisteredAsset>();
        foreach (var row in assetRows) {
            // The payload hash is checked before decoding, so a changed payload fails here and is
            // never read as data.
            if (Hash(row.Payload) != row.Sha256) throw new InvalidDataException("Anlagenbasis beschädigt.");
            var asset = Decode<AssetDefinition>(row.Payload); AssetRules.Definition(asset); AssetRules.Accounts(asset, accounts, true);
            if (asset.Id != row.Id || asset.CompanyId != company || asset.Number.ToUpperInvariant() != row.NumberKey || asset.AssetAccountId != row.AssetAccountId || asset.ExpenseAccountId != row.ExpenseAccountId || asset.AcquisitionJournalId != row.AcquisitionJournalId || asset.SourcePosition != row.SourcePosition || asset.DocumentId != row.DocumentId || MoneyCents.FromDecimal(asset.Cost) != row.CostCents || MoneyCents.FromDecimal(asset.Residual) != row.ResidualCents) throw new InvalidDataException("Anlagenbasis und Centwerte widersprechen sich.");
            // The chain starts from an empty string, matching the PreviousHash that Append gives
            // an asset's first event.
            var history = new List<AssetHistory>(); string previous = ""; foreach (var stored in eventRows.Where(x => x.AssetId == asset.Id)) {
                // Each seal is recomputed with the definition's hash, so a changed definition
                // payload breaks the seal of every one of its events, not only the row check.
                var change = Decode<AssetChange>(stored.Payload); if (stored.PreviousHash != previous || stored.Sha256 != Seal(stored, row.Sha256) || change.Id != stored.Id || change.AssetId != stored.AssetId || change.Version != stored.Version || (int)change.Action != stored.Action || change.Date != stored.Date || MoneyCents.FromDecimal(change.Amount) != stored.AmountCents || change.JournalId != stored.JournalId || change.ReversesId != stored.ReversesId || change.ContraAccountId != stored.ContraAccountId) throw new InvalidDataException("Anlagenhistorie beschädigt.");
                // Each event is validated against only the history before it, in sequence order,
                // with the historical flag set.
                AssetRules.Change(asset, history.Select(x => x.Change).ToArray(), change, journals, accounts, true); previous = stored.Sha256; history.Add(new(stored.Sequence, change, stored.TimestampUtc, stored.Actor, stored.Sha256));
            }
            // The stored event count guards against deleted tail events, which the hash chain
            // alone would not reveal; the first event must be Created and must carry the
            // definition's review note.
            if (row.EventCount != history.Count || history.Count == 0 || history[0].Change.Action != AssetAction.Created || history[0].Change.Note != asset.ReviewNote) throw new InvalidDataException("Anlagenhistorie unvollständig."); assets.Add(new(asset, history, row.Sha256));
        }
        // A company without events has revision 0.
        var data = new AssetCatalog(eventRows.LastOrDefault()?.Sequence ?? 0, assets, accounts, journals, invoices.Documents, periods);
        foreach (var a in assets) {
            Source(a.Definition, data, AssetRules.Voided(a.Changes));
            // Across all assets, each active journal binding must point to an unreversed journal
            // that is bound exactly once.
            foreach (var change in a.Changes.Where(x => x.JournalId is not null && x.Action is AssetAction.Depreciation or AssetAction.Retired && !a.Changes.Any(u => u.ReversesId == x.Id))) {
                if (journals.Single(x => x.Id == change.JournalId).Reversed || assets.SelectMany(other => other.Changes.Where(x => x.JournalId == change.JournalId && x.Action is AssetAction.Depreciation or AssetAction.Retired && !other.Changes.Any(u => u.ReversesId == x.Id))).Count() != 1) throw new InvalidDataException("Aktive Anlagen-Journalzuordnung ist storniert oder mehrfach verwendet.");
            }
        }
        return data;
    }
    async Task Append(LedgerDbContext db, AssetDefinition a, AssetChange c, CancellationToken ct) {
        // The asset row is loaded tracked so that its event count can be raised; the head event is
        // the latest version of this asset, and its hash becomes the new predecessor.
        var asset = await db.Assets.SingleAsync(x => x.Id == a.Id && x.CompanyId == a.CompanyId, ct); var head = await db.AssetEvents.AsNoTracking().Where(x => x.AssetId == a.Id).OrderByDescending(x => x.Version).FirstOrDefaultAsync(ct);
        var row = new AssetEventRow { Id = c.Id, CompanyId = a.CompanyId, AssetId = a.Id, Version = c.Version, Action = (int)c.Action, Date = c.Date, AmountCents = MoneyCents.FromDecimal(c.Amount), JournalId = c.JournalId, ReversesId = c.ReversesId, ContraAccountId = c.ContraAccountId, Payload = Bytes(c), PreviousHash = head?.Sha256 ?? "", TimestampUtc = DateTime.UtcNow, Actor = actor };
        // The event is saved before the count is raised, and checked arithmetic throws on
        // overflow; both saves commit or roll back together with the surrounding transaction.
        row.Sha256 = Seal(row, asset.Sha256); db.AssetEvents.Add(row); await db.SaveChangesAsync(ct); asset.EventCount = checked(asset.EventCount + 1); await db.SaveChangesAsync(ct);
    }
    async Task<T> Transaction<T>(bool write, Func<LedgerDbContext, Task<T>> action, CancellationToken ct) {
        await using var db = await factory.CreateDbContextAsync(ct); await db.Database.OpenConnectionAsync(ct);
        // For writes the SQLite transaction is not deferred, so it takes the write lock at once
        // and concurrent writers wait before reading the revision; reads stay deferred.
        await using var transaction = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(!write);
        await using var scope = await db.Database.UseTransactionAsync(transaction, ct);
        // Commit happens only after the action succeeds; an exception disposes the transaction
        // uncommitted. SQLite error 19 is a constraint violation and is reported as a domain error
        // telling the user to reload.
        try { var result = await action(db); await transaction.CommitAsync(ct); return result; }
        catch (DbUpdateException e) when (e.InnerException is SqliteException { SqliteErrorCode: 19 }) { throw new DomainValidationException("Anlagenvorgang widerspricht einer Schutzregel oder einem inzwischen geänderten Stand. Neu laden und prüfen."); }
    }
    static byte[] Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);
    /// <summary>
    /// A JSON null payload is treated as corrupt data rather than returned as null.
    /// </summary>
    static T Decode<T>(byte[] value) => JsonSerializer.Deserialize<T>(value) ?? throw new InvalidDataException("Leeres Anlagenartefakt.");
    /// <summary>
    /// The hex digest is upper case, and stored hashes are compared with it as exact strings.
    /// </summary>
    static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value));
    /// <summary>
    /// The seal serializes the listed fields in this fixed order, with the payload as Base64;
    /// changing the order or the set of fields would make every stored seal fail verification.
    /// </summary>
    static string Seal(AssetEventRow e, string definitionHash) => Hash(Bytes(new { e.Id, e.CompanyId, e.AssetId, e.Version, e.Action, e.Date, e.AmountCents, e.JournalId, e.ReversesId, e.ContraAccountId, e.TimestampUtc, e.Actor, e.PreviousHash, DefinitionHash = definitionHash, Payload = Convert.ToBase64String(e.Payload) }));
}
