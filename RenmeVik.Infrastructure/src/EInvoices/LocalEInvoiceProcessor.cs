/*
 * Assesses an uploaded e-invoice, either raw XML or a PDF with embedded XML, by projecting the
 * XML, classifying its profile as XRechnung or a listed ZUGFeRD/Factur-X level, and running the
 * local engine. A PDF first goes through "extract", then "zugferd" for its PDF/A and metadata
 * check. XRechnung XML and standalone XML go to the matching engine command. Every exit, including
 * Passed and Rejected, builds its result through the local Fail helper. Tool failures and
 * unreadable reports end as ToolError, which is never a verdict on the invoice.
 */
using System.Security.Cryptography;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.ComponentModel;
using RenmeVik.Application.EInvoices;
using RenmeVik.Domain;
using RenmeVik.Domain.EInvoices;

namespace RenmeVik.Infrastructure.EInvoices;

/// <summary>
/// Every check pairs Completed with Accepted, so Accepted only counts when the run finished.
/// </summary>
public sealed record EInvoiceEngineResult(bool Accepted, byte[] Report, byte[] Xml, byte[] Metadata, string Name, bool Completed = true);
public sealed class LocalEInvoiceProcessor:IEInvoiceProcessor
{
 private ILocalEInvoiceEngine engine;
 public LocalEInvoiceProcessor(ILocalEInvoiceEngine engine)=>this.engine=engine;
 public async Task<EInvoiceAssessment> InspectAsync(string name,byte[] content,CancellationToken ct)
 {
  // Empty or oversized input is rejected before any engine run, and this DomainValidationException
  // is rethrown unchanged rather than reported as ToolError.
  if(content.Length is 0 or >RenmeVik.Domain.Documents.OriginalDocument.MaximumBytes) throw new DomainValidationException("Original muss zwischen 1 Byte und 20 MiB groß sein.");
  // Only the %PDF- prefix selects the PDF path. Any other content is treated as XML and copied
  // into a new array for the result.
  bool pdf=content.AsSpan().StartsWith("%PDF-"u8);
  byte[] xml=pdf?[]:content.ToArray(); string embedded="";
  var checks=new List<EInvoiceCheck>();EInvoiceReading? reading=null;
  // Cancellation requested through ct is rethrown; any other OperationCanceledException is
  // reported as ToolError.
  try
  {
   if(pdf)
   {
    var extracted=await engine.RunAsync("extract",content,ct);
    if(extracted.Xml.Length==0) return Fail(EInvoiceStatus.Unsupported,"Keine sicher unterstützte hybride E-Rechnung. Diese Fassung benötigt genau eine eingebettete factur-x.xml, zugferd-invoice.xml oder xrechnung.xml ohne zusätzliche PDF-Anhänge.");
    xml=extracted.Xml;embedded=extracted.Name;
    // The metadata block, up to 1 MiB, is only read and discarded, so one that fails to read
    // aborts the inspection.
    if(extracted.Metadata.Length!=0) SafeInvoiceXml.Read(extracted.Metadata,1_048_576,true);
   }
   reading=SafeInvoiceXml.Project(xml);
   if(reading is null) return Fail(EInvoiceStatus.Unsupported,"XML ist keine unterstützte UBL-Invoice/CreditNote oder CII-Rechnung.");
   // The ordinal prefix match accepts any profile string beginning with the XRechnung 3.0
   // identifier, such as one ending in _3.0.2.
   bool xrechnung=reading.Profile.StartsWith("urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0",StringComparison.Ordinal);
   bool zugferd=reading.Syntax=="CII" && (reading.Profile=="urn:cen.eu:en16931:2017" ||
     new[]{"urn:factur-x.eu:1p0:basic","urn:factur-x.eu:1p0:extended","urn:zugferd.de:2p0:basic","urn:zugferd.de:2p0:extended","urn:cen.eu:en16931:2017#conformant#urn:factur-x.eu:1p0:extended"}.Contains(reading.Profile,StringComparer.Ordinal));
   if(!xrechnung && !zugferd) return Fail(EInvoiceStatus.Unsupported,"Profil nicht im unterstützten Prüfbereich. MINIMUM/BASIC-WL oder unbekannte Profile werden nicht als EN16931-E-Rechnung bestätigt.");
   if(pdf)
   {
    var mustang=await engine.RunAsync("zugferd",content,ct);
    var pdfReport=ReadEngineXml(mustang.Report).Root;
    // The PDF check passes only if the last summary under pdf has status valid. A missing element
    // anywhere yields false instead of an exception.
    bool pdfValid=pdfReport?.Element("pdf")?.Elements("summary").LastOrDefault()?.Attribute("status")?.Value=="valid";
    checks.Add(new("Mustang 2.26.0 / veraPDF – PDF/A-3 und ZUGFeRD-Metadaten",mustang.Completed,mustang.Completed && pdfValid,System.Text.Encoding.UTF8.GetString(mustang.Report)));
    // For a PDF with non-XRechnung CII, this same zugferd run also serves as the XML check, which
    // is why the block below skips that case.
    if(!xrechnung) checks.Add(new("Mustang 2.26.0 – CII Schema/Schematron",mustang.Completed,mustang.Completed && mustang.Accepted,System.Text.Encoding.UTF8.GetString(mustang.Report)));
    if(!mustang.Completed) return Fail(EInvoiceStatus.ToolError,"Prüfwerkzeug konnte die Prüfung nicht vollständig abschließen. Keine positive oder fachlich negative Validierung.");
   }
     if(xrechnung || !pdf)
  {
   // XRechnung is sent as the original bytes. Other XML is re-read, up to 8 MiB, and re-serialized
   // without formatting before the zugferd run.
   var payload=xrechnung?xml:System.Text.Encoding.UTF8.GetBytes(SafeInvoiceXml.Read(xml,8_388_608,false).ToString(SaveOptions.DisableFormatting));
   var x=await engine.RunAsync(xrechnung?"xrechnung":"zugferd",payload,ct);
   checks.Add(new(xrechnung?"KoSIT 1.6.3 / XRechnung 3.0.2, Bundle 31.08.2026":"Mustang 2.26.0 / ZUGFeRD 2.5.2",x.Completed,x.Completed && x.Accepted,System.Text.Encoding.UTF8.GetString(x.Report)));
   if(!x.Completed) return Fail(EInvoiceStatus.ToolError,"Prüfwerkzeug konnte die Prüfung nicht vollständig abschließen. Keine positive oder fachlich negative Validierung.");
  }
   // Passed requires every collected check to be accepted, since any incomplete run has already
   // returned ToolError.
   return checks.All(x=>x.Accepted)?Fail(EInvoiceStatus.Passed,"Technische Prüfung mit dem angegebenen lokalen Regelstand bestanden. Empfänger, Absender, Inhalt und Zahlungsdaten selbst prüfen; keine automatische Buchung."):Fail(EInvoiceStatus.Rejected,"Technische Prüfung nicht bestanden. Original und vollständige Prüfmeldungen können mit negativem Status archiviert werden.");
  }
  catch(OperationCanceledException) when (ct.IsCancellationRequested) {throw;}
  catch(DomainValidationException) {throw;}
  catch(Exception e) when(e is IOException or InvalidOperationException or Win32Exception or XmlException or System.Text.Json.JsonException or OperationCanceledException)
  {checks.Add(new("Lokaler Prüflauf",false,false,"Prüfwerkzeug fehlt, ist verändert, wurde beendet oder hat kein vollständiges Ergebnis geliefert. Keine positive Validierung; nach Fehlerbehebung erneut prüfen."));return Fail(EInvoiceStatus.ToolError,"Technische Prüfung nicht abgeschlossen. Das ist keine Aussage zur Gültigkeit der Rechnung.");}
  // The local function reads checks, xml, embedded and reading when it is called, so an early
  // return reports only what was gathered so far. The XML hash stays empty when no XML was
  // obtained, as for a PDF without an embedded file.
  EInvoiceAssessment Fail(EInvoiceStatus status,string reason)=>new(1,status,reason,engine.Rules,engine.RuleSetHash,SafeInvoiceXml.Hash(content),xml.Length==0?"":SafeInvoiceXml.Hash(xml),embedded,xml,reading,checks.ToArray());
 }
 /// <summary>
 /// Reports over 32 MiB (33_554_432 bytes) or otherwise rejected become IOException, which
 /// InspectAsync maps to ToolError.
 /// </summary>
 internal static XDocument ReadEngineXml(byte[] bytes)
 {try{return SafeInvoiceXml.Read(bytes,33_554_432,false);}catch(DomainValidationException e){throw new IOException("Prüfwerkzeug lieferte keinen sicheren vollständigen XML-Bericht.",e);}}
}
