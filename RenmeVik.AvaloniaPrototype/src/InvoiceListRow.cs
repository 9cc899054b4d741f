/*
 * Formats an open invoice item as a list row: a number-and-partner title, plus its status,
 * German-formatted remaining amount and due date.
 */
using RenmeVik.Domain.Invoices;

namespace RenmeVik.AvaloniaPrototype;

public sealed record InvoiceListRow(OpenItem Item)
{
    public string Title => $"{Item.Invoice.Number} · {Item.Invoice.Partner.Profile.Name}";
    public string Status => $"{Item.Status} · {Item.Remaining.ToString("N2", Program.German)} EUR · fällig {Item.Invoice.DueDate:dd.MM.yyyy}";
}
