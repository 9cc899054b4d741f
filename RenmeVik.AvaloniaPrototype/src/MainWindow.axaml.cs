/*
 * Sets up the main window of the ledger desktop app. The constructor picks a key store for the
 * platform, loads workspace preferences, and gives each workspace view the window's shared
 * callbacks. These include RunAsync, SetStatus and company reloads, so the views run work and
 * refresh data through one place. When the window opens, it tries to reopen a ledger from the
 * typed path or, on Linux, from the last remembered file. The open ledger is held in session,
 * which is disposed once the window has closed.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Input;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.EInvoices;
using RenmeVik.Application.Partners;
using RenmeVik.Application.Workspace;
using RenmeVik.Application.DataFiles;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Assets;
using RenmeVik.Domain.Documents;
using System.Security.Cryptography;

namespace RenmeVik.AvaloniaPrototype;

public partial class MainWindow : Window {
    private const string BusyMessage = "Vorgang läuft …";
    private readonly LedgerFileManager files;
    private LedgerFileSession? session;
    private bool busy, closingAfterDraftSave;
    private string? defaultBookingDate;
    private Guid? bookingOriginalId;
    private ReceiptDraftRow? activeBatchDraft;
    private IReadOnlyList<OcrBookingDraftLine>? splitLines;
    private IReadOnlyList<JournalInfo> journalEntries = [];
    private DateOnly? defaultJournalDate;
    private readonly Dictionary<TabItem, CheckBox> visibilityChoices = [];
    private WorkspacePreferences preferences;
    private Control[] settingsPages = [];
    private bool preferencesReady;

    public MainWindow() {
        // Linux uses LinuxLedgerKeyStore and every other OS uses PortableKeyOnly. The chosen store
        // is the only one handed to the LedgerFileManager on the next line.
        ILocalKeyStore keyStore = OperatingSystem.IsLinux() ? new LinuxLedgerKeyStore() : new PortableKeyOnly();
        files = new(keyStore);
        preferences = WorkspacePreferences.Load();
        InitializeLayout();
        // The batch tab, the key catalog button and the desktop key actions are shown only on
        // Linux, matching the Linux key store chosen above.
        BatchTab.IsVisible = OperatingSystem.IsLinux();
        (OpenKeyCatalogButton.IsVisible, DesktopKeyActions.IsVisible) = (OperatingSystem.IsLinux(), OperatingSystem.IsLinux());
        DocumentArchive.SetActions(RunAsync, SetStatus, HasBookingDraft, ApplyBookingSuggestion, QueueOriginals);
        // The predicate handed to ReceiptBatch is true only when no batch draft is active and
        // HasBookingDraft returns true.
        ReceiptBatch.SetActions(RunAsync, DocumentArchive.RefreshAsync,
            () => activeBatchDraft is null && HasBookingDraft(), OpenBatchDraft, DiscardBatchDraft, PrepareReceiptInvoiceAsync);
        MasterData.SetActions(RunAsync, CreateCompanyAsync, () => LoadCompanyAsync(), SetStatus);
        AccountsData.SetActions(RunAsync, CreateCompanyAsync, () => LoadCompanyAsync(), SetStatus);
        ChartConfiguration.SetActions(RunAsync, () => LoadCompanyAsync(), SetStatus);
        Partners.SetActions(RunAsync, () => LoadCompanyAsync(), SetStatus);
        Invoices.SetActions(RunAsync, () => LoadCompanyAsync(), SetStatus, DocumentArchive.PreviewOriginalAsync);
        Bank.SetActions(RunAsync, SetStatus);
        Business.SetActions(RunAsync, () => LoadCompanyAsync(), ReadBookingTemplate, SetStatus);
        // Before awaiting the open, the callback selects the billing section and the business tab,
        // so the incoming e-invoice detail appears in the visible view.
        EInvoices.SetActions(RunAsync, DocumentArchive.RefreshAsync, async detail => {
            BusinessSections.SelectedItem = BillingSection; SelectWorkspaceTab(BusinessTab);
            await Business.OpenIncomingAsync(detail);
        }, SetStatus);
        Dunning.SetActions(RunAsync, SetStatus);
        Assets.SetActions(RunAsync, ApplyAssetDraftAsync, DocumentArchive.PreviewOriginalAsync, SetStatus);
        DatevWorkspace.SetActions(RunAsync);
        VatWorkspace.SetActions(RunAsync);
        // The three report views share one set of callbacks.
        foreach (var view in ReportViews)
            view.SetActions(RunAsync, () => LoadCompanyAsync(), SetStatus);
        Reports.DatevRequested += () => SelectWorkspaceTab(DatevTab);
        Reports.VatRequested += () => SelectWorkspaceTab(VatTab);
        InitializeSettings();
        // Opened starts the automatic reopen, and Closing goes through CloseWindow. Closed
        // disposes the session only if a ledger was opened; otherwise session is still null.
        Opened += ReopenLastLedger;
        Closing += CloseWindow;
        Closed += (_, _) => session?.Dispose();
        // On unsupported hardware the open pane stays disabled and the reason is shown.
        // ReopenLastLedger also checks this and returns early.
        if (CipherUnsupported) {
            OpenPane.IsEnabled = false;
            SetStatus("Die mitgelieferte Verschlüsselungsbibliothek benötigt unter Linux x64 SSE4.1.");
        }
    }

    /// <summary>
    /// True only on Linux x64 without SSE4.1. For example, Windows, or Linux on Arm64, gives false
    /// whatever the CPU features.
    /// </summary>
    private static bool CipherUnsupported =>
        OperatingSystem.IsLinux() && RuntimeInformation.ProcessArchitecture == Architecture.X64 && !System.Runtime.Intrinsics.X86.Sse41.IsSupported;

    private async void ReopenLastLedger(object? sender, EventArgs e) {
        if (CipherUnsupported)
            return;
        // Both boxes are trimmed; a null Text leaves the value null, and File.Exists then returns
        // false.
        string? path = LedgerPath.Text?.Trim(), key = KeyPath.Text?.Trim();
        // On Linux a missing or mistyped path falls back to the last opened ledger. The key is
        // cleared, so the open relies on the key remembered for that file.
        if (OperatingSystem.IsLinux() && !File.Exists(path)) {
            path = preferences.LastLedgerPath; key = null;
        }
        // Returns without any status message when there is no such file.
        if (!File.Exists(path))
            return;
        // The handler is async void, so failures are caught here. The catch re-enables the open
        // pane and shows the exception message as the status.
        try {
            // RunAsync disables the open pane so a second open cannot start, and OpenFileAsync
            // keeps an already open ledger active when this open fails. The file work runs on
            // the thread pool; the await resumes on the UI thread for the control updates.
            await RunAsync(() => string.IsNullOrEmpty(key)
                ? ReopenSavedFileAsync(path)
                : OpenFileAsync(new LedgerOpenRequest(LedgerOpenMode.OpenExisting, path, key, false, null, true)));
        } catch (Exception exception) { OpenPane.IsEnabled = true; SetStatus(exception.Message); }
    }

    /// <summary>
    /// Passes the LedgerPath box as the target, with a *.ledger filter.
    /// </summary>
    private async void ChooseLedger(object? sender, RoutedEventArgs e) =>
        await ChooseFileAsync(LedgerPath, "Buchhaltungsdatei auswählen", "*.ledger");
    private async void OpenHelp(object? sender, RoutedEventArgs e) => await ShowHelpAsync();

    /// <summary>
    /// The active draft is saved before the company data is reloaded. The confirmation is set only
    /// after both steps complete.
    /// </summary>
    private async void RefreshWorkspace(object? sender, RoutedEventArgs e) => await RunAsync(async () => {
        await SaveActiveDraftAsync();
        await LoadCompanyAsync();
        SetStatus("Buchhaltung aktualisiert.");
    });
    /// <summary>
    /// Builds a new array on each access.
    /// </summary>
    private ReportsView[] ReportViews => [Reports, BalanceReports, StatementReports];

    private async void OpenHelpShortcut(object? sender, KeyEventArgs e) {
        // Reacts only to F1 pressed without modifiers. The event is marked handled before the help
        // is awaited, so the key press stops here.
        if (e.Key != Key.F1 || e.KeyModifiers != KeyModifiers.None) return;
        e.Handled = true; await ShowHelpAsync();
    }
}
