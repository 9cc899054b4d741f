namespace RenmeVik.Domain.Assets;

/// <summary>
/// Single change to an asset. <c>ReversesId</c> refers to the change that this one reverses.
/// </summary>
public sealed record AssetChange(
    Guid Id,
    Guid AssetId,
    int Version,
    AssetAction Action,
    DateOnly Date,
    decimal Amount,
    Guid? JournalId,
    Guid? ReversesId,
    AssetProfile? Profile,
    bool? IncludeRetirementMonth,
    Guid? ContraAccountId,
    string Note);
