using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Assets;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Workspace;
namespace RenmeVik.Application.Assets;
/// <summary>Committed fixed-asset projection under one exact revision.</summary>
/// <param name="Revision">Exact committed revision.</param>
/// <param name="Assets">Registered assets in deterministic project order.</param>
/// <param name="Accounts">Committed account projection.</param>
/// <param name="Journals">Committed journal projection.</param>
/// <param name="Documents">Committed document projection.</param>
/// <param name="Periods">Committed period projection.</param>
public sealed record AssetCatalog(long Revision,IReadOnlyList<RegisteredAsset>Assets,IReadOnlyList<Account>Accounts,IReadOnlyList<AssetJournal>Journals,IReadOnlyList<DocumentInfo>Documents,IReadOnlyList<PeriodInfo>Periods);
/// <summary>Backend-owned asset view bound to one exact revision.</summary>
/// <param name="Catalog">Committed source projection.</param>
/// <param name="Projections">Assets enriched with legacy depreciation and support status.</param>
/// <param name="YearPlan">Exact-revision year plan.</param>
/// <param name="YearAssigned">Exact-revision assigned amount.</param>
public sealed record AssetView(AssetCatalog Catalog,IReadOnlyList<AssetProjection>Projections,decimal YearPlan,decimal YearAssigned);
/// <summary>Renderer-free fixed-asset action proposal for the key-neutral core.</summary>
/// <param name="CompanyId">Bound company.</param>
/// <param name="AssetId">Fixed-asset subledger row identity.</param>
/// <param name="AssetVersion">Expected asset version.</param>
/// <param name="Revision">Expected source revision.</param>
/// <param name="Date">Transaction date.</param>
/// <param name="Amount">Positive integer-won amount.</param>
/// <param name="DebitAccountId">One exact debit account.</param>
/// <param name="CreditAccountId">One exact credit account.</param>
/// <param name="DocumentNumber">Optional source support number.</param>
/// <param name="Description">One-line UTF-8 description.</param>
/// <param name="Retirement">Whether to create retirement support.</param>
/// <param name="IncludeRetirementMonth">Whether disposal month is depreciated.</param>
/// <param name="PeriodOpen">Current closed-period evidence.</param>
/// <param name="MatchingJournalIds">Post-identity asset journal identities.</param>
public sealed record AssetProposal(Guid CompanyId,Guid AssetId,int AssetVersion,long Revision,DateOnly Date,decimal Amount,Guid DebitAccountId,Guid CreditAccountId,string? DocumentNumber,string Description,bool Retirement,bool?IncludeRetirementMonth,bool PeriodOpen,IReadOnlyList<Guid>MatchingJournalIds);
