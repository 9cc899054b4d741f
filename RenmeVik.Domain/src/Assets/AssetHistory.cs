namespace RenmeVik.Domain.Assets;

/// <summary>
/// Record of an asset change with hash for audit trail.
/// </summary>
public sealed record AssetHistory(
    long Sequence,
    AssetChange Change,
    DateTime TimestampUtc,
    string Actor,
    string Sha256);
