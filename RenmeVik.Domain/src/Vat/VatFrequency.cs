/*
 * Enumerates VAT frequencies, monthly or quarterly, numbered from 1.
 */
namespace RenmeVik.Domain.Vat;
public enum VatFrequency{Monthly=1,Quarterly}
