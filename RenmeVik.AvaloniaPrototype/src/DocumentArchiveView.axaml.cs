/*
 * Lists a company's archived original receipts, imports new files or revised versions through the
 * platform file picker, toggles links between one selected original and a journal entry, and
 * offers preview, OCR and unencrypted export. The host must call SetActions to supply the run
 * wrapper, status reporter and batch and suggestion callbacks; until then they do nothing.
 * SetWorkspaceAsync binds a ledger and company, creates the DocumentService and loads the catalog,
 * and ClearWorkspace undoes that. Imports and assignment changes pass through AfterWriteAsync,
 * which reloads the catalog and reselects the touched document, and ShowSelection then derives the
 * details and linked bookings from the catalog's events.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain.Documents;
using RenmeVik.Infrastructure.Documents;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>A journal entry offered for linking an archived original, with its display label.</summary>
internal sealed record ReceiptBookingChoice(Guid Id, string Label);

/// <summary>Archiviert Originalbelege und verknüpft sie mit Buchungen.</summary>
public partial class DocumentArchiveView : UserControl
{
    /// <summary>
    /// The import picker offers only PDF, image and XML files matching these patterns.
    /// </summary>
    private static readonly FilePickerFileType Originals = new("Originalbelege")
    {
        Patterns = [ "*.pdf", "*.png", "*.jpg", "*.jpeg", "*.tif", "*.tiff", "*.xml" ]
    };
    /// <summary>
    /// The delegates start as no-ops, so button handlers fired before SetActions run nothing; every
    /// handler hands its work to run.
    /// </summary>
    private Func<Func<Task>, Task> run = _ => Task.CompletedTask;
    private Action<string> report = _ => { };
    private Func<bool> hasBookingDraft = () => false;
    private Func<ReceiptBookingSuggestion, DocumentInfo, Task> applyBookingSuggestion = (_, _) => Task.CompletedTask;
    private Action<IReadOnlyList<DocumentInfo>> addToBatch = _ => { };
    private LocalLedgerDatabase? database;
    private Guid companyId;
    private DocumentService? service;
    private DocumentCatalog? catalog;
    /// <summary>
    /// bookings is the journal list from the last SetWorkspaceAsync, in journal order, and supplies
    /// both the booking choice list and the linked-bookings list.
    /// </summary>
    private ReceiptBookingChoice[] bookings = [];
    /// <summary>
    /// Ids of journal entries currently linked to the selected document; ShowSelection rebuilds it
    /// and ChangeAssignment reads it to decide whether to assign or unassign.
    /// </summary>
    private HashSet<Guid> assignedBookings = [];

    public DocumentArchiveView()
    {
        InitializeComponent();
        // Windows behält die kompakte, mausgesteuerte Fassung. Unter Linux wird die Mehrfachauswahl
        // eingeschaltet und die Schaltfläche für den OCR-Stapel sichtbar angeboten.
        BatchAddButton.IsVisible = OperatingSystem.IsLinux();
        if (OperatingSystem.IsLinux()) Archive.SelectionMode = SelectionMode.Multiple;
    }

    internal DocumentService? Documents => service;

    internal IReadOnlyList<DocumentInfo> AvailableOriginals => catalog?.Documents ?? [];

    /// <summary>
    /// Null when nothing or more than one item is selected, so with Linux multi-selection every
    /// single-document action is off for a multiple selection.
    /// </summary>
    private DocumentInfo? SelectedDocument => Archive.SelectedItems?.Count == 1 ? Archive.SelectedItem as DocumentInfo : null;

    internal IReadOnlyList<DocumentInfo> LinkedOriginals(Guid entryId)
    {
        if (catalog is null) return [];
        // Events are grouped per document and the last event of each group, in catalog order,
        // decides: Assigned then a different event means unlinked, and a later Assigned links it
        // again.
        var linked = catalog.Events
            .Where(item => item.JournalEntryId == entryId)
            .GroupBy(item => item.DocumentId)
            .Where(group => group.Last().EventType == "Assigned")
            .Select(group => group.Key)
            .ToHashSet();
        return catalog.Documents.Where(document => linked.Contains(document.Id)).ToArray();
    }

    internal async Task PreviewOriginalAsync(Window owner, DocumentInfo document)
    {
        if (service is not null) await DocumentPreviewWindow.ShowOriginalAsync(owner, service, companyId, document.Id);
    }

    internal void SetActions(
        Func<Func<Task>, Task> run,
        Action<string> report,
        Func<bool> hasBookingDraft,
        Func<ReceiptBookingSuggestion, DocumentInfo, Task> applyBookingSuggestion,
        Action<IReadOnlyList<DocumentInfo>> addToBatch)
    {
        this.run = run;
        this.report = report;
        this.hasBookingDraft = hasBookingDraft;
        this.applyBookingSuggestion = applyBookingSuggestion;
        this.addToBatch = addToBatch;
    }

    internal async Task SetWorkspaceAsync(
        LocalLedgerDatabase ledger,
        Guid company,
        IReadOnlyList<JournalInfo> journal,
        Guid? postedDocumentId)
    {
        // The comparison is by reference, so a different ledger object for the same database also
        // clears the workspace and builds a new service.
        if (!ReferenceEquals(database, ledger) || companyId != company)
        {
            ClearWorkspace();
            database = ledger;
            companyId = company;
            service = new DocumentService(
                new SqliteDocumentStore(ledger, "SelbenixDesk Avalonia"), new LocalDocumentFiles());
            ImportButton.IsEnabled = ReloadButton.IsEnabled = true;
        }

        // The chosen booking is remembered by id, so refilling the list keeps it selected while
        // the entry still exists and selects nothing otherwise.
        var previousBookingId = (BookingChoice.SelectedItem as ReceiptBookingChoice)?.Id;
        bookings = journal.Select(entry =>
        {
            var entryId = entry.Id;
            return new ReceiptBookingChoice(
                entryId,
                $"{entry.BookingDate.ToString("dd.MM.yyyy", Program.German)} · {entry.DocumentNumber} · {entry.Description}");
        }).ToArray();
        BookingChoice.ItemsSource = bookings;
        BookingChoice.SelectedItem = bookings.FirstOrDefault(booking => booking.Id == previousBookingId);
        // After a posting the catalog is dropped so the load below runs and selects the posted
        // document.
        if (postedDocumentId is not null) ClearArchive();

        // Loading happens only when no catalog is held, so a repeat call for the same workspace
        // without a posted id keeps the current list and selection.
        if (catalog is null) await LoadAsync(postedDocumentId);
    }

    internal void ClearWorkspace()
    {
        database = null;
        companyId = Guid.Empty;
        service = null;
        bookings = [];
        BookingChoice.ItemsSource = null;
        ImportButton.IsEnabled = ReloadButton.IsEnabled = false;
        ClearArchive();
    }

    private void ClearArchive()
    {
        catalog = null;
        Archive.ItemsSource = null;
        ArchiveHeading.Text = "Belegarchiv";
        ShowSelection();
    }

    private async Task LoadAsync(Guid? selection = null)
    {
        if (service is not { } documents) return;
        // The company is copied before awaiting so the background load uses the company current at
        // call time; without an explicit selection the current single selection is kept.
        var company = companyId; selection ??= SelectedDocument?.Id;
        // The load runs on the thread pool; the code after the await updates controls.
        catalog = await Task.Run(() => documents.LoadAsync(company));
        Archive.ItemsSource = catalog.Documents;
        ArchiveHeading.Text = $"Belegarchiv ({catalog.Documents.Count})";
        // If the wanted document is gone the first document is selected, and with an empty catalog
        // nothing is.
        Archive.SelectedItem = catalog.Documents.FirstOrDefault(document => document.Id == selection)
            ?? catalog.Documents.FirstOrDefault();
        ShowSelection();
    }

    internal Task RefreshAsync() => LoadAsync();

    private async void ReloadDocuments(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        await LoadAsync(); report("Belegarchiv aktualisiert.");
    });

    private async void ImportDocument(object? sender, RoutedEventArgs e) => await run(() => ImportFromPickerAsync());

    private async void ImportRevision(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (SelectedDocument is { } previous) await ImportFromPickerAsync(previous.Id);
    });

    internal async Task<DocumentImportResult?> ImportFromPickerAsync(Guid? previous = null)
    {
        if (service is not { } documents) return null;
        var company = companyId;
        var storage = GetStorageProvider();
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = previous is null ? "Originalbeleg auswählen" : "Überarbeitete Fassung auswählen",
            FileTypeFilter = [Originals]
        });
        // A cancelled picker clears the status line and returns null without importing.
        if (files.Count == 0) { report(""); return null; }
        // Only the first picked file is imported, and it is disposed after the import.
        using var file = files[0];
        var path = RequireLocalPath(file);
        // A previous id makes the imported file a revision of that document.
        var result = await Task.Run(() => documents.ImportAsync(company, path, previous));
        // Eine bereits archivierte Datei erhält denselben Inhaltshash. Der vorhandene Beleg wird nur
        // ausgewählt/angezeigt; es entsteht weder eine neue Datei noch eine zusätzliche Revision.
        await AfterWriteAsync(
            result.DocumentId,
            result.AlreadyExists
                ? "Dieser Dateiinhalt ist bereits archiviert. Der vorhandene Beleg wurde ausgewählt."
                : previous is null
                    ? "Original im Belegarchiv gespeichert."
                    : "Überarbeitete Fassung mit Bezug zum bisherigen Beleg gespeichert.");
        return result;
    }

    private async void ChangeAssignment(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (service is not { } documents || SelectedDocument is not { } document ||
            BookingChoice.SelectedItem is not ReceiptBookingChoice booking)
            return;
        // The direction toggles: if the chosen entry is already linked to the selected document,
        // the link is removed, otherwise it is created.
        var company = companyId; var assign = !assignedBookings.Contains(booking.Id);
        await Task.Run(() => documents.SetAssignmentAsync(
            company,
            document.Id,
            booking.Id,
            assign));
        await AfterWriteAsync(document.Id, assign ? "Belegzuordnung gespeichert." : "Belegzuordnung aufgehoben.");
    });

    private async void OpenPreview(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        // Nothing happens unless one document is selected, its media type is supported by the
        // renderer and the view sits in a Window.
        if (service is not { } documents || SelectedDocument is not { } document ||
            !DocumentPreviewRenderer.Supports(document.MediaType) ||
            TopLevel.GetTopLevel(this) is not Window owner) return;
        await DocumentPreviewWindow.ShowOriginalAsync(owner, documents, companyId, document.Id);
        report("");
    });

    private async void OpenOcr(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        // OCR is offered only on Linux, under the same conditions as the preview.
        if (!OperatingSystem.IsLinux() || service is not { } documents || SelectedDocument is not { } document ||
            !DocumentPreviewRenderer.Supports(document.MediaType) ||
            TopLevel.GetTopLevel(this) is not Window owner) return;
        var company = companyId;
        // The draft flag is read once when the window opens; the delegate reads the stored
        // original for the captured company and document and runs OCR with the window's progress
        // and cancellation.
        var window = new DocumentOcrWindow(
            document.FileName,
            hasBookingDraft(),
            async (progress, cancellation) => await LocalDocumentOcr.ReadAsync(
                await documents.ReadAsync(company, document.Id, cancellation),
                progress,
                cancellation));
        // A returned suggestion is handed to the host together with the document; closing without
        // one clears the status.
        var suggestion = await window.ShowDialog<ReceiptBookingSuggestion?>(owner);
        if (suggestion is not null) await applyBookingSuggestion(suggestion, document);
        else report("");
    });

    private async void ExportOriginal(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (service is not { } documents || SelectedDocument is not { } document) return;
        var company = companyId;
        var path = await LocalExportPicker.PickAsync(
            GetStorageProvider(), "Originalbeleg unverschlüsselt exportieren", document.FileName);
        if (path is null) { report(""); return; }
        // An existing target file is never overwritten; the exception ends the action inside run.
        if (File.Exists(path)) throw new InvalidDataException("Die Zieldatei existiert bereits. Bitte einen neuen Dateinamen wählen.");
        await Task.Run(() => documents.ExportAsync(company, document.Id, path));
        report("Original nach Hashprüfung unverschlüsselt exportiert.");
    });

    private async Task AfterWriteAsync(Guid selection, string message)
    {
        // The write is already stored when this runs, so only reload failures are handled here.
        try
        {
            await LoadAsync(selection);
            report(message);
        }
        catch (Exception exception) when (LocalStorageErrors.IsExpected(exception))
        {
            // Die dauerhafte Änderung wurde abgeschlossen. Ein nachgelagerter Ladefehler darf die
            // Revision oder Zuordnung nicht als unbestätigt erscheinen lassen; der Lesezustand wird stattdessen
            // bewusst als unbekannt zurückgesetzt und kann über die Schaltfläche erneut geladen werden.
            ClearArchive();
            // An expected storage error empties the list instead of leaving stale data, while the
            // message still reports the completed write.
            report(message + " Die Liste konnte nicht neu geladen werden. Bitte „Aktualisieren“ wählen.");
        }
    }

    private void UpdateSelection(object? sender, SelectionChangedEventArgs e) => ShowSelection();

    /// <summary>
    /// Shows the single selected document with its revision and linked bookings. The assignment
    /// button toggles the link of the chosen booking, so its label follows assignedBookings.
    /// </summary>
    private void ShowSelection()
    {
        var document = SelectedDocument;
        // The batch button follows the whole selection, even several items, while the detail panel
        // needs exactly one.
        BatchAddButton.IsEnabled = GetArchiveSelection().Length > 0;
        Details.IsVisible = document is not null;
        ArchiveHint.IsVisible = document is null;
        // Same rule as LinkedOriginals: the last event per booking decides whether it is linked.
        assignedBookings = document is null || catalog is null ? [] : catalog.Events
            .Where(item => item.DocumentId == document.Id && item.JournalEntryId is not null)
            .GroupBy(item => item.JournalEntryId!.Value)
            .Where(group => group.Last().EventType == "Assigned")
            .Select(group => group.Key)
            .ToHashSet();
        var links = bookings.Where(booking => assignedBookings.Contains(booking.Id)).ToArray();
        Links.ItemsSource = links;
        NoLinks.IsVisible = links.Length == 0;
        var booking = BookingChoice.SelectedItem as ReceiptBookingChoice;
        AssignmentButton.IsEnabled = document is not null && booking is not null;
        AssignmentButton.Content = booking is not null && assignedBookings.Contains(booking.Id) ? "Zuordnung aufheben" : "Zuordnen";
        // Without a single selection the detail fields keep their old text but stay hidden.
        if (document is null) return;
        SelectedName.Text = document.FileName;
        // The earlier version may be missing from the catalog, in which case a generic wording is
        // shown.
        var previous = catalog?.Documents.FirstOrDefault(item => item.Id == document.PreviousDocumentId);
        RevisionInfo.IsVisible = document.PreviousDocumentId is not null;
        RevisionInfo.Text = "Überarbeitete Fassung von " + (previous?.FileName ?? "einem früheren Beleg");
        PreviewButton.IsEnabled = DocumentPreviewRenderer.Supports(document.MediaType);
        OcrButton.IsVisible = OperatingSystem.IsLinux();
        OcrButton.IsEnabled = DocumentPreviewRenderer.Supports(document.MediaType);
    }

    private async void AddSelectionToBatch(object? sender, RoutedEventArgs e) => await run(() =>
    {
        var documents = GetArchiveSelection();
        // The whole selection is dropped without a message if any item has an unsupported media
        // type.
        if (documents.Length > 0 && documents.All(document => DocumentPreviewRenderer.Supports(document.MediaType)))
            addToBatch(documents);
        return Task.CompletedTask;
    });

    private DocumentInfo[] GetArchiveSelection()
    {
        return Archive.SelectedItems?.OfType<DocumentInfo>().ToArray() ?? [];
    }

    /// <summary>
    /// While another tab is selected the view is not in the visual tree; its tab still belongs to
    /// the main window, whose file picker is used then. Throws when the view belongs to no window.
    /// </summary>
    private IStorageProvider GetStorageProvider() =>
        (TopLevel.GetTopLevel(this) ?? this.FindLogicalAncestorOfType<TopLevel>())?.StorageProvider
        ?? throw new ArgumentException("Die Dateiauswahl ist nicht verfügbar.");

    /// <summary>
    /// Picked items with no local file path, such as remote storage entries, are rejected with a
    /// message for the user.
    /// </summary>
    private static string RequireLocalPath(IStorageItem item) =>
        item.TryGetLocalPath() ?? throw new ArgumentException("Bitte eine Datei auf einem lokalen Laufwerk wählen.");
}
