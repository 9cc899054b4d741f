/*
 * Enumerates document states, invoice output formats, profit methods, sales document kinds and
 * Euer treatments, all numbered from 1.
 */
namespace RenmeVik.Domain.Business;
public enum DocumentState{Draft=1,Issued,Cancelled}
public enum InvoiceOutput{Paper=1,Pdf,Zugferd}
public enum ProfitMethod{Euer=1,Balance}
public enum SalesKind{Offer=1,Order,Delivery,Invoice,Advance,FinalInvoice,Incoming}
public enum EuerTreatment{Receipt=1,Expense,Neutral}
