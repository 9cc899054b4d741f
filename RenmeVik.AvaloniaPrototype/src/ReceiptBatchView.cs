/*
 * Manages a receipt OCR work list in an Avalonia control. Rows come from archived documents,
 * picked local files, drafts restored from the encrypted database, or a stored batch queue, and
 * ReceiptBatchService reads them in one batch into booking drafts the user can open, save or
 * discard. SetActions must supply the host callbacks before any button handler runs, because the
 * handlers call them through the null-forgiving operator. SetWorkspaceAsync binds the view to one
 * company and document service, and ClearWorkspace drops that state. Every change to the list ends
 * in Refresh, which recomputes button states and the summary and redraws the selected row.
 */
using System.Collections.ObjectModel;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Documents;
using RenmeVik.Domain;
using RenmeVik.Domain.Documents;
using RenmeVik.Infrastructure.Documents;
using RenmeVik.Infrastructure.Persistence;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Microsoft.EntityFrameworkCore;
using Avalonia.Threading;
namespace RenmeVik.AvaloniaPrototype;
public partial class ReceiptBatchView : UserControl
{
    /// <summary>
    /// File-picker filter used only by AddFiles, covering PDF and common image extensions.
    /// </summary>
    private static readonly FilePickerFileType ReceiptFiles = new("PDF und Bilder")
    {
        Patterns = ["*.pdf", "*.png", "*.jpg", "*.jpeg", "*.tif", "*.tiff"],
    };

    /// <summary>
    /// Bound to Rows in the constructor, so every add or remove here is shown in the grid at once.
    /// </summary>
    private readonly ObservableCollection<ReceiptDraftRow> entries = [];
    /// <summary>
    /// Host wrapper that each button handler hands its work to; null until SetActions runs.
    /// </summary>
    private Func<Func<Task>, Task>? run;
    private Func<Task>? refreshArchive;
    private Func<bool>? needsConfirmation;
    private Func<ReceiptDraftRow, Task>? openDraft;
    private Func<ReceiptDraftRow, Task>? openIncoming;
    private Action<ReceiptDraftRow>? discardDraft;
    private DocumentService? documents;
    /// <summary>
    /// Null when the workspace has no encrypted database; drafts then live only in memory, and
    /// SaveNewDraftAsync yields no version.
    /// </summary>
    private SqliteOcrBookingDraftStore? savedDrafts;
    /// <summary>
    /// A null queue store keeps StoredQueueButton disabled.
    /// </summary>
    private SqliteReceiptBatchStore? storedQueue;
    /// <summary>
    /// Guid.Empty after ClearWorkspace.
    /// </summary>
    private Guid companyId;

    public ReceiptBatchView()
    {
        InitializeComponent();
        Rows.ItemsSource = entries;
        // Safe before SetActions: with no selected row, ShowSelection returns before it calls
        // needsConfirmation.
        Refresh();
    }

    internal void SetActions(
        Func<Func<Task>, Task> run,
        Func<Task> refreshArchive,
        Func<bool> needsConfirmation,
        Func<ReceiptDraftRow, Task> openDraft,
        Action<ReceiptDraftRow> discardDraft,
        Func<ReceiptDraftRow, Task> openIncoming)
    {
        this.run = run;
        this.refreshArchive = refreshArchive;
        this.needsConfirmation = needsConfirmation;
        this.openDraft = openDraft;
        this.discardDraft = discardDraft;
        this.openIncoming = openIncoming;
    }

    internal void ClearWorkspace()
    {
        companyId = Guid.Empty;
        documents = null;
        savedDrafts = null;
        storedQueue = null;
        StoredQueueButton.IsEnabled = false;
        entries.Clear();
        Refresh();
    }

    internal async Task SetWorkspaceAsync(Guid company, DocumentService service, LocalLedgerDatabase? encryptedDatabase)
    {
        // Nothing is reloaded for the same company and the same service instance; a new service
        // object for the same company still forces a reload.
        if (companyId == company && ReferenceEquals(documents, service)) return;
        // Clearing first means the list stays empty while the load awaits, and the previous
        // company's stores are no longer referenced.
        ClearWorkspace();
        var store = encryptedDatabase is null ? null : new SqliteOcrBookingDraftStore(encryptedDatabase);
        // Without a database the restored list is empty; otherwise the load runs on the thread
        // pool.
        var restored = store is null ? (IReadOnlyList<StoredOcrBookingDraft>)[] : await Task.Run(() => store.LoadAsync(company, CancellationToken.None));
        // Fields are assigned only after the load succeeds, so a failing load leaves the view
        // cleared.
        companyId = company;
        documents = service;
        savedDrafts = store;
        if (encryptedDatabase is not null) storedQueue = new SqliteReceiptBatchStore(encryptedDatabase, "MelteVio Avalonia");
        StoredQueueButton.IsEnabled = storedQueue is not null;
        foreach (var stored in restored)
        {
            // Restored rows get fresh row ids on every load and the same true flag used for other
            // archived-document items.
            var row = new ReceiptDraftRow(new(Guid.NewGuid(), stored.FileName, stored.DocumentId, true));
            // Keeping the stored version lets later edits and removals address that saved draft.
            row.SetReady(stored.Fields, stored.Version);
            entries.Add(row);
        }
        Rows.SelectedItem = entries.FirstOrDefault();
        Refresh();
    }

    /// <summary>
    /// True when at least one row holds a draft, whether or not it has been saved.
    /// </summary>
    internal bool HasDrafts => entries.Any(row => row.Draft is not null);

    internal Task<ReceiptDraftRow> GetOrCreateDraftAsync(DocumentInfo document, ReceiptBookingSuggestion suggestion) =>
        GetOrCreateDraftAsync(document, FromSuggestion(suggestion));

    private async Task<ReceiptDraftRow> GetOrCreateDraftAsync(DocumentInfo document, OcrBookingDraft fields, RecognizedReceipt? receipt = null)
    {
        // Collects every row for this document, since a document can appear more than once.
        var matching = entries.Where(entry => entry.Work.DocumentId == document.Id).ToArray();
        var existing = matching.FirstOrDefault(entry => entry.Draft is not null);
        // An existing draft wins: the new fields are discarded and nothing is saved.
        if (existing is not null) return existing;

        // Ein frisch gelesener Beleg fuellt ein wiederverwendbares Zeile, sonst
        // entsteht eine zusaetzliche. Ein nur angehaktes Zeile bleibt unveraendert.
        var row = matching.FirstOrDefault(entry => !entry.IsFinished);
        // Only a brand-new row needs room, and RequireRoom throws before any save, so a full list
        // stores nothing.
        if (row is null)
        {
            RequireRoom(1);
            row = new ReceiptDraftRow(new ReceiptBatchItem(Guid.NewGuid(), document.FileName, document.Id, true));
        }
        // Saving happens before the row changes, so a failed save leaves the row as it was; the
        // version is null when there is no draft store.
        var savedVersion = await SaveNewDraftAsync(companyId, document.Id, fields);
        row.SetReady(fields, savedVersion, receipt);
        // A reused row is already in the list and must not be added twice.
        if (!entries.Contains(row)) entries.Add(row);
        Rows.SelectedItem = row;
        Refresh();
        return row;
    }

    private async void OpenStoredQueue(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        var store = storedQueue;
        // Needs the queue store, a document service and a hosting Window; otherwise it silently
        // does nothing.
        if (store is null || documents is not { } service || TopLevel.GetTopLevel(this) is not Window owner) return;
        // The queue and the archive catalog are both loaded off the UI thread.
        var (stored, archive) = await Task.Run(async () =>
        {
            var queue = await store.LoadAsync(companyId);
            var catalog = await service.LoadAsync(companyId);
            return (queue, catalog);
        });
        // Only items that have a recognized receipt and are Ready or Importing qualify. An item is
        // skipped once any stored document names it as OriginalId. DistinctBy keeps the first item
        // per document.
        var scanned = stored.Items.Where(item => item.Receipt is not null
            && item.State is ReceiptBatchState.Ready or ReceiptBatchState.Importing)
            .Where(item => !(stored.Documents ?? []).Any(record => record.OriginalId == item.DocumentId))
            .DistinctBy(item => item.DocumentId).ToArray();
        if (scanned.Length == 0)
        {
            Summary.Text = "In der gespeicherten Belegarbeitsliste sind keine archivierten OCR-Ergebnisse zur Übernahme vorhanden.";
            return;
        }
        // Choices are keyed by the queue item id and labelled with the receipt's file name.
        var choices = scanned.Select(item => new FormChoice<Guid>(item.Id, item.Receipt!.FileName)).ToArray();
        var selection = await new WorkspaceChoiceWindow("Gespeicherte Belegarbeitsliste",
            "Archiviertes OCR-Ergebnis", "Buchungsentwurf bereitstellen", choices).ShowDialog<Guid?>(owner);
        // A cancelled dialog returns null, which matches no item, so the method returns.
        var receipt = scanned.FirstOrDefault(item => item.Id == selection)?.Receipt;
        if (receipt is null) return;
        // Single throws if the receipt's document is missing from the archive catalog or appears
        // in it more than once.
        var document = archive.Documents.Single(item => item.Id == receipt.DocumentId);
        // Passing the receipt lets the row keep the recognized result next to the draft.
        await GetOrCreateDraftAsync(document, ReadDraft(receipt), receipt);
    });

    internal async Task SaveDraftEditsAsync(ReceiptDraftRow row)
    {
        var store = savedDrafts;
        var fields = row.Draft;
        // Skips when there is nothing to write: no store, no draft, fields equal to the saved
        // ones, no document, or no saved version because the draft was never stored.
        if (store is null || fields is null || row.SavedFields == fields
            || row.Work.DocumentId is not { } id || row.SavedVersion is not { } version) return;
        var company = companyId;
        // The old version is sent with the fields and a new version comes back; MarkSaved records
        // both, so an unchanged row returns early next time.
        var updated = await Task.Run(() => store.SaveAsync(company, id, fields, version), CancellationToken.None);
        row.MarkSaved(fields, updated);
    }

    /// <summary>
    /// Archived documents already in the list are dropped by document id in AddEntries.
    /// </summary>
    internal void AddOriginals(IReadOnlyList<DocumentInfo> selection) =>
        AddEntries(selection.Select(document => new ReceiptBatchItem(Guid.NewGuid(), document.FileName, document.Id, true)));

    private async void AddFiles(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (documents is null || TopLevel.GetTopLevel(this) is not Window owner) return;
        // A cancelled picker returns an empty list, so AddEntries adds nothing and only refreshes.
        var picked = await owner.StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Belege für den OCR-Stapel auswählen",
            AllowMultiple = true,
            FileTypeFilter = [ReceiptFiles],
        });
        // The finally block disposes every picked file, even when a non-local file throws partway
        // through the selection.
        try
        {
            // Picked files carry no document id yet; ReadBatch imports them and refreshes the
            // archive afterwards.
            AddEntries(picked.Select(file => new ReceiptBatchItem(
                Guid.NewGuid(),
                file.TryGetLocalPath() ?? throw new DomainValidationException("Bitte lokale Dateien auswählen."))));
        }
        finally { foreach (var file in picked) file.Dispose(); }
    });

    private void AddEntries(IEnumerable<ReceiptBatchItem> items)
    {
        // Only fully qualified paths take part in path checks, so rows that hold just a file name
        // never block a picked file.
        var paths = entries.Where(row => Path.IsPathFullyQualified(row.Work.FilePath))
            .Select(row => row.Work.FilePath).ToHashSet(StringComparer.Ordinal);
        var ids = entries.Select(row => row.Work.DocumentId).OfType<Guid>().ToHashSet();
        // HashSet.Add returns false for a repeat, so an item already in the list or repeated
        // within the same selection is dropped; picking a.pdf twice when it is already listed adds
        // nothing.
        var wanted = items.Where(item => item.DocumentId is { } id ? ids.Add(id) : paths.Add(item.FilePath))
            .Select(item => new ReceiptDraftRow(item)).ToArray();
        // The whole selection is rejected when it does not fit, so a partial add never happens.
        RequireRoom(wanted.Length);
        foreach (var row in wanted) entries.Add(row);
        // When nothing new was added, the current selection is kept.
        Rows.SelectedItem = wanted.FirstOrDefault() ?? Rows.SelectedItem;
        Refresh();
    }

    private void RequireRoom(int count)
    {
        if (entries.Count + count > ReceiptBatchService.MaximumFiles)
            throw new DomainValidationException(
                "Der Stapel fasst 25 Einträge. Weniger Dateien wählen oder erledigte Einträge entfernen.");
    }

    private Task<Guid?> SaveNewDraftAsync(Guid company, Guid document, OcrBookingDraft fields)
    {
        var store = savedDrafts;
        // With no store the version is null, so SaveDraftEditsAsync and RemoveRow later skip the
        // store for that row.
        return store is null ? Task.FromResult<Guid?>(null)
            : Task.Run<Guid?>(async () => await store.SaveAsync(company, document, fields));
    }

    private async void ReadBatch(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (documents is null || TopLevel.GetTopLevel(this) is not Window parent) return;
        // Only rows that can be read go into this run; the others stay untouched.
        var pending = entries.Where(row => row.CanRead).ToArray();
        if (pending.Length == 0) return;
        // Captured so the background callbacks save against the company the batch started with,
        // even if the workspace changes.
        var company = companyId;
        var work = pending.Select(row => row.Work).ToArray();
        // Document ids of rows that are already Ready or Completed are handed to the batch service as
        // processed.
        var processed = entries.Where(row => row.State is ReceiptBatchState.Ready or ReceiptBatchState.Completed)
            .Select(row => row.Work.DocumentId).OfType<Guid>().ToArray();
        // Items without a document id are imported into the archive first through ImportAsync.
        var batch = new ReceiptBatchService(documents, new ReceiptRecognitionService(documents, new BatchTextEngine()),
            (item, ct) => documents.ImportAsync(company, item.FilePath, null, ct));
        var progress = new ReceiptBatchProgressWindow();
        try
        {
            // The progress window supplies the cancellation token, and the whole batch runs on the
            // thread pool.
            await progress.RunAsync(parent, token => Task.Run(async () => await batch.ReadAsync(company, work, processed,
                true, 0, notify: async update =>
                {
                    // work was built from pending in the same order, so the index of an update's
                    // item is also its row's index.
                    var index = Array.FindIndex(work, item => item.Id == update.ItemId);
                    var row = pending[index];
                    OcrBookingDraft? draft = update.Receipt is { } receipt ? ReadDraft(receipt) : null;
                    // A draft is saved only when text was recognized and the document id is known,
                    // and the save runs before switching to the UI thread.
                    Guid? version = draft is not null && update.DocumentId is { } id
                        ? await SaveNewDraftAsync(company, id, draft) : null;
                    // Row and control changes must happen on the UI thread.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        row.Apply(update, draft);
                        if (draft is not null && version is { } saved)
                            row.MarkSaved(draft, saved);
                        // Progress text is written only for Importing and Reading updates; the
                        // third of five rows reads "Beleg 3 von 5".
                        if (update.State is ReceiptBatchState.Importing or ReceiptBatchState.Reading)
                            progress.Report($"Beleg {index + 1} von {pending.Length} · {row.FileName} · {row.Status}");
                        Refresh();
                    });
                }, ct: token), CancellationToken.None));
        }
        catch (Exception expected) when (LocalStorageErrors.IsExpected(expected))
        {
            // Vor dem ersten Schreibzeitpunkt ist eine begonnene Zeile nicht gruen.
            var reading = pending.FirstOrDefault(row => row.State is ReceiptBatchState.Importing or ReceiptBatchState.Reading);
            // Only the first row still Importing or Reading is marked Failed, with no draft. The
            // error is rethrown so run handles it.
            reading?.Apply(new(reading.Work.Id, ReceiptBatchState.Failed, reading.Work.DocumentId,
                reading.Work.AlreadyExists, "Stapel unterbrochen. Offene Belege können erneut eingelesen werden."), null);
            throw;
        }
        finally
        {
            // pending[0] always exists because an empty pending list returned early.
            Rows.SelectedItem = pending.FirstOrDefault(row => row.Draft is not null) ?? pending[0];
            Refresh();
            // The archive is refreshed only when at least one picked file was newly imported.
            if (work.Any(item => item.DocumentId is null)) await refreshArchive!();
        }
    });

    /// <summary>
    /// Ignores forceOcr and clockwiseRotation, and turns the listed low-level read failures into
    /// ReceiptRecognitionException.
    /// </summary>
    private sealed class BatchTextEngine : IReceiptTextEngine
    {
        public async Task<IReadOnlyList<ReceiptPage>> ReadAsync(
            OriginalDocument document, bool forceOcr, int clockwiseRotation, CancellationToken ct)
        {
            try { return await LocalDocumentOcr.ReadAsync(document, null, ct); }
            catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException
                or BadImageFormatException or IndexOutOfRangeException or OverflowException)
            {
                throw new ReceiptRecognitionException("Dieses Original konnte für die Texterkennung nicht gelesen werden.", error);
            }
        }
    }

    private static OcrBookingDraft ReadDraft(RecognizedReceipt receipt)
    {
        // Builds the booking suggestion from the recognized pages and formats it as draft fields.
        try { return FromSuggestion(ReceiptReader.ReadBookingSuggestion(receipt.Reading.Pages)); }
        // Ein pathologisch behaelterter PDF-Text darf den bereits gespeicherten
        // Textlauf nicht rueckwirkend scheitern lassen; das Entwurfsfeld bleibt leer.
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return new OcrBookingDraft(null, null, null, null, null, null); }
    }

    /// <summary>
    /// The description and both accounts are always null here. The amount uses "0.00" in Program.German; under a German
    /// culture 1234.5 becomes "1234,50".
    /// </summary>
    internal static OcrBookingDraft FromSuggestion(ReceiptBookingSuggestion suggestion) => new(
        suggestion.Date?.ToString("dd.MM.yyyy", Program.German),
        suggestion.Number,
        Description: null,
        suggestion.Amount?.ToString("0.00", Program.German), null, null);

    /// <summary>
    /// Reapplies every derived UI state from the current list, so it is called after each change.
    /// </summary>
    internal void Refresh()
    {
        var ready = entries.Count(row => row.Draft is not null);
        var finished = entries.Count(row => row.IsFinished);
        // Reading is possible while any row can still be read.
        StartButton.IsEnabled = entries.Any(row => row.CanRead);
        ClearFinishedButton.IsEnabled = finished > 0;
        Summary.Text = entries.Count == 0
            ? savedDrafts is null ? "Entwürfe bleiben bis zum Schließen der Datei verfügbar." : "Offene Entwürfe werden in der verschlüsselten Datei gespeichert."
            : $"{entries.Count} im Stapel · {ready} zur Prüfung · {finished} erledigt";
        ShowSelection();
    }

    private void SelectRow(object? sender, SelectionChangedEventArgs e)
    {
        // The replace confirmation resets on every selection change, so it must be ticked again
        // for each row.
        ReplaceBooking.IsChecked = false;
        ShowSelection();
    }

    private void ShowSelection()
    {
        // With no selection the details are hidden, only the hint shows, and the rest is skipped.
        var row = Rows.SelectedItem as ReceiptDraftRow;
        Details.IsVisible = row is not null;
        EmptyHint.IsVisible = row is null;
        if (row is null) return;
        FileTitle.Text = row.FileName;
        RowStatus.Text = row.Message;
        DraftFields.IsVisible = row.Draft is not null;
        SuggestedDate.Text = ShowField(row.Draft?.Date);
        SuggestedNumber.Text = ShowField(row.Draft?.Number);
        // When the draft has split lines, the line count replaces the single amount.
        var split = row.Draft?.SplitLines;
        DraftAmountLabel.Text = split is null ? "Betrag in Euro" : "Aufteilung";
        SuggestedAmount.Text = split is null ? ShowField(row.Draft?.Amount) : $"{split.Count} Buchungszeilen";
        // The host decides on each redraw whether opening a draft needs the replace confirmation.
        ReplaceBooking.IsVisible = row.Draft is not null && needsConfirmation!();
        OpenDraftButton.IsVisible = row.Draft is not null;
        IncomingButton.IsVisible = row.Draft is not null && row.Work.DocumentId is not null;
        PreviewButton.IsVisible = row.Work.DocumentId is not null;
        RemoveButton.Content = row.Draft is null ? "Aus Liste entfernen" : "Entwurf verwerfen";
        SetOpenEnabled();
    }

    private static string ShowField(string? value) => string.IsNullOrWhiteSpace(value) ? "Manuell ergänzen" : value;

    private void UpdateOpenButton(object? sender, RoutedEventArgs e) => SetOpenEnabled();

    /// <summary>
    /// Opening needs a selected row with a draft and, whenever the confirmation box is visible, a
    /// ticked box.
    /// </summary>
    private void SetOpenEnabled() =>
        OpenDraftButton.IsEnabled = Rows.SelectedItem is ReceiptDraftRow row
            && row.Draft is not null && (!ReplaceBooking.IsVisible || ReplaceBooking.IsChecked == true);

    private async void OpenDraft(object? sender, RoutedEventArgs e)
    {
        // Checks the button state again, so opening cannot bypass the confirmation rule.
        if (!OpenDraftButton.IsEnabled || Rows.SelectedItem is not ReceiptDraftRow row) return;
        await run!(async () =>
        {
            await openDraft!(row);
            // Resets only after openDraft completes, so a failed open keeps the tick.
            ReplaceBooking.IsChecked = false;
        });
    }

    private async void OpenOriginal(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        // Preview needs a row with an archived document id and a hosting Window.
        if (Rows.SelectedItem is not ReceiptDraftRow { Work.DocumentId: { } document } || documents is null
            || TopLevel.GetTopLevel(this) is not Window owner) return;
        await DocumentPreviewWindow.ShowOriginalAsync(owner, documents, companyId, document);
    });

    private async void OpenIncoming(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (Rows.SelectedItem is ReceiptDraftRow { Work.DocumentId: not null, Draft: not null } row)
            await openIncoming!(row);
    });

    private async void RemoveRow(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (Rows.SelectedItem is not ReceiptDraftRow row) return;
        // The stored draft is removed first, and only when there is a store, a document id and a
        // saved version; if that removal fails, the row stays in the list.
        if (savedDrafts is { } store && row.Work.DocumentId is { } id && row.SavedVersion is { } version)
        {
            var company = companyId;
            await Task.Run(() => store.RemoveAsync(company, id, version));
        }
        // discardDraft runs for every removed row, including rows without a draft.
        discardDraft!(row);
        entries.Remove(row);
        // Picks the first remaining row when removing the row cleared the selection.
        Rows.SelectedItem ??= entries.FirstOrDefault();
        Refresh();
    });

    /// <summary>
    /// Removes finished rows from the list only; it calls neither discardDraft nor the draft store,
    /// and ToArray lets the loop remove from entries while it iterates.
    /// </summary>
    private void ClearFinished(object? sender, RoutedEventArgs e)
    {
        // Wartende und gerade gelesene Zeilen gehoeren weiterhin zum Arbeitsauftrag.
        foreach (var row in entries.Where(row => row.IsFinished).ToArray()) entries.Remove(row);
        Rows.SelectedItem ??= entries.FirstOrDefault();
        Refresh();
    }
}
