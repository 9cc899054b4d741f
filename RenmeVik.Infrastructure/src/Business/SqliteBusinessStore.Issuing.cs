/*
 * Issues a draft document by validating it, assigning a final number, posting it to the ledger and
 * recording the issued state. IssueAsync runs PostAsync inside WriteAsync for the given company
 * and revision. PostAsync checks the review gate, the accounts, the addresses and, for taken-over
 * e-invoices, the archived original. It then draws a number from a series, unless the document is
 * incoming and keeps the supplier's number. For the four billable kinds it nets paid advances into
 * one journal and one invoice, then renders the PDF and optional ZUGFeRD output, appends the
 * document event and settles tax.
 */
using System.Text.Json;
using RenmeVik.Application.Business;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Partners;
using RenmeVik.Domain;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.EInvoices;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
namespace RenmeVik.Infrastructure.Business;
public sealed partial class SqliteBusinessStore : IBusinessStore
{
 public Task<SalesDocument> IssueAsync(Guid company,long revision,Guid document,bool reviewed,CancellationToken ct=default)=>WriteAsync(company,revision,(db,data)=>PostAsync(db,data,company,document,reviewed,ct),ct);
 private async Task<SalesDocument> PostAsync(LedgerDbContext db,BusinessCatalog data,Guid company,Guid document,bool reviewed,CancellationToken token)
 {
  SalesDocument saved=data.Documents.SingleOrDefault(x=>x.Id==document)??throw new DomainValidationException("Dokument fehlt.");
  // Only a Draft with the reviewed flag and a non-blank review note passes, so an already issued
  // document cannot be issued a second time.
  if(!reviewed||saved.State!=DocumentState.Draft||string.IsNullOrWhiteSpace(saved.ReviewNote))throw new DomainValidationException("Entwurf einschließlich Steuerangaben prüfen, Prüfvermerk ergänzen und endgültige Ausgabe bestätigen.");
  BusinessRules.ValidateDocument(saved);var partner=Partner(data,saved);CheckLineAccounts(data,saved.Lines,saved.Kind==SalesKind.Incoming,saved.Kind==SalesKind.Advance,saved.Assurance?.NonDeductibleInputTax==true);
  // The posting date is today's local date from the injected time source, and incoming receipts
  // dated after it are rejected.
  DateOnly postingDate=DateOnly.FromDateTime(time.GetLocalNow().DateTime);InvoicePreflight.Require(data,saved,postingDate);if(saved.Kind==SalesKind.Incoming&&saved.Assurance?.ReceivedOn>postingDate)throw new DomainValidationException("Ein tatsächlicher Rechnungseingang darf nicht in der Zukunft liegen.");
  // The tax company version follows the document date for advances and the service end for
  // all other kinds. It falls back to the profile at the document date.
  var profile=data.ProfileOn(saved.Date);if(saved.Kind!=SalesKind.Incoming)saved=saved with{Sender=profile.Sender};if(saved.Assurance is{} assurance)saved=saved with{Assurance=assurance with{Method=data.Tax.Configuration.Periods.SingleOrDefault(p=>p.From<=saved.Date&&saved.Date<=p.Until)?.Method,TaxCompanyVersion=data.ProfileOn(saved.Kind==SalesKind.Advance?saved.Date:saved.ServiceEnd)?.Version??profile.Version}};
  if(string.IsNullOrWhiteSpace(partner.Profile.Street)||string.IsNullOrWhiteSpace(partner.Profile.PostalCode)||string.IsNullOrWhiteSpace(partner.Profile.City)||string.IsNullOrWhiteSpace(partner.Profile.Country))throw new DomainValidationException("Vollständige Empfängeranschrift beim Kunden/Lieferanten ergänzen.");
  // The comparison with the original runs only when the original has an archived e-invoice receipt
  // for this company.
  if(saved.OriginalDocumentId.HasValue&&await db.EInvoiceReceipts.AsNoTracking().SingleOrDefaultAsync(x=>x.CompanyId==company&&x.DocumentId==saved.OriginalDocumentId.Value,token) is {} receipt)
  {
   // Loads the validation belonging to the receipt's current version, and SingleAsync throws if
   // that row does not exist.
   var validation=RenmeVik.Infrastructure.EInvoices.SqliteEInvoiceStore.Decode(await db.EInvoiceValidations.AsNoTracking().SingleAsync(x=>x.CompanyId==company&&x.DocumentId==receipt.DocumentId&&x.Version==receipt.Version,token));
   if(validation.Status!=EInvoiceStatus.Passed)throw new DomainValidationException("Aktuelle technische Prüfung des Originals ist nicht bestanden. Original erneut prüfen.");
   // The takeover must be an incoming document whose number, date and net and tax totals still
   // equal the sums over the decoded original's lines.
   var read=EInvoiceDraftReader.Read(validation);if((saved.Kind!=SalesKind.Incoming||saved.Number!=read.Number||saved.Date!=read.Date||saved.Net!=read.Lines.Sum(x=>x.Net)||saved.Tax!=read.Lines.Sum(x=>x.Tax)))throw new DomainValidationException("Übernahme stimmt nicht mehr mit Originalnummer, Datum oder Originalsummen überein. Erneut aus dem Archiv übernehmen.");
   // Checked only when the original names a supplier VAT id.
   if(read.Supplier.VatId is {} vat&&partner.Profile.VatId!=vat)throw new DomainValidationException("USt-IdNr. des ausgewählten Lieferanten stimmt nicht mit dem Original überein.");
  }
  var number=saved.Number;
  if(saved.Kind==SalesKind.Incoming)
  {
   // Incoming documents keep the supplier's own invoice number, limited to 100 characters.
   BusinessRules.Text(number,100,"Original-Rechnungsnummer",false);
   if(saved.OriginalDocumentId is not {} received)throw new DomainValidationException("Eingangsrechnung benötigt einen archivierten Originalbeleg.");
   // Rejects a second takeover of the same original, whether by another draft or issued document
   // or by an existing invoice.
   if(data.Documents.Any(x=>x.Id!=saved.Id&&x.OriginalDocumentId==received&&x.State is DocumentState.Draft or DocumentState.Issued)||data.Invoices.Invoices.Any(x=>x.DocumentId==received))throw new DomainValidationException("Dieses Original wurde bereits als Rechnung übernommen.");
  }
  else
  {
   // Takes the last event of each series entity and picks the first one whose stored series
   // matches this kind and the document year.
   var latest=data.Events.Where(x=>x.Kind=="series").GroupBy(x=>x.EntityId).Select(x=>x.Last()).FirstOrDefault(x=>JsonSerializer.Deserialize<NumberSeries>(x.Json) is{} s&&s.Kind==saved.Kind&&s.Year==saved.Date.Year);
   // Without a stored series, numbering starts at 1 with the kind's prefix.
   var series=latest is null?new NumberSeries(saved.Kind,Prefix(saved.Kind),saved.Date.Year,1):JsonSerializer.Deserialize<NumberSeries>(latest.Json)!;
   // Skips numbers already used by a document of the same kind or by any invoice. For example,
   // with Next=5 and numbers 5 and 6 taken, 7 is used and Next=8 is stored.
   for(;series.Next<=999999;series=series with{Next=series.Next+1})
   {
    number=BusinessRules.Number(series,saved.Date.Year);
    if(!data.Documents.Any(x=>x.Kind==saved.Kind&&x.Number==number)&&!data.Invoices.Invoices.Any(x=>x.Number==number))break;
   }
   if(series.Next>999999)throw new DomainValidationException("Nummernkreis ist ausgeschöpft.");
   // Stores the value after the one used, reusing the series entity id so the next lookup in this
   // method finds this event.
   await AppendAsync(db,data,latest?.EntityId??Guid.NewGuid(),"series",series with{Next=series.Next+1},token);
   // Reloads the catalog so that later reads include the appended series event.
   data=await ReadAsync(db,company,token);
  }
  // An alternate recipient wins. Otherwise the non-blank address parts are joined by newlines, and
  // the postal code and city are trimmed so that one missing part leaves no stray space.
  saved=saved with{Number=number,Recipient=saved.AlternateRecipient.Length>0?saved.AlternateRecipient:string.Join("\n",new[]{partner.Profile.Name,partner.Profile.Contact,partner.Profile.Street,$"{partner.Profile.PostalCode} {partner.Profile.City}".Trim(),partner.Profile.Country,VatIdentity.Line(partner.Profile.VatId)}.Where(x=>!string.IsNullOrWhiteSpace(x)))};
  List<SalesDocument> advances=[];foreach(var id in saved.Advances??[])
  {
   // An advance counts only if it already has an invoice and belongs to the same partner.
   var advance=data.Documents.SingleOrDefault(d=>d.Id==id&&d.InvoiceId.HasValue&&d.PartnerId==partner.Id)??throw new DomainValidationException("Ausgestellten Abschlag desselben Kunden auswählen.");
   // Projecting to DateOnly.MaxValue takes every invoice event into account.
   var projection=InvoiceRules.Project(data.Invoices.Invoices.Single(x=>x.Id==advance.InvoiceId),data.Invoices.Events,DateOnly.MaxValue);
   // The advance must be unvoided, paid exactly its gross with no discount or offset, settled no
   // later than this document's date, and not claimed by an issued final invoice.
   if(projection.Voided||projection.Paid!=advance.Gross||projection.Discount!=0||projection.Offset!=0||projection.LastDate>saved.Date||data.Documents.Any(d=>d.State==DocumentState.Issued&&d.Kind==SalesKind.FinalInvoice&&d.Advances?.Contains(advance.Id)==true))throw new DomainValidationException("Abschlag muss vollständig bezahlt, steuerlich umgebucht und noch unverrechnet sein.");
   advances.Add(advance);
  }
  if(saved.Kind==SalesKind.FinalInvoice&&advances.Count==0)throw new DomainValidationException("Schlussrechnung: mindestens einen bezahlten Abschlag ausdrücklich auswählen.");
  // The payment text quotes the amount still due, which is the gross minus the advances' gross.
  if(saved.Terms is {Template:{Length:>0}} terms)saved=saved with{PaymentText=PaymentTermRules.Render(terms,number,saved.Gross-advances.Sum(x=>x.Gross),saved.DueDate,profile.Iban,partner.Profile.Name,profile.LegalName)};
  var netDue=saved.Gross-advances.Sum(x=>x.Gross);
  if(data.PaymentQr.Enabled&&PaymentQrRules.Supports(saved.Kind)&&netDue>0)saved=saved with{PaymentQr=PaymentQrRules.Create(profile.AccountHolder,profile.Iban,data.PaymentQr.Bic,netDue,number)};
  Guid? journal=null,sales=null;
  if(saved.Kind is SalesKind.Invoice or SalesKind.Advance or SalesKind.FinalInvoice or SalesKind.Incoming)
  {
   bool received=saved.Kind==SalesKind.Incoming;var partnerAccount=data.Invoices.Partners.PersonalAccounts.SingleOrDefault(a=>a.PartnerId==partner.Id)??throw new DomainValidationException("Zuerst ein Personenkonto zum Partner zuordnen.");
   // For example, a final invoice of 1000 net and 190 tax with a 400/76 advance leaves 600 net,
   // 114 tax and 714 gross.
   var net=saved.Net-advances.Sum(x=>x.Net);var tax=saved.Tax-advances.Sum(x=>x.Tax);var gross=net+tax;
   if(net<0||tax<0||gross<0)throw new DomainValidationException("Abschläge übersteigen die Schlussrechnung. Erstattungs-/Korrekturbeleg statt negativer Rechnung erstellen.");
   var lines=new List<JournalLine>();
   // The partner account takes the gross in the column opposite to the line accounts, and incoming
   // documents swap both columns.
   if(gross>0)lines.Add(new JournalLine(partnerAccount.AccountId,received?0:gross,received?gross:0));
   var documentTax=new Dictionary<Guid,decimal>();
   foreach(var line in saved.Lines)
   {
    // For advances or non-deductible input tax, the gross amount is booked on the line
    // account and no separate tax line follows.
    var deductBase=saved.Kind==SalesKind.Advance||received&&saved.Assurance?.NonDeductibleInputTax==true?line.Gross:line.Net;
    lines.Add(new JournalLine(line.AccountId,received?deductBase:0,received?0:deductBase));
    // No tax line is written for advances or for non-deductible input tax, because their line
    // accounts already carry the gross.
    if(line.Tax>0&&saved.Kind!=SalesKind.Advance&&(!received||saved.Assurance?.NonDeductibleInputTax!=true))
    {
     // For outgoing documents with a deferred tax account, part of each line's tax offsets the
     // advances' tax on the same tax account, and the rest goes to the deferred account.
     if(!received&&saved.Assurance?.DeferredTaxAccount is {} deferred)
     {
      var account=line.TaxAccountId!.Value;
      var advanceTax=advances.SelectMany(x=>x.Lines).Where(x=>x.TaxAccountId==account).Sum(x=>x.Tax);
      var accountTax=saved.Lines.Where(x=>x.TaxAccountId==account).Sum(x=>x.Tax);
      var prior=documentTax.GetValueOrDefault(account);
      // Differences of rounded running shares make the releases add up to the advance tax. With
      // advance tax 10 and two lines of tax 15 on one account, the first line releases 5-0=5 and
      // the second releases 10-5=5.
      var release=BusinessRules.Round(advanceTax*(prior+line.Tax)/accountTax)-BusinessRules.Round(advanceTax*prior/accountTax);
      documentTax[account]=prior+line.Tax;
      if(release>0)lines.Add(new JournalLine(account,0,release));
      if(line.Tax>release)lines.Add(new JournalLine(deferred,0,line.Tax-release));
     }
     else lines.Add(new JournalLine(line.TaxAccountId!.Value,received?line.Tax:0,received?0:line.Tax));
    }
   }
   // Each paid advance's net and tax lines are booked back in the second column, reversing the
   // amounts posted when the advance was issued.
   foreach(var advance in advances)foreach(var line in advance.Lines)
   {
    lines.Add(new JournalLine(line.AccountId,line.Net,0));
    if(line.Tax>0)lines.Add(new JournalLine(line.TaxAccountId!.Value,line.Tax,0));
   }
   List<InvoiceLine> invoiceLines=[];
   // Invoice lines group the document lines by category, rate and tax account and subtract the
   // matching advance lines. The joined descriptions are cut to 500 characters.
   foreach(var group in saved.Lines.GroupBy(x=>(x.Category,x.RateBasisPoints,x.TaxAccountId)))
   {
    var matching=advances.SelectMany(x=>x.Lines).Where(x=>x.Category==group.Key.Category&&x.RateBasisPoints==group.Key.RateBasisPoints&&x.TaxAccountId==group.Key.TaxAccountId).ToArray();
    var remainingNet=group.Sum(x=>x.Net)-matching.Sum(x=>x.Net);var remainingTax=group.Sum(x=>x.Tax)-matching.Sum(x=>x.Tax);
    if(remainingNet<0||remainingTax<0||(remainingNet==0&&remainingTax!=0))throw new DomainValidationException("Abschläge und Schlussrechnung müssen je Steuerart/-satz zusammenpassen.");
    if(remainingNet>0)invoiceLines.Add(new InvoiceLine(string.Join("; ",group.Select(x=>x.Description)).Substring(0,Math.Min(500,string.Join("; ",group.Select(x=>x.Description)).Length)),remainingNet,remainingTax,group.Key.Category,group.Key.RateBasisPoints,group.First().TaxNote));
   }
   // Without advances, the grouped lines are replaced by one invoice line per document line.
   if(advances.Count==0)invoiceLines=[.. saved.Lines.Select(x=>new InvoiceLine(x.Description,x.Net,x.Tax,x.Category,x.RateBasisPoints,x.TaxNote))];
   // Every tax group of an advance must also appear in this document, otherwise its amounts would
   // have no group to be netted against.
   if(advances.SelectMany(x=>x.Lines).Any(x=>saved.Lines.All(y=>y.Category!=x.Category||y.RateBasisPoints!=x.RateBasisPoints||y.TaxAccountId!=x.TaxAccountId)))throw new DomainValidationException("Steuergruppe eines Abschlags fehlt in der Schlussrechnung.");
   // The journal is posted on the effective posting date and referenced by the document number.
   journal=await PostIntoAsync(db,company,saved.EffectivePostingDate,number,saved.Description,lines,Actor,token,saved.OriginalDocumentId,null);
   // An invoice is registered only when gross remains, so a final invoice fully covered by
   // advances gets a journal but no invoice id.
   if(gross>0)sales=await new RenmeVik.Infrastructure.Invoices.SqliteInvoiceStore(contextFactory,Actor,time).RegisterIntoAsync(db,company,await RenmeVik.Infrastructure.Invoices.SqliteInvoiceStore.ReadAsync(db,company,token),new InvoiceDraft(partner.Id,partner.Version,received?InvoiceKind.Incoming:InvoiceKind.Outgoing,InvoiceNature.Invoice,number,saved.Date,saved.DueDate,saved.Description,saved.ReviewNote,journal.Value,saved.OriginalDocumentId,null,invoiceLines),token);
  }
  // The Issued state and the ledger ids are set only after posting succeeds.
  saved=saved with{State=DocumentState.Issued,JournalId=journal,InvoiceId=sales};
  // The PDF is rendered after the number, recipient, payment text and QR code are set, so it shows
  // the final values.
  saved=saved with{Pdf=BusinessPdf.RenderDocument(saved,advances)};
  if(saved.Kind!=SalesKind.Incoming&&saved.Assurance?.Output==InvoiceOutput.Zugferd)saved=await PrepareZugferdAsync(saved,partner,data,advances,token);
  // Reloads the catalog before appending, because the posting and invoice registration wrote to
  // it.
  data=await ReadAsync(db,company,token);await AppendAsync(db,data,saved.Id,"document",saved,token);
  // Agreed-method (Soll) tax is synced only once its tax date has been reached.
  if(saved.Kind is SalesKind.Invoice or SalesKind.FinalInvoice&&saved.Assurance?.Method==TaxationMethod.Agreed&&saved.Assurance.TaxDate<=DateOnly.FromDateTime(time.GetLocalNow().DateTime))await SyncDeferredTaxAsync(db,company,saved.InvoiceId??Guid.Empty,saved.Assurance.TaxDate,token,saved);
  else if(saved.Kind==SalesKind.Invoice)await ReviewStandardInvoiceTaxAsync(db,company,saved,token);
  // Returns the issued snapshot with its number, journal and invoice ids and rendered output.
  return saved;
 }
}
