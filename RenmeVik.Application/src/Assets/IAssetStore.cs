/*
 * Persistence contract behind AssetService. It loads a company's asset catalog, registers a draft
 * and returns the new id, records changes, and computes proposals. The write calls also take a
 * revision number.
 */
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Assets;
using RenmeVik.Domain.Partners;

namespace RenmeVik.Application.Assets;

public interface IAssetStore
{
    Task<AssetCatalog> LoadAsync(Guid company,CancellationToken ct);
    Task<Guid> RegisterAsync(Guid company,long revision,AssetDraft draft,
        CancellationToken ct);
    Task ChangeAsync(Guid company,long revision,AssetChange change,CancellationToken ct);
    Task<AssetProposal> ProposeAsync(Guid company,Guid asset,DateOnly date,
        bool retirement,bool? include,Guid? contra,CancellationToken ct);
}
