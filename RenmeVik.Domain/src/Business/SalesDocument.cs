/*
 * Immutable record of one sales or incoming document, holding header data, its lines and optional
 * links, attachments and payment details. Its computed members derive totals from the lines and
 * build German display labels.
 */
namespace RenmeVik.Domain.Business;

public sealed record SalesDocument(Guid Id, SalesKind Kind, DocumentState State, string Number, Guid PartnerId,
    int PartnerVersion, DateOnly Date, DateOnly DueDate, DateOnly ServiceDate, string Description,
    string Sender, string PaymentText, string ReviewNote, IReadOnlyList<SalesLine> Lines, Guid? SourceId = null,
    IReadOnlyList<Guid>? Advances = null, Guid? OriginalDocumentId = null, Guid? InvoiceId = null,
    Guid? JournalId = null, string Recipient = "", byte[]? Pdf = null, string CancellationReason = "",
    DateOnly? PostingDate = null, InvoiceAssurance? Assurance = null, byte[]? EInvoiceXml = null,
    string TechnicalReport = "", string CustomerOrderNumber = "", DateOnly? ServiceUntil = null,
    PaymentTerms? Terms = null, PaymentQr? PaymentQr = null, string Title = "", string PublicNote = "",
    string AlternateRecipient = "")
{
    /// <summary>
    /// Falls back to the document date when no separate posting date is set.
    /// </summary>
    public DateOnly EffectivePostingDate       => PostingDate ?? Date;
    public DateOnly ServiceEnd                 => ServiceUntil ?? ServiceDate;
    /// <summary>
    /// Prints a single service date, or a "from bis until" range when ServiceUntil is set.
    /// </summary>
    public string ServiceLabel                 => ServiceUntil is null ? $"{ServiceDate:dd.MM.yyyy}" : $"{ServiceDate:dd.MM.yyyy} bis {ServiceUntil:dd.MM.yyyy}";
    public decimal Net                         => Lines.Sum(x => x.Net);
    public decimal Tax                         => Lines.Sum(x => x.Tax);
    /// <summary>
    /// Adds the two line sums without further rounding; lines with net 10.00 and 5.00 and tax 1.90
    /// and 0.95 give 17.85.
    /// </summary>
    public decimal Gross                       => Net + Tax;
    /// <summary>
    /// Any kind not listed here maps to "Rechnung".
    /// </summary>
    public string KindLabel                    => Kind switch { SalesKind.Offer => "Angebot", SalesKind.Order => "Auftrag", SalesKind.Delivery => "Lieferschein", SalesKind.Advance => "Abschlag", SalesKind.FinalInvoice => "Schlussrechnung", SalesKind.Incoming => "Eingangsrechnung", _ => "Rechnung" };
    /// <summary>
    /// Any state other than Draft or Issued shows as "Storniert".
    /// </summary>
    public string StateLabel                   => State switch { DocumentState.Draft => "Entwurf", DocumentState.Issued => "Ausgestellt", _ => "Storniert" };
    /// <summary>
    /// An empty Number shows as "Entwurf", and the last part prints the State enum name rather than
    /// StateLabel.
    /// </summary>
    public string Label                        => $"{KindLabel} · {(Number.Length == 0 ? "Entwurf" : Number)} · {Date:dd.MM.yyyy} · {Gross:N2} EUR · {State}";
}
