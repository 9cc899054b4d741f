/*
 * Holds the account ids grouped as liquid accounts and as cash accounts.
 */
namespace RenmeVik.Domain.Business;

public sealed record FinanceSettings(
    IReadOnlyList<Guid> LiquidAccounts,
    IReadOnlyList<Guid> CashAccounts);
