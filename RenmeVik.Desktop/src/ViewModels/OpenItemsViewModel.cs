/*
 * Record types that shape invoice data for display: the choice records pair a value with
 * caller-supplied label text, and the row records forward most of their columns from the wrapped
 * item or event each time they are read.
 */
using System;
using RenmeVik.Domain.Invoices;

namespace RenmeVik.Desktop.ViewModels;

/// <summary>
/// The label is given by the caller and is not derived from the invoice.
/// </summary>
public sealed record InvoiceChoice(Invoice Invoice, string Label);
public sealed record InvoiceKindChoice(InvoiceKind Value, string Label);
public sealed record InvoiceNatureChoice(InvoiceNature Value, string Label);
public sealed record InvoiceActionChoice(InvoiceAction Value, string Label);
/// <summary>
/// No column value is stored; each property reads through Item on every access.
/// </summary>
public sealed record OpenItemRow(OpenItem Item)
{
    public Guid Id => Item.Invoice.Id;
    public string Number => Item.Invoice.Number;
    public string Partner => Item.Invoice.Partner.Profile.Name;
    /// <summary>
    /// Only Outgoing shows as "Ausgang"; every other kind shows as "Eingang".
    /// </summary>
    public string Kind => Item.Invoice.Kind == InvoiceKind.Outgoing ? "Ausgang" : "Eingang";
    /// <summary>
    /// Only Credit shows as "Korrektur"; any other nature shows as "Rechnung".
    /// </summary>
    public string Nature => Item.Invoice.Nature == InvoiceNature.Credit ? "Korrektur" : "Rechnung";
    public DateOnly InvoiceDate => Item.Invoice.InvoiceDate;
    public DateOnly BookingDate => Item.Invoice.BookingDate;
    public DateOnly DueDate => Item.Invoice.DueDate;
    public decimal Gross => Item.Invoice.Gross;
    /// <summary>
    /// Remaining and Status come from the open item itself, not from its invoice.
    /// </summary>
    public decimal Remaining => Item.Remaining;
    public string Status => Item.Status;
}
/// <summary>
/// Action, Reference and Active are passed in by the caller, while the other columns forward to
/// Event.
/// </summary>
public sealed record InvoiceHistoryRow(InvoiceEvent Event, string Action, string Reference, bool Active)
{
    public int Version => Event.Version;
    public DateOnly Date => Event.Date;
    public decimal Amount => Event.Amount;
    public string Note => Event.Note;
    public DateTimeOffset Timestamp => Event.Timestamp;
    public string Actor => Event.Actor;
}
