/*
 * Per-company partner store: load, add, update a profile and its active flag, or link an account.
 * Linking takes an optional account id and an optional new number and name, checked against an
 * expected version.
 */
using RenmeVik.Domain.Partners;

namespace RenmeVik.Application.Partners;

public interface IPartnerStore
{
    Task<PartnerCatalog> LoadAsync(Guid companyId,CancellationToken ct);
    Task AddAsync(BusinessPartner partner,CancellationToken ct);
    Task UpdateAsync(Guid companyId,Guid partnerId,int expectedVersion,
        PartnerProfile profile,bool active,CancellationToken ct);
    Task LinkAccountAsync(Guid companyId,Guid partnerId,int expectedVersion,
        Guid? accountId,string? newNumber,string? newName,CancellationToken ct);
}
