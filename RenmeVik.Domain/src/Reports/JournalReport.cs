/*
 * Immutable statement records: accounts with amount and active flag, grouped into sections with a
 * stored total.
 */
namespace RenmeVik.Domain.Reports;

public sealed record StatementAccount(Guid AccountId, string Number, string Name, bool IsActive, decimal Amount);
public sealed record StatementSection(IReadOnlyList<StatementAccount> Accounts, decimal Total);
