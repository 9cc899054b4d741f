/*
 * Turns a technically passed electronic invoice assessment into a ReceivedInvoiceDraft by
 * re-parsing its stored XML in either UBL or CII layout. Read takes the seller profile, dates,
 * order reference and line items from the XML. It then spreads each tax group's header basis and
 * tax across the lines that share its rate and category. All element lookups go through Child and
 * Find, which match by local name, so namespace prefixes do not matter. The result is accepted
 * only if the rebuilt lines add up exactly to the totals already held in the assessment's Reading.
 */
using System.Globalization; using System.Xml; using System.Xml.Linq;
using RenmeVik.Domain; using RenmeVik.Domain.Business; using RenmeVik.Domain.Configuration; using RenmeVik.Domain.EInvoices; using RenmeVik.Domain.Partners;
namespace RenmeVik.Infrastructure.Business;
public static class EInvoiceDraftReader
{
    /// <summary>
    /// Accepts only an optional leading sign and a decimal point in invariant culture, so thousands
    /// separators, exponents and surrounding whitespace all fail validation.
    /// </summary>
    static decimal Dec(string text){if(!decimal.TryParse(text,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var v))throw new DomainValidationException("Strukturierter Rechnungsbetrag ist ungültig.");return v;}
    public static ReceivedInvoiceDraft Read(EInvoiceAssessment assessment)
    {
        assessment.Validate();
        // Only EUR invoices with type code 380 go through; credit notes and other currencies are
        // rejected before the XML is touched.
        var r=assessment.Reading; if(assessment.Status!=EInvoiceStatus.Passed||r is null||r.Currency!="EUR"||r.TypeCode!="380") throw new DomainValidationException("Nur technisch bestandene EUR-Rechnungen mit Typ 380 übernehmen. Andere Dokumentarten zuerst getrennt fachlich prüfen.");
        // DTDs are prohibited, external resolution is disabled and the document is capped at 20
        // MiB of characters.
        using var s=new MemoryStream(assessment.Xml);using var xr=XmlReader.Create(s,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=20*1024*1024});
        var d=XDocument.Load(xr); var root=d.Root??throw new DomainValidationException("Rechnungs-XML ist leer.");
        // A root element named Invoice selects the UBL paths; any other root is read with the CII
        // element names.
        bool ubl=root.Name.LocalName=="Invoice";
        var party=ubl?Child(Child(root,"AccountingSupplierParty"),"Party"):root.Descendants().FirstOrDefault(x=>x.Name.LocalName=="SellerTradeParty");
        var address=ubl?Child(party,"PostalAddress"):Child(party,"PostalTradeAddress");
        // In both layouts an empty legal or trade name falls back to the first Name under
        // PartyName.
        var name=ubl?Find(Child(party,"PartyLegalEntity"),"RegistrationName"):Child(party,"Name")?.Value.Trim()??"";if(name.Length==0)name=Find(Child(party,"PartyName"),"Name");
        // UBL takes CompanyID from the first PartyTaxScheme whose scheme ID is VAT. CII takes the
        // first ID under the seller whose schemeID attribute is VA. Either may stay null.
        var vatId=ubl?party?.Descendants().FirstOrDefault(x=>x.Name.LocalName=="PartyTaxScheme"&&Find(x,"ID")=="VAT")?.Elements().FirstOrDefault(x=>x.Name.LocalName=="CompanyID")?.Value:party?.Descendants().FirstOrDefault(x=>x.Name.LocalName=="ID"&&(string?)x.Attribute("schemeID")=="VA")?.Value;
        var profile=new PartnerProfile(name,"",ubl?string.Join(" ",new[]{Find(address,"StreetName"),Find(address,"AdditionalStreetName"),Find(address,"BuildingNumber")}.Where(x=>x.Length>0)):Find(address,"LineOne"),Find(address,ubl?"PostalZone":"PostcodeCode"),Find(address,"CityName"),ubl?Find(Child(address,"Country"),"IdentificationCode"):Find(address,"CountryID"),"","",vatId);
        // A missing or blank due date falls back to the issue date.
        var issue=ParseDate(r.IssueDate);var dueText=ubl?Child(root,"DueDate")?.Value:root.Descendants().FirstOrDefault(x=>x.Name.LocalName=="DueDateDateTime")?.Descendants().FirstOrDefault(x=>x.Name.LocalName=="DateTimeString")?.Value;var due=string.IsNullOrWhiteSpace(dueText)?issue:ParseDate(dueText);
        var period=ubl?Child(root,"InvoicePeriod"):Child(root.Descendants().FirstOrDefault(x=>x.Name.LocalName=="ApplicableHeaderTradeSettlement"),"BillingSpecifiedPeriod");
        var start=Find(period,ubl?"StartDate":"StartDateTime");var end=Find(period,ubl?"EndDate":"EndDateTime");var delivery=ubl?Find(Child(root,"Delivery"),"ActualDeliveryDate"):Find(root.Descendants().FirstOrDefault(x=>x.Name.LocalName=="ActualDeliverySupplyChainEvent"),"OccurrenceDateTime");
        // The period start is the first date present among start, end and delivery. The end is set
        // only when both start and end exist. For example, an invoice with only a delivery date
        // gets that date as its start and a null end.
        DateOnly? from=start.Length>0?ParseDate(start):end.Length>0?ParseDate(end):delivery.Length>0?ParseDate(delivery):null;DateOnly? to=start.Length>0&&end.Length>0?ParseDate(end):null;if(from is not null&&to is not null&&to<from)throw new DomainValidationException("Original enthält einen rückwärts laufenden Leistungszeitraum.");
        var reference=ubl?Find(Child(root,"OrderReference"),"ID"):Find(root.Descendants().FirstOrDefault(x=>x.Name.LocalName=="BuyerOrderReferencedDocument"),"IssuerAssignedID");
        var itemNodes=ubl?root.Elements().Where(x=>x.Name.LocalName=="InvoiceLine"):root.Descendants().Where(x=>x.Name.LocalName=="IncludedSupplyChainTradeLineItem");
        var rawLines=new List<(string Name,decimal Qty,string Unit,decimal Net,int Rate,string Category)>();
        foreach(var line in itemNodes)
        {
            var lineTax=ubl?line.Descendants().FirstOrDefault(x=>x.Name.LocalName=="ClassifiedTaxCategory"):line.Descendants().FirstOrDefault(x=>x.Name.LocalName=="ApplicableTradeTax");
            // Lines with a zero net amount are dropped. Negative ones stop the import instead of
            // being netted.
            decimal net=Dec(Find(line,ubl?"LineExtensionAmount":"LineTotalAmount")); if(net==0)continue; if(net<0)throw new DomainValidationException("Negative Originalpositionen vor Übernahme fachlich aufteilen; keine Beträge still umkehren.");
            var qnode=line.Descendants().FirstOrDefault(x=>x.Name.LocalName==(ubl?"InvoicedQuantity":"BilledQuantity"));
            var qty=qnode is null?1m:Dec(qnode.Value);
            // The rate is stored in hundredths and truncated: 19 becomes 1900 and 7.5 becomes 750.
            // A missing rate counts as 0.
            var itemName=ubl?Find(Child(line,"Item"),"Name"):Find(line,"Name");var rate=Find(lineTax,ubl?"Percent":"RateApplicablePercent");var bps=rate.Length==0?0:(int)(Dec(rate)*100);var cat=Find(lineTax,ubl?"ID":"CategoryCode");
            rawLines.Add((itemName.Length==0?"Originalposition":itemName,qty,(string?)qnode?.Attribute("unitCode")??"Stück",net,bps,cat));
        }
        var taxHeader=ubl?root:root.Descendants().FirstOrDefault(x=>x.Name.LocalName=="ApplicableHeaderTradeSettlement")??throw new DomainValidationException("Summenblock fehlt.");
        // UBL reads subtotals from the first TaxTotal only. CII uses only the ApplicableTradeTax
        // elements directly under the settlement block, which skips the line-level ones.
        var subs=ubl?Child(taxHeader,"TaxTotal")?.Elements().Where(x=>x.Name.LocalName=="TaxSubtotal")??Array.Empty<XElement>():taxHeader.Elements().Where(x=>x.Name.LocalName=="ApplicableTradeTax");
        var groups=new List<(int Rate,string Category,decimal Basis,decimal Tax)>();
        foreach(var g in subs){var tcNode=ubl?Child(g,"TaxCategory"):g;var rate=Find(tcNode,ubl?"Percent":"RateApplicablePercent");groups.Add((rate.Length==0?0:(int)(Dec(rate)*100),Find(tcNode,ubl?"ID":"CategoryCode"),Dec(Find(g,ubl?"TaxableAmount":"BasisAmount")),Dec(Find(g,ubl?"TaxAmount":"CalculatedAmount"))));}
        if(groups.Count==0)throw new DomainValidationException("Steueraufschlüsselung fehlt; keine Steuerbeträge schätzen.");
        // Only categories S, Z, E and O are allowed; reverse-charge and other codes are rejected.
        if(groups.Any(x=>x.Category is not ("S" or "Z" or "E" or "O")))throw new DomainValidationException("Steuerlicher Sonderfall benötigt zusätzliche Buchungen. Original prüfen und getrennt erfassen; keine automatische Reverse-Charge-Buchung.");
        var lines=new List<SalesLine>();bool distributed=false;
        foreach(var group in groups)
        {
            var parts=rawLines.Where(x=>x.Rate==group.Rate&&x.Category==group.Category).ToArray();decimal groupItemNet=parts.Sum(x=>x.Net);
            // Raw lines whose rate and category match no group are never copied into the draft. If
            // that happens, the total check at the end rejects the invoice.
            if(parts.Length==0||group.Basis<=0)throw new DomainValidationException("Positionen und Steuergruppen lassen sich nicht eindeutig zuordnen.");
            decimal assignedNet=0,assignedTax=0;distributed|=groupItemNet!=group.Basis;
            // All lines except the last get a proportional share, rounded with
            // BusinessRules.Round, and the last takes the remainder so the sums match exactly.
            // Example: basis 90, tax 17.10, line nets 60 and 40 give 54.00 and 10.26, then 36.00
            // and 6.84.
            for(int i=0;i<parts.Length;i++){var p=parts[i];decimal net=i==parts.Length-1?group.Basis-assignedNet:BusinessRules.Round(p.Net*group.Basis/groupItemNet);decimal tax=i==parts.Length-1?group.Tax-assignedTax:BusinessRules.Round(net*group.Tax/group.Basis);assignedNet+=net;assignedTax+=tax;
            TaxCategory category=group.Category=="E"?TaxCategory.Exempt:group.Category=="O"?TaxCategory.OutsideScope:TaxCategory.InputVat;
            var note=$"XML-Original: Steuerkategorie {group.Category}, Satz {group.Rate/100m:0.##} %, Positionsnetto {p.Net:0.00}."+(groupItemNet!=group.Basis?" Kopfzu-/abschläge proportional der Steuergruppe zugeordnet.":"");
            // The unit price is the original line net divided by the quantity, rounded to six
            // places. Net and tax carry the distributed values.
            lines.Add(new SalesLine(p.Name,p.Qty,p.Unit,decimal.Round(p.Net/p.Qty,6,MidpointRounding.AwayFromZero),group.Rate,category,note,Guid.Empty,null,null,net,tax));}}
        // Payable must equal gross, so invoices with prepayments or rounding amounts are refused.
        if(lines.Sum(x=>x.Net)!=r.Net||lines.Sum(x=>x.Tax)!=r.Tax||lines.Sum(x=>x.Gross)!=r.Gross||r.Payable!=r.Gross)throw new DomainValidationException("Originalsummen, Steuergruppen und Zahlbetrag stimmen nicht für eine einfache Übernahme überein. Vorauszahlungen/Rundungen getrennt prüfen.");
        return new ReceivedInvoiceDraft(r.Number,issue,due,profile,lines,distributed?"Kopfzu-/abschläge wurden innerhalb ihrer Steuergruppe auf die Positionen verteilt. Originalwerte stehen im XML und Positionsnachweis. Kontierung, Lieferant und Leistungsdatum ausdrücklich prüfen.":"Originalbeträge übernommen. Lieferant, Kontierung und Leistungsdatum ausdrücklich prüfen.",reference,from,to);
    }
    /// <summary>
    /// Accepts both ISO dates with hyphens and the compact eight-digit CII form.
    /// </summary>
    static DateOnly ParseDate(string value){if(!DateOnly.TryParseExact(value,["yyyy-MM-dd","yyyyMMdd"],CultureInfo.InvariantCulture,DateTimeStyles.None,out var d))throw new DomainValidationException("Rechnungsdatum ist ungültig.");return d;}
    /// <summary>
    /// Child searches direct children only. Find searches all descendants in document order and
    /// returns the first match trimmed, or an empty string when the element or its parent is null.
    /// </summary>
    internal static XElement? Child(XElement? e,string name)=>e?.Elements().FirstOrDefault(x=>x.Name.LocalName==name);internal static string Find(XElement? e,string name)=>e?.Descendants().FirstOrDefault(x=>x.Name.LocalName==name)?.Value.Trim()??"";
}
