/*
 * Stores a company's customers and suppliers in SQLite through EF Core, and appends a JSON
 * before/after snapshot event for every change. Reads share one deferred transaction. Every write
 * goes through WriteAsync, which opens an immediate transaction, runs the step, commits, and turns
 * SQLite constraint failures into domain messages. Each write first checks the caller's expected
 * version, then copies the revised partner onto the tracked row and saves. After that it adds an
 * event carrying the same version. Apply writes no VAT id to the row, so CurrentAsync and
 * LoadAsync read it back from the event whose version matches the row.
 */
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using RenmeVik.Application.Partners;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Partners;

public sealed class SqlitePartnerStore : IPartnerStore
{
    private readonly IDbContextFactory<LedgerDbContext> factory;
    /// <summary>
    /// Trimmed actor name written into every event; the constructor guarantees 1 to 200 characters.
    /// </summary>
    private readonly string actor;
    private readonly TimeProvider time;

    public SqlitePartnerStore(IDbContextFactory<LedgerDbContext> factory, string actor, TimeProvider? clock = null)
    {
        // Whitespace-only input is rejected, and the length is checked after trimming, so "  anna
        // " passes and is stored as "anna".
        if (string.IsNullOrWhiteSpace(actor) || actor.Trim().Length > 200)
            throw new ArgumentException("Ein Akteur mit höchstens 200 Zeichen ist erforderlich.");
        this.factory = factory;
        this.actor = actor.Trim();
        time = clock ?? TimeProvider.System;
    }

    public async Task<PartnerCatalog> LoadAsync(Guid companyId, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.Database.OpenConnectionAsync(ct);
        // All five queries run inside one deferred SQLite transaction, so they read a single
        // consistent state of the file.
        await using var transaction = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(deferred: true);
        // Enlists EF Core in the raw SQLite transaction so the queries below run inside it.
        await using var enlistment = await db.Database.UseTransactionAsync(transaction, ct);

        await RequireCompanyAsync(db, companyId, ct);
        var partners = await db.BusinessPartners.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Number).ToListAsync(ct);
        var accounts = await db.Accounts.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Number).ToListAsync(ct);
        var links = await db.PersonalAccounts.AsNoTracking().Where(x => x.CompanyId == companyId).ToListAsync(ct);
        var events = await db.PartnerEvents.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Sequence).ToListAsync(ct);
        await transaction.CommitAsync(ct);

        // Links are resolved against this company's accounts only, keyed by account id.
        var lookup = accounts.ToDictionary(x => x.Id);
        return new PartnerCatalog(
            partners.Select(x =>
            {
                // Events are ordered by Sequence, so LastOrDefault takes the newest event matching
                // the row's current version. If there is none, the VAT id is null.
                var last = events.LastOrDefault(e => e.PartnerId == x.Id && e.Version == x.Version);
                return ToDomain(x, last is null ? null : ReadSnapshot(last.AfterJson).Profile.VatId);
            }).ToArray(),
            links.Select(x => { var a = lookup[x.AccountId]; return new PersonalAccountInfo(x.PartnerId, a.Id, a.Number, a.Name, (AccountType)a.Type, a.IsActive); }).ToArray(),
            accounts.Where(x => x.IsActive && links.All(l => l.AccountId != x.Id)).Select(ToAccount).ToArray(),
            events.Select(x => new PartnerHistoryInfo(x.Sequence, x.PartnerId, x.EventType, new DateTimeOffset(x.TimestampUtc), x.Actor,
                x.BeforeJson is null ? null : ReadSnapshot(x.BeforeJson), ReadSnapshot(x.AfterJson), x.AccountId)).ToArray());
    }

    public Task AddAsync(BusinessPartner partner, CancellationToken ct) => WriteAsync(async db =>
    {
        // A new partner must arrive active and at version 1, because its creation event records
        // that version.
        if (partner.Version != 1 || !partner.IsActive)
            throw new DomainValidationException("Neue Stammdaten beginnen aktiv mit Version 1.");
        await RequireVatFormatAsync(db, partner.Profile.VatId, ct);
        await RequireCompanyAsync(db, partner.CompanyId, ct);
        // Pre-check for a friendlier error. A constraint failure naming the same columns gets the
        // same message in WriteAsync if two writers race.
        if (await db.BusinessPartners.AnyAsync(x => x.CompanyId == partner.CompanyId && x.Number == partner.Number, ct))
            throw new DomainValidationException("Diese Kunden-/Lieferantennummer existiert beim Mandanten bereits.");
        var row = new BusinessPartnerRow { Id = partner.Id, CompanyId = partner.CompanyId, Number = partner.Number, Role = (int)partner.Role };
        Apply(row, partner);
        db.BusinessPartners.Add(row);
        // The row and its event are saved separately but in one transaction, so a failure on the
        // event rolls back the row as well.
        await db.SaveChangesAsync(ct);
        db.PartnerEvents.Add(Event(null, partner, "Created"));
        await db.SaveChangesAsync(ct);
    }, ct);

    public Task UpdateAsync(Guid companyId, Guid partnerId, int expectedVersion, PartnerProfile profile, bool active, CancellationToken ct) => WriteAsync(async db =>
    {
        // The row is tracked, so the changes Apply makes below are picked up by SaveChangesAsync.
        var row = await FindAsync(db, companyId, partnerId, expectedVersion, ct);
        var before = await CurrentAsync(db, row, ct);
        // Checked when either the new or the existing VAT id is set. For example, clearing a
        // stored VAT id still requires the migration.
        await RequireVatFormatAsync(db, profile.VatId ?? before.Profile.VatId, ct);
        // Nothing changed, so no new version and no event are written.
        if (before.Profile == profile && before.IsActive == active) return;
        var after = before.Revise(profile, active);
        // The event below stores after.Version, the same value Apply writes to the row.
        // CurrentAsync depends on that pairing.
        Apply(row, after);
        await db.SaveChangesAsync(ct);
        db.PartnerEvents.Add(Event(before, after, "Updated"));
        await db.SaveChangesAsync(ct);
    }, ct);

    public Task LinkAccountAsync(Guid companyId, Guid partnerId, int expectedVersion, Guid? accountId,
        string? newNumber, string? newName, CancellationToken ct) => WriteAsync(async db =>
    {
        var row = await FindAsync(db, companyId, partnerId, expectedVersion, ct);
        var before = await CurrentAsync(db, row, ct);
        // A partner may have at most one personal account.
        if (await db.PersonalAccounts.AnyAsync(x => x.PartnerId == partnerId, ct))
            throw new DomainValidationException("Dieser Kunde/Lieferant besitzt bereits ein fest zugeordnetes Personenkonto.");
        Account account;
        // Links an existing account. It must belong to the same company and must not be linked to
        // another partner.
        if (accountId is { } id)
        {
            var existing = await db.Accounts.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct)
                ?? throw new DomainValidationException("Das Konto fehlt oder gehört einem anderen Mandanten.");
            account = ToAccount(existing);
            if (await db.PersonalAccounts.AnyAsync(x => x.AccountId == account.Id, ct))
                throw new DomainValidationException("Dieses Konto ist bereits einem Kunden/Lieferanten zugeordnet.");
        }
        else
        {
            // Creates a new account from newNumber and newName, with its type derived from the
            // partner's role.
            account = new Account(Guid.NewGuid(), companyId, newNumber!, newName!, BusinessPartner.RequiredAccountType(before.Role));
            if (account.Name.Length > 240)
                throw new DomainValidationException("Die Kontobezeichnung darf höchstens 240 Zeichen haben.");
        }
        before.ValidateAccount(account);
        // The profile and active flag stay unchanged, yet linking still produces a revised partner
        // and its own "AccountLinked" event.
        var after = before.Revise(before.Profile, before.IsActive);
        if (accountId is null)
        {
            // The new account is saved first, so the link row added below refers to an account
            // that already exists in this transaction.
            db.Accounts.Add(new AccountRow { Id = account.Id, CompanyId = companyId, Number = account.Number, Name = account.Name, Type = (int)account.Type, IsActive = true });
            await db.SaveChangesAsync(ct);
        }
        db.PersonalAccounts.Add(new PersonalAccountRow { CompanyId = companyId, PartnerId = partnerId, AccountId = account.Id });
        Apply(row, after);
        await db.SaveChangesAsync(ct);
        db.PartnerEvents.Add(Event(before, after, "AccountLinked", account.Id));
        await db.SaveChangesAsync(ct);
    }, ct);

    /// <summary>
    /// The timestamp comes from the injected TimeProvider in UTC, which lets tests fix the clock. A
    /// null before marks a creation.
    /// </summary>
    private PartnerEventRow Event(BusinessPartner? before, BusinessPartner after, string type, Guid? account = null) => new()
    {
        PartnerId = after.Id,
        CompanyId = after.CompanyId,
        Version = after.Version,
        EventType = type,
        TimestampUtc = time.GetUtcNow().UtcDateTime,
        Actor = actor,
        BeforeJson = before is null ? null : JsonSerializer.Serialize(before.Snapshot()),
        AfterJson = JsonSerializer.Serialize(after.Snapshot()),
        AccountId = account
    };
    private static async Task RequireVatFormatAsync(LedgerDbContext db, string? vatId, CancellationToken ct)
    {
        // A VAT id may only be stored once the named migration has been applied to the file. A
        // null VAT id skips the migration query entirely.
        if (vatId is not null && !(await db.Database.GetAppliedMigrationsAsync(ct)).Contains("20261023170000_PersistentVatIdentities"))
            throw new DomainValidationException("Datei vor Speicherung einer USt-IdNr. mit der aktuellen Programmfassung öffnen und aktualisieren.");
    }
    /// <summary>
    /// Both malformed JSON and the literal JSON null become InvalidDataException, so callers deal
    /// with a single error type for corrupt history.
    /// </summary>
    internal static PartnerSnapshot ReadSnapshot(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<PartnerSnapshot>(json)
                ?? throw new InvalidDataException("Ungültiger Stammdatenstand in der Historie.");
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("Die Stammdatenhistorie konnte nicht gelesen werden.", e);
        }
    }
    /// <summary>
    /// Copies only the editable fields plus the active flag and version. Id, company, number, role
    /// and VAT id are left untouched.
    /// </summary>
    private static void Apply(BusinessPartnerRow row, BusinessPartner value)
    {
        var p = value.Profile;
        row.Name = p.Name; row.Contact = p.Contact; row.Street = p.Street; row.PostalCode = p.PostalCode; row.City = p.City;
        row.Country = p.Country; row.Email = p.Email; row.Phone = p.Phone; row.IsActive = value.IsActive; row.Version = value.Version;
    }
    /// <summary>
    /// SingleAsync throws if no event, or more than one event, exists for the row's current
    /// version.
    /// </summary>
    private static async Task<BusinessPartner> CurrentAsync(LedgerDbContext db, BusinessPartnerRow row, CancellationToken ct)
    {
        var json = await db.PartnerEvents.AsNoTracking().Where(x => x.PartnerId == row.Id && x.CompanyId == row.CompanyId && x.Version == row.Version)
            .Select(x => x.AfterJson).SingleAsync(ct);
        return ToDomain(row, ReadSnapshot(json).Profile.VatId);
    }
    internal static BusinessPartner ToDomain(BusinessPartnerRow x, string? vatId = null) => new(x.Id, x.CompanyId, x.Number, (PartnerRole)x.Role,
        new PartnerProfile(x.Name, x.Contact, x.Street, x.PostalCode, x.City, x.Country, x.Email, x.Phone, vatId), x.IsActive, x.Version);
    private static Account ToAccount(AccountRow x) => new(x.Id, x.CompanyId, x.Number, x.Name, (AccountType)x.Type, x.IsActive);
    private static async Task RequireCompanyAsync(LedgerDbContext db, Guid company, CancellationToken ct)
    {
        if (!await db.Companies.AnyAsync(x => x.Id == company, ct)) throw new DomainValidationException("Der ausgewählte Mandant existiert nicht.");
    }
    /// <summary>
    /// A partner from another company is reported the same way as a missing one. A version mismatch
    /// is the optimistic-concurrency check against the caller's loaded state.
    /// </summary>
    private static async Task<BusinessPartnerRow> FindAsync(LedgerDbContext db, Guid company, Guid id, int version, CancellationToken ct)
    {
        var row = await db.BusinessPartners.SingleOrDefaultAsync(x => x.Id == id && x.CompanyId == company, ct)
            ?? throw new DomainValidationException("Der Kunde/Lieferant fehlt oder gehört einem anderen Mandanten.");
        if (row.Version != version)
            throw new DomainValidationException("Der Datensatz wurde inzwischen geändert. Bitte neu laden und die Änderung erneut prüfen.");
        return row;
    }
    private async Task WriteAsync(Func<LedgerDbContext, Task> action, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        try
        {
            await db.Database.OpenConnectionAsync(ct);
            // deferred: false starts an immediate transaction, which takes the write lock before
            // any read, so checks and writes cannot interleave with another writer.
            await using var transaction = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(deferred: false);
            await using var enlistment = await db.Database.UseTransactionAsync(transaction, ct);
            // An exception thrown by the action leaves the transaction uncommitted, and disposing
            // it rolls everything back.
            await action(db);
            await transaction.CommitAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // An EF Core concurrency conflict gets the same reload advice as the version check in
            // FindAsync.
            throw new DomainValidationException("Der Datensatz wurde inzwischen geändert. Bitte neu laden.");
        }
        catch (DbUpdateException e) when (e.InnerException is SqliteException { SqliteErrorCode: 19 } x)
        {
            if (x.Message.Contains("BusinessPartners.CompanyId, BusinessPartners.Number", StringComparison.Ordinal))
                throw new DomainValidationException("Diese Kunden-/Lieferantennummer existiert beim Mandanten bereits.");
            if (x.Message.Contains("Accounts.CompanyId, Accounts.Number", StringComparison.Ordinal))
                throw new DomainValidationException("Diese Kontonummer existiert beim Mandanten bereits.");
            // Any other constraint failure, such as a foreign-key, NOT NULL or CHECK rule, falls
            // through to this general message.
            throw new DomainValidationException("Die Stammdaten oder Kontenzuordnung widersprechen einem vorhandenen Datensatz oder einer Schutzregel.");
        }
    }
}
