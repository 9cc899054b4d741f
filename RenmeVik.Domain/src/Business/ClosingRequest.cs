namespace RenmeVik.Domain.Business;

/// <summary>A closing request with its balances and review confirmations.</summary>
public sealed record ClosingRequest(
    DateOnly From, DateOnly Until, bool WholeYear,
    IReadOnlyList<ClosingBalance> Balances,
    bool CompletenessChecked, bool TaxChecked, bool EuerChecked, bool AssetsChecked, bool BackupChecked,
    string Evidence);
