/*
 * Defines the records that carry a company's partners, their personal accounts, the available
 * accounts and the partner history, and a service that checks ids and edit versions before handing
 * each load, update and account link to the store. Creation builds the partner with a fresh id and
 * returns it. The other writes pass the caller's expected version through to the store unchanged.
 */
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Partners;

namespace RenmeVik.Application.Partners;

public sealed record PersonalAccountInfo(
    Guid PartnerId, Guid AccountId, string Number, string Name,
    AccountType Type, bool IsActive);

public sealed record PartnerHistoryInfo(
    long Sequence, Guid PartnerId, string EventType, DateTimeOffset Timestamp, string Actor,
    PartnerSnapshot? Before, PartnerSnapshot? After, Guid? AccountId);

public sealed record PartnerCatalog(
    IReadOnlyList<BusinessPartner> Partners,
    IReadOnlyList<PersonalAccountInfo> PersonalAccounts,
    IReadOnlyList<Account> AvailableAccounts,
    IReadOnlyList<PartnerHistoryInfo> History);

public sealed class PartnerService(IPartnerStore store)
{
    public Task<PartnerCatalog> LoadAsync(Guid companyId, CancellationToken ct = default)
    {
        Require(companyId);
        return store.LoadAsync(companyId, ct);
    }

    public async Task<Guid> CreateAsync(
        Guid companyId, string number, PartnerRole role, PartnerProfile profile,
        CancellationToken ct = default)
    {
        var partner = new BusinessPartner(Guid.NewGuid(), companyId, number, role, profile);
        await store.AddAsync(partner, ct);
        return partner.Id;
    }

    public Task UpdateAsync(
        Guid companyId, Guid partnerId, int expectedVersion, PartnerProfile profile, bool active,
        CancellationToken ct = default)
    {
        // Every id must be non-empty and the version at least 1 before the store is called, so a
        // bad request fails without touching storage.
        Require(companyId, partnerId);
        RequireVersion(expectedVersion);
        ArgumentNullException.ThrowIfNull(profile);
        return store.UpdateAsync(companyId, partnerId, expectedVersion, profile, active, ct);
    }

    public Task AssignAccountAsync(
        Guid companyId, Guid partnerId, int expectedVersion, Guid accountId,
        CancellationToken ct = default)
    {
        Require(companyId, partnerId, accountId);
        RequireVersion(expectedVersion);
        // Passing an existing account id with a null number and name selects linking;
        // CreateAccountAsync passes the reverse shape.
        return store.LinkAccountAsync(companyId, partnerId, expectedVersion, accountId,
            null, null, ct);
    }

    public Task CreateAccountAsync(
        Guid companyId, Guid partnerId, int expectedVersion, string number, string name,
        CancellationToken ct = default)
    {
        Require(companyId, partnerId);
        RequireVersion(expectedVersion);
        // Only number and name are read here; the store gives the account the type of the partner's role.
        var account = new Account(Guid.NewGuid(), companyId, number, name, AccountType.Asset);
        // Names longer than 240 characters are rejected here, before the store call, while a name
        // of exactly 240 characters passes.
        if (account.Name.Length > 240)
            throw new RenmeVik.Domain.DomainValidationException("Die Kontobezeichnung darf höchstens 240 Zeichen haben.");
        return store.LinkAccountAsync(companyId, partnerId, expectedVersion, null,
            account.Number, account.Name, ct);
    }

    /// <summary>
    /// Throws if any given id is Guid.Empty, so Require(company, Guid.Empty) fails; one message
    /// covers company, partner and account.
    /// </summary>
    private static void Require(params Guid[] ids)
    {
        if (ids.Any(x => x == Guid.Empty))
            throw new RenmeVik.Domain.DomainValidationException("Bitte Mandant, Kunde/Lieferant und gegebenenfalls Konto auswählen.");
    }

    private static void RequireVersion(int version)
    {
        // Versions start at 1, so 0 or any negative value is rejected before the store sees it.
        if (version < 1) throw new RenmeVik.Domain.DomainValidationException("Ungültiger Bearbeitungsstand. Bitte neu laden.");
    }
}
