/*
 * Stores per-company chart imports and versioned tax configurations in SQLite and reads them back
 * as one catalog. Each call creates its own context from the factory and opens an explicit SQLite
 * transaction that EF Core then uses, so loads read one snapshot and writes commit all their rows
 * or none. Both writes run through WriteAsync, which turns SQLite constraint failures into domain
 * validation errors. Each tax revision keeps a payload hash and account reference rows, and
 * loading checks both against the payload.
 */
namespace RenmeVik.Infrastructure.Configuration;
using System.Data.Common;
using RenmeVik.Application.Configuration;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Configuration;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

public sealed class SqliteConfigurationStore : IConfigurationStore
{
    private readonly IDbContextFactory<LedgerDbContext> factory;
    private readonly string actor;
    private readonly TimeProvider clock;
    public SqliteConfigurationStore(IDbContextFactory<LedgerDbContext> factory, string actor, TimeProvider? clock = null)
    {
        // The actor is stored trimmed and stamped on every import and revision row;
        // whitespace-only names, or names longer than 200 characters after trimming, are rejected.
        if (string.IsNullOrWhiteSpace(actor) || actor.Trim().Length > 200) throw new ArgumentException("Akteur mit 1 bis 200 Zeichen erforderlich.");
        this.factory = factory; this.actor = actor.Trim(); this.clock = clock ?? TimeProvider.System;
    }
    public async Task<ConfigurationCatalog> LoadAsync(Guid companyId, CancellationToken ct)
    {
        await using LedgerDbContext db = await factory.CreateDbContextAsync(ct); await db.Database.OpenConnectionAsync(ct);
        // Passing true starts a deferred transaction, which takes no write lock; this is enough
        // because the method only reads.
        await using SqliteTransaction transaction = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(true);
        // Lets EF Core run the queries below inside this transaction, so all five reads see the
        // same database state.
        await using IDbContextTransaction enlistment = await db.Database.UseTransactionAsync(transaction, ct);
        await RequireCompany(db, companyId, ct);
        Account[] accounts = await Accounts(db, companyId, ct);
        // Sorting by Id after the timestamp keeps the order stable when two imports share a
        // timestamp.
        List<ChartImportRow> receipts = await db.ChartImports.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.TimestampUtc).ThenBy(x => x.Id).ToListAsync(ct);
        List<ChartImportAccountRow> rows = await db.ChartImportAccounts.AsNoTracking().Where(x => x.CompanyId == companyId).ToListAsync(ct);
        List<TaxRevisionRow> revisions = await db.TaxRevisions.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Version).ToListAsync(ct);
        List<TaxAccountReferenceRow> references = await db.TaxAccountReferences.AsNoTracking().Where(x => x.CompanyId == companyId).ToListAsync(ct);
        await transaction.CommitAsync(ct);
        TaxRevision[] revs = revisions.Select(x => {
            var cfg = ReadRevision(x.Payload, x.Sha256);
            // The reference rows for a revision must match, as a set, the accounts its payload
            // refers to. For example, a payload naming accounts A and B with only a row for A
            // throws.
            if (!References(cfg).ToHashSet().SetEquals(references.Where(r => r.TaxRevisionId == x.Id).Select(r => r.AccountId))) throw new InvalidDataException("Die Kontenverweise einer Steuerkonfiguration sind unvollständig.");
            return new TaxRevision(x.Version, cfg, new DateTimeOffset(x.TimestampUtc), x.Actor);
        }).ToArray();
        // Each receipt's account count comes from its import account rows, not from the
        // AccountCount column.
        return new ConfigurationCatalog(accounts, receipts.Select(x => new ChartReceipt(x.Id, x.Name, x.Edition, x.Source, x.UsageNote, x.Sha256, new DateTimeOffset(x.TimestampUtc), x.Actor, rows.Count(r => r.ChartImportId == x.Id))).ToArray(), revs);
    }
    public Task ApplyChartAsync(Guid companyId, ChartDocument document, CancellationToken ct) => WriteAsync(async db => {
        await RequireCompany(db, companyId, ct); Account[] accounts = await Accounts(db, companyId, ct);
        // The preview runs again inside the write transaction, so account changes made since the
        // caller's preview abort the import.
        if (!ConfigurationService.Preview(document, accounts).CanApply) throw new DomainValidationException("Der Kontenstand hat Konflikte mit dem Plan. Bitte Vorschau neu erstellen; es wurde nichts übernommen.");
        // An empty document hash is replaced by the hash of the definition's bytes; a supplied
        // hash is kept as given.
        string hash = document.Sha256.Length == 0 ? ConfigurationJson.Hash(ConfigurationJson.ChartBytes(document.Definition)) : document.Sha256;
        // Requires exactly 64 uppercase hex characters, so a lowercase hash is rejected.
        if (hash.Length != 64 || hash.Any(c => !char.IsAsciiHexDigitUpper(c))) throw new DomainValidationException("Ungültiger Quelldatei-Hash.");
        ChartDefinition d = document.Definition; Guid id = Guid.NewGuid();
        db.ChartImports.Add(new ChartImportRow { Id = id, CompanyId = companyId, Name = d.Name, Edition = d.Edition, Source = d.Source, UsageNote = d.UsageNote, Sha256 = hash, TimestampUtc = clock.GetUtcNow().UtcDateTime, Actor = actor, AccountCount = d.Accounts.Count });
        // Numbers are matched by ordinal comparison; duplicate numbers in the stored accounts make
        // ToDictionary throw.
        Dictionary<string, Account> byNumber = accounts.ToDictionary(x => x.Number, StringComparer.Ordinal);
        foreach (ChartAccount a in d.Accounts) {
            // An existing account with the same number is reused and its name and type are left
            // unchanged; unknown numbers become new active accounts.
            if (!byNumber.TryGetValue(a.Number, out Account? account)) { account = new Account(Guid.NewGuid(), companyId, a.Number, a.Name, a.Type, true); db.Accounts.Add(new AccountRow { Id = account.Id, CompanyId = companyId, Number = a.Number, Name = a.Name, Type = (int)a.Type, IsActive = true }); }
            db.ChartImportAccounts.Add(new ChartImportAccountRow { ChartImportId = id, CompanyId = companyId, AccountId = account.Id, Number = a.Number, Name = a.Name, Type = (int)a.Type });
        }
        await db.SaveChangesAsync(ct);
    }, ct);
    public Task SaveTaxAsync(Guid companyId, int expectedVersion, TaxConfiguration configuration, CancellationToken ct) => WriteAsync(async db => {
        // The version is 0 when no revision exists yet. With current 3, an expectedVersion of 3
        // writes version 4, while 2 throws.
        await RequireCompany(db, companyId, ct); int current = await db.TaxRevisions.Where(x => x.CompanyId == companyId).Select(x => (int?)x.Version).MaxAsync(ct) ?? 0;
        // The int.MaxValue check stops current + 1 from overflowing.
        if (current != expectedVersion || current == int.MaxValue) throw new DomainValidationException("Die Steuerkonfiguration wurde inzwischen geändert oder die Versionsgrenze ist erreicht. Bitte neu laden.");
        configuration.ValidateAccounts(companyId, await Accounts(db, companyId, ct));
        // The 5_242_880 limit is 5 MiB, counted in UTF-8 bytes rather than in characters.
        string payload = ConfigurationJson.TaxText(configuration); if (System.Text.Encoding.UTF8.GetByteCount(payload) > 5_242_880) throw new DomainValidationException("Die Steuerkonfiguration überschreitet 5 MiB.");
        // The hash covers the same UTF-8 bytes that ReadRevision hashes again on load.
        Guid id = Guid.NewGuid(); db.TaxRevisions.Add(new TaxRevisionRow { Id = id, CompanyId = companyId, Version = current + 1, Payload = payload, Sha256 = ConfigurationJson.Hash(System.Text.Encoding.UTF8.GetBytes(payload)), Actor = actor, TimestampUtc = clock.GetUtcNow().UtcDateTime, ReferenceCount = References(configuration).Count() });
        foreach (Guid account in References(configuration)) db.TaxAccountReferences.Add(new TaxAccountReferenceRow { TaxRevisionId = id, CompanyId = companyId, AccountId = account });
        await db.SaveChangesAsync(ct);
    }, ct);
    /// <summary>
    /// Gathers key tax accounts and assignment accounts; Distinct gives one reference row per
    /// account, which fits the set comparison made on load.
    /// </summary>
    internal static IEnumerable<Guid> References(TaxConfiguration c) => c.Keys.Where(x => x.TaxAccountId is Guid).Select(x => x.TaxAccountId!.Value).Concat(c.Assignments.Select(x => x.AccountId)).Distinct();
    /// <summary>
    /// The hash is checked before parsing. JSON and validation errors are rethrown as
    /// InvalidDataException, with the original error as the inner exception.
    /// </summary>
    internal static TaxConfiguration ReadRevision(string json, string hash) { if (ConfigurationJson.Hash(System.Text.Encoding.UTF8.GetBytes(json)) != hash) throw new InvalidDataException("Eine Steuerkonfiguration hat die Hashprüfung nicht bestanden."); try { return ConfigurationJson.ReadTax(json); } catch (Exception e) when (e is System.Text.Json.JsonException or DomainValidationException) { throw new InvalidDataException("Eine gespeicherte Steuerkonfiguration ist ungültig.", e); } }
    private static async Task<Account[]> Accounts(LedgerDbContext db, Guid companyId, CancellationToken ct) => (await db.Accounts.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Number).ToListAsync(ct)).Select(x => new Account(x.Id, x.CompanyId, x.Number, x.Name, (AccountType)x.Type, x.IsActive)).ToArray();
    private static async Task RequireCompany(LedgerDbContext db, Guid companyId, CancellationToken ct) { if (!await db.Companies.AnyAsync(x => x.Id == companyId, ct)) throw new DomainValidationException("Der Mandant existiert nicht."); }
    /// <summary>
    /// Runs a write action in one transaction and commits only when the action completes; an
    /// exception thrown before the commit leaves the transaction uncommitted when it is disposed.
    /// </summary>
    private async Task WriteAsync(Func<LedgerDbContext, Task> action, CancellationToken ct)
    {
        await using LedgerDbContext db = await factory.CreateDbContextAsync(ct);
        // Passing false starts an immediate transaction, which takes the write lock at the start
        // so that checks and inserts see no interleaved writer. SQLite error code 19 in the catch
        // is a constraint violation.
        try { await db.Database.OpenConnectionAsync(ct); await using SqliteTransaction transaction = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(false); await using IDbContextTransaction enlistment = await db.Database.UseTransactionAsync(transaction, ct); await action(db); await transaction.CommitAsync(ct); }
        catch (DbUpdateException e) when (e.InnerException is SqliteException { SqliteErrorCode: 19 }) { throw new DomainValidationException("Der Plan oder die Steuerkonfiguration konnte wegen eines Konflikts oder ungültiger Verweise nicht gespeichert werden. Bitte neu laden."); }
    }
}
