/*
 * Enumerates company legal forms and VAT statuses, each numbered from 1.
 */
namespace RenmeVik.Domain.Business;
public enum CompanyLegalForm{SoleTrader=1,GbR,GmbH,UG,Other}
public enum CompanyVatStatus{Regular=1,SmallBusiness}
