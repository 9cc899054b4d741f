/*
 * Holds the selected company's workspace data and the booking-draft editor, and builds and wires
 * every child view model of the main window. Each child gets the same RunAsync runner and IsReady
 * predicate, so only one operation runs at a time and it reports through Message or Error. Writes
 * go to the workspace or booking service on the thread pool. They then go through
 * ReloadAfterSaveAsync and RefreshCoreAsync to LoadCompanyCoreAsync, which replaces the snapshot,
 * hands the company to every child and refilters the lists. The Configure* methods are called
 * after construction to add optional services. InitializeAsync runs the injected initializer
 * before any data is read.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using RenmeVik.Application.Assets;
using RenmeVik.Application.Configuration;
using RenmeVik.Application.Banking;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Datev;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Business;
using RenmeVik.Application.DataFiles;
using RenmeVik.Application.Dunning;
using RenmeVik.Application.EInvoices;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Elster;
using RenmeVik.Application.Partners;
using RenmeVik.Application.Reports;
using RenmeVik.Application.Software;
using RenmeVik.Application.Vat;
using RenmeVik.Application.Workspace;
using RenmeVik.Desktop.Services;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Periods;

namespace RenmeVik.Desktop.ViewModels;

/// <summary>
/// Changed is overridden so that every property notification re-evaluates the commands of this view
/// model and of all children. A change to IsBusy alone therefore enables or disables every button
/// in the window.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Null until ConfigureBusiness runs. Until then, the invoice-document profile lookup
    /// configured in ConfigureInvoiceDocuments returns null.
    /// </summary>
    private BusinessService? companyBusiness;
    private readonly WorkspaceService workspace;
    private readonly IUserInteraction interaction;
    /// <summary>
    /// Runs on the thread pool before any workspace read. The initialized flag makes
    /// RefreshCoreAsync skip it once InitializeAsync has completed it.
    /// </summary>
    private readonly Func<Task> initialize;
    /// <summary>
    /// Every command created through Command is registered here, so Changed can refresh its
    /// CanExecute state.
    /// </summary>
    private readonly List<UiCommand> commands = new();
    /// <summary>
    /// Last loaded workspace data, empty until a company is loaded. It is replaced only in
    /// LoadCompanyCoreAsync and supplies accounts for line choices, draft validation and asset
    /// transfers.
    /// </summary>
    private WorkspaceSnapshot snapshot = new([], [], [], []);
    /// <summary>
    /// Written only by LoadCompanyCoreAsync. The SelectedCompany setter starts an asynchronous
    /// switch instead of assigning this field directly.
    /// </summary>
    private CompanyInfo? selectedCompany;
    private bool busy;
    private string message = "Lokale Datenbank wird geöffnet …";
    private string error = "";
    private int selectedTab;
    private bool initialized;
    /// <summary>
    /// One-way switch. Once EnterRecoveryMode sets it, IsReady stays false and no command or tab
    /// change runs again.
    /// </summary>
    private bool recoveryRequired;
    /// <summary>
    /// Set when ConfigureHelp receives workspace preferences. It stops InitializeAsync from forcing
    /// tab 1 when no company exists, so the configured startup tab is kept.
    /// </summary>
    private bool hasNavigationPreferences;
    private string companyName = "";
    private string accountNumber = "";
    private string accountName = "";
    private string accountFilter = "";
    private Account? selectedAccount;
    private AccountType accountType;
    private FiscalYear? selectedYear;
    private PeriodInfo? selectedPeriod;
    /// <summary>
    /// Defaults the new fiscal year to the first and last day of the current calendar year, in the
    /// dd.MM.yyyy form that IsDate and ParseDate accept.
    /// </summary>
    private string yearStart = $"01.01.{DateTime.Today.Year}";
    private string yearEnd = $"31.12.{DateTime.Today.Year}";
    private string periodStart = "";
    private string periodEnd = "";
    /// <summary>
    /// Starts as today's date. ResetDraft does not touch it, so the date survives posting and
    /// clearing a draft.
    /// </summary>
    private string bookingDate = DateTime.Today.ToString("dd.MM.yyyy");
    private string documentNumber = "";
    private string description = "";
    private string validation = "";
    /// <summary>
    /// Both totals are recomputed by UpdatePreview from the parsable line amounts; Difference is
    /// derived from them.
    /// </summary>
    private decimal totalDebit;
    private decimal totalCredit;
    private BookingLineViewModel? selectedLine;
    private string journalFilter = "";
    private string filterFrom = "";
    private string filterTo = "";
    private string journalFilterError = "";
    private JournalInfo? selectedJournal;
    /// <summary>
    /// Reversal inputs used by ReverseCommand. Only ReversalDocument is cleared after a successful
    /// reversal and on a company switch.
    /// </summary>
    private string reversalDate = DateTime.Today.ToString("dd.MM.yyyy");
    private string reversalDocument = "";

    public BusinessViewModel Business { get; }

    /// <summary>
    /// Swaps indices 19 and 20 in both directions and passes all other indices through. Because the
    /// mapping is its own inverse, get and set agree: visual 19 becomes SelectedTab 20, which loads
    /// Business data, and SelectedTab 19 shows as visual 20.
    /// </summary>
    public int VisualSelectedTab
    {
        get => SelectedTab switch { 20 => 19, 19 => 20, var value => value };
        set => SelectedTab = value switch { 20 => 19, 19 => 20, var tab => tab };
    }

    /// <summary>
    /// Gives the business service to Dunning, Business and the cross-tab transfer callbacks. It is
    /// meant to run once after construction; until then, these callbacks are not set by this class.
    /// </summary>
    public void ConfigureBusiness(BusinessService service, PartnerService? partners = null)
    {
        companyBusiness = service;
        // Each lookup loads the company's business data again and takes the profile valid on the
        // requested date.
        Dunning.ConfigureCompanyProfiles(async (company, date) => (await service.LoadAsync(company)).ProfileOn(date));
        Business.Configure(service);
        if (partners is not null) Business.ConfigurePartners(partners);
        // Switches to the tab whose navigation id matches. Single throws unless exactly one tab
        // has that id. Only the five listed ids also load their view; any other id just switches
        // the tab.
        Business.ConfigureAssistance(async id =>
        {
            SelectedTab = Navigation.Tabs.Single(x => x.Id == id).Index;
            switch (id)
            {
                case "configuration": await Configuration.EnsureLoadedAsync(); break;
                case "banking": await Banking.EnsureLoadedAsync(); break;
                case "invoices": await Invoices.EnsureLoadedAsync(); break;
                case "assets": await Assets.EnsureLoadedAsync(); break;
                case "documents": await Documents.LoadAsync(); break;
            }
        });
        // After an imported e-invoice is loaded into Business, the view switches to tab 20, where
        // the business data is shown.
        EInvoices.ConfigureTransfer(async detail =>
        {
            await Business.LoadImportedAsync(detail);
            SelectedTab = 20;
        });
        // When Business rejects the receipt, false is returned and the current tab stays as it is.
        Documents.ConfigureReceiptTransfer(async receipt =>
        {
            if (!await Business.LoadReceiptAsync(receipt)) return false;
            SelectedTab = 20;
            return true;
        });
        // Documents reads the current receipt draft through the first delegate. The second opens a
        // saved receipt by id and switches tabs only when opening succeeds.
        Documents.ConfigureSavedReceiptDrafts(() => Business.CurrentReceiptDraft, async id =>
        {
            if (!await Business.OpenReceiptDocumentAsync(id)) return false;
            SelectedTab = 20;
            return true;
        });
        // No company yields an empty profile list. Otherwise the company's business data is loaded
        // and the latest CsvProfile records stored under the "csv-profile" key are returned.
        Banking.ConfigureProfiles(async () => selectedCompany is null
            ? []
            : (await service.LoadAsync(selectedCompany.Id)).Latest<RenmeVik.Domain.Business.CsvProfile>("csv-profile"));
    }

    private readonly BookingService bookings;

    /// <summary>
    /// Lets Business read the current booking draft as a command. It returns null when no company
    /// is selected or UpdatePreview has left a validation message. An empty Validation means
    /// TryBuildCommand succeeded, so every line has an account and parsable amounts here.
    /// </summary>
    private CreateBookingCommand? ReadBusinessBookingDraft()
    {
        if (selectedCompany is null || Validation.Length > 0) return null;
        var lines = Lines.Select(x => new RenmeVik.Domain.Bookings.JournalLine(
            x.SelectedAccount!.Account.Id,
            BookingLineViewModel.TryMoney(x.Debit, out var debit) ? debit : 0m,
            BookingLineViewModel.TryMoney(x.Credit, out var credit) ? credit : 0m)).ToArray();
        // The date is parsed with the German culture and the same dd.MM.yyyy pattern the draft
        // validation checked.
        return new CreateBookingCommand(selectedCompany.Id,
            DateOnly.ParseExact(BookingDate, "dd.MM.yyyy",
                System.Globalization.CultureInfo.GetCultureInfo("de-DE"),
                System.Globalization.DateTimeStyles.None),
            DocumentNumber, Description, lines);
    }

    /// <summary>
    /// Called by Business after its own actions. It reloads the core snapshot only while the
    /// booking draft and the listed children hold no unsaved input.
    /// </summary>
    private async Task RefreshAfterBusinessAsync()
    {
        if (!HasDraft && !Partners.HasChanges && !Configuration.HasChanges
            && !Invoices.HasChanges && !Banking.HasChanges && !EInvoices.HasChanges
            && !Vat.HasChanges && !Assets.HasChanges && !Dunning.HasChanges)
            await RefreshCoreAsync();
    }

    /// <summary>
    /// Builds every child view model from the optional services and dialogs. A null service is
    /// passed through to its child unchanged. The Configure* methods add business, help, exports,
    /// key catalog and invoice documents later.
    /// </summary>
    public MainWindowViewModel(WorkspaceService workspace, BookingService bookings,
        IUserInteraction interaction, Func<Task> initialize, string databasePath,
        TrialBalanceService reports,
        FinancialStatementsService statements,
        ILocalLedgerSession? dataSession = null, IDataFileDialogs? fileDialogs = null,
        Func<Task>? switchFile = null,
        DocumentService? documents = null, IDocumentDialogs? documentDialogs = null,
        PartnerService? partners = null, ConfigurationService? configuration = null,
        IConfigurationDialogs? configurationDialogs = null, InvoiceService? invoices = null,
        DatevService? datev = null, IDatevDialogs? datevDialogs = null,
        EInvoiceService? eInvoices = null, IEInvoiceDialogs? eInvoiceDialogs = null,
        BankService? banking = null, IBankDialogs? bankDialogs = null,
        VatService? vat = null, IVatDialogs? vatDialogs = null,
        ElsterService? elster = null, IElsterDialogs? elsterDialogs = null,
        AssetService? assets = null, IAssetDialogs? assetDialogs = null,
        DunningService? dunning = null, IDunningDialogs? dunningDialogs = null)
    {
        this.workspace = workspace;
        this.bookings = bookings;
        this.interaction = interaction;
        this.initialize = initialize;
        // Business starts without a service; ConfigureBusiness supplies it later. It reads the
        // draft through ReadBusinessBookingDraft and refreshes through RefreshAfterBusinessAsync.
        Business = new BusinessViewModel(null, interaction,
            (action, success) => RunAsync(action, success), () => IsReady,
            ReadBusinessBookingDraft, RefreshAfterBusinessAsync);
        DatabasePath = databasePath;
        Balances = new(reports, (action, success) => RunAsync(action, success), () => IsReady);
        Statements = new(statements, (action, success) => RunAsync(action, success), () => IsReady);
        DataFiles = new(dataSession, fileDialogs, interaction, (action, success) => RunAsync(action, success), () => IsReady);
        // BookingDocuments can ask the main view to select a journal entry by id through
        // SelectJournalDocumentTarget.
        BookingDocuments = new(documents, documentDialogs,
            (action, success) => RunAsync(action, success), () => IsReady,
            SelectJournalDocumentTarget);
        // HasDraft counts a selected draft document as content, so a change there is forwarded as
        // a HasDraft change, which also refreshes all commands.
        BookingDocuments.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BookingDocumentsViewModel.SelectedDraftDocument)) Changed(nameof(HasDraft));
        };
        // Documents receives BookingDocuments.LoadAsync so it can reload the booking-document list
        // after its own changes.
        Documents = new(documents, documentDialogs, interaction,
            (action, success) => RunAsync(action, success), () => IsReady, BookingDocuments.LoadAsync);
        // Lets Documents open a document in the booking draft or jump to the booking linked to a
        // document.
        Documents.ConfigureNavigation(UseDocumentForBookingAsync, ShowLinkedBookingAsync);
        // Partners and Configuration receive RefreshCoreAsync so that their saves reload the
        // accounts, years and journal shown here.
        Partners = new(partners, interaction,
            (action, success) => RunAsync(action, success), () => IsReady, RefreshCoreAsync);
        Configuration = new(configuration, configurationDialogs, interaction,
            (action, success) => RunAsync(action, success), () => IsReady, RefreshCoreAsync);
        Invoices = new(invoices, interaction,
            (action, success) => RunAsync(action, success), () => IsReady);
        Datev = new(datev, datevDialogs, interaction,
            (action, success) => RunAsync(action, success), () => IsReady);
        EInvoices = new(eInvoices, eInvoiceDialogs, interaction,
            (action, success) => RunAsync(action, success), () => IsReady);
        // Banking is disabled while Invoices holds unsaved changes. Its callback reloads invoices
        // without awaiting the result.
        Banking = new(banking, bankDialogs, interaction,
            (action, success) => RunAsync(action, success), () => IsReady && !Invoices.HasChanges,
            () => _ = Invoices.LoadAsync());
        Vat = new(vat, vatDialogs, interaction,
            (action, success) => RunAsync(action, success), () => IsReady);
        Elster = new(elster, elsterDialogs, interaction,
            (action, success) => RunAsync(action, success), () => IsReady);
        Assets = new(assets, assetDialogs, interaction,
            (action, success) => RunAsync(action, success), () => IsReady,
            TransferAssetDraftAsync);
        Dunning = new(dunning, dunningDialogs, interaction,
            (action, success) => RunAsync(action, success), () => IsReady);
        // Navigation without preferences. ConfigureHelp may replace it with one built from
        // workspace preferences.
        Navigation = new(null, () => SelectedTab, value => SelectedTab = value, () => IsReady);
        // Provisional settings view without a software service. ConfigureHelp rebuilds it.
        SettingsHelp = new(null, null, (action, success) => RunAsync(action, success), () => IsReady, null,
            Navigation);
        SettingsHelp.ConfigureDataFiles(DataFiles);
        // Switching files runs outside RunAsync, so IsBusy is not set during the switch; failures
        // are handled here directly. The predicate keeps the command disabled when no switch
        // delegate was given, which makes the null-forgiving call safe.
        SwitchFileCommand = Command(async () =>
        {
            if (HasUnsavedInputs && !interaction.Confirm("Beim Dateiwechsel werden ungespeicherte Eingaben nach erfolgreichem Öffnen der anderen Datei verworfen. Fortfahren?" + BatchDiscardNote)) return;
            try { await switchFile!(); }
            catch (Exception ex) when (UnexpectedFailureHandler.CanHandle(ex)) { if (!interaction.HandleUnexpectedFailure(ex)) Error = interaction.DescribeError(ex); }
        }, () => switchFile is not null);
        // Command adds IsReady to every predicate below, so each command is also disabled while
        // busy or in recovery mode.
        CreateCompanyCommand = Command(CreateCompanyAsync, () => !string.IsNullOrWhiteSpace(CompanyName));
        AddAccountCommand = Command(AddAccountAsync, () => HasCompany && !string.IsNullOrWhiteSpace(AccountNumber) && !string.IsNullOrWhiteSpace(AccountName));
        ToggleAccountCommand = Command(ToggleAccountAsync, () => SelectedAccount is not null);
        AddYearCommand = Command(AddYearAsync, () => HasCompany && IsDate(YearStart) && IsDate(YearEnd));
        AddPeriodCommand = Command(AddPeriodAsync, () => SelectedYear is { IsClosed: false } && IsDate(PeriodStart) && IsDate(PeriodEnd));
        ToggleYearCommand = Command(ToggleYearAsync, () => SelectedYear is not null);
        TogglePeriodCommand = Command(TogglePeriodAsync, () => SelectedPeriod is not null);
        AddLineCommand = Command(() => { AddLine(); return Task.CompletedTask; }, () => HasCompany);
        // A draft always keeps at least two lines, so removal is allowed only from three lines
        // upward.
        RemoveLineCommand = Command(() => { RemoveLine(); return Task.CompletedTask; }, () => SelectedLine is not null && Lines.Count > 2);
        // An empty draft is cleared without asking; a draft with content needs confirmation.
        ClearDraftCommand = Command(() => { if (!HasDraft || interaction.Confirm("Den ungespeicherten Buchungsentwurf verwerfen?")) ResetDraft(); return Task.CompletedTask; });
        // Posting needs an empty Validation, which UpdatePreview keeps current after every input
        // change.
        PostCommand = Command(PostAsync, () => HasCompany && Validation.Length == 0);
        // The selected entry must allow reversal, the date must be valid, and the trimmed document
        // number must hold 1 to 100 characters.
        ReverseCommand = Command(ReverseAsync, () => SelectedJournal is { CanReverse: true }
            && IsDate(ReversalDate) && !string.IsNullOrWhiteSpace(ReversalDocument)
            && ReversalDocument.Trim().Length <= 100);
        RefreshCommand = Command(async () =>
        {
            // Each ConfirmDiscard asks about its own unsaved input. The chain stops at the first
            // refusal, so nothing is reloaded unless every child agrees.
            if (!Business.ConfirmDiscard() || !Partners.ConfirmDiscard() || !Configuration.ConfirmDiscard()
                || !Invoices.ConfirmDiscard() || !Datev.ConfirmDiscard() || !EInvoices.ConfirmDiscard()
                || !Banking.ConfirmDiscard() || !Vat.ConfirmDiscard() || !Elster.ConfirmDiscard()
                || !Assets.ConfirmDiscard() || !Dunning.ConfirmDiscard()) return;
            await RunAsync(async () =>
            {
                // Unsaved invoice document output is discarded before the reload, since invoices
                // are reloaded below.
                Invoices.DocumentOutput?.DiscardInputs();
                // The core snapshot is reloaded first, so every child then reloads against the
                // refreshed company list and selection.
                await RefreshCoreAsync();
                await Partners.LoadAsync();
                await Configuration.LoadAsync();
                await Invoices.LoadAsync();
                await Datev.LoadAsync();
                await EInvoices.LoadAsync();
                await Banking.LoadAsync();
                await Vat.LoadAsync();
                await Elster.LoadAsync();
                await Assets.LoadAsync();
                await Dunning.LoadAsync();
                await Business.LoadAsync();
            }, "Ansicht aktualisiert.");
        });
        // Creates the two empty starting lines. This must run after BookingDocuments exists,
        // because ResetDraft clears its selected draft document.
        ResetDraft();
    }

    /// <summary>
    /// Creates the invoice document output and attaches it to Invoices. Its profile lookup returns
    /// null until ConfigureBusiness has stored a business service.
    /// </summary>
    public void ConfigureInvoiceDocuments(InvoiceDocumentService service,
        IDocumentTemplates templates, IInvoiceDocumentDialogs dialogs,
        InvoiceSenderIdentityService? identityService = null,
        ZugferdInvoiceService? zugferd = null)
    {
        var output = new InvoiceDocumentViewModel(service, templates, dialogs, interaction,
            (action, success) => RunAsync(action, success), () => IsReady, identityService);
        output.ConfigureCompanyProfiles(async (company, date) => companyBusiness is null
            ? null : (await companyBusiness.LoadAsync(company)).ProfileOn(date));
        if (zugferd is not null) output.ConfigureZugferd(zugferd);
        Invoices.ConfigureDocumentOutput(output);
    }

    /// <summary>
    /// Combines IsReady with the optional predicate and registers the command so that Changed
    /// refreshes it.
    /// </summary>
    private UiCommand Command(Func<Task> action, Func<bool>? predicate = null)
    {
        var command = new UiCommand(action, () => IsReady && (predicate?.Invoke() ?? true));
        commands.Add(command);
        return command;
    }

    public UiCommand CreateCompanyCommand { get; }
    public UiCommand AddAccountCommand { get; }
    public UiCommand ToggleAccountCommand { get; }
    public UiCommand AddYearCommand { get; }
    public UiCommand AddPeriodCommand { get; }
    public UiCommand ToggleYearCommand { get; }
    public UiCommand TogglePeriodCommand { get; }
    public UiCommand AddLineCommand { get; }
    public UiCommand RemoveLineCommand { get; }
    public UiCommand ClearDraftCommand { get; }
    public UiCommand PostCommand { get; }
    public UiCommand ReverseCommand { get; }
    public UiCommand RefreshCommand { get; }
    public UiCommand SwitchFileCommand { get; }
    public string DatabasePath { get; }

    /// <summary>
    /// Setting IsBusy also raises IsReady, and through Changed refreshes all commands.
    /// </summary>
    public bool IsBusy { get => busy; private set { if (Set(ref busy, value)) Changed(nameof(IsReady)); } }
    public bool IsReady => !IsBusy && !IsRecoveryRequired;
    public bool IsRecoveryRequired => recoveryRequired;

    /// <summary>
    /// Idempotent and permanent: later calls do nothing and no code resets the flag. The message
    /// tells the user that the application will be closed.
    /// </summary>
    public void EnterRecoveryMode()
    {
        if (recoveryRequired) return;
        recoveryRequired = true;
        Changed(nameof(IsRecoveryRequired));
        Changed(nameof(IsReady));
        Message = "Unerwarteter Fehler: Weitere Bedienaktionen sind gesperrt. GDesk wird kontrolliert geschlossen.";
    }

    public bool HasCompany => selectedCompany is not null;

    public string Message { get => message; private set => Set(ref message, value); }
    public string Error { get => error; private set => Set(ref error, value); }
    /// <summary>
    /// The setter loads the content of the newly chosen tab. Tabs loaded through RunAsync are
    /// skipped while busy; tabs 5, 6 and 8 execute their child commands instead. All loads are
    /// started without awaiting, and RunAsync reports their errors.
    /// </summary>
    public int SelectedTab
    {
        get => selectedTab;
        set
        {
            // Rejected silently while in recovery mode, for indices outside 0 to 20, for index 16,
            // and for tabs that Navigation refuses to show. For example, 21 leaves the tab
            // unchanged.
            if (IsRecoveryRequired || value is < 0 or 16 or > 20 || !Navigation.EnsureVisible(value)) return;
            // Assigning the current tab again triggers no reload.
            if (!Set(ref selectedTab, value)) return;
            Changed(nameof(VisualSelectedTab));
            if (value == 20 && !IsBusy)
                _ = RunAsync(Business.EnsureLoadedAsync, "Faktura und Auswertungen geladen.");
            if (value == 5) Balances.GenerateCommand.Execute(null);
            if (value == 6) Statements.GenerateCommand.Execute(null);
            if (value == 8) Documents.LoadCommand.Execute(null);
            if (value == 9 && !IsBusy) _ = RunAsync(Partners.EnsureLoadedAsync, "Kunden/Lieferanten geladen.");
            if (value == 10 && !IsBusy) _ = RunAsync(Configuration.EnsureLoadedAsync, "Kontenplan und Steuergrundlagen geladen.");
            if (value == 11 && !IsBusy) _ = RunAsync(Invoices.EnsureLoadedAsync, "Rechnungen und offene Posten geladen.");
            if (value == 12 && !IsBusy) _ = RunAsync(Datev.EnsureLoadedAsync, "Lokale DATEV-Schnittstelle geladen.");
            if (value == 13 && !IsBusy) _ = RunAsync(EInvoices.EnsureLoadedAsync, "E-Rechnungsarchiv geladen.");
            if (value == 18 && !IsBusy) _ = RunAsync(Dunning.EnsureLoadedAsync, "Mahnstand geladen.");
            if (value == 17 && !IsBusy) _ = RunAsync(Assets.EnsureLoadedAsync, "Anlagen geladen.");
            // Tab 15 loads the VAT view and then the Elster view in one run under a single success
            // message.
            if (value == 15 && !IsBusy) _ = RunAsync(async () => { await Vat.EnsureLoadedAsync(); await Elster.EnsureLoadedAsync(); }, "UStVA-Vorbereitung geladen.");
            if (value == 14 && !IsBusy) _ = RunAsync(Banking.EnsureLoadedAsync, "Lokale Bankdaten geladen.");
        }
    }
    public TrialBalanceViewModel Balances { get; }
    public FinancialStatementsViewModel Statements { get; }
    public DataMaintenanceViewModel DataFiles { get; }
    public DocumentsViewModel Documents { get; }
    public BookingDocumentsViewModel BookingDocuments { get; }
    public PartnersViewModel Partners { get; }
    public ConfigurationViewModel Configuration { get; }
    public InvoicesViewModel Invoices { get; }
    public DatevViewModel Datev { get; }
    public EInvoicesViewModel EInvoices { get; }
    public BankingViewModel Banking { get; }
    public VatViewModel Vat { get; }
    public ElsterViewModel Elster { get; }
    public AssetsViewModel Assets { get; }
    public DunningViewModel Dunning { get; }
    /// <summary>
    /// Private setter because ConfigureHelp replaces the provisional instance.
    /// </summary>
    public SettingsHelpViewModel SettingsHelp { get; private set; }

    public TabNavigationViewModel Navigation { get; private set; }

    /// <summary>
    /// Optional preferences replace Navigation. The startup tab is written to the backing field,
    /// bypassing the SelectedTab setter, so no tab load or visibility check runs. It must run
    /// before InitializeAsync for hasNavigationPreferences to take effect.
    /// </summary>
    public void ConfigureHelp(SoftwareService service, IHelpActions actions,
        IThemePreference? appearance = null, IWorkspacePreferences? preferences = null,
        IProgramUpdateActions? programUpdate = null)
    {
        if (preferences is not null)
        {
            Navigation = new TabNavigationViewModel(preferences, () => SelectedTab, value => SelectedTab = value, () => IsReady);
            hasNavigationPreferences = true;
            selectedTab = Navigation.StartupTab.Index;
            Changed(nameof(Navigation));
            Changed(nameof(SelectedTab));
        }
        // The settings view is rebuilt so that it uses the current Navigation and the real
        // software service.
        SettingsHelp = new(service, actions, (action, success) => RunAsync(action, success), () => IsReady, appearance,
            Navigation, programUpdate);
        SettingsHelp.ConfigureDataFiles(DataFiles);
        // Single throws unless the settings view has exactly one section with the id "security".
        if (Navigation.StartsInSecurity) SettingsHelp.SelectedSection = SettingsHelp.Sections.Single(x => x.Id == "security");
        Changed(nameof(SettingsHelp));
    }

    /// <summary>
    /// Attaches the key catalog to the current SettingsHelp instance. Because ConfigureHelp
    /// replaces that instance, a catalog attached before ConfigureHelp stays with the discarded
    /// one.
    /// </summary>
    public void ConfigureKeyCatalog(KeyCatalogService service, IDataFileDialogs dialogs)
    {
        var catalog = new KeyCatalogViewModel(service, dialogs, interaction,
            (action, success) => RunAsync(action, success), () => IsReady, DataFiles.RefreshKeyState);
        SettingsHelp.ConfigureKeyCatalog(catalog);
        // A key store change reloads the catalog only when its load command is currently allowed.
        DataFiles.KeyStoreChanged = () =>
        {
            if (catalog.LoadCommand.CanExecute(null)) catalog.LoadCommand.Execute(null);
        };
    }
    public ReportExportViewModel? JournalExport { get; private set; }

    /// <summary>
    /// Creates the export view models. The journal export is enabled only with a company and a
    /// valid journal filter; the other exports only when their report has a result.
    /// </summary>
    public void ConfigureExports(IReportExportActions actions)
    {
        JournalExport = new ReportExportViewModel(CreateJournalExport,
            () => HasCompany && JournalFilterError.Length == 0, actions,
            (action, success) => RunAsync(action, success), () => IsReady);
        Balances.Export = new ReportExportViewModel(Balances.CreateExport,
            () => Balances.HasResult, actions, (action, success) => RunAsync(action, success),
            () => IsReady);
        Statements.Export = new ReportExportViewModel(Statements.CreateExport,
            () => Statements.HasResult, actions, (action, success) => RunAsync(action, success),
            () => IsReady);
        Invoices.Export = new ReportExportViewModel(Invoices.CreateExport,
            () => Invoices.RenderedDate.Length > 0, actions,
            (action, success) => RunAsync(action, success), () => IsReady);
        Changed(nameof(JournalExport));
    }

    /// <summary>
    /// Flattens the currently filtered journal to one row per booking line, repeating the booking
    /// columns on each row; three bookings with two lines each give six rows. It throws when no
    /// company is selected or the date filter is invalid.
    /// </summary>
    public ExportTable CreateJournalExport()
    {
        if (!HasCompany || JournalFilterError.Length > 0)
            throw new InvalidOperationException("Mandant und gültigen Journalfilter wählen.");
        return new ExportTable("Buchungsjournal", SelectedCompany!.Name,
            $"Von: {FilterFrom}; bis: {FilterTo}; Suche: {JournalFilter}. Leere Grenzen umfassen das gespeicherte Journal. {Journal.Count} Buchungen; eine Zeile je Position.",
            ["Buchungs-ID", "Datum", "Beleg", "Buchungstext", "Status", "Storno für ID",
                "Konto", "Kontobezeichnung", "Soll EUR", "Haben EUR"],
            Journal.SelectMany(x => x.Lines.Select(l => (IReadOnlyList<object?>)new object?[]
                {
                    x.Id.ToString(), x.BookingDate, x.DocumentNumber, x.Description, x.Status,
                    x.ReversesEntryId?.ToString(), l.AccountNumber, l.AccountName, l.Debit, l.Credit,
                })).ToArray());
    }

    public ObservableCollection<CompanyInfo> Companies { get; } = new();
    /// <summary>
    /// The setter does not store the value. It starts SelectCompanyAsync for a different id and
    /// ignores the result. When that switch is refused, SelectedCompany is raised again so the
    /// bound list returns to the company still loaded.
    /// </summary>
    public CompanyInfo? SelectedCompany { get => selectedCompany; set { if (value?.Id != selectedCompany?.Id) _ = SelectCompanyAsync(value); } }
    public ObservableCollection<Account> Accounts { get; } = new();
    public ObservableCollection<FiscalYear> Years { get; } = new();
    public ObservableCollection<PeriodInfo> Periods { get; } = new();
    public ObservableCollection<JournalInfo> Journal { get; } = new();
    public ObservableCollection<BookingLineViewModel> Lines { get; } = new();
    /// <summary>
    /// Lines of the selected journal entry, or an empty list when none is selected.
    /// </summary>
    public IReadOnlyList<JournalLineInfo> JournalLines => SelectedJournal?.Lines ?? [];
    public int AccountCount => snapshot.Accounts.Count;
    public int JournalCount => snapshot.Journal.Count;
    /// <summary>
    /// Counts only periods that are open themselves and belong to an open fiscal year.
    /// </summary>
    public int OpenPeriodCount => snapshot.Periods.Count(x => !x.IsClosed && !x.YearClosed);
    /// <summary>
    /// A draft counts as started when a draft document is selected, a document number or
    /// description is entered, or any line has content.
    /// </summary>
    public bool HasDraft => BookingDocuments.SelectedDraftDocument is not null
        || DocumentNumber.Length > 0 || Description.Length > 0 || Lines.Any(x => x.HasContent);
    public string AccountAction => SelectedAccount?.IsActive == true ? "Konto deaktivieren" : "Konto aktivieren";
    public string YearAction => SelectedYear?.IsClosed == true ? "Geschäftsjahr öffnen" : "Geschäftsjahr sperren";
    public string PeriodAction => SelectedPeriod?.IsClosed == true ? "Periode öffnen" : "Periode sperren";

    public IReadOnlyList<AccountTypeChoice> AccountTypes { get; } =
    [
        new AccountTypeChoice(AccountType.Asset, "Aktivkonto"),
        new AccountTypeChoice(AccountType.Liability, "Passivkonto"),
        new AccountTypeChoice(AccountType.Equity, "Eigenkapital"),
        new AccountTypeChoice(AccountType.Revenue, "Ertrag"),
        new AccountTypeChoice(AccountType.Expense, "Aufwand"),
    ];
    public string CompanyName { get => companyName; set => Set(ref companyName, value); }
    public string AccountNumber { get => accountNumber; set => Set(ref accountNumber, value); }
    public string AccountName { get => accountName; set => Set(ref accountName, value); }
    public AccountType AccountType { get => accountType; set => Set(ref accountType, value); }
    /// <summary>
    /// Each change refilters Accounts immediately.
    /// </summary>
    public string AccountFilter { get => accountFilter; set { if (Set(ref accountFilter, value)) FilterAccounts(); } }
    public Account? SelectedAccount { get => selectedAccount; set { if (Set(ref selectedAccount, value)) Changed(nameof(AccountAction)); } }
    public FiscalYear? SelectedYear { get => selectedYear; set { if (Set(ref selectedYear, value)) Changed(nameof(YearAction)); } }
    public PeriodInfo? SelectedPeriod { get => selectedPeriod; set { if (Set(ref selectedPeriod, value)) Changed(nameof(PeriodAction)); } }
    public string YearStart { get => yearStart; set => Set(ref yearStart, value); }
    public string YearEnd { get => yearEnd; set => Set(ref yearEnd, value); }
    public string PeriodStart { get => periodStart; set => Set(ref periodStart, value); }
    public string PeriodEnd { get => periodEnd; set => Set(ref periodEnd, value); }
    /// <summary>
    /// Every header change revalidates the draft through UpdatePreview, which keeps Validation and
    /// PostCommand current.
    /// </summary>
    public string BookingDate { get => bookingDate; set { if (Set(ref bookingDate, value)) UpdatePreview(); } }
    public string DocumentNumber { get => documentNumber; set { if (Set(ref documentNumber, value)) UpdatePreview(); } }
    public string Description { get => description; set { if (Set(ref description, value)) UpdatePreview(); } }
    public BookingLineViewModel? SelectedLine { get => selectedLine; set => Set(ref selectedLine, value); }
    public string Validation { get => validation; private set => Set(ref validation, value); }
    public decimal TotalDebit { get => totalDebit; private set => Set(ref totalDebit, value); }
    public decimal TotalCredit { get => totalCredit; private set => Set(ref totalCredit, value); }
    /// <summary>
    /// For example, 100,00 debit and 80,00 credit give a difference of 20.
    /// </summary>
    public decimal Difference => TotalDebit - TotalCredit;
    public string DraftStatus => Validation.Length > 0 ? Validation : "Buchung ist ausgeglichen und kann festgeschrieben werden.";
    /// <summary>
    /// Each of the three journal filter setters reruns FilterJournal.
    /// </summary>
    public string JournalFilter { get => journalFilter; set { if (Set(ref journalFilter, value)) FilterJournal(); } }
    public string FilterFrom { get => filterFrom; set { if (Set(ref filterFrom, value)) FilterJournal(); } }
    public string FilterTo { get => filterTo; set { if (Set(ref filterTo, value)) FilterJournal(); } }
    public string JournalFilterError { get => journalFilterError; private set => Set(ref journalFilterError, value); }
    /// <summary>
    /// A new selection is passed to BookingDocuments so it can show the entry's documents.
    /// JournalLines is raised because it is derived from the selection.
    /// </summary>
    public JournalInfo? SelectedJournal
    {
        get => selectedJournal;
        set
        {
            if (Set(ref selectedJournal, value))
            {
                BookingDocuments.SetJournal(value);
                Changed(nameof(JournalLines));
            }
        }
    }
    public string ReversalDate { get => reversalDate; set => Set(ref reversalDate, value); }
    public string ReversalDocument { get => reversalDocument; set => Set(ref reversalDocument, value); }

    /// <summary>
    /// Every notification refreshes all command states. Children are null-checked, so a
    /// notification raised before a child is assigned is tolerated.
    /// </summary>
    protected override void Changed(string name = "")
    {
        base.Changed(name);
        foreach (var command in commands) command.Refresh();
        Balances?.RefreshCommands();
        Statements?.RefreshCommands();
        DataFiles?.RefreshCommands();
        Documents?.RefreshCommands();
        BookingDocuments?.RefreshCommands();
        Partners?.RefreshCommands();
        Configuration?.RefreshCommands();
        Invoices?.RefreshCommands();
        Datev?.RefreshCommands();
        EInvoices?.RefreshCommands();
        Banking?.RefreshCommands();
        Vat?.RefreshCommands();
        Elster?.RefreshCommands();
        Assets?.RefreshCommands();
        Dunning?.RefreshCommands();
        Business?.RefreshCommands();
        SettingsHelp?.RefreshCommands();
        Navigation?.RefreshCommands();
        JournalExport?.Refresh();
    }

    /// <summary>
    /// Runs the initializer on the thread pool, then loads the company list and the first company.
    /// With no company and no navigation preferences, it opens tab 1. Setting initialized stops
    /// RefreshCoreAsync from running the initializer a second time.
    /// </summary>
    public Task InitializeAsync() => RunAsync(async () =>
    {
        await Task.Run(initialize);
        initialized = true;
        Replace(Companies, await Task.Run(() => workspace.GetCompaniesAsync()));
        if (Companies.Count > 0) await LoadCompanyCoreAsync(Companies[0]);
        else if (!hasNavigationPreferences) SelectedTab = 1;
    }, "Bereit. Mandant auswählen oder einen neuen Mandanten anlegen.");

    /// <summary>
    /// True when the booking draft, an unstored document batch or any child reports unsaved
    /// changes. File switching, company changes, company creation and closing all check this before
    /// discarding.
    /// </summary>
    private bool HasUnsavedInputs => Documents.HasUnstoredBatch
        || (Business?.HasChanges ?? false) || HasDraft
        || (Partners?.HasChanges ?? false)
        || (Configuration?.HasChanges ?? false)
        || (Invoices?.HasChanges ?? false)
        || (Datev?.HasChanges ?? false)
        || (EInvoices?.HasChanges ?? false) || (Banking?.HasChanges ?? false)
        || (Vat?.HasChanges ?? false)
        || (Elster?.HasChanges ?? false)
        || (Assets?.HasChanges ?? false)
        || (Dunning?.HasChanges ?? false);

    /// <summary>
    /// Appended to discard confirmations only when the document batch view has unconfirmed changes.
    /// </summary>
    private string BatchDiscardNote => Documents.HasUnstoredBatch
        ? " Nicht bestätigte Änderungen der Stapelansicht gehen verloren. Gespeicherter Prüfstand, Originale und gespeicherte Rechnungen bleiben erhalten."
        : "";

    /// <summary>
    /// Closing is refused while busy. In recovery mode it is always allowed; otherwise it needs
    /// confirmation only when inputs are unsaved.
    /// </summary>
    public bool TryClose()
        => !IsBusy && (IsRecoveryRequired || !HasUnsavedInputs
            || interaction.Confirm("Ungespeicherte Eingaben verwerfen und GDesk schließen?" + BatchDiscardNote));

    /// <summary>
    /// When not ready or when the user declines, no data changes and SelectedCompany is raised so
    /// the selection control shows the loaded company again. On success, the company is loaded and
    /// the booking draft is reset in one run.
    /// </summary>
    public async Task SelectCompanyAsync(CompanyInfo? company)
    {
        if (!IsReady)
        {
            Changed(nameof(SelectedCompany));
            return;
        }
        if (HasUnsavedInputs && !interaction.Confirm("Beim Mandantenwechsel werden ungespeicherte Eingaben verworfen. Fortfahren?" + BatchDiscardNote))
        {
            Changed(nameof(SelectedCompany));
            return;
        }
        await RunAsync(async () => { await LoadCompanyCoreAsync(company); ResetDraft(); }, "Mandant geladen.");
        Changed(nameof(SelectedCompany));
    }

    /// <summary>
    /// Loads the snapshot for the company, or uses an empty snapshot for null, and hands the
    /// company to every child. A reload of the same company keeps inputs and selections by id; a
    /// different company clears the account, period, filter and reversal inputs first.
    /// </summary>
    private async Task LoadCompanyCoreAsync(CompanyInfo? company)
    {
        var loaded = company is null
            ? new WorkspaceSnapshot([], [], [], [])
            : await Task.Run(() => workspace.LoadAsync(company.Id));
        if (selectedCompany?.Id != company?.Id)
        {
            AccountNumber = ""; AccountName = ""; AccountFilter = "";
            SelectedAccount = null; SelectedYear = null; SelectedPeriod = null;
            PeriodStart = ""; PeriodEnd = "";
            JournalFilter = ""; FilterFrom = ""; FilterTo = "";
            ReversalDocument = "";
        }
        // The field is set before the children receive the company and before the filters and
        // validation below, which read selectedCompany and snapshot.
        selectedCompany = company;
        Balances.SetCompany(company);
        Statements.SetCompany(company);
        snapshot = loaded;
        Documents.SetCompany(company, loaded.Journal);
        await BookingDocuments.SetCompanyAsync(company);
        Partners.SetCompany(company);
        Configuration.SetCompany(company);
        Invoices.SetCompany(company);
        Datev.SetCompany(company);
        EInvoices.SetCompany(company);
        Banking.SetCompany(company);
        Vat.SetCompany(company);
        Elster.SetCompany(company);
        Assets.SetCompany(company);
        Dunning.SetCompany(company);
        Business.SetCompany(company);
        Changed(nameof(SelectedCompany)); Changed(nameof(HasCompany));
        var yearId = SelectedYear?.Id;
        Replace(Years, loaded.Years);
        // The previous year stays selected when it still exists by id; otherwise the first year is
        // selected, or none when the list is empty.
        SelectedYear = Years.FirstOrDefault(x => x.Id == yearId) ?? Years.FirstOrDefault();
        var periodId = SelectedPeriod?.Id;
        Replace(Periods, loaded.Periods);
        // A previously selected period is kept by id. Unlike years, there is no fallback, so a
        // missing period leaves nothing selected.
        SelectedPeriod = Periods.FirstOrDefault(x => x.Id == periodId);
        FilterAccounts();
        FilterJournal();
        // Existing draft lines keep their input but may now choose only from the active accounts
        // of the new snapshot.
        var active = loaded.Accounts.Where(x => x.IsActive).Select(x => new AccountChoice(x)).ToArray();
        foreach (var line in Lines) line.SetAccounts(active);
        UpdatePreview();
        Changed(nameof(AccountCount)); Changed(nameof(JournalCount)); Changed(nameof(OpenPeriodCount));
        // Business reloads for any company unless it holds unsaved changes. The remaining reloads
        // cover only the tab currently shown and skip children with unsaved changes.
        if (company is not null && !Business.HasChanges) await Business.LoadAsync();
        if (SelectedTab == 5 && company is not null) await Balances.LoadAsync();
        if (SelectedTab == 6 && company is not null) await Statements.LoadAsync();
        if (SelectedTab == 8 && company is not null) await Documents.LoadAsync();
        if (SelectedTab == 9 && company is not null && !Partners.HasChanges) await Partners.LoadAsync();
        if (SelectedTab == 10 && company is not null && !Configuration.HasChanges) await Configuration.LoadAsync();
        if (SelectedTab == 11 && company is not null && !Invoices.HasChanges) await Invoices.LoadAsync();
        if (SelectedTab == 12 && company is not null && !Datev.HasChanges) await Datev.LoadAsync();
        if (SelectedTab == 13 && company is not null && !EInvoices.HasChanges) await EInvoices.LoadAsync();
        if (SelectedTab == 18 && company is not null && !Dunning.HasChanges) await Dunning.LoadAsync();
        if (SelectedTab == 17 && company is not null && !Assets.HasChanges) await Assets.LoadAsync();
        if (SelectedTab == 15 && company is not null && !Vat.HasChanges) await Vat.LoadAsync();
        if (SelectedTab == 15 && company is not null && !Elster.HasChanges) await Elster.LoadAsync();
        if (SelectedTab == 14 && company is not null && !Banking.HasChanges) await Banking.LoadAsync();
    }

    /// <summary>
    /// Runs the initializer if InitializeAsync has not yet done so, then rereads the company list.
    /// The current company is matched by id; if it no longer exists, the lookup yields null and the
    /// empty snapshot is loaded.
    /// </summary>
    private async Task RefreshCoreAsync()
    {
        if (!initialized)
        {
            await Task.Run(initialize);
            initialized = true;
        }
        var companies = await Task.Run(() => workspace.GetCompaniesAsync());
        var current = companies.FirstOrDefault(x => x.Id == selectedCompany?.Id);
        Replace(Companies, companies);
        await LoadCompanyCoreAsync(current);
    }

    /// <summary>
    /// Confirms discarding unsaved inputs, then creates the company, reloads the list, selects the
    /// new company and resets the draft in one run.
    /// </summary>
    private async Task CreateCompanyAsync()
    {
        if (HasUnsavedInputs && !interaction.Confirm("Beim Anlegen und Auswählen des neuen Mandanten werden ungespeicherte Eingaben verworfen. Fortfahren?" + BatchDiscardNote))
            return;
        await RunAsync(async () =>
        {
            // The name is captured on the calling thread before Task.Run, since the bound property
            // can change while the work runs.
            var name = CompanyName;
            var company = await Task.Run(() => workspace.CreateCompanyAsync(name));
            CompanyName = "";
            Replace(Companies, await Task.Run(() => workspace.GetCompaniesAsync()));
            await LoadCompanyCoreAsync(company);
            ResetDraft();
        }, "Mandant angelegt. Jetzt Geschäftsjahr, Periode und Konten anlegen.");
    }

    /// <summary>
    /// Inputs are copied to locals before Task.Run so the background call uses the values present
    /// when the command started.
    /// </summary>
    private Task AddAccountAsync() => RunAsync(async () =>
    {
        var company = selectedCompany!.Id; var number = AccountNumber; var name = AccountName; var type = AccountType;
        await Task.Run(() => workspace.AddAccountAsync(company, number, name, type));
        // ReloadAfterSaveAsync reports reload failures itself, so a failed refresh after a
        // successful save still ends with the success message plus an error text.
        AccountNumber = ""; AccountName = ""; await ReloadAfterSaveAsync();
    }, "Konto angelegt.");

    /// <summary>
    /// Saves the opposite of the account's current active flag.
    /// </summary>
    private Task ToggleAccountAsync() => RunAsync(async () =>
    {
        var account = SelectedAccount!; await Task.Run(() => workspace.SetAccountActiveAsync(selectedCompany!.Id, account.Id, !account.IsActive));
        await ReloadAfterSaveAsync();
    }, "Kontostatus gespeichert.");

    private Task AddYearAsync() => RunAsync(async () =>
    {
        var company = selectedCompany!.Id; var start = ParseDate(YearStart); var end = ParseDate(YearEnd);
        await Task.Run(() => workspace.AddFiscalYearAsync(company, start, end));
        await ReloadAfterSaveAsync();
    }, "Geschäftsjahr angelegt. Bitte eine Buchungsperiode innerhalb dieses Jahres anlegen.");

    private Task AddPeriodAsync() => RunAsync(async () =>
    {
        // The period is added to the selected year object; the command only enables this for an
        // open year.
        var year = SelectedYear!; var start = ParseDate(PeriodStart); var end = ParseDate(PeriodEnd);
        await Task.Run(() => workspace.AddPeriodAsync(year, start, end));
        PeriodStart = ""; PeriodEnd = ""; await ReloadAfterSaveAsync();
    }, "Buchungsperiode angelegt.");

    private Task ToggleYearAsync() => RunAsync(async () =>
    {
        // Saves the opposite of the year's current closed flag; TogglePeriodAsync works the same
        // way for periods.
        var year = SelectedYear!; await Task.Run(() => workspace.SetYearClosedAsync(selectedCompany!.Id, year.Id, !year.IsClosed));
        await ReloadAfterSaveAsync();
    }, "Geschäftsjahrstatus gespeichert.");

    private Task TogglePeriodAsync() => RunAsync(async () =>
    {
        var period = SelectedPeriod!; await Task.Run(() => workspace.SetPeriodClosedAsync(selectedCompany!.Id, period.Id, !period.IsClosed));
        await ReloadAfterSaveAsync();
    }, "Periodenstatus gespeichert.");

    /// <summary>
    /// Fills the booking draft from an asset proposal and switches to the booking tab. The company,
    /// the confirmation and both active accounts are checked before ResetDraft, so a failed check
    /// leaves the current draft untouched. Validation exceptions propagate to the caller.
    /// </summary>
    private Task<bool> TransferAssetDraftAsync(AssetProposal proposal)
    {
        if (selectedCompany?.Id != proposal.CompanyId)
            throw new RenmeVik.Domain.DomainValidationException(
                "Mandant des Anlagenvorschlags hat sich geändert.");
        if (HasDraft && !interaction.Confirm("Vorhandenen ungespeicherten Buchungsentwurf durch den Anlagenvorschlag ersetzen?"))
            return Task.FromResult(false);
        var debit = snapshot.Accounts.SingleOrDefault(x => x.Id == proposal.DebitAccountId && x.IsActive)
            ?? throw new RenmeVik.Domain.DomainValidationException(
                "Aktives Aufwandskonto fehlt. Hauptansicht aktualisieren.");
        var credit = snapshot.Accounts.SingleOrDefault(x => x.Id == proposal.CreditAccountId && x.IsActive)
            ?? throw new RenmeVik.Domain.DomainValidationException(
                "Aktives Anlagenkonto fehlt. Hauptansicht aktualisieren.");
        ResetDraft();
        BookingDate = proposal.Date.ToString("dd.MM.yyyy");
        DocumentNumber = proposal.DocumentNumber;
        Description = proposal.Description;
        // The first line debits the expense account and the second credits the asset account with
        // the same amount. Amounts use German formatting, so 1234.5 becomes "1234,50", which
        // TryMoney accepts without a thousands separator.
        Lines[0].SelectedAccount = new AccountChoice(debit);
        Lines[0].Debit = proposal.Amount.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
        Lines[1].SelectedAccount = new AccountChoice(credit);
        Lines[1].Credit = proposal.Amount.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
        SelectedTab = 3;
        return Task.FromResult(true);
    }

    /// <summary>
    /// Each line offers only active accounts and is subscribed to LineChanged, so every edit
    /// recalculates totals and validation.
    /// </summary>
    private void AddLine()
    {
        var line = new BookingLineViewModel();
        line.SetAccounts(snapshot.Accounts.Where(x => x.IsActive).Select(x => new AccountChoice(x)).ToArray());
        line.PropertyChanged += LineChanged; Lines.Add(line); UpdatePreview();
    }

    private void LineChanged(object? sender, PropertyChangedEventArgs e) => UpdatePreview();

    /// <summary>
    /// The handler is detached before removal. The guard repeats the command predicate, so at least
    /// two lines remain.
    /// </summary>
    private void RemoveLine()
    {
        if (SelectedLine is null || Lines.Count <= 2) return;
        var line = SelectedLine; line.PropertyChanged -= LineChanged; Lines.Remove(line); SelectedLine = null; UpdatePreview();
    }

    /// <summary>
    /// Detaches all line handlers, clears the draft document, number, description and lines, and
    /// starts over with two empty lines. The booking date is kept.
    /// </summary>
    private void ResetDraft()
    {
        BookingDocuments.SelectedDraftDocument = null;
        foreach (var line in Lines) line.PropertyChanged -= LineChanged;
        Lines.Clear(); SelectedLine = null; DocumentNumber = ""; Description = "";
        AddLine(); AddLine(); UpdatePreview();
    }

    /// <summary>
    /// Builds the posting command from the draft and reports the first problem found. The checks
    /// run in this order: company, date, then each line's account and amounts, then ValidateDraft
    /// against the snapshot. An empty problem string means success. The selected draft document id
    /// travels with the command.
    /// </summary>
    private bool TryBuildCommand(out CreateBookingCommand? command, out string problem)
    {
        command = null;
        problem = "Bitte zuerst einen Mandanten auswählen.";
        if (!HasCompany) return false;
        if (!IsDate(BookingDate)) { problem = "Buchungsdatum bitte als TT.MM.JJJJ eingeben."; return false; }
        try
        {
            var lines = new List<RenmeVik.Domain.Bookings.JournalLine>();
            foreach (var line in Lines)
            {
                if (line.SelectedAccount is null) { problem = "In jeder Zeile ein aktives Konto auswählen."; return false; }
                if (!BookingLineViewModel.TryMoney(line.Debit, out var debit)
                    || !BookingLineViewModel.TryMoney(line.Credit, out var credit))
                {
                    problem = "Beträge mit Komma und höchstens zwei Nachkommastellen, ohne Tausendertrennzeichen eingeben.";
                    return false;
                }
                lines.Add(new(line.SelectedAccount.Account.Id, debit, credit));
            }
            command = new(selectedCompany!.Id, ParseDate(BookingDate), DocumentNumber, Description, lines,
                BookingDocuments.SelectedDraftDocument?.Id);
            // ValidateDraft returns an empty string for a valid draft; any other text becomes the
            // problem shown.
            problem = WorkspaceService.ValidateDraft(command, snapshot);
            return problem.Length == 0;
        }
        catch (RenmeVik.Domain.DomainValidationException ex) { problem = ex.Message; return false; }
    }

    /// <summary>
    /// Unparsable amounts count as zero in the totals, so the totals stay visible while validation
    /// reports the format problem.
    /// </summary>
    private void UpdatePreview()
    {
        TotalDebit = Lines.Sum(x => BookingLineViewModel.TryMoney(x.Debit, out var value) ? value : 0m);
        TotalCredit = Lines.Sum(x => BookingLineViewModel.TryMoney(x.Credit, out var value) ? value : 0m);
        Changed(nameof(Difference));
        // The command is built only to obtain the problem text; Validation and DraftStatus show
        // it.
        TryBuildCommand(out _, out var problem);
        Validation = problem; Changed(nameof(DraftStatus));
    }

    /// <summary>
    /// The command is rebuilt instead of trusting Validation. A failure sets Error without starting
    /// a run. After posting, the draft is reset, the view is reloaded and the new entry is selected
    /// when the current journal filter still shows it.
    /// </summary>
    private async Task PostAsync()
    {
        if (!TryBuildCommand(out var command, out var problem))
        {
            Error = problem;
            return;
        }
        await RunAsync(async () =>
        {
            var posted = await Task.Run(() => bookings.PostAsync(command!));
            ResetDraft();
            await ReloadAfterSaveAsync();
            SelectedJournal = Journal.FirstOrDefault(x => x.Id == posted.Id);
        }, "Buchung festgeschrieben und lokal gespeichert.");
    }

    /// <summary>
    /// Selects a stored document as the draft document and opens the booking tab while keeping
    /// existing lines. If the booking tab cannot be shown, Navigation's status becomes the error.
    /// </summary>
    private Task UseDocumentForBookingAsync(Guid document)
    {
        if (!IsReady) return Task.CompletedTask;
        if (!Navigation.EnsureVisible(3)) { Error = Navigation.Status; return Task.CompletedTask; }
        return RunAsync(async () =>
        {
            await BookingDocuments.LoadAsync();
            // A document id that the current company does not have throws inside the run and is
            // reported as an error.
            BookingDocuments.SelectedDraftDocument = BookingDocuments.Documents
                .SingleOrDefault(x => x.Id == document)
                ?? throw new RenmeVik.Domain.DomainValidationException("Der Beleg fehlt beim ausgewählten Mandanten.");
            SelectedTab = 3;
        }, "Beleg für den Buchungsentwurf ausgewählt. Vorhandene Buchungseingaben bleiben erhalten.");
    }

    /// <summary>
    /// Only the currently filtered Journal is searched, so an entry hidden by the filter throws a
    /// validation exception.
    /// </summary>
    private void SelectJournalDocumentTarget(Guid id)
    {
        var journal = Journal.FirstOrDefault(x => x.Id == id)
            ?? throw new RenmeVik.Domain.DomainValidationException(
                "Buchung ist nicht im angezeigten Journal enthalten.");
        SelectedJournal = journal;
    }

    /// <summary>
    /// Clears all three journal filters, so each setter reruns FilterJournal, before selecting the
    /// entry. This way an entry hidden only by a filter can still be found.
    /// </summary>
    private Task ShowLinkedBookingAsync(Guid entry)
    {
        if (!IsReady) return Task.CompletedTask;
        if (!Navigation.EnsureVisible(4)) { Error = Navigation.Status; return Task.CompletedTask; }
        return RunAsync(() =>
        {
            JournalFilter = "";
            FilterFrom = "";
            FilterTo = "";
            SelectJournalDocumentTarget(entry);
            SelectedTab = 4;
            return Task.CompletedTask;
        }, "Zugeordnete Buchung im Journal ausgewählt; Journalfilter wurden geleert.");
    }

    /// <summary>
    /// The confirmation comes before the run so that a refusal changes nothing. A new reversing
    /// entry is posted and the original is left unchanged.
    /// </summary>
    private async Task ReverseAsync()
    {
        var entry = SelectedJournal!;
        var date = ParseDate(ReversalDate);
        var number = ReversalDocument.Trim();
        var confirmed = interaction.Confirm(
            $"Buchung {entry.DocumentNumber} vom {entry.BookingDate:dd.MM.yyyy} über {entry.Total:N2} EUR stornieren?\n\nEs wird eine neue Stornobuchung angelegt. Das Original bleibt erhalten.");
        if (!confirmed) return;
        await RunAsync(async () =>
        {
            await Task.Run(() => bookings.ReverseAsync(entry.Id, date, number));
            ReversalDocument = "";
            await ReloadAfterSaveAsync();
        }, "Stornobuchung festgeschrieben. Das Original ist unverändert erhalten.");
    }

    /// <summary>
    /// Reload failures after a successful save become an error text instead of failing the whole
    /// run, so the saved change is not reported as failed.
    /// </summary>
    private async Task ReloadAfterSaveAsync()
    {
        try { await RefreshCoreAsync(); }
        catch (Exception ex) when (UnexpectedFailureHandler.CanHandle(ex))
        {
            if (!interaction.HandleUnexpectedFailure(ex))
                Error = $"Der Vorgang wurde gespeichert, aber die Ansicht konnte nicht aktualisiert werden. {interaction.DescribeError(ex)}";
        }
    }

    public Task RunMaintenanceAsync(Func<Task> action, string success)
        => RunAsync(action, success);

    /// <summary>
    /// Returns without doing anything when not ready. A RunAsync started from inside a running
    /// action is therefore ignored, because IsBusy already makes IsReady false. Only exceptions
    /// that UnexpectedFailureHandler can handle are caught; the finally block always clears IsBusy.
    /// </summary>
    private async Task RunAsync(Func<Task> action, string success)
    {
        if (!IsReady) return;
        IsBusy = true; Error = ""; Message = "Vorgang läuft …";
        try { await action(); Message = success; }
        catch (Exception ex) when (UnexpectedFailureHandler.CanHandle(ex))
        {
            // When the interaction layer reports that it handled the failure, the view enters
            // permanent recovery mode; otherwise the error is shown and work can continue.
            if (interaction.HandleUnexpectedFailure(ex))
                EnterRecoveryMode();
            else
            {
                Error = interaction.DescribeError(ex); Message = "Vorgang nicht abgeschlossen.";
            }
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Keeps accounts whose number or name contains the filter, ignoring case under the current
    /// culture. An empty filter keeps every account. The previous selection is restored by id when
    /// it is still listed.
    /// </summary>
    private void FilterAccounts()
    {
        var id = SelectedAccount?.Id;
        Replace(Accounts, snapshot.Accounts.Where(x =>
            x.Number.Contains(AccountFilter, StringComparison.CurrentCultureIgnoreCase)
            || x.Name.Contains(AccountFilter, StringComparison.CurrentCultureIgnoreCase)));
        SelectedAccount = Accounts.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Blank bounds leave that side open. An unparsable bound, or a start after the end, clears the
    /// journal through InvalidFilter; equal bounds are allowed. The selection is kept by id when
    /// the entry remains in the result.
    /// </summary>
    private void FilterJournal()
    {
        var id = SelectedJournal?.Id;
        DateOnly? from = null; DateOnly? to = null;
        if (FilterFrom.Trim().Length > 0)
        {
            if (!IsDate(FilterFrom)) { InvalidFilter(); return; }
            from = ParseDate(FilterFrom);
        }
        if (FilterTo.Trim().Length > 0)
        {
            if (!IsDate(FilterTo)) { InvalidFilter(); return; }
            to = ParseDate(FilterTo);
        }
        if (from is not null && to is not null && from > to) { InvalidFilter(); return; }
        JournalFilterError = ""; JournalExport?.Refresh();
        Replace(Journal, JournalSearch.Apply(snapshot.Journal, JournalFilter, from, to));
        SelectedJournal = Journal.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// An invalid filter empties the list and the selection, and refreshes the export so it is
    /// disabled while JournalFilterError is set.
    /// </summary>
    private void InvalidFilter()
    {
        JournalFilterError = "Datumsfilter bitte als TT.MM.JJJJ eingeben; Von darf nicht nach Bis liegen.";
        Journal.Clear();
        SelectedJournal = null;
        JournalExport?.Refresh();
    }

    /// <summary>
    /// Clears and refills the collection in place, so bindings to the same collection instance stay
    /// valid.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> values)
    {
        target.Clear();
        foreach (var value in values) target.Add(value);
    }

    /// <summary>
    /// Accepts only the exact two-digit day and month pattern with a four-digit year after
    /// trimming, so a single-digit day or month is rejected. The default DateOnly value is rejected
    /// as well.
    /// </summary>
    private static bool IsDate(string value)
        => DateOnly.TryParseExact(value.Trim(), "dd.MM.yyyy", global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.None, out var date)
            && date != default;

    /// <summary>
    /// Throws FormatException on invalid input; callers check the value with IsDate or a command
    /// predicate first.
    /// </summary>
    private static DateOnly ParseDate(string value)
        => DateOnly.ParseExact(value.Trim(), "dd.MM.yyyy", global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.None);
}
