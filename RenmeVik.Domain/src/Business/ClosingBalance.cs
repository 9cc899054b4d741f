/*
 * Immutable value record holding one account's actual closing amount with its evidence text.
 */
namespace RenmeVik.Domain.Business;

public sealed record ClosingBalance(Guid AccountId, decimal Actual, string Evidence);
