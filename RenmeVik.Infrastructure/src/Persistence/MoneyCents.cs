using RenmeVik.Domain;
namespace RenmeVik.Infrastructure.Persistence;
/// <summary>
/// Converts between currency amounts and the whole cents stored in the ledger. An amount with more
/// than two decimals has no exact cent value and is rejected rather than rounded: 12.34 becomes
/// 1234, 12.345 throws.
/// </summary>
public static class MoneyCents{
 public static long FromDecimal(decimal amount){if(amount!=decimal.Round(amount,2))throw new DomainValidationException("Beträge müssen centgenau sein.");return decimal.ToInt64(amount*100m);}
 public static decimal ToDecimal(long cents)=>cents/100m;}
