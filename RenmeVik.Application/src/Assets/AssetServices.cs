/*
 * Records that carry the input for a new asset, and a registered asset's definition with its
 * history and a SHA-256 string. The registered asset works out its change list and version from
 * that history.
 */
using RenmeVik.Domain.Assets;

namespace RenmeVik.Application.Assets;

public sealed record AssetDraft(
    string Number,
    AssetProfile Profile,
    DateOnly Acquired,
    DateOnly InUse,
    decimal Cost,
    decimal Residual,
    int LifeMonths,
    Guid AssetAccountId,
    Guid ExpenseAccountId,
    Guid AcquisitionJournalId,
    int SourcePosition,
    Guid? DocumentId,
    bool Reviewed,
    string ReviewNote);

public sealed record RegisteredAsset(
    AssetDefinition Definition,
    IReadOnlyList<AssetHistory> History,
    string Sha256)
{
    public IReadOnlyList<AssetChange> Changes
        => History.Select(x => x.Change).ToArray();

    /// <summary>
    /// The version is the number of history records, so an asset with two history records reports
    /// version 2.
    /// </summary>
    public int Version => History.Count;
}
