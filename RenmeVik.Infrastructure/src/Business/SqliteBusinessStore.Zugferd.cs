/*
 * Turns a sales document into a ZUGFeRD invoice: it builds a one-off invoice from the document,
 * creates and validates the structured XML, embeds it in the document's PDF, and checks the result
 * before returning it. Every stage goes through one e-invoice engine, and any rejection throws
 * InvalidDataException, so no partly processed document is returned. The XML is checked again
 * after embedding, so the PDF that is returned carries exactly the bytes that passed validation.
 */
using System.Buffers.Binary;
using System.Text.Json;
using RenmeVik.Application.Banking;
using RenmeVik.Application.Business;
using RenmeVik.Application.Partners;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Vat;
using RenmeVik.Infrastructure.Banking;
using RenmeVik.Infrastructure.EInvoices;
using RenmeVik.Infrastructure.Invoices;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.EInvoices;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Partners;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Vat;
using PdfSharpCore.Pdf.IO;

namespace RenmeVik.Infrastructure.Business;

public sealed partial class SqliteBusinessStore : IBusinessStore
{
    public async Task<SalesDocument> PrepareZugferdAsync(SalesDocument d, BusinessPartner partner, BusinessCatalog data,
        IReadOnlyList<SalesDocument> advances, CancellationToken ct = default)
    {
        var profile = data.ProfileOn(d.Date);
        // Single throws unless the partner has exactly one personal account in the catalog.
        var personal = data.Invoices.Partners.PersonalAccounts.Single(x => x.PartnerId == partner.Id).AccountId;
        var invoice = new Invoice(Guid.NewGuid(), data.CompanyId, InvoiceKind.Outgoing, InvoiceNature.Invoice, d.Number,
            partner.Snapshot(), personal, d.Date, d.EffectivePostingDate, d.DueDate, d.Description, d.ReviewNote,
            d.JournalId.Value, null, null,
            d.Lines.Select(l => new InvoiceLine(l.Description, l.Net, l.Tax, l.Category, l.RateBasisPoints, l.TaxNote)), 1, null);
        // The copied catalog holds only this invoice and no events, so Prepare sees this document
        // alone.
        var invoiceCatalog = data.Invoices with
        {
            Invoices = [invoice],
            Events = []
        };
        var options = new InvoiceDocumentOptions(profile.LegalName, profile.Address, profile.Contact, d.PaymentText,
            profile.LegalDetails, profile.VatId);
        // The payment code is "58" when an IBAN is set and "1" otherwise, and an empty register
        // number falls back to the tax number.
        var zugferdOptions = new ZugferdOptions(profile.Street, profile.PostalCode, profile.City, "DE", profile.TaxNumber,
            AssuranceRules.Country(partner.Profile.Country), d.ServiceDate, profile.Iban.Length > 0 ? "58" : "1",
            profile.Iban, profile.AccountHolder, "", d.Lines.Select(l =>
                new ZugferdLineOptions(l.Quantity, AssuranceRules.Unit(l.Unit), l.Price)).ToArray(),
            profile.RegisterNumber.Length > 0 ? profile.RegisterNumber : profile.TaxNumber,
            d.CustomerOrderNumber, d.ServiceUntil, d.PublicNote);
        var zugferdData = ZugferdInvoiceService.Prepare(invoiceCatalog, data.CompanyId, invoice.Id, options, zugferdOptions);
        // The gross amounts of the advances are added up, so advances of 100 and 50 give 150
        // already paid.
        var paid = advances.Sum(x => x.Gross);
        // Advance documents get type code 386 and all other kinds get 380.
        var type = d.Kind is SalesKind.Advance ? 386 : 380;
        byte[] xml = ZugferdXml.Create(zugferdData, paid, type, advances);
        var engine = eInvoiceEngine ?? new LocalEInvoiceEngine();
        var validation = await engine.RunAsync("zugferd", xml, ct);
        // The engine's report is decoded as UTF-8 and placed in the exception message.
        if (!validation.Completed || !validation.Accepted)
            throw new InvalidDataException(
                $"Strukturierte Rechnungsprüfung fehlgeschlagen; Nummer und Buchung wurden nicht übernommen.\n{System.Text.Encoding.UTF8.GetString(validation.Report)}");
        byte[] original = d.Pdf;
        // The layout is a 4-byte big-endian PDF length, then the PDF, then the XML. A 1000-byte
        // PDF with 200 bytes of XML gives 1204 bytes, with the XML starting at offset 1004.
        var payload = new byte[4 + original.Length + xml.Length];
        BinaryPrimitives.WriteInt32BigEndian(payload, original.Length);
        original.CopyTo(payload, 4);
        xml.CopyTo(payload, 4 + original.Length);
        var combined = await engine.RunAsync("combine", payload, ct);
        if (!combined.Completed || !combined.Accepted) throw new InvalidDataException("ZUGFeRD-Verbindung fehlgeschlagen; keine Ausstellung.");
        // Extracting from the combined file confirms that the embedded XML is byte-identical to
        // the XML that was validated.
        var extracted = await engine.RunAsync("extract", combined.Report, ct);
        if (!extracted.Completed || !xml.AsSpan().SequenceEqual(extracted.Xml))
            throw new InvalidDataException("Eingebettete XML weicht vom geprüften Stand ab.");
        var assessment = await new LocalEInvoiceProcessor(engine).InspectAsync("Rechnung.pdf", combined.Report, ct);
        if (assessment.Status is not EInvoiceStatus.Passed)
            throw new InvalidDataException($"Enddokument hat die vollständige technische Prüfung nicht bestanden.\n{string.Join("\n", assessment.Checks.Select(x => x.Report))}");
        // A copy is returned with the combined PDF, the XML and a report that joins the engine
        // rules with each check's output.
        return d with
        {
            Pdf = combined.Report,
            EInvoiceXml = xml,
            TechnicalReport =
                $"{engine.Rules}\nXML bytegleich eingebettet; PDF/A und EN16931 geprüft.\n{string.Join("\n", assessment.Checks.Select(x => x.Report))}"
        };
    }
}
