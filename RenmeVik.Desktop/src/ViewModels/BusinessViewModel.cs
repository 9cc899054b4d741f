/*
 * Holds the editing state and commands for the business workspace: company profile, sales
 * documents and their lines, articles, booking templates, cash, finance, the profit statement and
 * closing. The constructor turns each async routine into a UiCommand through Cmd and then calls
 * the three Initialize methods. Most text and checkbox values are not stored in their own fields
 * but read and written by key through Get/Put and Id/SetId. Many edits end in Touch(). The filling
 * flag is raised while values are loaded into the editor, so that profile setters do not record
 * those loads as user edits.
 */
using System.Collections.ObjectModel;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Business;
using RenmeVik.Application.Configuration;
using RenmeVik.Application.Workspace;
using RenmeVik.Desktop.Services;
using RenmeVik.Domain.Business;

namespace RenmeVik.Desktop.ViewModels;

public sealed partial class BusinessViewModel : ObservableObject
{
    /// <summary>
    /// Null until ConfigureAssistance supplies a navigation callback.
    /// </summary>
    private Func<string, Task>? navigate;
    private ClosingReport? closingPreview;
    private BusinessCatalog? data;
    private readonly Dictionary<string, string> texts = new();
    private readonly Dictionary<string, Guid?> ids = new();
    /// <summary>
    /// While true, LegalForm, VatStatus and ProfitMode still notify and call Touch, but they do not
    /// set profileEdited or clear ProfileReviewed.
    /// </summary>
    private bool filling;
    private int businessTab;
    private bool dirty;
    private bool reviewed;
    private bool bookingReviewed;
    private bool cashReviewed;
    private bool cancellationReviewed;
    private int assistanceStep;
    private bool profileEdited;
    private Guid? articleEditId;
    private Guid? csvEditId;
    private Guid draftId;
    private CompanyLegalForm legalForm;
    private CompanyVatStatus vatStatus;
    private ProfitMethod profitMode;
    private Guid? sourceId;
    private Guid? originalId;
    private InvoiceOutput output;
    private string? documentQuery;
    private string? filterFrom;
    private string? filterUntil;
    private string? articleQuery;
    private int filterKind;
    private int filterState;
    private Guid filterPartner;
    private SalesDocument? selectedDocument;
    private SalesKind kind;
    private PaymentTerms documentTerms;
    /// <summary>
    /// Starts true, so payment terms begin in automatic mode for a new view model.
    /// </summary>
    private bool automaticTerms = true;
    private bool updatingTerms;
    private bool termsEdited;
    private string? termsDays;
    private string? termsTemplate;
    private Guid? termsCustomer;
    private RenmeVik.Domain.Configuration.TaxCategory category;
    private EuerTreatment treatment;
    private readonly List<UiCommand> commands = new();
    private BusinessService? service;
    private readonly IUserInteraction interaction;
    private BookingTemplate? selectedBookingTemplate;
    private readonly Func<Func<Task>, string, Task> run;
    private readonly Func<bool> ready;
    private readonly Func<CreateBookingCommand?> bookingDraft;
    private readonly Func<Task> synchronize;
    private bool paymentQrEnabled;
    private bool qrEdited;
    private string? paymentQrBic;
    private int financeThroughMonth;
    private FinanceMonth? selectedFinanceMonth;
    private RenmeVik.Application.Partners.PartnerService? partnerService;
    private CompanyInfo? company;

    /// <summary>
    /// Dependencies come in as delegates: run takes an action plus a text, ready reports a
    /// condition as a bool, bookingDraft may yield null, and synchronize is awaited as a task. The
    /// service and partner service may be null.
    /// </summary>
    public BusinessViewModel(BusinessService? service, IUserInteraction interaction, Func<Func<Task>, string, Task> run,
        Func<bool> ready, Func<CreateBookingCommand?> bookingDraft, Func<Task> synchronize)
    {
        this.service = service; this.interaction = interaction; this.run = run; this.ready = ready;
        this.bookingDraft = bookingDraft; this.synchronize = synchronize;
        CashMovements = new();
        // Reloading goes through ReloadAsync. All other commands below are wired the same way
        // through Cmd.
        LoadCommand = Cmd(ReloadAsync);
        // A new draft is started only if ConfirmDiscard agrees. Otherwise the current editor
        // content stays untouched.
        NewDocumentCommand = Cmd(() => { if (ConfirmDiscard()) NewDraft(); return Task.CompletedTask; });
        EditDocumentCommand = Cmd(() =>
        {
            // With no selected document, the command throws a validation error carrying a
            // user-facing message instead of doing nothing.
            var d = SelectedDocument ?? throw new RenmeVik.Domain.DomainValidationException("Entwurf auswählen.");
            // Only documents in the Draft state can be edited here. An issued document is rejected
            // with a message before any discard prompt appears.
            if (d.State != DocumentState.Draft) throw new RenmeVik.Domain.DomainValidationException("Nur Entwürfe lassen sich bearbeiten; ausgestellte Dokumente über Nachfolgedokument oder Storno ändern.");
            if (ConfirmDiscard()) Edit(d);
            return Task.CompletedTask;
        });
        // The selected issued document becomes the source of a new draft of the chosen kind; the
        // copy gets a new id, no number and today's dates.
        ConvertDocumentCommand = Cmd(() =>
        {
            // Unlike editing, conversion does not check the source's state here. It only requires
            // that some document is selected.
            var source = SelectedDocument ?? throw new RenmeVik.Domain.DomainValidationException("Ausgestelltes Angebot, Auftrag oder Lieferschein wählen.");
            // The target kind is read before Edit(source) runs and written back afterwards. This
            // way the kind chosen by the user wins over whatever Edit loads from the source.
            var target = Kind;
            if (!ConfirmDiscard()) return Task.CompletedTask;
            // filling stays raised across all the assignments. Touch runs once at the end, after
            // filling is lowered.
            Edit(source); filling = true;
            // sourceId links the new draft to the document it came from. originalId is cleared so
            // the copy is not treated as relating to an original. Number and PostingDate are
            // blanked.
            draftId = Guid.NewGuid(); sourceId = source.Id; originalId = null; Kind = target; Number = ""; PostingDate = "";
            // Both dates use the yyyy-MM-dd format, and the due date is 14 days after the document
            // date: a document dated the 1st is due on the 15th.
            DocumentDate = DateTime.Today.ToString("yyyy-MM-dd"); DueDate = DateTime.Today.AddDays(14).ToString("yyyy-MM-dd");
            filling = false; Touch();
            return Task.CompletedTask;
        });
        AddLineCommand = Cmd(() => { Lines.Add(Line()); Touch(); return Task.CompletedTask; });
        // If no line is selected, the command does nothing and the draft is not touched.
        RemoveLineCommand = Cmd(() => { if (SelectedLine is { } line) { Lines.Remove(line); Touch(); } return Task.CompletedTask; });
        SaveDocumentCommand = Cmd(SaveDocumentAsync);
        IssueCommand = Cmd(IssueAsync);
        PreviewDocumentCommand = Cmd(() => ExportDocumentAsync(false));
        ExportDocumentCommand = Cmd(() => ExportDocumentAsync(true));
        SaveArticleCommand = Cmd(SaveArticleAsync);
        EditArticleCommand = Cmd(() =>
        {
            var a = SelectedArticle ?? throw new RenmeVik.Domain.DomainValidationException("Artikel wählen.");
            // Copies the selected article into the line editor fields and remembers its id in
            // articleEditId.
            articleEditId = a.Id; ArticleNumber = a.Number; LineDescription = a.Description; Unit = a.Unit; Price = Money(a.Price);
            // The stored rate is in basis points, so 1900 becomes 19m before it is formatted by
            // Money.
            Rate = Money(a.RateBasisPoints / 100m); Category = a.Category; TaxNote = a.TaxNote; LineAccount = a.AccountId; TaxAccount = a.TaxAccountId;
            // A missing purchase price shows as an empty string rather than zero.
            SupplierId = a.SupplierId; PurchasePrice = a.PurchasePrice is { } purchase ? Money(purchase) : ""; ArticleCode = a.Code; SupplierArticleNumber = a.SupplierArticleNumber;
            return Task.CompletedTask;
        });
        ToggleArticleCommand = Cmd(ToggleArticleAsync);
        ToggleBookingTemplateCommand = Cmd(ToggleBookingTemplateAsync);
        ToggleRecurringCommand = Cmd(ToggleRecurringAsync);
        CancelDocumentCommand = Cmd(RecordCancellationAsync);
        ExportCancellationCommand = Cmd(ExportCancellationPdfAsync);
        // Lines taken over from an original carry no accounts; the chosen line and tax account
        // are set on every line of the draft.
        ApplyImportAccountsCommand = Cmd(() =>
        {
            // The command refuses to run without a revenue or expense account. A null TaxAccount
            // is accepted and copied onto every line as is.
            var account = LineAccount ?? throw new RenmeVik.Domain.DomainValidationException("Aufwands- oder Erlöskonto wählen.");
            // Each line is copied with a record with-expression, and the whole collection is
            // swapped through Replace. Any account already on a line is overwritten.
            Replace(Lines, Lines.Select(x => x with { AccountId = account, TaxAccountId = TaxAccount }).ToArray()); Touch();
            return Task.CompletedTask;
        });
        EditLineCommand = Cmd(() => { EditLine(); return Task.CompletedTask; });
        CreateSupplierCommand = Cmd(CreateSupplierAsync);
        UseArticleCommand = Cmd(() => { UseArticle(); return Task.CompletedTask; });
        SaveFinanceCommand = Cmd(SaveFinanceSettingsAsync);
        SaveBookingTemplateCommand = Cmd(SaveBookingTemplateAsync);
        RunBookingTemplateCommand = Cmd(RunBookingAsync);
        SaveRecurringCommand = Cmd(CreateRecurringAsync);
        GenerateRecurringCommand = Cmd(GenerateRecurringAsync);
        PartnerStatementCommand = Cmd(PartnerStatementAsync);
        CashPreviewCommand = Cmd(() => { PreviewCash(); return Task.CompletedTask; });
        CashCloseCommand = Cmd(CloseCashAsync);
        CashExportCommand = Cmd(ExportCashAsync);
        CashBookExportCommand = Cmd(ExportCashBookAsync);
        SaveMappingCommand = Cmd(SaveMappingAsync);
        SaveAdjustmentCommand = Cmd(AddEuerAdjustmentAsync);
        EuerCommand = Cmd(() => { BuildEuer(); return Task.CompletedTask; });
        EuerExportCommand = Cmd(ExportEuerAsync);
        FinanceExportCommand = Cmd(ExportFinanceAsync);
        AuditCommand = Cmd(ExportAuditPackageAsync);
        SaveCsvProfileCommand = Cmd(SaveCsvProfileAsync);
        EditCsvProfileCommand = Cmd(() => { EditCsvProfile(); return Task.CompletedTask; });
        SaveSeriesCommand = Cmd(SaveSeriesAsync);
        // These run after all the commands above have been assigned.
        InitializeComfort(); InitializeAssistance(); InitializeFinance();
    }

    public ObservableCollection<CheckFinding> PreflightFindings { get; } = new();
    public ObservableCollection<CheckFinding> ClosingFindings { get; } = new();
    public ObservableCollection<ClosingBalanceEditor> ClosingBalances { get; } = new();
    public ObservableCollection<BusinessChoice> PaymentChoices { get; } = new();
    public ObservableCollection<BusinessChoice> OriginalChoices { get; } = new();
    public ObservableCollection<ClosingReceipt> ClosingReceipts { get; } = new();
    public ClosingReceipt? SelectedClosingReceipt { get; set; }
    /// <summary>
    /// Stored by key through Id/SetId like the other selectable account and journal ids, not in a
    /// backing field.
    /// </summary>
    public Guid? OriginalChoice
    {
        get => Id(nameof(OriginalChoice));
        set => SetId(value, nameof(OriginalChoice));
    }
    public int BusinessTab { get => businessTab; set => Set(ref businessTab, value); }
    public int AssistanceStep { get => assistanceStep; set => Set(ref assistanceStep, value); }
    /// <summary>
    /// Checks the data field for null before reading the Data property. Without loaded data it only
    /// asks the user to load the client state. A missing tax state is shown as "fehlt"; otherwise
    /// its version and approval are shown.
    /// </summary>
    public string SetupSummary => data is not null
        ? $"Unternehmensstände: {Data.CompanyHistory.Count} · Konten: {Data.Invoices.Accounts.Count} · Steuerstand: {(Data.Tax is { } tax ? $"Version {tax.Version} / {(tax.Configuration.Approved ? "freigegeben" : "nicht freigegeben")}" : "fehlt")} · liquide Konten: {Data.Finance.LiquidAccounts.Count}. Geschäftsjahr und Perioden unter Mandanten, Konten-/Steuerzuordnungen unter Kontenplan & Steuern prüfen."
        : "Mandantenstand laden.";
    public string? PreflightStatus { get; private set; }
    public string? ClosingStatus { get; private set; }
    public Guid? DeferredTaxAccount { get => Id(nameof(DeferredTaxAccount)); set => SetId(value, nameof(DeferredTaxAccount)); }
    public Guid? PaymentJournalId { get => Id(nameof(PaymentJournalId)); set => SetId(value, nameof(PaymentJournalId)); }
    /// <summary>
    /// A change made by the user (filling false) marks the profile as edited and clears
    /// ProfileReviewed, so the profile has to be confirmed again. Set returning false on an
    /// unchanged value skips all of this.
    /// </summary>
    public CompanyLegalForm LegalForm { get => legalForm; set { if (Set(ref legalForm, value)) { if (!filling) { profileEdited = true; ProfileReviewed = false; } Touch(); } } }
    public CompanyVatStatus VatStatus { get => vatStatus; set { if (Set(ref vatStatus, value)) { if (!filling) { profileEdited = true; ProfileReviewed = false; } Touch(); } } }
    /// <summary>
    /// Same edit and review handling as LegalForm and VatStatus.
    /// </summary>
    public ProfitMethod ProfitMode { get => profitMode; set { if (Set(ref profitMode, value)) { if (!filling) { profileEdited = true; ProfileReviewed = false; } Touch(); } } }
    /// <summary>
    /// Changing the output format calls Touch but leaves ProfileReviewed as it was.
    /// </summary>
    public InvoiceOutput Output { get => output; set { if (Set(ref output, value)) Touch(); } }
    /// <summary>
    /// Maps each legal form to its display label. Forms with no entry of their own, such as AG,
    /// fall under Other.
    /// </summary>
    public IReadOnlyList<BusinessEnumChoice<CompanyLegalForm>> LegalForms { get; } = new[]
    {
        new BusinessEnumChoice<CompanyLegalForm>(CompanyLegalForm.SoleTrader, "Einzelunternehmen"), new BusinessEnumChoice<CompanyLegalForm>(CompanyLegalForm.GbR, "GbR"),
        new BusinessEnumChoice<CompanyLegalForm>(CompanyLegalForm.UG, "UG"), new BusinessEnumChoice<CompanyLegalForm>(CompanyLegalForm.GmbH, "GmbH"),
        new BusinessEnumChoice<CompanyLegalForm>(CompanyLegalForm.Other, "Sonstige (z. B. AG) / prüfen")
    };
    /// <summary>
    /// Regular also covers businesses that opted out of the small-business rule, as its label
    /// states.
    /// </summary>
    public IReadOnlyList<BusinessEnumChoice<CompanyVatStatus>> VatStatuses { get; } = new[]
    {
        new BusinessEnumChoice<CompanyVatStatus>(CompanyVatStatus.Regular, "Standardversteuert (auch nach § 19 Abs. 2 optiert)"), new BusinessEnumChoice<CompanyVatStatus>(CompanyVatStatus.SmallBusiness, "Kleinunternehmer")
    };
    /// <summary>
    /// Two choices: cash-basis profit statement or balance sheet accounting.
    /// </summary>
    public IReadOnlyList<BusinessEnumChoice<ProfitMethod>> ProfitMethods { get; } = new[]
    {
        new BusinessEnumChoice<ProfitMethod>(ProfitMethod.Euer, "Einnahmenüberschussrechnung"),
        new BusinessEnumChoice<ProfitMethod>(ProfitMethod.Balance, "Bilanzierung zum Beginn des Geschäftsjahres")
    };
    /// <summary>
    /// Chooses between PDF with embedded ZUGFeRD/XRechnung data and a plain PDF invoice.
    /// </summary>
    public IReadOnlyList<BusinessEnumChoice<InvoiceOutput>> Outputs { get; } = new[]
    {
        new BusinessEnumChoice<InvoiceOutput>(InvoiceOutput.Zugferd, "PDF und ZUGFeRD/XRechnung"),
        new BusinessEnumChoice<InvoiceOutput>(InvoiceOutput.Pdf, "Nur PDF-Rechnung")
    };
    /// <summary>
    /// The text properties call Get() and Put(value) with no key, while Flag below passes its key
    /// explicitly.
    /// </summary>
    public string CompanyValidFrom { get => Get(); set => Put(value); }
    public string CompanyLegalName { get => Get(); set => Put(value); }
    public string CompanyStreet { get => Get(); set => Put(value); }
    public string CompanyPostalCode { get => Get(); set => Put(value); }
    public string CompanyCity { get => Get(); set => Put(value); }
    public string CompanyCountry { get => Get(); set => Put(value); }
    public string CompanySeat { get => Get(); set => Put(value); }
    public string CompanyRegisterCourt { get => Get(); set => Put(value); }
    public string CompanyRegisterNumber { get => Get(); set => Put(value); }
    public string CompanyRepresentatives { get => Get(); set => Put(value); }
    public string CompanyTaxNumber { get => Get(); set => Put(value); }
    public string CompanyVatId { get => Get(); set => Put(value); }
    public string CompanyContact { get => Get(); set => Put(value); }
    public string CompanyIban { get => Get(); set => Put(value); }
    public string CompanyAccountHolder { get => Get(); set => Put(value); }
    public string CompanyPaymentTerms { get => Get(); set => Put(value); }
    public string CompanyEvidence { get => Get(); set => Put(value); }
    public string TaxDate { get => Get(); set => Put(value); }
    public string TaxEvidence { get => Get(); set => Put(value); }
    public string PriorTurnover { get => Get(); set => Put(value); }
    public string FormatEvidence { get => Get(); set => Put(value); }
    public string ClosingFrom { get => Get(); set => Put(value); }
    public string ClosingUntil { get => Get(); set => Put(value); }
    public string ClosingEvidence { get => Get(); set => Put(value); }
    public string TimingYear { get => Get(); set => Put(value); }
    public string TimingDueDate { get => Get(); set => Put(value); }
    public string TimingEvidence { get => Get(); set => Put(value); }
    public string HistoryEvidence { get => Get(); set => Put(value); }
    public string ReceivedOn { get => Get(); set => Put(value); }
    /// <summary>
    /// Passes its key as a literal that matches the property name, where the others use nameof.
    /// </summary>
    public bool NonDeductibleInputTax { get => Flag("NonDeductibleInputTax"); set => Flag(value, "NonDeductibleInputTax"); }
    public string TaxCorrectionDate { get => Get(); set => Put(value); }
    public string TaxCorrectionEvidence { get => Get(); set => Put(value); }
    public bool KeepTaxDue { get => Flag("KeepTaxDue"); set => Flag(value, "KeepTaxDue"); }
    /// <summary>
    /// Flags are kept as the texts "1" and "0". Any stored value other than "1" reads as false.
    /// </summary>
    bool Flag(string name) => Get(name) == "1";
    void Flag(bool value, string name) => Put(value ? "1" : "0", name);
    /// <summary>
    /// Cleared automatically when LegalForm, VatStatus or ProfitMode change outside filling.
    /// </summary>
    public bool ProfileReviewed { get => Flag(nameof(ProfileReviewed)); set => Flag(value, nameof(ProfileReviewed)); }
    public bool RecipientChecked { get => Flag(nameof(RecipientChecked)); set => Flag(value, nameof(RecipientChecked)); }
    public bool OriginalChecked { get => Flag(nameof(OriginalChecked)); set => Flag(value, nameof(OriginalChecked)); }
    public bool AccountsChecked { get => Flag(nameof(AccountsChecked)); set => Flag(value, nameof(AccountsChecked)); }
    public bool RecipientConsent { get => Flag(nameof(RecipientConsent)); set => Flag(value, nameof(RecipientConsent)); }
    public bool DomesticB2B { get => Flag(nameof(DomesticB2B)); set => Flag(value, nameof(DomesticB2B)); }
    public bool ExemptSection4No8To29 { get => Flag(nameof(ExemptSection4No8To29)); set => Flag(value, nameof(ExemptSection4No8To29)); }
    public bool ClosingWholeYear { get => Flag(nameof(ClosingWholeYear)); set => Flag(value, nameof(ClosingWholeYear)); }
    public bool CompletenessChecked { get => Flag(nameof(CompletenessChecked)); set => Flag(value, nameof(CompletenessChecked)); }
    public bool TaxChecked { get => Flag(nameof(TaxChecked)); set => Flag(value, nameof(TaxChecked)); }
    public bool EuerChecked { get => Flag(nameof(EuerChecked)); set => Flag(value, nameof(EuerChecked)); }
    public bool AssetsChecked { get => Flag(nameof(AssetsChecked)); set => Flag(value, nameof(AssetsChecked)); }
    public bool BackupChecked { get => Flag(nameof(BackupChecked)); set => Flag(value, nameof(BackupChecked)); }
    public bool TimingRecurring { get => Flag(nameof(TimingRecurring)); set => Flag(value, nameof(TimingRecurring)); }
    public bool TimingActive { get => Flag(nameof(TimingActive)); set => Flag(value, nameof(TimingActive)); }
    public bool KeepYearEnd { get => Flag(nameof(KeepYearEnd)); set => Flag(value, nameof(KeepYearEnd)); }
    /// <summary>
    /// Declared with null! and a private setter, so each command must be assigned before the view
    /// binds to it. The constructor does not set them directly.
    /// </summary>
    public UiCommand SaveCompanyProfileCommand { get; private set; } = null!;
    public UiCommand ApplyCompanyCommand { get; private set; } = null!;
    public UiCommand CheckInvoiceCommand { get; private set; } = null!;
    public UiCommand OpenDocumentsCommand { get; private set; } = null!;
    public UiCommand OpenCompanyCommand { get; private set; } = null!;
    public UiCommand OpenTaxesCommand { get; private set; } = null!;
    public UiCommand OpenBankCommand { get; private set; } = null!;
    public UiCommand OpenOpCommand { get; private set; } = null!;
    public UiCommand OpenAssetsCommand { get; private set; } = null!;
    public UiCommand OpenCashCommand { get; private set; } = null!;
    public UiCommand OpenEuerCommand { get; private set; } = null!;
    public UiCommand CheckClosingCommand { get; private set; } = null!;
    public UiCommand CompleteClosingCommand { get; private set; } = null!;
    public UiCommand SaveHistoryReviewCommand { get; private set; } = null!;
    public UiCommand SaveTimingCommand { get; private set; } = null!;
    public UiCommand ExportPreflightCommand { get; private set; } = null!;
    public UiCommand ExportClosingCommand { get; private set; } = null!;
    public UiCommand ExportCompanyCommand { get; private set; } = null!;
    public UiCommand ExportXmlCommand { get; private set; } = null!;
    public UiCommand RecognizeTaxCommand { get; private set; } = null!;
    public UiCommand ResolveTaxCommand { get; private set; } = null!;
    public UiCommand PrepareOriginalCommand { get; private set; } = null!;
    public UiCommand OpenOriginalsCommand { get; private set; } = null!;
    public UiCommand ExportClosingReceiptCommand { get; private set; } = null!;

    /// <summary>
    /// Stores the callback in navigate. Until this is called, navigate stays null.
    /// </summary>
    public void ConfigureAssistance(Func<string, Task> navigation) => navigate = navigation;
}
