namespace RenmeVik.Domain.Assets;

/// <summary>A line of a journal entry that an asset is matched against.</summary>
public sealed record AssetJournalLine(int Position, Guid AccountId, decimal Debit, decimal Credit);

/// <summary>A journal entry as asset matching sees it, plain data.</summary>
public sealed record AssetJournal(
    Guid Id,
    Guid CompanyId,
    DateOnly Date,
    string Number,
    bool Reversed,
    Guid? ReversesId,
    IReadOnlyList<AssetJournalLine> Lines);
