/*
 * Immutable records for a year's VAT filing frequency and policy version, plus dated
 * taxation-method periods with their evidence.
 */
using RenmeVik.Domain.Configuration;
namespace RenmeVik.Domain.Vat;
public sealed record VatMethod(DateOnly From,DateOnly Until,TaxationMethod Method,string Evidence);
public sealed record VatPolicy(int Version,bool Approved,string ReviewNote,IReadOnlyList<VatMethod> Methods);
public sealed record VatSettings(Guid Id,int Version,int Year,VatFrequency Frequency,int PolicyVersion,string ReviewNote);
