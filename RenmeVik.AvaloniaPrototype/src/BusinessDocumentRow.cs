/*
 * Pairs a sales document with a partner name and formats a heading line and a summary line for
 * display.
 */
using RenmeVik.Domain.Business;

namespace RenmeVik.AvaloniaPrototype;

public sealed record BusinessDocumentRow(SalesDocument Document, string Partner)
{
    /// <summary>
    /// A document with an empty number shows "Entwurf" in its place.
    /// </summary>
    public string Heading => $"{Document.KindLabel} · {(Document.Number.Length > 0 ? Document.Number : "Entwurf")} · {Partner}";
    /// <summary>
    /// Shows gross with two decimals and a fixed EUR suffix.
    /// </summary>
    public string Summary => $"{Document.Date:dd.MM.yyyy} · {Document.Gross:N2} EUR · {Document.StateLabel}";
}
