namespace RenmeVik.Domain.Assets;

/// <summary>
/// Definition of an asset (fixed asset).
/// </summary>
public sealed record AssetDefinition(
    Guid Id,
    Guid CompanyId,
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
    string Rules,
    bool Reviewed,
    string ReviewNote);
