/*
 * Models an invoice as an immutable set of validated tax lines, together with a partner snapshot,
 * posting references and correction links. InvoiceLine checks each line's category, rate and
 * amounts. The Invoice constructor then checks the partner, the dates, the correction and version
 * links, and whether each line's category fits the invoice direction, before it sums the lines
 * into totals. Every check throws DomainValidationException, so an object of either type exists
 * only once its whole state has passed.
 */
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Partners;
namespace RenmeVik.Domain.Invoices;

public sealed record InvoiceLine
{
    public string Description { get; }
    public decimal Net { get; }
    public decimal Tax { get; }
    public TaxCategory Category { get; }
    public int RateBasisPoints { get; }
    public string TaxNote { get; }
    public decimal Gross => Net + Tax;

    public InvoiceLine(string description, decimal net, decimal tax,
        TaxCategory category, int rateBasisPoints, string taxNote)
    {
        Description = InvoiceText.Required(description, 500, "Positionsbeschreibung");
        InvoiceText.Money(net, true); InvoiceText.Money(tax, false);
        // Rates are basis points, so 1900 means 19 percent. Exempt and out-of-scope lines need
        // rate 0 and tax 0, and any rate-0 line needs tax 0. Tax is taken as given and not
        // recomputed from the rate, so net 100 with tax 18.99 at 1900 passes.
        var noTax = category is TaxCategory.Exempt or TaxCategory.OutsideScope;
        if (!Enum.IsDefined(category) || rateBasisPoints is < 0 or > 10000 ||
            ((noTax || rateBasisPoints == 0) && tax != 0m) || (noTax && rateBasisPoints != 0))
            throw new DomainValidationException("Steuerart, Satz oder übernommener Steuerbetrag sind widersprüchlich.");
        InvoiceText.Money(net + tax, true);
        Net = net; Tax = tax; Category = category; RateBasisPoints = rateBasisPoints;
        TaxNote = InvoiceText.Required(taxNote, 1000, "Steuerangabe / Quelle im Original");
    }
}

public sealed class Invoice
{
    public Guid Id { get; }
    public Guid CompanyId { get; }
    public InvoiceKind Kind { get; }
    public InvoiceNature Nature { get; }
    public string Number { get; }
    /// <summary>
    /// Case-folded number, so "re-1" and "RE-1" give the same key.
    /// </summary>
    public string NumberKey => Number.ToUpperInvariant();
    /// <summary>
    /// All outgoing invoices share the scope Guid.Empty. Incoming numbers are scoped by supplier,
    /// so the same number from two suppliers falls into different scopes.
    /// </summary>
    public Guid NumberScope => Kind == InvoiceKind.Outgoing ? Guid.Empty : Partner.PartnerId;
    public int RecordVersion { get; }
    public Guid? ReplacesInvoiceId { get; }
    public PartnerSnapshot Partner { get; }
    public Guid PersonalAccountId { get; }
    public DateOnly InvoiceDate { get; }
    public DateOnly BookingDate { get; }
    public DateOnly DueDate { get; }
    public string ServiceDescription { get; }
    public string ReviewNote { get; }
    public Guid JournalEntryId { get; }
    public Guid? DocumentId { get; }
    public Guid? OriginalInvoiceId { get; }
    public IReadOnlyList<InvoiceLine> Lines { get; }
    public decimal Net { get; }
    public decimal Tax { get; }
    public decimal Gross { get; }
    /// <summary>
    /// True for an outgoing invoice and an incoming credit, false for an outgoing credit and an
    /// incoming invoice.
    /// </summary>
    public bool IsDebit => (Kind == InvoiceKind.Outgoing) != (Nature == InvoiceNature.Credit);

    public Invoice(Guid id, Guid companyId, InvoiceKind kind, InvoiceNature nature, string number,
        PartnerSnapshot partner, Guid personalAccountId, DateOnly invoiceDate, DateOnly bookingDate,
        DateOnly dueDate, string serviceDescription, string reviewNote, Guid journalEntryId,
        Guid? documentId, Guid? originalInvoiceId, IEnumerable<InvoiceLine> lines,
        int recordVersion = 1, Guid? replacesInvoiceId = null)
    {
        // Outgoing invoices need an active customer and incoming ones an active supplier, both of
        // the same company.
        if (new[]{id,companyId,personalAccountId,journalEntryId}.Any(x=>x==Guid.Empty) || partner == null ||
            partner.CompanyId!=companyId || !partner.IsActive || !Enum.IsDefined(kind) || !Enum.IsDefined(nature) ||
            partner.Role != (kind == InvoiceKind.Outgoing ? PartnerRole.Customer : PartnerRole.Supplier))
            throw new DomainValidationException("Rechnung benötigt einen passenden aktiven Kunden/Lieferanten und gültige Mandanten-/Konten-/Buchungsverweise.");
        // Rebuilding through the BusinessPartner constructor re-runs its ID, number and version
        // checks and stores the number trimmed and upper-cased.
        Partner = new BusinessPartner(partner.PartnerId,partner.CompanyId,partner.Number,partner.Role,
            new PartnerProfile(partner.Profile.Name,partner.Profile.Contact,partner.Profile.Street,partner.Profile.PostalCode,
                partner.Profile.City,partner.Profile.Country,partner.Profile.Email,partner.Profile.Phone,partner.Profile.VatId),
            partner.IsActive,partner.Version).Snapshot();
        // A credit must name an original invoice, and no other nature may. Version 1 replaces
        // nothing, while every later version must name the record it replaces. Neither link may be
        // Guid.Empty or this invoice's own id.
        if(invoiceDate==default||bookingDate==default||dueDate<invoiceDate||documentId==Guid.Empty||
            originalInvoiceId==Guid.Empty||originalInvoiceId==id||replacesInvoiceId==Guid.Empty||replacesInvoiceId==id||
            (nature==InvoiceNature.Credit)!=originalInvoiceId.HasValue||recordVersion<1||(recordVersion>1)!=replacesInvoiceId.HasValue)
            throw new DomainValidationException("Datum, Fälligkeit, Korrekturbezug oder Erfassungsfolge sind ungültig.");
        // Copying into an array enumerates the caller's sequence once, and later changes to it do
        // not reach Lines.
        var l=lines?.ToArray()??throw new DomainValidationException("Rechnungspositionen fehlen."); if(l.Length is<1 or>500||l.Any(x=>x==null)) throw new DomainValidationException("1 bis 500 gültige Rechnungspositionen erforderlich.");
        // Exempt and out-of-scope lines fit either direction.
        if(l.Any(x=>(kind==InvoiceKind.Outgoing&&x.Category==TaxCategory.InputVat)||(kind==InvoiceKind.Incoming&&x.Category==TaxCategory.OutputVat)))
            throw new DomainValidationException("Ausgangsrechnung: Umsatzsteuer; Eingangsrechnung: Vorsteuer. Steuerfrei/nicht steuerbar bleiben getrennt.");
        // For example, lines of 100+19 and 50+0 give net 150, tax 19 and gross 169.
        Net=l.Sum(x=>x.Net);Tax=l.Sum(x=>x.Tax);Gross=Net+Tax;InvoiceText.Money(Gross,true);
        Number=InvoiceText.Required(number,100,"Rechnungsnummer");ServiceDescription=InvoiceText.Required(serviceDescription,1000,"Leistungsangabe");ReviewNote=InvoiceText.Required(reviewNote,1000,"Prüfvermerk");
        Id=id;CompanyId=companyId;Kind=kind;Nature=nature;PersonalAccountId=personalAccountId;InvoiceDate=invoiceDate;BookingDate=bookingDate;DueDate=dueDate;JournalEntryId=journalEntryId;DocumentId=documentId;OriginalInvoiceId=originalInvoiceId;Lines=Array.AsReadOnly(l);
        RecordVersion=recordVersion;ReplacesInvoiceId=replacesInvoiceId;
    }
}

public sealed record InvoiceJournalLine(Guid AccountId, decimal Debit, decimal Credit);
