/*
 * View-model logic for the document and article search lists, a per-customer payment-terms editor,
 * applying those terms to the open document, and a cash book built from posted journal entries.
 * Each filter setter re-runs the matching refresh when its value changes, and LoadComfort fills
 * the choice lists and then refreshes everything. Three flags coordinate the terms code:
 * updatingTerms marks programmatic writes, termsEdited records unsaved user edits, and
 * automaticTerms lets SuggestPaymentTerms re-apply terms. ResetComfort clears all of this state
 * through the backing fields.
 */
using RenmeVik.Application.Business;using RenmeVik.Application.Invoices;using RenmeVik.Application.Reports;using RenmeVik.Domain;using RenmeVik.Domain.Business;using RenmeVik.Domain.Partners;using System.Collections.ObjectModel;using System.Globalization;namespace RenmeVik.Desktop.ViewModels;

public sealed partial class BusinessViewModel
{
/// <summary>
/// Rebuilds the rows from the report and copies the user's Actual and Evidence from any old row
/// with the same Id. Ids missing from the new report lose their input. ToDictionary throws if the
/// old rows contain a duplicate Id.
/// </summary>
private void RefreshClosingBalances(ClosingReport report){var old=ClosingBalances.ToDictionary(x=>x.Id);ClosingBalances.Clear();foreach(var (id,number,reported) in report.Balances){var row=new ClosingBalanceEditor(id,number,reported,Touch);if(old.TryGetValue(id,out var current)){row.Actual=current.Actual;row.Evidence=current.Evidence;}ClosingBalances.Add(row);}}
/// <summary>
/// Drops the cached closing preview and the preflight findings so results based on earlier input
/// are not shown as current.
/// </summary>
private void InvalidateAssistance(){closingPreview=null;PreflightFindings.Clear();PreflightStatus="Angaben geändert; Rechnungsprüfung erneut berechnen.";Changed(nameof(PreflightStatus));}
public ObservableCollection<CashMovementRow> CashMovements{get;}
public UiCommand CashBookExportCommand{get;private set;}
/// <summary>
/// The running balance starts at zero and covers posted journals dated on or before CashDate that
/// touch the cash account, ordered by date and then Id. Only that account's lines count: debits are
/// receipts and credits are payments. For example, debit 100 and credit 30 adds 70 to the balance.
/// With no cash account the list stays empty.
/// </summary>
private void BuildCashMovements(){CashMovements.Clear();if(!CashAccount.HasValue)return;decimal balance=0;foreach(var choice in Data.Invoices.Journal.Where(x=>x.Journal.Posted&&x.Journal.Date<=Date(CashDate)&&x.Journal.Lines.Any(l=>l.AccountId==CashAccount)).OrderBy(x=>x.Journal.Date).ThenBy(x=>x.Journal.Id)){var lines=choice.Journal.Lines.Where(x=>x.AccountId==CashAccount).ToArray();var receipt=lines.Sum(x=>x.Debit);var payment=lines.Sum(x=>x.Credit);balance+=receipt-payment;CashMovements.Add(new(choice.Journal.Date,choice.DocumentNumber,choice.Description,receipt,payment,balance));}}
/// <summary>
/// Calls PreviewCash before reading CashMovements. Single throws unless exactly one account has the
/// CashAccount id.
/// </summary>
private Task ExportCashBookAsync(){PreviewCash();return ExportTableAsync(new("Kassenbuch",CompanyName,$"Konto {Data.Invoices.Accounts.Single(x=>x.Id==CashAccount).Number} · alle gespeicherten Bewegungen bis {CashDate} · EUR · innerhalb eines Tages nach interner Buchungsidentität sortiert; Tagesendbestand maßgeblich.",new[]{"Datum","Beleg","Buchungstext","Einnahme","Ausgabe","Buchbestand"},CashMovements.Select(x=>new object?[]{x.Date,x.Number,x.Description,x.Receipt,x.Payment,x.Balance}).ToArray()));}
  public ObservableCollection<SalesDocument> DocumentResults{get;}=[];
  public ObservableCollection<Article> ArticleResults{get;}=[];
  public ObservableCollection<BusinessChoice> FilterPartners{get;}=[];
  public ObservableCollection<BusinessChoice> TermsCustomers{get;}=[];
  /// <summary>
  /// The values are compared with (int)d.Kind in RefreshDocumentResults, so 1–7 must match the
  /// SalesKind numbers; 0 disables the filter.
  /// </summary>
  public IReadOnlyList<BusinessEnumChoice<int>> FilterKinds{get;}=[new(0,"Alle Arten"),new(1,"Angebote"),new(2,"Aufträge"),new(3,"Lieferscheine"),new(4,"Rechnungen"),new(5,"Abschlagsrechnungen"),new(6,"Schlussrechnungen"),new(7,"Eingangsrechnungen")];
  /// <summary>
  /// Compared with (int)d.State in the same way; 0 shows every state.
  /// </summary>
  public IReadOnlyList<BusinessEnumChoice<int>> FilterStates{get;}=[new(0,"Alle Status"),new(1,"Entwurf"),new(2,"Ausgestellt"),new(3,"Storniert")];
  public string DocumentQuery{get=>documentQuery;set{if(Set(ref documentQuery,value))RefreshDocumentResults();}}
  public int DocumentKindFilter{get=>filterKind;set{if(Set(ref filterKind,value))RefreshDocumentResults();}}
  public int DocumentStateFilter{get=>filterState;set{if(Set(ref filterState,value))RefreshDocumentResults();}}
  public Guid DocumentPartnerFilter{get=>filterPartner;set{if(Set(ref filterPartner,value))RefreshDocumentResults();}}
  public string DocumentFromFilter{get=>filterFrom;set{if(Set(ref filterFrom,value))RefreshDocumentResults();}}
  public string DocumentUntilFilter{get=>filterUntil;set{if(Set(ref filterUntil,value))RefreshDocumentResults();}}
  public string DocumentFilterStatus{get;private set;}=""!;
  public string ArticleQuery{get=>articleQuery;set{if(Set(ref articleQuery,value))RefreshArticleResults();}}
  public string ArticleFilterStatus=>$"{ArticleResults.Count} von {Articles.Count} Artikeln / Leistungen";
  public string CustomerOrderNumber{get=>Get(nameof(CustomerOrderNumber));set=>Put(value,nameof(CustomerOrderNumber));}
  public string ServiceUntil{get=>Get(nameof(ServiceUntil));set=>Put(value,nameof(ServiceUntil));}
  /// <summary>
  /// Edits count only outside updatingTerms, so loading values into the editor does not mark the
  /// terms as changed.
  /// </summary>
  public string TermsDays{get=>termsDays;set{if(Set(ref termsDays,value)&&!updatingTerms){termsEdited=true;Changed(nameof(HasChanges));}}}
  public string TermsTemplate{get=>termsTemplate;set{if(Set(ref termsTemplate,value)&&!updatingTerms){termsEdited=true;Changed(nameof(HasChanges));}}}
  /// <summary>
  /// The getter shows null as Guid.Empty so the company-default entry is selected, and the setter
  /// turns it back into null. If the user refuses to discard edits, re-raising the change makes the
  /// view snap back to the unchanged field.
  /// </summary>
  public Guid? TermsCustomer{get=>termsCustomer??Guid.Empty;set{if(filling)return;if(value==Guid.Empty)value=null;if(value==termsCustomer)return;if(termsEdited&&!interaction.Confirm("Ungespeicherte Zahlungsbedingungen verwerfen?")){Changed(nameof(TermsCustomer));return;}Set(ref termsCustomer,value);LoadTermsEditor();}}
  public string TermsStatus{get;private set;}="";
  public UiCommand ResetDocumentFiltersCommand{get;private set;}=null!;
  public UiCommand SaveTermsCommand{get;private set;}=null!;
  public UiCommand InheritTermsCommand{get;private set;}=null!;
  public UiCommand ApplyTermsCommand{get;private set;}=null!;
  public UiCommand DefaultTermsTextCommand{get;private set;}=null!;
  private void InitializeComfort()
  {
    // Writes the backing fields directly so the six setters do not each trigger a refresh, then
    // notifies once per name and refreshes once. ArticleQuery is left as it is.
    ResetDocumentFiltersCommand=Cmd(()=>{documentQuery=filterFrom=filterUntil="";filterKind=filterState=0;filterPartner=Guid.Empty;foreach(var name in new[]{nameof(DocumentQuery),nameof(DocumentFromFilter),nameof(DocumentUntilFilter),nameof(DocumentKindFilter),nameof(DocumentStateFilter),nameof(DocumentPartnerFilter)})Changed(name);RefreshDocumentResults();return Task.CompletedTask;});
    // A null customer saves the company default under the company id. Validation runs before the
    // save, and the editor is reloaded from the stored data afterwards.
    SaveTermsCommand=Cmd(async()=>{var terms=new PaymentTerms(termsCustomer,Integer(TermsDays),TermsTemplate,false);PaymentTermRules.Validate(terms);await service.SaveAsync(Data,terms.CustomerId??Data.CompanyId,"payment-terms",terms);termsEdited=false;await AfterMutation();LoadTermsEditor();});
    // Stores an inherit record with 14 days and empty text, which marks the customer as using the
    // company default.
    InheritTermsCommand=Cmd(async()=>{if(termsCustomer is null)throw new DomainValidationException("Kundenabweichung auswählen.");await service.SaveAsync(Data,termsCustomer.Value,"payment-terms",new PaymentTerms(termsCustomer,14,"",true));termsEdited=false;await AfterMutation();LoadTermsEditor();});
    ApplyTermsCommand=Cmd(()=>{ApplyPaymentTerms();return Task.CompletedTask;});
    DefaultTermsTextCommand=Cmd(()=>{TermsTemplate="Bitte zahlen Sie {betrag} bis zum {faellig_am} unter Angabe der Rechnungsnummer {rechnungsnummer}.";return Task.CompletedTask;});
  }
  /// <summary>
  /// Replacing the lists can reset bound selections, so the chosen partner and customer are saved
  /// first and restored afterwards. Every partner is filterable, but only active customers can get
  /// their own terms. Unsaved terms edits are not overwritten.
  /// </summary>
  private void LoadComfort(){var keepPartner=filterPartner;var keepCustomer=termsCustomer;Replace(FilterPartners,[new(Guid.Empty,"Alle Kunden / Lieferanten"),..Data.Invoices.Partners.Partners.Select(p=>new BusinessChoice(p.Id,p.Number+" · "+p.Profile.Name))]);Replace(TermsCustomers,[new(Guid.Empty,"Mandantenstandard"),..Data.Invoices.Partners.Partners.Where(p=>p.IsActive&&p.Role==PartnerRole.Customer).Select(p=>new BusinessChoice(p.Id,p.Number+" · "+p.Profile.Name))]);filterPartner=keepPartner;termsCustomer=keepCustomer;Changed(nameof(DocumentPartnerFilter));Changed(nameof(TermsCustomer));RefreshDocumentResults();RefreshArticleResults();if(!termsEdited)LoadTermsEditor();}
  /// <summary>
  /// The status compares terms.CustomerId with the chosen customer. When TermsFor falls back to the
  /// default, the ids differ and the customer is reported as inheriting.
  /// </summary>
  private void LoadTermsEditor(){if(data is null)return;updatingTerms=true;var terms=Data.TermsFor(termsCustomer);TermsDays=terms.DueDays.ToString(CultureInfo.InvariantCulture);TermsTemplate=terms.Template;TermsStatus=termsCustomer is null?"Standard für neue Rechnungen dieses Mandanten. Leertext verwendet den vorhandenen Zahlungshinweis des Unternehmens.":terms.CustomerId==termsCustomer?"Eigene Zahlungsbedingungen dieses Kunden.":"Dieser Kunde verwendet den Mandantenstandard.";updatingTerms=false;termsEdited=false;Changed(nameof(TermsStatus));Changed(nameof(HasChanges));}
  /// <summary>
  /// updatingTerms is held while DueDate and PaymentText change so UpdatePaymentPreview returns
  /// early. The preview is rendered once at the end. PaymentText is first reset to the company
  /// profile text that applies on the issue date.
  /// </summary>
  private void ApplyPaymentTerms(){if(data is null)return;if(Kind is SalesKind.Offer or SalesKind.Delivery or SalesKind.Incoming)throw new DomainValidationException("Zahlungsbedingungen für Auftrag, Rechnung, Abschlag oder Schlussrechnung übernehmen. Angebotsgültigkeit und Lieferdatum separat festlegen.");var terms=Data.TermsFor(PartnerId);var issued=Date(DocumentDate);updatingTerms=true;documentTerms=terms;automaticTerms=true;DueDate=PaymentTermRules.DueOn(issued,terms).ToString("yyyy-MM-dd");PaymentText=Data.ProfileOn(issued)?.Payment??"";updatingTerms=false;UpdatePaymentPreview();}
  /// <summary>
  /// Does nothing while filling, after automatic terms are switched off, once the draft is saved
  /// among Documents, or for kinds without payment terms. It also waits until DocumentDate parses.
  /// </summary>
  private void SuggestPaymentTerms(){if(filling||!automaticTerms||data is null||Data.Documents.Any(d=>d.Id==draftId)||Kind is SalesKind.Offer or SalesKind.Delivery or SalesKind.Incoming)return;if(DateOnly.TryParseExact(DocumentDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _))ApplyPaymentTerms();}
  /// <summary>
  /// Without a template, the profile text set by ApplyPaymentTerms stays. The amount is the gross
  /// line total, and final invoices subtract each listed advance's gross. Unknown numbers subtract
  /// 0: lines of 1190 with "A-1; A-2" at 500 and 200 give 490. The text is written to texts
  /// directly and then notified.
  /// </summary>
  private void UpdatePaymentPreview(){if(updatingTerms||data is null||documentTerms is null||string.IsNullOrEmpty(documentTerms.Template)||!DateOnly.TryParseExact(DueDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var due))return;var issue=DateOnly.TryParseExact(DocumentDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var parsed)?Data.ProfileOn(parsed):null;var amount=Lines.Sum(x=>x.Gross);if(Kind==SalesKind.FinalInvoice)foreach(var number in AdvanceNumbers.Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))amount-=Data.Documents.SingleOrDefault(d=>d.Number==number&&d.Kind==SalesKind.Advance)?.Gross??0;var text=PaymentTermRules.Render(documentTerms,Kind==SalesKind.Incoming?Number:"",amount,due,issue?.Iban??"",Data.Invoices.Partners.Partners.SingleOrDefault(p=>p.Id==PartnerId)?.Profile.Name??"",issue?.LegalName??"");texts["PaymentText"]=text;Changed(nameof(PaymentText));}
  /// <summary>
  /// Assigns fields instead of properties so no refresh, confirmation or edit flag fires, then
  /// notifies every bound name.
  /// </summary>
  private void ResetComfort(){documentTerms=null;automaticTerms=true;termsEdited=false;termsCustomer=null;termsDays="14";termsTemplate="";documentQuery=articleQuery=filterFrom=filterUntil="";filterKind=filterState=0;filterPartner=Guid.Empty;DocumentResults.Clear();ArticleResults.Clear();FilterPartners.Clear();TermsCustomers.Clear();TermsStatus=DocumentFilterStatus="";foreach(var name in new[]{nameof(DocumentQuery),nameof(DocumentFromFilter),nameof(DocumentUntilFilter),nameof(DocumentKindFilter),nameof(DocumentStateFilter),nameof(DocumentPartnerFilter),nameof(ArticleQuery),nameof(DocumentFilterStatus),nameof(ArticleFilterStatus),nameof(TermsCustomer),nameof(TermsDays),nameof(TermsTemplate),nameof(TermsStatus)})Changed(name);}
  /// <summary>
  /// An empty date field means no bound. An unparseable date, or Von after Bis, sets the message
  /// and empties the result list. If both dates are invalid, the Bis message wins. The previous
  /// selection is kept only if it is still in the results. The query is matched against the
  /// document's text fields plus the partner's number and name.
  /// </summary>
  private void RefreshDocumentResults(){if(data is null)return;DateOnly? from=null,until=null;string?issue=null;if(filterFrom.Length>0){if(DateOnly.TryParseExact(filterFrom,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var parsed))from=parsed;else issue="Von: Datum als JJJJ-MM-TT eingeben.";}if(filterUntil.Length>0){if(DateOnly.TryParseExact(filterUntil,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var parsed))until=parsed;else issue="Bis: Datum als JJJJ-MM-TT eingeben.";}if(from>until)issue="Filter: Bis darf nicht vor Von liegen.";var chosen=SelectedDocument?.Id;var rows=issue is null?Documents.Where(d=>(filterKind==0||(int)d.Kind==filterKind)&&(filterState==0||(int)d.State==filterState)&&(filterPartner==Guid.Empty||d.PartnerId==filterPartner)&&(from is null||d.Date>=from)&&(until is null||d.Date<=until)&&Matches(documentQuery,d.Number+" "+d.Title+" "+d.PublicNote+" "+d.AlternateRecipient+" "+d.Description+" "+d.CustomerOrderNumber+" "+d.Recipient+" "+(Data.Invoices.Partners.Partners.SingleOrDefault(p=>p.Id==d.PartnerId) is {} partner?partner.Number+" "+partner.Profile.Name:""))).ToArray():[];Replace(DocumentResults,rows);SelectedDocument=DocumentResults.FirstOrDefault(d=>d.Id==chosen);DocumentFilterStatus=issue??$"{rows.Length} von {Documents.Count} Dokumenten · Zeitraum bezieht sich auf das Ausstellungsdatum.";Changed(nameof(DocumentFilterStatus));}
  /// <summary>
  /// A missing supplier adds null to the search string, which concatenates as empty. The selection
  /// survives only if it still matches.
  /// </summary>
  private void RefreshArticleResults(){if(data is null)return;var chosen=SelectedArticle?.Id;Replace(ArticleResults,Articles.Where(a=>Matches(articleQuery,a.Number+" "+a.Code+" "+a.SupplierArticleNumber+" "+a.Description+" "+Data.Invoices.Partners.Partners.SingleOrDefault(p=>p.Id==a.SupplierId) ?.Profile.Name)));SelectedArticle=ArticleResults.FirstOrDefault(a=>a.Id==chosen);Changed(nameof(SelectedArticle));Changed(nameof(ArticleFilterStatus));}
}
