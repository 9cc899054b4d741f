/*
 * Wraps an EInvoiceInfo as a list row whose properties read Info on each access, with the status
 * turned into text by EInvoiceAssessment.Label; equality compares the wrapped Info.
 */
using System;
using RenmeVik.Application.EInvoices;
using RenmeVik.Domain.EInvoices;

namespace RenmeVik.Desktop.ViewModels;

public sealed record EInvoiceListItem(EInvoiceInfo Info)
{
    public Guid Id => Info.DocumentId;
    public string FileName => Info.FileName;
    public string Number => Info.Number;
    public string Seller => Info.Seller;
    public string Buyer => Info.Buyer;
    public DateTime ReceivedUtc => Info.ReceivedUtc;
    public string Status => EInvoiceAssessment.Label(Info.Status);
    public int Version => Info.Version;
}
