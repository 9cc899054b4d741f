/*
 * Enumerates tax categories, taxation methods and net or gross amount bases, each numbered from 1.
 */
namespace RenmeVik.Domain.Configuration;
public enum TaxCategory{OutputVat=1,InputVat,Exempt,OutsideScope}
public enum TaxationMethod{Agreed=1,Received}
public enum AmountBasis{Net=1,Gross}
