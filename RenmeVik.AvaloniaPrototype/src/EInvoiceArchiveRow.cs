/*
 * Turns an archived e-invoice's info into a list-row heading, which falls back to the file name
 * when there is no number, and a status line.
 */
using RenmeVik.Application.EInvoices;
using RenmeVik.Domain.EInvoices;
namespace RenmeVik.AvaloniaPrototype;

public sealed record EInvoiceArchiveRow(EInvoiceInfo Info)
{
    public string Heading => Info.Number.Length > 0 ? Info.Number + " · " + Info.Seller : Info.FileName;
    public string Status => $"{EInvoiceAssessment.Label(Info.Status)} · {Info.ReceivedUtc.ToLocalTime():dd.MM.yyyy} · Version {Info.Version}";
}
