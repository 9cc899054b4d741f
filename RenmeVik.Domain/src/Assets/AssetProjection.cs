namespace RenmeVik.Domain.Assets;

/// <summary>Jedan mjesečni red amortizacije.</summary>
public sealed record AssetMonth(
    DateOnly Date,
    decimal Amount,
    decimal Accumulated,
    decimal PlannedBookValue,
    Guid? MatchedJournalId);

/// <summary>Projekcija sredstva na ASOF: plan, evidentirano, tekuća i godišnja tabla.</summary>
public sealed record AssetProjection(
    AssetDefinition Asset,
    AssetProfile Profile,
    string Status,
    DateOnly AsOf,
    decimal PlannedDepreciation,
    decimal AssignedDepreciation,
    decimal PlannedBookValue,
    decimal AssignedBookValue,
    decimal YearPlan,
    decimal YearAssigned,
    AssetChange? Retirement,
    IReadOnlyList<AssetMonth> Months);
