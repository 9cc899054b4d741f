/*
 * Enumerates partner roles, customer or supplier, numbered from 1.
 */
namespace RenmeVik.Domain.Partners;
public enum PartnerRole{Customer=1,Supplier}
