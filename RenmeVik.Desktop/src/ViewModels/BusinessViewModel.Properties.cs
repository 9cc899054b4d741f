/*
 * Holds the form state behind a business screen covering documents, articles, booking templates,
 * cash closes, CSV profiles and tax-report mappings. Most text inputs live in one dictionary and
 * the partner and account ids in another, both keyed by property name through CallerMemberName.
 * Every edit goes through Touch, which marks the form changed and clears all review confirmations,
 * unless the filling flag is set for bulk assignments. SetCompany clears all of this when the
 * company changes, then Defaults refills the starting values under that flag. Commands built with
 * Cmd can run only once a service and a company are set.
 */
using RenmeVik.Application.Business;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using RenmeVik.Desktop.Services;
using RenmeVik.Infrastructure.Business;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.CompilerServices;

namespace RenmeVik.Desktop.ViewModels;

public sealed partial class BusinessViewModel : ObservableObject
{
    /// <summary>
    /// The null separator splits the query on whitespace, and every token must appear somewhere in
    /// the text, ignoring case. For example, "müller rechnung" matches "Rechnung Müller GmbH". An
    /// empty or blank query leaves no tokens, so All returns true and everything matches.
    /// </summary>
    private static bool Matches(string query, string text) => query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).All(token => text.Contains(token, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Get and Put key the texts dictionary by the calling property's name, so renaming a property
    /// also changes its storage key and the name raised in its change notification.
    /// </summary>
    public string DocumentTitle { get => Get(); set => Put(value); }
    public string PublicNote { get => Get(); set => Put(value); }
    public string AlternateRecipient { get => Get(); set => Put(value); }
    public string ArticleCode { get => Get(); set => Put(value); }
    public string SupplierArticleNumber { get => Get(); set => Put(value); }
    /// <summary>
    /// Refreshes commands because each command built by Cmd can run only while a service is set.
    /// </summary>
    public void Configure(BusinessService value) { service = value; RefreshCommands(); }
    /// <summary>
    /// Wraps the action in run with a fixed success message. The command can run only while a
    /// service and a company are both set and the ready check passes. It is kept in commands after
    /// it is created.
    /// </summary>
    private UiCommand Cmd(Func<Task> execute) { var command = new UiCommand(() => run(execute, "Vorgang abgeschlossen."), () => service is not null && company is not null && ready()); commands.Add(command); return command; }
    /// <summary>
    /// Throws a DomainValidationException telling the user to load first, instead of returning
    /// null, so callers can use the catalog without null checks.
    /// </summary>
    private BusinessCatalog Data => data ?? throw new DomainValidationException("Daten zuerst laden.");
    /// <summary>
    /// A name that was never set reads as an empty string, never null.
    /// </summary>
    private string Get([CallerMemberName] string name = "") => texts.GetValueOrDefault(name) ?? "";
    /// <summary>
    /// Equal values return early, so nothing is notified and no change is recorded. Names starting
    /// with "Company" mark the profile as edited and clear its review, but only outside filling.
    /// Year, From and Until are stored and notified but skip Touch, so changing them does not mark
    /// the form changed.
    /// </summary>
    private void Put(string value, [CallerMemberName] string name = "") { if (Get(name) == value) return; texts[name] = value; Changed(name); if (!filling && name.StartsWith("Company", StringComparison.Ordinal)) { profileEdited = true; ProfileReviewed = false; } if (name is not "Year" and not "From" and not "Until") Touch(); }
    private Guid? Id([CallerMemberName] string name = "") => ids.GetValueOrDefault(name);
    /// <summary>
    /// Works like Put for ids, except that every real change reaches Touch.
    /// </summary>
    private void SetId(Guid? value, [CallerMemberName] string name = "") { if (Id(name) == value) return; ids[name] = value; Changed(name); Touch(); }
    private void Touch()
    {
        // Programmatic fills set filling so that loaded values do not count as user edits.
        if (filling) return;
        // Any edit cancels every review confirmation, so the user has to confirm again after
        // changing an input.
        InvalidateAssistance(); dirty = true; reviewed = false; bookingReviewed = false; cashReviewed = false; cancellationReviewed = false;
        Changed("BookingReviewed"); Changed("CashReviewed"); Changed("CancellationReviewed"); Changed("HasChanges");
        Changed("Reviewed"); Changed("DraftTotals"); UpdatePaymentPreview();
    }
    /// <summary>
    /// Also reports unsaved changes to payment terms or QR settings, even when the dirty flag is
    /// clear.
    /// </summary>
    public bool HasChanges => dirty || termsEdited || qrEdited;
    /// <summary>
    /// Set returns true only on an actual change, so commands are refreshed only then.
    /// </summary>
    public bool Reviewed { get => reviewed; set { if (Set(ref reviewed, value)) RefreshCommands(); } }
    public bool BookingReviewed { get => bookingReviewed; set => Set(ref bookingReviewed, value); }
    public bool CashReviewed { get => cashReviewed; set => Set(ref cashReviewed, value); }
    public bool CancellationReviewed { get => cancellationReviewed; set => Set(ref cancellationReviewed, value); }
    public string CancellationDate { get => Get(); set => Put(value); }
    public string CancellationReason { get => Get(); set => Put(value); }
    public string CompanyName => company?.Name ?? "Kein Mandant";
    public string Status { get; private set; } = "";
    public string FinanceSummary { get; private set; } = "";
    public string EuerStatus { get; private set; } = "";
    public string CashStatus { get; private set; } = "";
    /// <summary>
    /// Sums the current draft lines. For example, two lines of 100 net at 19 % give "Netto 200.00 ·
    /// Steuer 38.00 · Brutto 238.00 EUR", with separators following the current culture.
    /// </summary>
    public string DraftTotals => $"Netto {Lines.Sum(x => x.Net):N2} · Steuer {Lines.Sum(x => x.Tax):N2} · Brutto {Lines.Sum(x => x.Gross):N2} EUR";
    /// <summary>
    /// A user change of kind discards terms taken from a document, turns automatic terms back on
    /// and asks for a new suggestion. Changes made during filling keep the existing terms.
    /// </summary>
    public SalesKind Kind { get => kind; set { if (Set(ref kind, value)) { if (!filling) { documentTerms = null; automaticTerms = true; SuggestPaymentTerms(); } Touch(); } } }
    public TaxCategory Category { get => category; set { if (Set(ref category, value)) Touch(); } }
    public EuerTreatment Treatment { get => treatment; set { if (Set(ref treatment, value)) Touch(); } }
    /// <summary>
    /// The list order sets the display order, and the labels are fixed German texts.
    /// </summary>
    public IReadOnlyList<BusinessEnumChoice<SalesKind>> Kinds { get; } = [new(SalesKind.Offer,"Angebot"), new(SalesKind.Order,"Auftrag"), new(SalesKind.Delivery,"Lieferschein"), new(SalesKind.Invoice,"Rechnung"), new(SalesKind.Advance,"Abschlagsrechnung"), new(SalesKind.FinalInvoice,"Schlussrechnung"), new(SalesKind.Incoming,"Eingangsrechnung")];
    /// <summary>
    /// Labels here are the raw enum member names.
    /// </summary>
    public IReadOnlyList<BusinessEnumChoice<TaxCategory>> Categories { get; } = Enum.GetValues<TaxCategory>().Select(x => new BusinessEnumChoice<TaxCategory>(x, x.ToString())).ToArray();
    public IReadOnlyList<BusinessEnumChoice<EuerTreatment>> Treatments { get; } = Enum.GetValues<EuerTreatment>().Select(x => new BusinessEnumChoice<EuerTreatment>(x, x.ToString())).ToArray();
    /// <summary>
    /// Review flags are cleared on every assignment, even when Set reports no change. Writing the
    /// reviewed field directly skips the Reviewed setter, so commands are not refreshed here.
    /// </summary>
    public SalesDocument? SelectedDocument { get => selectedDocument; set { Set(ref selectedDocument, value); reviewed = false; cancellationReviewed = false; Changed(nameof(CancellationReviewed)); Changed(nameof(Reviewed)); Changed(nameof(DocumentDetails)); } }
    /// <summary>
    /// Builds a three-line summary: kind label, number, state and gross amount, then description,
    /// then recipient. With nothing selected it shows a hint text.
    /// </summary>
    public string DocumentDetails => SelectedDocument is { } d ? $"{BusinessPdf.Kind(d.Kind)} · {d.Number} · {d.StateLabel} · {d.Gross:N2} EUR\n{d.Description}\n{d.Recipient}" : "Dokument auswählen. Die Auswahl ändert keine Eingaben.";
    public SalesLine? SelectedLine { get; set; }
    public Article? SelectedArticle { get; set; }
    /// <summary>
    /// Choosing another template withdraws the booking confirmation, so the new lines must be
    /// checked again.
    /// </summary>
    public BookingTemplate? SelectedBookingTemplate { get => selectedBookingTemplate; set { Set(ref selectedBookingTemplate, value); bookingReviewed = false; Changed(nameof(BookingReviewed)); Changed(nameof(BookingTemplateDetails)); } }
    /// <summary>
    /// Each line's account number is looked up in the loaded catalog. Data throws if nothing is
    /// loaded, and Single throws if the id matches no account or more than one.
    /// </summary>
    public string BookingTemplateDetails => SelectedBookingTemplate is { } b ? b.Description + "\n" + string.Join("\n", b.Lines.Select(l => $"{Data.Invoices.Accounts.Single(a=>a.Id==l.AccountId).Number}: Soll {l.Debit:N2} · Haben {l.Credit:N2} EUR")) : "Vorlage auswählen; Konten und Beträge vor Buchung prüfen.";
    public RecurringInvoice? SelectedRecurring { get; set; }
    public CashClose? SelectedCashClose { get; set; }
    public CsvProfile? SelectedCsvProfile { get; set; }
    public ObservableCollection<SalesDocument> Documents { get; } = [];
    public ObservableCollection<SalesLine> Lines { get; } = [];
    public ObservableCollection<Article> Articles { get; } = [];
    public ObservableCollection<BusinessChoice> Accounts { get; } = []; public ObservableCollection<BusinessChoice> Partners { get; } = []; public ObservableCollection<BusinessChoice> StatementPartners { get; } = [];
    public ObservableCollection<AccountFlag> AccountFlags { get; } = [];
    public ObservableCollection<BookingTemplate> BookingTemplates { get; } = [];
    public ObservableCollection<RecurringInvoice> Recurring { get; } = [];
    public ObservableCollection<CashClose> CashCloses { get; } = [];
    public ObservableCollection<CsvProfile> CsvProfiles { get; } = [];
    public ObservableCollection<EuerMappingRow> Mappings { get; } = [];
    public ObservableCollection<EuerViewRow> EuerRows { get; } = [];
    public ObservableCollection<FinanceMonth> Months { get; } = [];
    public ObservableCollection<BusinessChoice> AdvanceChoices { get; } = [];
    /// <summary>
    /// These period fields are exempt from Touch in Put.
    /// </summary>
    public string Year { get => Get(); set => Put(value); } public string From { get => Get(); set => Put(value); } public string Until { get => Get(); set => Put(value); }
    /// <summary>
    /// Storing a new document date triggers a fresh payment-terms suggestion, which may move the
    /// due date.
    /// </summary>
    public string DocumentDate { get => Get(); set { Put(value); SuggestPaymentTerms(); } } public string PostingDate { get => Get(); set => Put(value); }
    /// <summary>
    /// An edit made outside filling and outside the terms code's own writes (updatingTerms)
    /// switches automatic terms off, so later suggestions leave the user's due date alone.
    /// </summary>
    public string DueDate { get => Get(); set { if (Get() == value) return; Put(value); if (!filling && !updatingTerms) automaticTerms = false; UpdatePaymentPreview(); } } public string ServiceDate { get => Get(); set => Put(value); }
    /// <summary>
    /// A manual payment text drops the document's terms and automatic terms before it is stored,
    /// for the same reason as DueDate.
    /// </summary>
    public string Description { get => Get(); set => Put(value); } public string Sender { get => Get(); set => Put(value); } public string PaymentText { get => Get(); set { if (Get() == value) return; if (!filling && !updatingTerms) { documentTerms = null; automaticTerms = false; } Put(value); } } public string Review { get => Get(); set => Put(value); }
    public string Number { get => Get(); set => Put(value); } public string LineDescription { get => Get(); set => Put(value); } public string Quantity { get => Get(); set => Put(value); } public string Unit { get => Get(); set => Put(value); } public string Price { get => Get(); set => Put(value); } public string Rate { get => Get(); set => Put(value); } public string TaxNote { get => Get(); set => Put(value); } public string OriginalNet { get => Get(); set => Put(value); } public string OriginalTax { get => Get(); set => Put(value); }
    public string ArticleNumber { get => Get(); set => Put(value); } public string PurchasePrice { get => Get(); set => Put(value); }
    public string TemplateName { get => Get(); set => Put(value); } public string TemplateDate { get => Get(); set => Put(value); } public string Interval { get => Get(); set => Put(value); } public string SeriesPrefix { get => Get(); set => Put(value); } public string SeriesNext { get => Get(); set => Put(value); }
    public string Counted { get => Get(); set => Put(value); } public string CashDate { get => Get(); set => Put(value); } public string CashReason { get => Get(); set => Put(value); } public string CountProtocol { get => Get(); set => Put(value); }
    public string EuerPosition { get => Get(); set => Put(value); } public string EuerDescription { get => Get(); set => Put(value); } public string AdjustmentAmount { get => Get(); set => Put(value); } public string AdjustmentEvidence { get => Get(); set => Put(value); }
    public string CsvName { get => Get(); set => Put(value); } public string CsvDelimiter { get => Get(); set => Put(value); } public string CsvDateFormat { get => Get(); set => Put(value); } public string CsvDecimal { get => Get(); set => Put(value); } public string CsvAccount { get => Get(); set => Put(value); }
    public string CsvDateColumn { get => Get(); set => Put(value); } public string CsvValueDateColumn { get => Get(); set => Put(value); } public string CsvAmountColumn { get => Get(); set => Put(value); } public string CsvDebitColumn { get => Get(); set => Put(value); } public string CsvCreditColumn { get => Get(); set => Put(value); } public string CsvNameColumn { get => Get(); set => Put(value); } public string CsvCounterColumn { get => Get(); set => Put(value); } public string CsvPurposeColumn { get => Get(); set => Put(value); } public string CsvReferenceColumn { get => Get(); set => Put(value); } public string CsvCurrencyColumn { get => Get(); set => Put(value); } public string CsvEncoding { get => Get(); set => Put(value); }
    public string AdvanceNumbers { get => Get(); set => Put(value); }
    /// <summary>
    /// A new partner drops stored terms only when they belong to a different customer, then
    /// suggests terms again and refreshes the payment preview. During filling only the id is
    /// stored.
    /// </summary>
    public Guid? PartnerId { get => Id(); set { if (Id() == value) return; SetId(value); if (!filling) { if (documentTerms?.CustomerId is { } c && c != value) { documentTerms = null; automaticTerms = true; } SuggestPaymentTerms(); UpdatePaymentPreview(); } } } public Guid? LineAccount { get => Id(); set => SetId(value); } public Guid? TaxAccount { get => Id(); set => SetId(value); } public Guid? SupplierId { get => Id(); set => SetId(value); } public Guid? StatementPartner { get => Id(); set => SetId(value); } public Guid? CashAccount { get => Id(); set => SetId(value); } public Guid? MappingAccount { get => Id(); set => SetId(value); }
    public UiCommand LoadCommand { get; } public UiCommand NewDocumentCommand { get; } public UiCommand EditDocumentCommand { get; } public UiCommand ConvertDocumentCommand { get; } public UiCommand AddLineCommand { get; } public UiCommand RemoveLineCommand { get; } public UiCommand SaveDocumentCommand { get; } public UiCommand IssueCommand { get; } public UiCommand PreviewDocumentCommand { get; } public UiCommand ExportDocumentCommand { get; } public UiCommand SaveArticleCommand { get; } public UiCommand EditArticleCommand { get; } public UiCommand ToggleArticleCommand { get; } public UiCommand ToggleBookingTemplateCommand { get; } public UiCommand ToggleRecurringCommand { get; } public UiCommand CancelDocumentCommand { get; } public UiCommand ExportCancellationCommand { get; } public UiCommand ApplyImportAccountsCommand { get; } public UiCommand EditLineCommand { get; } public UiCommand CreateSupplierCommand { get; } public UiCommand UseArticleCommand { get; } public UiCommand SaveFinanceCommand { get; } public UiCommand SaveBookingTemplateCommand { get; } public UiCommand RunBookingTemplateCommand { get; } public UiCommand SaveRecurringCommand { get; } public UiCommand GenerateRecurringCommand { get; } public UiCommand PartnerStatementCommand { get; } public UiCommand CashPreviewCommand { get; } public UiCommand CashCloseCommand { get; } public UiCommand CashExportCommand { get; } public UiCommand SaveMappingCommand { get; } public UiCommand SaveAdjustmentCommand { get; } public UiCommand EuerCommand { get; } public UiCommand EuerExportCommand { get; } public UiCommand FinanceExportCommand { get; } public UiCommand AuditCommand { get; } public UiCommand SaveCsvProfileCommand { get; } public UiCommand EditCsvProfileCommand { get; } public UiCommand SaveSeriesCommand { get; }
    /// <summary>
    /// Runs under filling so none of these assignments reach Touch, then clears the change and
    /// review flags, which Kind, Category and Treatment may have set while filling was already off.
    /// The due date defaults to 14 days after today, and dates use the yyyy-MM-dd form.
    /// </summary>
    private void Defaults() { filling = true; DocumentDate = DateTime.Today.ToString("yyyy-MM-dd"); DueDate = DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"); ServiceDate = DocumentDate; Quantity = "1"; Unit = "Stück"; Price = ""; Rate = "19"; TaxNote = "19 % Umsatzsteuer"; TemplateDate = DocumentDate; Interval = "1"; CashDate = DocumentDate; CancellationDate = DocumentDate; SeriesPrefix = "RE-"; SeriesNext = "1"; CsvDelimiter = ";"; CsvDateFormat = "dd.MM.yyyy"; CsvDecimal = ","; CsvEncoding = "utf-8"; filling = false; dirty = bookingReviewed = cashReviewed = cancellationReviewed = false; }
    /// <summary>
    /// Returns early when the id is unchanged, including null to null. The old keys are collected
    /// before clearing, so every field bound before the switch is notified and shows empty. data is
    /// set to null so that EnsureLoadedAsync loads the new company. The selected document is
    /// cleared through its field, which skips its setter.
    /// </summary>
    public void SetCompany(CompanyInfo? value) { if (company?.Id == value?.Id) return; var text = texts.Keys.Concat(ids.Keys).ToArray(); company = value; data = null; filling = true; Reviewed = false; BookingReviewed = false; CashReviewed = false; CancellationReviewed = false; texts.Clear(); ids.Clear(); selectedDocument = null; SelectedArticle = null; SelectedBookingTemplate = null; SelectedRecurring = null; SelectedCashClose = null; SelectedCsvProfile = null; SelectedLine = null; articleEditId = null; csvEditId = null; Kind = SalesKind.Invoice; Category = TaxCategory.OutputVat; Treatment = EuerTreatment.Receipt; FinanceSummary = ""; EuerStatus = ""; CashStatus = ""; ImportNotes = ""; ResetComfort(); ResetFinance(); CashMovements.Clear(); EuerRows.Clear(); ResetAssistance(); foreach (var x in text) Changed(x); foreach (var x in new[] { "SelectedDocument", "SelectedArticle", "SelectedRecurring", "SelectedCashClose", "SelectedCsvProfile", "SelectedLine", "FinanceSummary", "EuerStatus", "CashStatus", "ImportNotes", "DocumentDetails" }) Changed(x); Lines.Clear(); Documents.Clear(); Articles.Clear(); Accounts.Clear(); Partners.Clear(); StatementPartners.Clear(); AccountFlags.Clear(); BookingTemplates.Clear(); Recurring.Clear(); CashCloses.Clear(); CsvProfiles.Clear(); Mappings.Clear(); Months.Clear();
        // Year, From and Until are written straight into the dictionary, bypassing Put. They
        // default to the current year, running from January 1 to today. Defaults and NewDraft then
        // build a fresh draft, and commands are refreshed for the new company.
        texts["Year"] = DateTime.Today.Year.ToString(); texts["From"] = $"{DateTime.Today.Year}-01-01"; texts["Until"] = DateTime.Today.ToString("yyyy-MM-dd"); Defaults(); filling = false; NewDraft(); Changed(nameof(CompanyName)); RefreshCommands(); }
    /// <summary>
    /// Asks only when something is unsaved, and returns true without a prompt when nothing has
    /// changed.
    /// </summary>
    public bool ConfirmDiscard() => !HasChanges || interaction.Confirm("Ungespeicherte Eingaben in Faktura & Auswertungen verwerfen?");
    /// <summary>
    /// Loads only when no catalog is held. Because SetCompany sets data to null, the first call
    /// after a company switch always reloads.
    /// </summary>
    public Task EnsureLoadedAsync() => data is null ? LoadAsync() : Task.CompletedTask;
}
