/*
 * Immutable record of an account's opening amount on a date, with its evidence.
 */
namespace RenmeVik.Domain.Business;

public sealed record CashOpening(Guid AccountId, DateOnly Date, decimal Amount, string Evidence);
