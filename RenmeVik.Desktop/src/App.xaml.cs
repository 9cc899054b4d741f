/*
 * Starts the desktop program: it installs process-wide failure handling, fixes German culture,
 * reads command-line options, requires consent to the legal texts, then opens a ledger file or
 * lets the user pick one. Each session, from startup or from a file switch, goes through
 * ChooseFile into ShowSessionAsync. That method builds every service over the session's database
 * and replaces the previous main window only once the new one has initialized. The shared flag
 * recoveryActive, set when the failure handler freezes the interface, stops further sessions from
 * being shown and suppresses the startup update check.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using RenmeVik.Application.DataFiles;
using RenmeVik.Desktop.Services;
using RenmeVik.Desktop.ViewModels;
using RenmeVik.Infrastructure.Assets;
using RenmeVik.Infrastructure.Banking;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Configuration;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Dunning;
using RenmeVik.Infrastructure.Datev;
using RenmeVik.Infrastructure.Documents;
using RenmeVik.Infrastructure.EInvoices;
using RenmeVik.Infrastructure.Elster;
using RenmeVik.Infrastructure.Invoices;
using RenmeVik.Infrastructure.Partners;
using RenmeVik.Infrastructure.Persistence;
using RenmeVik.Infrastructure.Reports;
using RenmeVik.Infrastructure.Software;
using RenmeVik.Infrastructure.Vat;
using RenmeVik.Application.Software;

namespace RenmeVik.Desktop;

public partial class App
{
    /// <summary>
    /// Assigned in OnStartup before the first ChooseFile call; ChooseFile passes it to the startup
    /// view model, so it must not run earlier.
    /// </summary>
    private LedgerFileManager files;
    private readonly DataFileDialogs dialogs = new();
    private readonly IUserInteraction interaction;
    /// <summary>
    /// Defaults to the Windows user name and can be replaced with --audit-actor; it is passed to
    /// every SQLite store that takes it, so it is fixed before any session is shown.
    /// </summary>
    private string actor = Environment.UserName;
    private SoftwareService? software;
    private IUpdateSource? updates;
    private IThemePreference? appearance;
    private IWorkspacePreferences? workspacePreferences;
    private IWindowPlacementPreference? windowPlacement;
    /// <summary>
    /// Stays empty until OnStartup has validated the folder; ShowSessionAsync builds the key, chart
    /// and template subfolders from it.
    /// </summary>
    private string preferencesDirectory = string.Empty;
    /// <summary>
    /// Makes the startup update check run once per process, not again after each file switch.
    /// </summary>
    private bool startupUpdateHandled;
    /// <summary>
    /// Set by the failure handler's first callback; once true, ShowSessionAsync disposes incoming
    /// sessions and OnStartup shuts down instead of showing a window.
    /// </summary>
    private bool recoveryActive;
    private LocalFailureDiagnostics? diagnostics;
    private UnexpectedFailureHandler? failureHandler;
    /// <summary>
    /// The last session handed to a main window; the failure handler reads its OpeningBackupPath,
    /// and OnExit disposes it.
    /// </summary>
    private ILocalLedgerSession? activeSession;
    /// <summary>
    /// Both template sources are created once in OnStartup and shared by every session window
    /// opened later.
    /// </summary>
    private Application.Documents.IDocumentTemplates? dunningTemplates;
    private Application.Documents.IDocumentTemplates? invoiceTemplates;

    public App()
    {
        // The callback takes an error for recovery only when it is not an expected storage error
        // and the failure handler can deal with it; then it starts recovery and returns true,
        // otherwise it returns false.
        interaction = new UserInteraction(LocalStorageErrors.Describe, error =>
        {
            if (LocalStorageErrors.IsExpected(error) || !UnexpectedFailureHandler.CanHandle(error)) return false;
            BeginRecovery(error, FailureOrigin.UserInterface);
            return true;
        });
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Installed first, so failures in the rest of startup already reach the handlers.
        InstallFailureHandling();
        base.OnStartup(e);
        // Keeps the process alive while the consent and startup dialogs close with no main window
        // yet; the mode becomes OnLastWindowClose after a main window is shown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var german = CultureInfo.GetCultureInfo("de-DE");
        CultureInfo.DefaultThreadCurrentCulture = german;
        CultureInfo.DefaultThreadCurrentUICulture = german;
        // WPF formats bindings with each element's Language, not the thread culture, so this
        // override makes numbers and dates in the interface follow de-DE as well.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(german.IetfLanguageTag)));

        try
        {
            // A marker file beside the executable blocks startup before any ledger file is
            // touched; the IOException is shown by the catch at the end of this method.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, ".renmevik-update-pending")))
                throw new IOException("Eine Programmaktualisierung ist noch nicht vollständig abgeschlossen. Es wird keine Buchhaltungsdatei geöffnet. GDesk schließen und Update-wiederherstellen.exe im Ordner RenmeVik-UpdateBackups neben dem Programmordner starten. Bei Bedarf das vollständige Setup ausdrücklich zur Reparatur verwenden.");
            string? requested = null;
            string? keyFile = null;
            string preferences = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RenmeVik");
            // A single argument without "--" is taken as the ledger path; otherwise arguments are
            // read as option-value pairs. Example: ["--database", "a.ledger", "--audit-actor",
            // "kasse"] sets requested and actor, while ["a.ledger", "b"] reaches the switch and
            // throws as an unknown option.
            for (int i = 0; i < e.Args.Length; i++)
            {
                if (e.Args.Length == 1 && !e.Args[i].StartsWith("--", StringComparison.Ordinal))
                {
                    requested = e.Args[i];
                    break;
                }
                // Every option needs a following value; this check keeps e.Args[++i] from reading
                // past the end, so a lone "--key-file" ends startup with the usage text.
                if (i + 1 >= e.Args.Length) throw new ArgumentException("Optionen: --database <lokale .ledger-Datei>, --key-file <.ledgerkey-Datei>, --audit-actor <Akteur>.");
                switch (e.Args[i])
                {
                    case "--database": requested = e.Args[++i]; break;
                    case "--key-file": keyFile = e.Args[++i]; break;
                    case "--audit-actor": actor = e.Args[++i]; break;
                    case "--preferences-directory": preferences = e.Args[++i]; break;
                    default: throw new ArgumentException("Unbekannte Startoption.");
                }
            }
            // Only a fully qualified local folder is accepted; UNC paths starting with two
            // backslashes are rejected.
            if (!Path.IsPathFullyQualified(preferences) || preferences.StartsWith(@"\\", StringComparison.Ordinal))
                throw new ArgumentException("Lokalen absoluten Einstellungsordner wählen.");
            preferencesDirectory = preferences;
            // The theme callback applies the chosen light or dark theme to this App's resources.
            appearance = new ThemeManager(preferences, dark => ThemeManager.Apply(this, dark));
            workspacePreferences = new LocalWorkspacePreferences(preferences);
            windowPlacement = new LocalWindowPlacementPreference(preferences);

            string legalDirectory = Path.Combine(AppContext.BaseDirectory, "Help", "legal");
            // The legal texts are read from Help\legal beside the executable; a missing file
            // throws and ends startup through the catch below.
            var documents = new LegalDocuments(
                "2026-10-31.3",
                File.ReadAllText(Path.Combine(legalDirectory, "nutzungsbedingungen.txt")),
                File.ReadAllText(Path.Combine(legalDirectory, "datenschutz.txt")));
            // The update signing key is an embedded resource; without it, startup stops before any
            // update source is built.
            using var keyResource = GetType().Assembly.GetManifestResourceStream("RenmeVik.UpdatePublicKey")
                ?? throw new InvalidDataException("Update-Vertrauensanker fehlt.");
            using var keyReader = new StreamReader(keyResource);
            string updateKey = await keyReader.ReadToEndAsync();
            updates = HttpUpdateSource.CreatePublic(updateKey);
            software = new SoftwareService(new LocalConsentStore(preferences), documents, updates);
            // Startup goes on only if the dialog returned true and the consent store confirms
            // acceptance again; in any other case the app exits with code 0.
            if (!await software.IsAcceptedAsync())
            {
                var consentModel = new ConsentViewModel(software);
                var consent = new ConsentWindow { DataContext = consentModel };
                consentModel.Accepted = () => consent.DialogResult = true;
                if (consent.ShowDialog() != true || !await software.IsAcceptedAsync())
                {
                    Shutdown();
                    return;
                }
            }
            // Created only after consent, so failures before this point are not written to the
            // diagnostics log.
            diagnostics = new LocalFailureDiagnostics(preferences);
            dunningTemplates = new LocalDocumentTemplates(
                preferences,
                Path.Combine(AppContext.BaseDirectory, "DocumentTemplates"),
                Application.Documents.DocumentTemplatePurpose.Dunning);
            invoiceTemplates = new LocalDocumentTemplates(
                preferences,
                Path.Combine(AppContext.BaseDirectory, "DocumentTemplates"),
                Application.Documents.DocumentTemplatePurpose.Invoice);

            // Keys live in a keys subfolder of the preferences; ShowSessionAsync opens the same
            // folder again for the key catalog.
            var keys = new WindowsKeyStore(Path.Combine(preferences, "keys"));
            files = new LedgerFileManager(keys);
            // A .db extension marks a legacy database. Example: with no arguments, no default file
            // and an existing legacy file, the legacy path is used and ChooseFile offers
            // conversion.
            string path = requested ?? LedgerFileManager.DefaultFilePath;
            bool legacy = Path.GetExtension(path).Equals(".db", StringComparison.OrdinalIgnoreCase);
            if (requested is null && !File.Exists(path) && File.Exists(LedgerFileManager.LegacyFilePath))
            {
                path = LedgerFileManager.LegacyFilePath;
                legacy = true;
            }

            ILocalLedgerSession? session = null;
            // The file is opened without the picker only when it is a non-legacy file that exists
            // and a key is available, either from --key-file or stored for that path; the open
            // runs on a worker thread.
            if (!legacy && File.Exists(path) && (keyFile is not null || keys.Contains(path)))
            {
                try
                {
                    session = await Task.Run(() => files.OpenAsync(
                        new LedgerOpenRequest(LedgerOpenMode.OpenExisting, path, keyFile ?? "")));
                }
                catch (Exception exception)
                {
                    // A failed direct open is reported as information only; the picker below then
                    // gets another chance at the same path.
                    MessageBox.Show(LocalStorageErrors.Describe(exception), "GDesk-Datei öffnen",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            session ??= ChooseFile(path, legacy, keyFile: keyFile);
            // A failure raised while the picker was open may have started recovery; any session
            // obtained then is disposed and the app exits.
            if (session is null || recoveryActive)
            {
                session?.Dispose();
                Shutdown();
                return;
            }
            await ShowSessionAsync(session, null);
        }
        catch (Exception exception)
        {
            // Option errors are shown with their own message, everything else through the storage
            // error description; exit code 1 marks a failed start.
            MessageBox.Show(exception is ArgumentException ? exception.Message : LocalStorageErrors.Describe(exception),
                "GDesk konnte nicht starten", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// The mode follows the path: legacy converts, an existing file opens, a missing one is
    /// created. Example: "C:\x\buch.db" gives target "C:\x\buch.ledger" with "C:\x\buch.db" as
    /// source. Callers treat a null result as no file chosen.
    /// </summary>
    private ILocalLedgerSession? ChooseFile(string path, bool legacy, string? keyFile = null, MainWindow? owner = null)
    {
        var mode = legacy ? LedgerOpenMode.ConvertLegacyDatabase
            : File.Exists(path) ? LedgerOpenMode.OpenExisting : LedgerOpenMode.CreateNew;
        var startup = new StartupViewModel(files, dialogs, interaction,
            legacy ? Path.ChangeExtension(path, ".ledger") : path,
            mode,
            legacy ? path : "",
            keyFile ?? "");
        var picker = new StartupWindow { DataContext = startup };
        if (owner is not null) picker.Owner = owner;
        // Completing the view model closes the modal picker with DialogResult true.
        startup.Completed = () => picker.DialogResult = true;
        picker.ShowDialog();
        return startup.OpenedSession;
    }

    /// <summary>
    /// Owns the given session: on any failure before the window takes it over, the session is
    /// disposed and the exception rethrown to the caller; afterwards the window's Closed event
    /// disposes it.
    /// </summary>
    private async Task ShowSessionAsync(ILocalLedgerSession session, MainWindow? previous)
    {
        if (recoveryActive)
        {
            session.Dispose();
            return;
        }
        try
        {
            // Requires the concrete LedgerFileSession; any other implementation throws
            // InvalidCastException, which the catch below turns into disposal and rethrow.
            var database = ((LedgerFileSession)session).Database;
            // Declared before the view model so the switch-file and dialog callbacks capture this
            // variable; it is assigned below, before the window is shown.
            MainWindow? window = null;
            // Each service gets its own store over the same database, and stores that take the
            // actor record it with their changes.
            var workspace = new RenmeVik.Application.Workspace.WorkspaceService(new SqliteWorkspaceStore(database));
            var postings = new RenmeVik.Application.Bookings.BookingService(
                new SqliteAccountCatalog(database), new SqliteBookingPeriodGate(database),
                new SqliteJournalStore(database, actor));
            var trialBalance = new RenmeVik.Application.Reports.TrialBalanceService(
                new SqliteTrialBalanceSource(database));
            var financialStatements = new RenmeVik.Application.Reports.FinancialStatementsService(
                new SqliteTrialBalanceSource(database));
            var documents = new RenmeVik.Application.Documents.DocumentService(
                new SqliteDocumentStore(database, actor), new LocalDocumentFiles());
            var documentDialogs = new DocumentDialogs();
            var partners = new RenmeVik.Application.Partners.PartnerService(
                new SqlitePartnerStore(database, actor));
            // Chart libraries are read from the Kontenrahmen, SKR03 and SKR04 subfolders of the
            // preferences directory.
            var configuration = new RenmeVik.Application.Configuration.ConfigurationService(
                new SqliteConfigurationStore(database, actor), new LocalConfigurationFiles(),
                new LocalChartLibrary(Path.Combine(preferencesDirectory, "Kontenrahmen")),
                new LocalSkr03Files(Path.Combine(preferencesDirectory, "SKR03"), new LocalEInvoiceEngine(), "SKR03"),
                new LocalSkr03Files(Path.Combine(preferencesDirectory, "SKR04"), new LocalEInvoiceEngine(), "SKR04"));
            var configurationDialogs = new ConfigurationDialogs();
            var invoices = new RenmeVik.Application.Invoices.InvoiceService(new SqliteInvoiceStore(database, actor));
            var datev = new RenmeVik.Application.Datev.DatevService(new SqliteDatevStore(database, actor), new LocalDatevFiles());
            var datevDialogs = new DatevDialogs();
            var eInvoiceStore = new SqliteEInvoiceStore(database, actor);
            var elsterInspector = new LocalEricPackageInspector();
            var model = new MainWindowViewModel(workspace, postings, interaction, () => Task.CompletedTask,
                session.FilePath, trialBalance, financialStatements, session, dialogs,
                switchFile: async () =>
                {
                    // The picker is owned by the current window, which is passed as previous so it
                    // is replaced only after the new session is fully shown.
                    var selected = ChooseFile(session.FilePath, false, owner: window);
                    if (selected is not null) await ShowSessionAsync(selected, window);
                },
                documents: documents, documentDialogs: documentDialogs, partners: partners,
                configuration: configuration, configurationDialogs: configurationDialogs, invoices: invoices,
                datev: datev, datevDialogs: datevDialogs,
                eInvoices: new RenmeVik.Application.EInvoices.EInvoiceService(eInvoiceStore,
                    new LocalEInvoiceProcessor(new LocalEInvoiceEngine()), new SqliteDocumentStore(database, actor), new LocalDocumentFiles()),
                eInvoiceDialogs: new EInvoiceDialogs(),
                banking: new RenmeVik.Application.Banking.BankService(
                    new SqliteBankStore(database, actor), new LocalBankParser(), new LocalBankFiles()),
                bankDialogs: new BankDialogs(),
                vat: new RenmeVik.Application.Vat.VatService(new SqliteVatStore(database, actor), new LocalVatFiles(), new LocalVatXmlFiles()),
                vatDialogs: new VatDialogs(),
                elster: new RenmeVik.Application.Elster.ElsterService(
                    new SqliteElsterStore(database, actor, elsterInspector), elsterInspector, new LocalElsterFiles()),
                elsterDialogs: new ElsterDialogs(),
                assets: new RenmeVik.Application.Assets.AssetService(new SqliteAssetStore(database, actor), new LocalAssetFiles()),
                assetDialogs: new AssetDialogs(),
                dunning: new RenmeVik.Application.Dunning.DunningService(new SqliteDunningStore(database, actor), new LocalDunningFiles(), new OfficeDocumentFiles()),
                dunningDialogs: new DunningDialogs());
            model.ConfigureBusiness(new RenmeVik.Application.Business.BusinessService(
                new SqliteBusinessStore(database, actor)),
                new RenmeVik.Application.Partners.PartnerService(new SqlitePartnerStore(database, actor)));
            // Receipt recognition gets its own DocumentService and store instance rather than the
            // one passed to the view model.
            model.Documents.ConfigureRecognition(new RenmeVik.Application.Documents.ReceiptRecognitionService(
                new RenmeVik.Application.Documents.DocumentService(new SqliteDocumentStore(database, actor), new LocalDocumentFiles()),
                new LocalReceiptTextEngine()));
            model.Documents.ConfigureBatchPersistence(new SqliteReceiptBatchStore(database, actor));
            window = new MainWindow
            {
                DataContext = model,
                Title = session.IsEncrypted ? "GDesk · verschlüsselte lokale Buchhaltung" : "GDesk · UNVERSCHLÜSSELTE lokale Buchhaltung",
            };
            if (windowPlacement is not null)
                WindowPlacementBehavior.Attach(window, windowPlacement, previous is null ? null : WindowPlacementBehavior.Capture(previous));
            // Reopening the consent window with true uses the same view model type for reviewing
            // the already accepted texts.
            model.ConfigureHelp(software!,
                new HelpActions(() => new ConsentWindow { DataContext = new ConsentViewModel(software!, true), Owner = window }.ShowDialog()),
                appearance!,
                workspacePreferences!,
                new ProgramUpdateActions(AppContext.BaseDirectory, preferencesDirectory, session,
                    () => MessageBox.Show(window,
                        "Jetzt eine vollständige Datensicherung mit dem bisherigen Dateischutz erstellen, GDesk schließen und das geprüfte Update installieren? Danach startet GDesk wieder. Daten, Schlüssel und Einstellungen bleiben erhalten. Ungespeicherte Eingaben vorher speichern oder das Verwerfen ausdrücklich bestätigen.",
                        "GDesk aktualisieren", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK
                        && model.TryClose(),
                    () =>
                    {
                        // Set before Close so the window lets its session close; the switch below
                        // uses the same order for the previous window.
                        window.AllowSessionClose = true;
                        window.Close();
                    }));
            model.ConfigureKeyCatalog(new RenmeVik.Application.DataFiles.KeyCatalogService(
                new LocalLedgerKeyCatalog(new WindowsKeyStore(Path.Combine(preferencesDirectory, "keys")),
                                          session.FilePath)), dialogs);
            // Cleanup runs as maintenance through the main view model, is offered only while the
            // model is ready, and needs one confirmation per backup entry.
            model.SettingsHelp.ConfigureBackupCleanup(new UpdateBackupCleanupViewModel(
                    new UpdateBackupCleanupService(new LocalUpdateBackupStore(AppContext.BaseDirectory, "0.5.8")),
                    (action, message) => model.RunMaintenanceAsync(action, message),
                    () => model.IsReady,
                    item => MessageBox.Show(window,
                        $"Diese abgeschlossene technische Updatesicherung endgültig entfernen?\n\n{item.Versions} · {item.Size}\n\nDie Wiederherstellung des alten Programmstands aus dieser Sicherung ist danach nicht mehr möglich. Buchhaltungsdateien, Datensicherungen, Schlüssel, Einstellungen und eigene Vorlagen werden nicht bereinigt.",
                        "Alte Updatesicherung bereinigen", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK));
            model.ConfigureExports(new ReportExportActions(new LocalTableExportFiles()));
            // Both template sources are set together in OnStartup, so invoiceTemplates is non-null
            // whenever dunningTemplates is.
            if (dunningTemplates is not null)
            {
                model.SettingsHelp.ConfigureDocumentTemplates(
                    new DocumentTemplatesViewModel(dunningTemplates, new DocumentTemplateDialogs(), () => model.IsReady, "Mahnungen"),
                    new DocumentTemplatesViewModel(invoiceTemplates!, new DocumentTemplateDialogs(), () => model.IsReady, "Rechnungen"));
                model.Dunning.ConfigureDocumentTemplates(dunningTemplates);
                model.ConfigureInvoiceDocuments(
                    new RenmeVik.Application.Invoices.InvoiceDocumentService(
                        new RenmeVik.Application.Invoices.InvoiceService(new SqliteInvoiceStore(database, actor)),
                        new OfficeDocumentFiles()),
                    invoiceTemplates!,
                    new InvoiceDocumentDialogs(),
                    new RenmeVik.Application.Documents.InvoiceSenderIdentityService(new SqliteInvoiceSenderIdentityStore(database, actor)),
                    new RenmeVik.Application.Invoices.ZugferdInvoiceService(
                        new RenmeVik.Application.Invoices.InvoiceService(new SqliteInvoiceStore(database, actor)),
                        new LocalZugferdInvoiceFiles()));
            }
            // Closing the window, including when a file switch replaces it, disposes this session.
            window.Closed += (_, _) => session.Dispose();
            MainWindow = window;
            activeSession = session;
            window.Show();
            // The view model loads its data after the window is visible; only after that does the
            // previous window close, so a failure here leaves the old session open.
            await model.InitializeAsync();
            previous?.AllowSessionClose = true;
            previous?.Close();
            // From now on, closing the last window ends the process.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            // recoveryActive is checked so a frozen interface does not start the update check.
            if (!startupUpdateHandled && !recoveryActive)
            {
                startupUpdateHandled = true;
                await model.SettingsHelp.CheckAtStartupAsync();
            }
        }
        catch
        {
            // Disposed here because no window owns the session yet; OnStartup shows the rethrown
            // error as a start failure.
            session.Dispose();
            throw;
        }
    }

    private void InstallFailureHandling()
    {
        // The handler gets callbacks to freeze the interface, show the final message, wait for
        // busy work and shut down, write diagnostics, and report the current session's opening
        // backup path.
        failureHandler = new UnexpectedFailureHandler(
            () =>
            {
                // Raising the flag first keeps ShowSessionAsync from opening new windows; each
                // open window is then disabled and main view models enter recovery mode with their
                // settings dialog cancelled.
                recoveryActive = true;
                foreach (Window openWindow in Windows)
                {
                    openWindow.IsEnabled = false;
                    if (openWindow.DataContext is MainWindowViewModel workspace)
                    {
                        workspace.EnterRecoveryMode();
                        workspace.SettingsHelp.CancelCommand.Execute(null);
                    }
                }
            },
            message => MessageBox.Show(message, "GDesk – Sitzung wird beendet",
                MessageBoxButton.OK, MessageBoxImage.Error),
            async () =>
            {
                // Polls every 100 ms until no main or startup view model reports IsBusy, so
                // running work can end before the exit with code 1.
                while (Windows.Cast<Window>().Any(w => w.DataContext is MainWindowViewModel { IsBusy: true }
                    || w.DataContext is StartupViewModel { IsBusy: true }))
                {
                    await Task.Delay(100);
                }
                Shutdown(1);
            },
            (error, origin) => diagnostics?.TryWrite(error, origin),
            () => activeSession?.OpeningBackupPath);
        // The three subscriptions are removed again in OnExit.
        DispatcherUnhandledException += OnDispatcherFailure;
        TaskScheduler.UnobservedTaskException += OnUnobservedFailure;
        AppDomain.CurrentDomain.UnhandledException += OnRuntimeFailure;
    }

    private void OnDispatcherFailure(
        object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Only failures the handler accepts are marked handled; others stay unhandled and WPF's
        // default behaviour applies.
        if (!UnexpectedFailureHandler.CanHandle(e.Exception))
        {
            return;
        }
        e.Handled = true;
        BeginRecovery(e.Exception, FailureOrigin.UserInterface);
    }

    private void OnUnobservedFailure(
        object? sender, UnobservedTaskExceptionEventArgs e)
    {
        if (!UnexpectedFailureHandler.CanHandle(e.Exception))
        {
            return;
        }
        // Marking the exception observed stops it from escalating; recovery is posted to the UI
        // thread because this event is not raised there, and skipped once the dispatcher is
        // shutting down.
        e.SetObserved();
        if (!Dispatcher.HasShutdownStarted)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                BeginRecovery(e.Exception, FailureOrigin.BackgroundTask)));
        }
    }

    private void OnRuntimeFailure(object sender, UnhandledExceptionEventArgs e)
    {
        // Only logged: an unhandled runtime exception can no longer be recovered from here, and
        // non-Exception objects are ignored.
        if (e.ExceptionObject is Exception exception)
        {
            diagnostics?.TryWrite(exception, FailureOrigin.Runtime);
        }
    }

    /// <summary>
    /// Any failure inside the recovery itself ends the process with exit code 1.
    /// </summary>
    private async void BeginRecovery(Exception error, FailureOrigin origin)
    {
        try
        {
            if (failureHandler is not null)
            {
                await failureHandler.HandleAsync(error, origin);
            }
        }
        catch
        {
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        DispatcherUnhandledException -= OnDispatcherFailure;
        TaskScheduler.UnobservedTaskException -= OnUnobservedFailure;
        AppDomain.CurrentDomain.UnhandledException -= OnRuntimeFailure;
        (updates as IDisposable)?.Dispose();
        activeSession?.Dispose();
        base.OnExit(e);
    }
}
