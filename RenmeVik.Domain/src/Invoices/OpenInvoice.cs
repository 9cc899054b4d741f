/*
 * Enumerates invoice actions, outgoing or incoming kinds, and natures, each numbered from 1.
 */
namespace RenmeVik.Domain.Invoices;
public enum InvoiceAction{Registered=1,Payment,Discount,CreditOffset,Undo,Void}
public enum InvoiceKind{Outgoing=1,Incoming}
public enum InvoiceNature{Invoice=1,Credit}
