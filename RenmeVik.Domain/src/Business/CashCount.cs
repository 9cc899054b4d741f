/*
 * Immutable record pairing a cash denomination with its counted quantity.
 */
namespace RenmeVik.Domain.Business;

public sealed record CashCount(decimal Denomination, int Quantity);
