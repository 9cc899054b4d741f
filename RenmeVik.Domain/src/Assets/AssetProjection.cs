namespace RenmeVik.Domain.Assets;

/// <summary>One monthly depreciation row.</summary>
public sealed record AssetMonth(
    DateOnly Date,
    decimal Amount,
    decimal Accumulated,
    decimal PlannedBookValue,
    Guid? MatchedJournalId);

/// <summary>An asset as of a date: plan, recorded depreciation, current and yearly table.</summary>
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
