/*
 * Enumerates e-invoice check outcomes, from passed to tool error, numbered from 1.
 */
namespace RenmeVik.Domain.EInvoices;
public enum EInvoiceStatus{Passed=1,Rejected,Unsupported,ToolError}
