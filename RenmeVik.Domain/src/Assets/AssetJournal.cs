namespace RenmeVik.Domain.Assets;

/// <summary>Rad u amortizacionom nalogu.</summary>
public sealed record AssetJournalLine(int Position, Guid AccountId, decimal Debit, decimal Credit);

/// <summary>Amortizacioni nalog, čisti podatak.</summary>
public sealed record AssetJournal(
    Guid Id,
    Guid CompanyId,
    DateOnly Date,
    string Number,
    bool Reversed,
    Guid? ReversesId,
    IReadOnlyList<AssetJournalLine> Lines);
