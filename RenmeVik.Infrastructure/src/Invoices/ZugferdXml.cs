/*
 * Builds an EN 16931 Cross Industry Invoice XML from an invoice, its line options and document
 * data, returning it as UTF-8 bytes. Small helpers create ram-namespace elements and format
 * amounts and dates. Create assembles line items, seller, buyer, per-rate tax totals and the
 * settlement block, then nests them under the rsm root. Optional parts are passed as null, which
 * LINQ to XML drops, so absent values leave no empty elements.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Invoices;

namespace RenmeVik.Infrastructure.Invoices;

public static class ZugferdXml
{
    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    private static readonly XNamespace Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

    private static XElement E(string name, params object[] content) => new(Ram + name, content);
    /// <summary>
    /// Quantities, prices and rates keep two to six decimals with a dot: 19m gives "19.00",
    /// 1.2345678m gives "1.234568".
    /// </summary>
    private static string N(decimal value) => value.ToString("0.00####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Monetary amounts always get exactly two decimals, for example 12.3m gives "12.30".
    /// </summary>
    private static string M(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Format code 102 marks the eight-digit yyyyMMdd date text inside udt:DateTimeString.
    /// </summary>
    private static XElement Date(string name, DateOnly date) => E(name, new XElement(Udt + "DateTimeString", new XAttribute("format", "102"), date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Every category other than exempt and outside scope is mapped by rate alone: 0 basis points
    /// gives "Z", 1900 gives "S".
    /// </summary>
    public static string Category(InvoiceLine line) => line.Category switch
    {
        TaxCategory.Exempt => "E",
        TaxCategory.OutsideScope => "O",
        _ => line.RateBasisPoints == 0 ? "Z" : "S"
    };

    /// <summary>
    /// Lines outside the scope of VAT carry no rate percent. Other lines convert basis points to percent: 1900
    /// gives "19.00".
    /// </summary>
    private static XElement Tax(InvoiceLine line) => E("ApplicableTradeTax",
        E("TypeCode", "VAT"),
        E("CategoryCode", Category(line)),
        line.Category == TaxCategory.OutsideScope ? null : E("RateApplicablePercent", N(line.RateBasisPoints / 100m)));

    /// <summary>
    /// The country is passed in separately; the buyer's comes from the options rather than the
    /// partner profile.
    /// </summary>
    private static XElement Address(string street, string postal, string city, string country) => E("PostalTradeAddress",
        E("PostcodeCode", postal), E("LineOne", street), E("CityName", city), E("CountryID", country));

    /// <summary>
    /// A positive prepaid adds TotalPrepaidAmount and lowers DuePayableAmount: gross 119.00 with
    /// prepaid 50 gives "69.00". typeCode overrides the credit-derived 380/381 code, and each
    /// advance adds one InvoiceReferencedDocument.
    /// </summary>
    public static byte[] Create(Application.Invoices.ZugferdData data, decimal prepaid = 0, int? typeCode = null, IReadOnlyList<SalesDocument>? advances = null)
    {
        var invoice = data.Invoice;
        var options = data.Options;
        var document = data.Document;
        var recipient = invoice.Partner.Profile;
        // Each invoice line at index i takes its unit price, unit code and quantity from
        // options.Lines[i], so the options must hold an entry for every line; LineID counts from
        // 1.
        var items = invoice.Lines.Select((line, i) => E("IncludedSupplyChainTradeLineItem",
            E("AssociatedDocumentLineDocument", E("LineID", i + 1)),
            E("SpecifiedTradeProduct", E("Name", line.Description)),
            E("SpecifiedLineTradeAgreement", E("NetPriceProductTradePrice", E("ChargeAmount", N(options.Lines[i].UnitPrice)))),
            E("SpecifiedLineTradeDelivery", E("BilledQuantity", new XAttribute("unitCode", options.Lines[i].UnitCode), N(options.Lines[i].Quantity))),
            E("SpecifiedLineTradeSettlement", Tax(line),
                E("SpecifiedTradeSettlementLineMonetarySummation", E("LineTotalAmount", M(line.Net))))));
        // The seller ID is left out when empty, and VAT ID (scheme VA) and tax number (scheme FC)
        // each produce their own registration when present, so both can appear.
        var seller = E("SellerTradeParty",
            string.IsNullOrEmpty(options.SellerIdentifier) ? null : E("ID", options.SellerIdentifier),
            E("Name", document.Sender.Trim()),
            Address(options.SellerStreet, options.SellerPostalCode, options.SellerCity, options.SellerCountry),
            string.IsNullOrEmpty(document.SenderVatId) ? null : E("SpecifiedTaxRegistration", E("ID", new XAttribute("schemeID", "VA"), document.SenderVatId)),
            string.IsNullOrWhiteSpace(options.SellerTaxNumber) ? null : E("SpecifiedTaxRegistration", E("ID", new XAttribute("schemeID", "FC"), options.SellerTaxNumber)));
        var buyer = E("BuyerTradeParty",
            E("Name", recipient.Name),
            Address(recipient.Street, recipient.PostalCode, recipient.City, options.BuyerCountry),
            string.IsNullOrEmpty(recipient.VatId) ? null : E("SpecifiedTaxRegistration", E("ID", new XAttribute("schemeID", "VA"), recipient.VatId)));
        // One tax breakdown per category and rate pair: lines at 1900 and 700 basis points give
        // two blocks, each summing its lines' Tax and Net and taking the exemption note from the
        // group's first line for exempt or outside-scope groups.
        var taxes = invoice.Lines.GroupBy(x => (x.Category, x.RateBasisPoints)).Select(group => E("ApplicableTradeTax",
            E("CalculatedAmount", M(group.Sum(x => x.Tax))),
            E("TypeCode", "VAT"),
            group.Key.Category is TaxCategory.OutsideScope or TaxCategory.Exempt ? E("ExemptionReason", group.First().TaxNote) : null,
            E("BasisAmount", M(group.Sum(x => x.Net))),
            E("CategoryCode", Category(group.First())),
            group.Key.Category == TaxCategory.OutsideScope ? null : E("RateApplicablePercent", N(group.Key.RateBasisPoints / 100m))));
        // Bank account details are only written for payment code 58, and the billing period only
        // when ServiceUntil is set; the currency is always EUR.
        var settlement = E("ApplicableHeaderTradeSettlement",
            E("InvoiceCurrencyCode", "EUR"),
            E("SpecifiedTradeSettlementPaymentMeans", E("TypeCode", options.PaymentCode),
                options.PaymentCode == "58" ? E("PayeePartyCreditorFinancialAccount", E("IBANID", options.Iban), E("AccountName", options.AccountName)) : null),
            taxes,
            options.ServiceUntil is null ? null : E("BillingSpecifiedPeriod", Date("StartDateTime", options.ServiceDate), Date("EndDateTime", options.ServiceUntil.Value)),
            E("SpecifiedTradePaymentTerms", E("Description", data.Fields["Zahlungshinweis"]), Date("DueDateDateTime", invoice.DueDate)),
            E("SpecifiedTradeSettlementHeaderMonetarySummation",
                E("LineTotalAmount", M(invoice.Net)), E("TaxBasisTotalAmount", M(invoice.Net)),
                E("TaxTotalAmount", new XAttribute("currencyID", "EUR"), M(invoice.Tax)), E("GrandTotalAmount", M(invoice.Gross)),
                prepaid > 0 ? E("TotalPrepaidAmount", M(prepaid)) : null, E("DuePayableAmount", M(invoice.Gross - prepaid))),
            data.Original is null ? null : E("InvoiceReferencedDocument",
                E("IssuerAssignedID", data.Original.Number),
                E("FormattedIssueDateTime", new XElement(Qdt + "DateTimeString", new XAttribute("format", "102"), data.Original.InvoiceDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture)))),
            advances == null ? null : advances.Select(a => E("InvoiceReferencedDocument",
                E("IssuerAssignedID", a.Number),
                E("FormattedIssueDateTime", new XElement(Qdt + "DateTimeString", new XAttribute("format", "102"), a.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture))))));
        // Declares the four namespace prefixes on the root so child elements serialize with rsm,
        // ram, udt and qdt prefixes. The delivery date is ServiceUntil when set, else ServiceDate;
        // the service description note is always written, while the other notes need non-blank
        // text.
        var root = new XElement(Rsm + "CrossIndustryInvoice",
            new XAttribute(XNamespace.Xmlns + "rsm", Rsm), new XAttribute(XNamespace.Xmlns + "ram", Ram),
            new XAttribute(XNamespace.Xmlns + "udt", Udt), new XAttribute(XNamespace.Xmlns + "qdt", Qdt),
            new XElement(Rsm + "ExchangedDocumentContext",
                E("GuidelineSpecifiedDocumentContextParameter", E("ID", "urn:cen.eu:en16931:2017"))),
            new XElement(Rsm + "ExchangedDocument",
                E("ID", invoice.Number),
                E("TypeCode", (typeCode ?? (invoice.Nature == InvoiceNature.Credit ? 381 : 380)).ToString(CultureInfo.InvariantCulture)),
                Date("IssueDateTime", invoice.InvoiceDate),
                E("IncludedNote", E("Content", invoice.ServiceDescription)),
                string.IsNullOrWhiteSpace(options.InvoiceNote) ? null : E("IncludedNote", E("Content", options.InvoiceNote)),
                string.IsNullOrWhiteSpace(document.Contact) ? null : E("IncludedNote", E("Content", document.Contact)),
                string.IsNullOrWhiteSpace(document.Footer) ? null : E("IncludedNote", E("Content", document.Footer))),
            new XElement(Rsm + "SupplyChainTradeTransaction", items,
                E("ApplicableHeaderTradeAgreement",
                    string.IsNullOrWhiteSpace(options.BuyerReference) ? null : E("BuyerReference", options.BuyerReference),
                    seller, buyer,
                    string.IsNullOrWhiteSpace(options.CustomerOrderNumber) ? null : E("BuyerOrderReferencedDocument", E("IssuerAssignedID", options.CustomerOrderNumber))),
                E("ApplicableHeaderTradeDelivery", E("ActualDeliverySupplyChainEvent", Date("OccurrenceDateTime", options.ServiceUntil ?? options.ServiceDate))),
                settlement));
        // Serialized without indentation and encoded with Encoding.UTF8.GetBytes, which adds no
        // byte order mark.
        return Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString(SaveOptions.DisableFormatting));
    }
}
