/*
 * Parses e-invoice XML bytes under strict size, depth, node and attribute limits, then projects
 * UBL Invoice or CreditNote and CII documents into an EInvoiceReading. Read checks the same bytes
 * twice: a streaming pass enforces the limits, then a second reader loads the XDocument. Project
 * calls Read, walks the whole tree into a shared StringBuilder through local functions, and then
 * maps either the UBL or the CII element names to header fields, parties, totals and lines. Hash
 * gives uppercase SHA-256 hex fingerprints of bytes or UTF-8 text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using RenmeVik.Application.EInvoices;
using RenmeVik.Domain;
using RenmeVik.Domain.EInvoices;
namespace RenmeVik.Infrastructure.EInvoices;
public static class SafeInvoiceXml
{
 internal static readonly XNamespace Ubl="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2",Credit="urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2",Cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",Cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",Cii="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100",Ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
 /// <summary>
 /// 8 * 1024 * 1024 = 8,388,608; Read also uses this as its character cap.
 /// </summary>
 public const int MaximumXmlBytes=8*1024*1024;
 public static XDocument Read(byte[] bytes,int maximumBytes=MaximumXmlBytes,bool allowXpacket=false)
 {
  // An empty array is rejected too, while a length exactly equal to maximumBytes passes.
  if(bytes.Length==0||bytes.Length>maximumBytes)throw new DomainValidationException("XML überschreitet die Größenbegrenzung.");
  try
  {
   // Prohibit makes any DOCTYPE raise XmlException, which the catch below turns into a
   // DomainValidationException; a null resolver means nothing external is fetched.
   var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=maximumBytes,MaxCharactersFromEntities=1024};
   using(var memory=new MemoryStream(bytes,writable:false))
   {
    using(var reader=XmlReader.Create(memory,settings))
    {
     int nodes=0;
     while(reader.Read())
     {
      // The count includes every node the reader returns, end elements included, and the root sits
      // at depth 0. A processing instruction passes only when allowXpacket is set, its name is
      // xpacket and its value is under 1000 characters.
      if(++nodes>100000||reader.Depth>64||(reader.NodeType==XmlNodeType.ProcessingInstruction&&(!allowXpacket||reader.Name!="xpacket"||reader.Value.Length>=1000))||reader.AttributeCount>100)
       throw new DomainValidationException("XML überschreitet Sicherheitsgrenzen oder enthält Verarbeitungsanweisungen.");
     }
    }
    // A fresh stream is needed because the first reader has consumed the first one; the same
    // settings keep DTDs prohibited during loading.
    using(var copy=new MemoryStream(bytes,writable:false))
    using(var reader=XmlReader.Create(copy,settings))
    return XDocument.Load(reader,LoadOptions.PreserveWhitespace);
   }
  }
  catch(XmlException){throw new DomainValidationException("Ungültige XML oder nicht erlaubte DTD/externe Entitäten. Es wurde nichts archiviert.");}
 }
 /// <summary>
 /// The public overload fixes CRLF as the line ending for both the field text and the formatted
 /// XML.
 /// </summary>
 public static EInvoiceReading?Project(byte[] bytes)=>Project(bytes,"\r\n");
 internal static EInvoiceReading?Project(byte[] bytes,string lineEnding)
 {
  // Only the UBL roots set ubl. A CII root falls through to the CII mapping, and any other
  // root yields null.
  var document=Read(bytes);var root=document.Root!;var ubl=root.Name==Ubl+"Invoice"||root.Name==Credit+"CreditNote";if(!ubl&&root.Name!=Cii+"CrossIndustryInvoice")return null;
  // The field text starts with a note, then the root namespace declarations, then the walk from
  // the root at position 1, so paths begin like "/Invoice[1]".
  StringBuilder fields=new();Add("Vollständige Felder aus der strukturierten XML; Binäranhänge werden nicht geöffnet.");foreach(var declaration in root.Attributes().Where(x=>x.IsNamespaceDeclaration))Add($"Namensraum {declaration.Name.LocalName}: {declaration.Value}");Walk(root,"",1);var formatted=FormatXml(document,lineEnding);
  if(ubl)
  {
   // Line kind follows the root name. Quantity and unitCode come from InvoicedQuantity or else
   // CreditedQuantity, and item name and description are joined by a space.
   var total=root.Element(Cac+"LegalMonetaryTotal");var lines=root.Elements(Cac+(root.Name==Credit+"CreditNote"?"CreditNoteLine":"InvoiceLine")).Select(x=>new EInvoiceLine(Text(x.Element(Cbc+"ID")),Text(x.Element(Cac+"Item")?.Element(Cbc+"Name"))+" "+Text(x.Element(Cac+"Item")?.Element(Cbc+"Description")),Dec(x.Element(Cbc+"InvoicedQuantity")??x.Element(Cbc+"CreditedQuantity")),(string?)(x.Element(Cbc+"InvoicedQuantity")??x.Element(Cbc+"CreditedQuantity"))?.Attribute("unitCode")??"",Dec(x.Element(Cbc+"LineExtensionAmount")))).ToArray();
   // Tax is read from the first TaxTotal whose TaxAmount currencyID equals the document currency;
   // if none matches it is null.
   return new("UBL "+root.Name.LocalName,Text(root.Element(Cbc+"CustomizationID")),Text(root.Element(Cbc+"ID")),Text(root.Element(Cbc+"IssueDate")),Text(root.Element(Cbc+"InvoiceTypeCode")??root.Element(Cbc+"CreditNoteTypeCode")),Party("AccountingSupplierParty"),Party("AccountingCustomerParty"),Text(root.Element(Cbc+"DocumentCurrencyCode")),Dec(total?.Element(Cbc+"TaxExclusiveAmount")),Dec(root.Elements(Cac+"TaxTotal").FirstOrDefault(x=>x.Element(Cbc+"TaxAmount")?.Attribute("currencyID")?.Value==Text(root.Element(Cbc+"DocumentCurrencyCode")))?.Element(Cbc+"TaxAmount")),Dec(total?.Element(Cbc+"TaxInclusiveAmount")),Dec(total?.Element(Cbc+"PayableAmount")),lines,fields.ToString(),formatted);
  }
  var transaction=root.Element(Cii+"SupplyChainTradeTransaction");var header=root.Element(Cii+"ExchangedDocument");var agreement=transaction?.Element(Ram+"ApplicableHeaderTradeAgreement");var settlement=transaction?.Element(Ram+"ApplicableHeaderTradeSettlement");var summary=settlement?.Element(Ram+"SpecifiedTradeSettlementHeaderMonetarySummation");
  // Without a transaction element the lines become an empty array.
  var lines2=transaction?.Elements(Ram+"IncludedSupplyChainTradeLineItem").Select(x=>new EInvoiceLine(Text(x.Element(Ram+"AssociatedDocumentLineDocument")?.Element(Ram+"LineID")),Text(x.Element(Ram+"SpecifiedTradeProduct")?.Element(Ram+"Name"))+" "+Text(x.Element(Ram+"SpecifiedTradeProduct")?.Element(Ram+"Description")),Dec(x.Element(Ram+"SpecifiedLineTradeDelivery")?.Element(Ram+"BilledQuantity")),(string?)x.Element(Ram+"SpecifiedLineTradeDelivery")?.Element(Ram+"BilledQuantity")?.Attribute("unitCode")??"",Dec(x.Element(Ram+"SpecifiedLineTradeSettlement")?.Element(Ram+"SpecifiedTradeSettlementLineMonetarySummation")?.Element(Ram+"LineTotalAmount")))).ToArray()??[];
  // The issue date is the trimmed text of the first child under IssueDateTime.
  return new("CII",Text(root.Element(Cii+"ExchangedDocumentContext")?.Element(Ram+"GuidelineSpecifiedDocumentContextParameter")?.Element(Ram+"ID")),Text(header?.Element(Ram+"ID")),Text(header?.Element(Ram+"IssueDateTime")?.Elements().FirstOrDefault()),Text(header?.Element(Ram+"TypeCode")),Party2("SellerTradeParty"),Party2("BuyerTradeParty"),Text(settlement?.Element(Ram+"InvoiceCurrencyCode")),Dec(summary?.Element(Ram+"TaxBasisTotalAmount")),Dec(summary?.Element(Ram+"TaxTotalAmount")),Dec(summary?.Element(Ram+"GrandTotalAmount")),Dec(summary?.Element(Ram+"DuePayableAmount")),lines2,fields.ToString(),formatted);
  void Add(string value)=>fields.Append(value).Append(lineEnding);
  // Paths number each element among its same-named siblings only: a second Line under the root
  // gives "/Invoice[1]/Line[2]". Attribute values are written untrimmed as path/@name = value.
  void Walk(XElement e,string path,int position)
  {path+="/"+e.Name.LocalName+"["+position+"]";foreach(var a in e.Attributes().Where(x=>!x.IsNamespaceDeclaration)){fields.Append(path).Append("/@").Append(a.Name.LocalName).Append(" = ");Add(a.Value);}
   // For leaves whose name contains BinaryObject, only the length of the encoded content is
   // recorded.
   if(!e.HasElements){fields.Append(path).Append(" = ");Add(e.Name.LocalName.Contains("BinaryObject",StringComparison.Ordinal)?$"[Binäranhang: {e.Value.Length} kodierte Zeichen; wird nicht geöffnet]":e.Value.Trim());}
   else
   {
    var counters=new Dictionary<XName,int>();
    foreach(var child in e.Elements()){var sameName=1+counters.GetValueOrDefault(child.Name);counters[child.Name]=sameName;Walk(child,path,sameName);}
   }
   // Checked after each element, so a text view over 12,582,912 characters aborts partway through.
   if(fields.Length>12*1024*1024)throw new DomainValidationException("Strukturierte Textansicht überschreitet die Sicherheitsgrenze.");
  }
  // Joins registration name, party name and the comma-joined leaf texts of the postal address with
  // "\n", whatever lineEnding is, leaving out empty ones among these three.
  string Party(string name)
  {
   var party=root.Element(Cac+name)?.Element(Cac+"Party");
   return string.Join("\n",new[]{Text(party?.Element(Cac+"PartyLegalEntity")?.Element(Cbc+"RegistrationName")),Text(party?.Element(Cac+"PartyName")?.Element(Cbc+"Name")),string.Join(", ",party?.Element(Cac+"PostalAddress")?.Descendants().Where(x=>!x.HasElements).Select(Text)??[])}.Where(x=>x.Length>0));
  }
  string Party2(string name)
  {
   // CII parties sit under the header trade agreement and contribute only a name and an address.
   var party=agreement?.Element(Ram+name);
   return string.Join("\n",new[]{Text(party?.Element(Ram+"Name")),string.Join(", ",party?.Element(Ram+"PostalTradeAddress")?.Descendants().Where(x=>!x.HasElements).Select(Text)??[])}.Where(x=>x.Length>0));
  }
 }
 private static string FormatXml(XDocument document,string lineEnding)
 {
  // Re-serialises with indentation and the chosen line ending, without an XML declaration.
  var builder=new StringBuilder();using(var w=XmlWriter.Create(builder,new XmlWriterSettings{OmitXmlDeclaration=true,Indent=true,NewLineChars=lineEnding,ConformanceLevel=ConformanceLevel.Auto}))document.WriteTo(w);return builder.ToString();
 }
 public static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
 public static string Hash(string value)=>Hash(Encoding.UTF8.GetBytes(value));
 /// <summary>
 /// A missing element gives "".
 /// </summary>
 internal static string Text(XElement? element)=>element?.Value.Trim()??"";
 /// <summary>
 /// Only a leading sign and a decimal point are allowed, in the invariant culture: "-12.50" gives
 /// -12.50, while "12,50", " 12.5" or a missing element give null.
 /// </summary>
 internal static decimal?Dec(XElement? e)=>decimal.TryParse(e?.Value,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var v)?v:null;
}
