/*
 * Manages one mandant's document archive: it loads the catalog through DocumentService, filters it
 * and keeps the selection and history, imports, exports and previews originals, and assigns them
 * to journal entries. It also reads single receipts through a recognition service and runs a
 * worklist of receipt files, which it can save through an optional IReceiptBatchStore. The host
 * calls the constructor, then the Configure methods for recognition, transfer, persistence, drafts
 * and navigation, then SetCompany and LoadAsync, which also restores the saved worklist. Many
 * async paths capture the mandant id and compare it again after each await, so results for a
 * mandant the user has since left are dropped. Batch row changes are written to the store first,
 * and the in-memory row changes only after that write succeeds. A failed write therefore leaves
 * the rows as they were and blocks batch commands until the saved state is loaded again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenmeVik.Application.Documents;
using RenmeVik.Domain;
using RenmeVik.Domain.Documents;
using RenmeVik.Desktop.Services;

namespace RenmeVik.Desktop.ViewModels;

/// <summary>
/// Every property notification also re-evaluates all commands, through the Changed override below.
/// </summary>
public sealed class DocumentsViewModel : ObservableObject
{
	/// <summary>
	/// Non-null only while a batch run is in progress; BatchIsRunning, and through it
	/// ReceiptIsRunning, are derived from it.
	/// </summary>
	private CancellationTokenSource? batchCancellation;
	private ReceiptBatchRow? selectedBatchRow;
	private bool archiveExpanded;
	/// <summary>
	/// True while BatchResults is being rebuilt, so that selection echoes from a bound list during
	/// Clear cannot overwrite SelectedBatchRow.
	/// </summary>
	private bool filteringBatch;
	private IReceiptBatchStore? batchStore;
	/// <summary>
	/// Last store revision this view knows about; it is sent as the expected revision with each
	/// append and reset to 0 when the mandant changes.
	/// </summary>
	private long batchRevision;
	/// <summary>
	/// Set while rows are reset or rebuilt from the store, so that selection writes triggered by
	/// those property changes are not appended.
	/// </summary>
	private bool batchHydrating;
	/// <summary>
	/// Set when an append or a load fails; BatchStorageReady is then false, which disables most
	/// batch and reading commands until a load succeeds.
	/// </summary>
	private bool batchUnstored;
	private Func<Guid?>? currentReceiptDraft;
	private Func<Guid, Task<bool>>? openReceiptDraft;
	private readonly DocumentService service;
	private readonly IDocumentDialogs dialogs;
	private readonly IUserInteraction interaction;
	/// <summary>
	/// Every user operation is passed through this delegate together with a completion message.
	/// </summary>
	private readonly Func<Func<Task>, string, Task> run;
	private readonly Func<bool> ready;
	private readonly Func<Task>? changed;
	private Func<Guid, Task>? beginBooking;
	private Func<Guid, Task>? showBooking;
	/// <summary>
	/// Current mandant id; null disables every command through Enabled.
	/// </summary>
	private Guid? company;
	private DocumentInfo? selectedDocument;
	private DocumentBookingChoice? selectedBooking;
	private DocumentBookingChoice? selectedLinkedBooking;
	private ReceiptRecognitionService? recognition;
	private Func<RecognizedReceipt, Task<bool>>? receiptTransfer;
	/// <summary>
	/// Reading currently on display; transfer is only allowed while it matches the mandant, the
	/// selected document and its hash.
	/// </summary>
	private RecognizedReceipt? receipt;
	private CancellationTokenSource? receiptCancellation;
	private bool forceReceiptOcr;
	private bool receiptExpanded;
	private int receiptRotation;

	/// <summary>
	/// Selecting another row drops the shown reading and the document selection, then tries to show
	/// the row's stored reading at once. Clearing SelectedDocument first means TryDisplayBatchRow
	/// re-selects the document with a fresh notification. The new position is then saved if the
	/// view is idle.
	/// </summary>
	public ReceiptBatchRow? SelectedBatchRow
	{
		get => selectedBatchRow;
		set
		{
			if (Set(ref selectedBatchRow, value))
			{
				ClearReceipt();
				SelectedDocument = null;
				TryDisplayBatchRow(value);
				Changed(nameof(BatchSelectionDetails));
				Changed(nameof(SelectedBatchResult));
				Changed(nameof(BatchFilterStatus));
				SaveSelectionWhenIdle();
			}
		}
	}
	public bool BatchExpanded
	{
		get => batchExpanded;
		set => Set(ref batchExpanded, value);
	}
	public bool ArchiveExpanded
	{
		get => archiveExpanded;
		set => Set(ref archiveExpanded, value);
	}
	/// <summary>
	/// Derived from the token field, so UI bindings only see a change after NotifyBatch raises it.
	/// </summary>
	public bool BatchIsRunning => batchCancellation is not null;
	public bool HasBatchWork => BatchItems.Count > 0;
	public string BatchProgress
	{
		get => batchProgress;
		private set => Set(ref batchProgress, value);
	}
	public string BatchSelectionDetails => SelectedBatchRow?.Message ?? "Stapeleintrag auswählen und einzeln prüfen.";
	/// <summary>
	/// Waiting and Cancelled rows are both counted as still to read. Importing, Reading and
	/// Conflict rows appear only in the total file count.
	/// </summary>
	public string BatchSummary => $"Dateien: {BatchItems.Count} · Einzeln prüfen: {BatchItems.Count(x => x.State == ReceiptBatchState.Ready)} · Ungespeichert geöffnet: {BatchItems.Count(x => x.State == ReceiptBatchState.Transferred)} · Entwurf gespeichert: {BatchItems.Count(x => x.State == ReceiptBatchState.DraftSaved)} · Rechnung erfasst: {BatchItems.Count(x => x.State == ReceiptBatchState.Completed)} · Doppelt: {BatchItems.Count(x => x.State == ReceiptBatchState.Duplicate)} · Fehler: {BatchItems.Count(x => x.State == ReceiptBatchState.Failed)} · Noch einzulesen: {BatchItems.Count(x => x.State is ReceiptBatchState.Waiting or ReceiptBatchState.Cancelled)} · Zurückgestellt: {BatchItems.Count(x => x.State == ReceiptBatchState.Skipped)}";
	public UiCommand ImportBatchCommand { get; private set; } = null!;
	public UiCommand ResumeBatchCommand { get; private set; } = null!;
	public UiCommand ShowBatchItemCommand { get; private set; } = null!;
	public UiCommand NextBatchItemCommand { get; private set; } = null!;
	public UiCommand SkipBatchItemCommand { get; private set; } = null!;
	public UiCommand ClearBatchCommand { get; private set; } = null!;

	/// <summary>
	/// Called from the constructor after InitializeRecognition. All batch commands also require
	/// BatchStorageReady and no running read, so nothing runs against an unconfirmed saved state.
	/// </summary>
	private void InitializeBatch()
	{
		InitializeBatchFilters();
		ImportBatchCommand = new(ImportBatchAsync, () => Enabled() && recognition is not null && !ReceiptIsRunning && BatchStorageReady);
		ResumeBatchCommand = new(RunBatchAsync, () => Enabled() && recognition is not null && !ReceiptIsRunning && BatchStorageReady && BatchItems.Any(x => x.CanRead));
		ShowBatchItemCommand = new(() => run(ShowBatchItemAsync, "Stapeleintrag zur Einzelprüfung geöffnet."), () => Enabled() && !ReceiptIsRunning && BatchStorageReady && BatchHasVisibleSelection);
		// Moves to the next visible row that needs review, after the current position with
		// wrap-around, and opens it. If there is none, only the progress text is updated.
		NextBatchItemCommand = new(() => run(async () =>
		{
			var next = NextVisibleBatchItem();
			if (next is null)
			{
				BatchProgress = "Kein weiterer offener Eintrag im aktuellen Filter. Bei Bedarf Filter zurücksetzen; geöffnete Rechnungsentwürfe ausdrücklich speichern.";
				return;
			}
			SelectedBatchRow = next;
			await ShowBatchItemAsync();
		}, "Nächster passender Stapeleintrag geöffnet."), () => Enabled() && !ReceiptIsRunning && BatchStorageReady && NextVisibleBatchItem() is not null);
		// Hides the selected row by writing the Skipped state first and then marking it in memory;
		// the archived original and any drafts are not touched.
		SkipBatchItemCommand = new(() => run(async () =>
		{
			var row = SelectedBatchRow!;
			const string message = "Aus der Arbeitsliste ausgeblendet. Original und gespeicherte Erfassungen bleiben erhalten. Unter Anzeigen → Ausgeblendet / später wiederfinden.";
			await PersistBatchChangeAsync(new("update", null, new(row.Id, ReceiptBatchState.Skipped, row.DocumentId, row.AlreadyExists, message, null), null, null, false, 0));
			row.Mark(ReceiptBatchState.Skipped, message);
			ClearReceipt();
			NotifyBatch();
		}, "Beleg aus der Arbeitsliste ausgeblendet."), () => Enabled() && !ReceiptIsRunning && BatchStorageReady && BatchHasVisibleSelection && (SelectedBatchRow?.NeedsReview ?? false));
		// After confirmation, appends a clear record and then empties the list in memory; rows
		// that were still waiting are not read.
		ClearBatchCommand = new(() => run(async () =>
		{
			if (!interaction.Confirm("Gespeicherte Stapelliste leeren? Originale, gespeicherte Rechnungen und Änderungshistorie bleiben erhalten. Noch wartende Dateien werden nicht eingelesen."))
				return;
			await PersistBatchChangeAsync(new("clear", null, null, null, null, false, 0));
			ResetBatch();
		}, "Stapelübersicht geleert."), () => Enabled() && !ReceiptIsRunning && BatchStorageReady && HasBatchWork);
	}

	/// <summary>
	/// The file dialog runs outside run, and an empty selection does nothing. The whole selection
	/// is rejected, not truncated, when it does not fit into the room left under
	/// ReceiptBatchService.MaximumFiles beside the rows already listed.
	/// </summary>
	private Task ImportBatchAsync()
	{
		var paths = dialogs.OpenDocuments();
		return paths.Count == 0 ? Task.CompletedTask : run(async () =>
		{
			if (paths.Count > ReceiptBatchService.MaximumFiles - BatchItems.Count)
				throw new DomainValidationException("Höchstens 25 Dateien je Stapelliste. Vorhandene Liste zuerst fertig prüfen und leeren oder weniger Dateien wählen.");
			if (paths.Any(string.IsNullOrWhiteSpace))
				throw new DomainValidationException("Gültige lokale Belegdateien auswählen.");
			// Row numbers continue after the existing rows, e.g. with 3 rows listed, two new files
			// get numbers 4 and 5. The rows are written to the store before they appear in
			// BatchItems.
			var rows = paths.Select((path, index) => new ReceiptBatchRow(BatchItems.Count + index + 1, path)).ToArray();
			await PersistBatchChangeAsync(new("add", rows.Select(x => x.Snapshot).ToArray(), null, null, null, false, 0));
			foreach (var row in rows) BatchItems.Add(row);
			BatchExpanded = true;
			NotifyBatch();
			await ReadBatchCoreAsync();
		}, "Stapelimport beendet. Prüfstand gespeichert; Ergebnisse einzeln prüfen.");
	}

	private Task RunBatchAsync() => run(ReadBatchCoreAsync, "Stapeleinlesen beendet. Ergebnisse einzeln prüfen.");

	/// <summary>
	/// Reads every row that CanRead through ReceiptBatchService on the thread pool. Import and
	/// progress callbacks are marshalled back to the captured scheduler, so row, revision and
	/// property changes happen in the UI context. OCR mode and rotation are captured at the start,
	/// so changing them later does not affect a running batch.
	/// </summary>
	private async Task ReadBatchCoreAsync()
	{
		var owner = company!.Value;
		// With a synchronization context (the UI thread) the callbacks are posted back to it;
		// otherwise the current scheduler is used.
		var scheduler = SynchronizationContext.Current is null
			? TaskScheduler.Current
			: TaskScheduler.FromCurrentSynchronizationContext();
		var work = BatchItems.Where(x => x.CanRead).Select(x => x.Work).ToArray();
		if (work.Length == 0) return;
		ClearReceipt();
		BatchExpanded = true;
		ArchiveExpanded = false;
		using var cancellation = new CancellationTokenSource();
		// The using disposes the source when the method ends, and the finally below clears the
		// field, so BatchIsRunning becomes false again in every outcome.
		batchCancellation = cancellation;
		NotifyBatch();
		// Document ids of rows that are already past reading are handed to the batch service as
		// already handled.
		var handled = BatchItems.Where(x => x.State is ReceiptBatchState.Ready or ReceiptBatchState.Transferred or ReceiptBatchState.Skipped or ReceiptBatchState.DraftSaved or ReceiptBatchState.Completed or ReceiptBatchState.Conflict).Where(x => x.DocumentId is not null).Select(x => x.DocumentId!.Value).ToArray();
		var force = ForceReceiptOcr;
		var angle = ReceiptRotation;
		try
		{
			// Import delegate: if the store can also import, the original is imported through it
			// with the current revision, and the returned revision is adopted; otherwise the
			// document service imports from the file path.
			var batch = new ReceiptBatchService(service, recognition!, async (item, ct) =>
				await Task.Factory.StartNew(
					async () =>
					{
						if (batchStore is IReceiptBatchImporter durableImporter)
						{
							var import = await Task.Run(() => durableImporter.ImportAsync(owner, batchRevision, item.Id, ct));
							batchRevision = import.Revision;
							return new DocumentImportResult(import.DocumentId, import.AlreadyExists);
						}
						return await service.ImportAsync(owner, item.FilePath, null, ct);
					},
					CancellationToken.None,
					TaskCreationOptions.DenyChildAttach,
					scheduler).Unwrap());
			await PersistBatchSelectionAsync();
			// Each progress update is awaited through StartNew plus Unwrap, so the batch service
			// waits until the update has been written to the store and applied to the row before
			// it goes on.
			var result = await Task.Run(() => batch.ReadAsync(owner, work, handled, force, angle, update => Task.Factory.StartNew(async () =>
			{
				// Updates that arrive after a mandant switch find no row and are ignored.
				var row = company != owner ? null
					: BatchItems.SingleOrDefault(x => x.Id == update.ItemId);
				if (row is not null)
				{
					await PersistBatchChangeAsync(new("update", null, update, null, null, false, 0));
					row.Apply(update);
					// Position is the 1-based index within this run's work list, e.g. the third
					// readable file of five shows "3 von 5".
					var position = Array.FindIndex(work, x => x.Id == update.ItemId) + 1;
					BatchProgress = $"{position} von {work.Length}: {row.FileName} · {row.Status}. Abbruch unten im Statusbereich.";
					NotifyBatch();
				}
			}, CancellationToken.None, TaskCreationOptions.DenyChildAttach, scheduler).Unwrap(), cancellation.Token));
			if (company != owner) return;
			BatchProgress = result.Cancelled ? "Stapel abgebrochen. Fertige Ergebnisse und archivierte Originale bleiben erhalten. Mit Offenen Rest einlesen fortsetzen." : "Stapel eingelesen. Jeden Eintrag auswählen und einzeln prüfen. Entwurf geöffnet bedeutet noch keine abgeschlossene Fachprüfung oder Speicherung.";
			// The reload brings in newly imported documents and, when a store is configured,
			// rebuilds the rows from it.
			await LoadAsync();
			if (!result.Cancelled)
			{
				// After a complete run, the first Ready row is opened, or else the first row
				// needing review.
				var next = BatchItems.FirstOrDefault(x => x.State == ReceiptBatchState.Ready) ?? BatchItems.FirstOrDefault(x => x.NeedsReview);
				SelectedBatchRow = next;
				await ShowBatchItemAsync();
			}
		}
		catch
		{
			// Rows left in Importing or Reading are marked Failed in memory only, and the
			// exception is rethrown to run.
			foreach (var row in BatchItems.Where(x => x.State is ReceiptBatchState.Importing or ReceiptBatchState.Reading))
				row.Mark(ReceiptBatchState.Failed, "Stapel unterbrochen. Originalablage vor erneutem Versuch prüfen; Dubletten werden wiederverwendet.");
			BatchProgress = "Stapel unterbrochen. Bisherige Ergebnisse und archivierte Originale bleiben erhalten; offenen Rest nach Fehlerbehebung erneut einlesen.";
			throw;
		}
		finally
		{
			batchCancellation = null;
			NotifyBatch();
		}
	}

	/// <summary>
	/// Opens the selected row for single review. The position is written first, so a storage
	/// failure aborts before the view changes. Rows without an archived document only show their
	/// message. The catalog is reloaded if the document is not in it yet, and the search is cleared
	/// so the filter cannot hide the document.
	/// </summary>
	private async Task ShowBatchItemAsync()
	{
		var row = SelectedBatchRow;
		if (row is null) return;
		await PersistBatchSelectionAsync();
		ClearReceipt();
		ReceiptExpanded = true;
		if (row.DocumentId is null)
		{
			SelectedDocument = null;
			ReceiptStatus = row.Message;
			return;
		}
		if (Documents.All(x => x.Id != row.DocumentId)) await LoadAsync();
		Search = "";
		SelectedDocument = Documents.SingleOrDefault(x => x.Id == row.DocumentId);
		if (SelectedDocument is null)
		{
			ReceiptStatus = "Archiviertes Original nicht in der aktuellen Belegliste gefunden. Liste neu laden und Original prüfen.";
			return;
		}
		var receipt = row.Receipt;
		// A stored reading is only shown again for the same mandant, original and content hash.
		if (receipt is not null && receipt.CompanyId == company && receipt.DocumentId == SelectedDocument.Id && receipt.Sha256 == SelectedDocument.Sha256)
			DisplayReceipt(receipt);
		else ReceiptStatus = row.Message;
	}

	/// <summary>
	/// Synchronous counterpart used by the SelectedBatchRow setter. It never reloads, so a document
	/// imported after the last load only shows the row message until ShowBatchItemAsync runs.
	/// </summary>
	private void TryDisplayBatchRow(ReceiptBatchRow? row)
	{
		if (row is null) return;
		// Recorded rows may have been imported after this catalog was loaded.
		// Only an original document in the current mandant may be selected.
		if (row.DocumentId is { } id && catalog.Documents.Any(d => d.Id == id))
		{
			Search = "";
			SelectedDocument = Documents.SingleOrDefault(d => d.Id == id);
			if (row.Receipt is { } receipt && receipt.CompanyId == company && SelectedDocument?.Sha256 == receipt.Sha256)
			{
				DisplayReceipt(receipt);
				ReceiptExpanded = true;
				return;
			}
		}
		ReceiptStatus = row.Message;
	}

	/// <summary>
	/// After a successful transfer, every Ready row for the same original is set to Transferred,
	/// together with the id of the draft that is currently open, if any. Only Ready rows are
	/// switched.
	/// </summary>
	private async Task RecordBatchTransferAsync(RecognizedReceipt value)
	{
		foreach (var row in BatchItems.Where(x => x.DocumentId == value.DocumentId && x.State == ReceiptBatchState.Ready))
		{
			var message = "Angaben im Rechnungsassistenten geöffnet; dieser Rechnungsentwurf ist noch nicht gespeichert. Dort fachlich prüfen und ausdrücklich speichern.";
			var draft = currentReceiptDraft?.Invoke();
			await PersistBatchChangeAsync(new("update", null, new(row.Id, ReceiptBatchState.Transferred, row.DocumentId, row.AlreadyExists, message, null), null, draft, false, 0));
			row.DraftId = draft;
			row.Mark(ReceiptBatchState.Transferred, message);
		}
		await PersistBatchSelectionAsync();
		NotifyBatch();
	}

	/// <summary>
	/// Transfer is allowed only if saving is confirmed and the original is either not in the
	/// worklist or has a visible non-duplicate row. No row for it may have a draft or be
	/// Transferred, Skipped, Completed or Conflict, and the selected row must not be its duplicate.
	/// BatchResults reflects the current filter, so a filter that hides the row also blocks the
	/// transfer.
	/// </summary>
	private bool BatchAllowsTransfer()
	{
		return BatchStorageReady
			&& (!BatchItems.Any(x => x.DocumentId == receipt?.DocumentId)
				|| BatchResults.Any(x => x.DocumentId == receipt?.DocumentId && x.State != ReceiptBatchState.Duplicate))
			&& !BatchItems.Any(x => x.DocumentId == receipt?.DocumentId
					&& (x.DraftId is not null
						|| x.State is ReceiptBatchState.Transferred or ReceiptBatchState.Skipped or ReceiptBatchState.Completed or ReceiptBatchState.Conflict))
			&& !(SelectedBatchRow?.DocumentId == receipt?.DocumentId
					&& SelectedBatchRow?.State == ReceiptBatchState.Duplicate);
	}

	/// <summary>
	/// Every non-duplicate row for the original takes the new reading. Transferred rows keep their
	/// state, and all others, including Skipped or DraftSaved rows, return to Ready with the totals
	/// status as their message.
	/// </summary>
	private async Task RecordBatchReadingAsync(RecognizedReceipt value)
	{
		// Reading the same original again updates its existing rows instead of adding new ones.
		foreach (var row in BatchItems.Where(x => x.DocumentId == value.DocumentId && x.State != ReceiptBatchState.Duplicate))
		{
			var state = row.State == ReceiptBatchState.Transferred ? row.State : ReceiptBatchState.Ready;
			await PersistBatchChangeAsync(new("update", null, new(row.Id, state, value.DocumentId, row.AlreadyExists, value.Reading.TotalsStatus, value), null, null, false, 0));
			row.ReadAgain(value);
		}
		NotifyBatch();
	}

	/// <summary>
	/// Cancels a running batch and empties the list while hydration suppresses selection writes. On
	/// a mandant change it also resets the revision, the storage flag, the query and the filter;
	/// the query and filter are set through their fields and notified by hand, so no refilter runs
	/// against half-reset state.
	/// </summary>
	private void ResetBatch(bool ownerChanged = false)
	{
		batchHydrating = true;
		try
		{
			batchCancellation?.Cancel();
			BatchItems.Clear();
			SelectedBatchRow = null;
			ClearReceipt();
			ArchiveExpanded = false;
			BatchExpanded = true;
			if (ownerChanged)
			{
				batchRevision = 0;
				batchUnstored = false;
				batchQuery = "";
				// Value 9 is the "Arbeitsliste" view; the reset command uses 0 instead.
				batchStateFilter = 9;
				Changed(nameof(BatchQuery));
				Changed(nameof(BatchStateFilter));
			}
			BatchProgress = "Arbeitsliste leer. Oben PDFs / Scans hinzufügen oder gespeicherte Originale im Belegarchiv öffnen.";
		}
		finally
		{
			batchHydrating = false;
			NotifyBatch();
		}
	}

	/// <summary>
	/// Central refresh after any row change: refilters, raises every derived batch property and
	/// re-evaluates commands.
	/// </summary>
	private void NotifyBatch()
	{
		RefreshBatchFilter();
		Changed(nameof(BatchSummary));
		Changed(nameof(BatchSelectionDetails));
		Changed(nameof(HasBatchWork));
		Changed(nameof(HasUnstoredBatch));
		Changed(nameof(BatchStorageStatus));
		Changed(nameof(BatchIsRunning));
		Changed(nameof(ReceiptIsRunning));
		RefreshCommands();
	}

	/// <summary>
	/// Exposes the selection only while the row is visible under the filter. The setter ignores
	/// null and writes made during refiltering, so a bound list that loses its item does not clear
	/// the real selection.
	/// </summary>
	public ReceiptBatchRow? SelectedBatchResult
	{
		get
		{
			var row = SelectedBatchRow;
			return row is null || !BatchResults.Contains(row) ? null : row;
		}
		set
		{
			if (!filteringBatch && value is not null && BatchResults.Contains(value))
				SelectedBatchRow = value;
		}
	}

	public string BatchFilterStatus
	{
		get
		{
			var row = SelectedBatchRow;
			return $"{BatchResults.Count} von {BatchItems.Count} Einträgen sichtbar." + (row is null ? ""
				: BatchResults.Contains(row) ? " Prüfposition: " + row.FileName + "."
				: " Der gewählte Stapeleintrag " + row.FileName + " liegt außerhalb des Filters. Originalansicht und Prüfposition bleiben erhalten. Filter zurücksetzen oder einen sichtbaren Eintrag wählen.");
		}
	}

	public UiCommand ResetBatchFiltersCommand { get; private set; } = null!;
	public UiCommand ReopenBatchItemCommand { get; private set; } = null!;

	/// <summary>
	/// Reset shows all entries (filter 0), unlike a mandant change, which returns to the worklist
	/// filter 9.
	/// </summary>
	private void InitializeBatchFilters()
	{
		ResetBatchFiltersCommand = new(() =>
		{
			batchQuery = "";
			batchStateFilter = 0;
			Changed(nameof(BatchQuery));
			Changed(nameof(BatchStateFilter));
			RefreshBatchFilter();
			return Task.CompletedTask;
		}, () => ready() && !ReceiptIsRunning);
		// Only offered for Skipped rows (see CanReopenBatchItem). A row with a stored reading goes
		// back to Ready without a new OCR run; otherwise it goes back to Waiting for the next
		// resume. With a store, the reload rebuilds the rows; without one, the row is opened
		// directly.
		ReopenBatchItemCommand = new(() => run(async () =>
		{
			var row = SelectedBatchRow!;
			var state = row.Receipt is null ? ReceiptBatchState.Waiting : ReceiptBatchState.Ready;
			var message = row.Receipt is null
				? "Zur Bearbeitung wieder aufgenommen. Mit Offenen Rest einlesen fortsetzen; archiviertes Original wird wiederverwendet."
				: "Zur Einzelprüfung wieder aufgenommen. Gespeicherte Lesevorschläge bleiben erhalten; keine erneute OCR.";
			await PersistBatchChangeAsync(new("update", null, new(row.Id, state, row.DocumentId, row.AlreadyExists, message, null), null, null, false, 0));
			row.Mark(state, message);
			NotifyBatch();
			if (batchStore is not null) await LoadAsync();
			else await ShowBatchItemAsync();
			BatchProgress = "Eintrag wieder aufgenommen. Vorhandene Erfassungen weiterbearbeiten; Original und Lesevorschläge bleiben erhalten.";
		}, "Stapeleintrag wieder aufgenommen."), CanReopenBatchItem);
	}

	/// <summary>
	/// A row must first match the state filter; then every whitespace-separated word of the query
	/// must occur in its combined text, ignoring case, and an empty query matches every row.
	/// </summary>
	private bool MatchesBatchFilter(ReceiptBatchRow row)
	{
		var matches = BatchStateFilter switch
		{
			0 => true,
			1 => row.NeedsReview || row.State is ReceiptBatchState.Importing or ReceiptBatchState.Reading,
			2 => row.CanRead || row.State is ReceiptBatchState.Importing or ReceiptBatchState.Reading,
			3 => row.State is ReceiptBatchState.Failed or ReceiptBatchState.Conflict,
			4 => row.State == ReceiptBatchState.DraftSaved,
			5 => row.State == ReceiptBatchState.Completed,
			6 => row.State == ReceiptBatchState.Skipped,
			7 => row.State == ReceiptBatchState.Duplicate,
			8 => row.State == ReceiptBatchState.Transferred,
			9 => row.NeedsReview || row.State is ReceiptBatchState.Importing or ReceiptBatchState.Reading or ReceiptBatchState.Transferred,
			_ => false
		};
		if (!matches) return false;
		var german = CultureInfo.GetCultureInfo("de-DE");
		// The gross amount is added in two spellings, so "1234,5" also yields "1.234,50 1234.50",
		// and searches for either form match.
		var amount = decimal.TryParse(row.Gross, NumberStyles.Number, german, out var gross)
			? gross.ToString("N2", german) + " " + gross.ToString("0.00", CultureInfo.InvariantCulture)
			: "";
		var text = string.Join(" ", row.FileName, row.InvoiceNumber, row.Gross, row.SupplierName, amount, row.Receipt?.Reading.Value("currency") ?? "");
		return BatchQuery.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.All(word => text.Contains(word, StringComparison.CurrentCultureIgnoreCase));
	}

	/// <summary>
	/// The selection is not changed here; rows outside the filter stay selected, as
	/// BatchFilterStatus reports.
	/// </summary>
	private void RefreshBatchFilter()
	{
		filteringBatch = true;
		try
		{
			BatchResults.Clear();
			foreach (var row in BatchItems.Where(MatchesBatchFilter))
				BatchResults.Add(row);
		}
		finally
		{
			filteringBatch = false;
		}
		Changed(nameof(SelectedBatchResult));
		Changed(nameof(BatchFilterStatus));
	}

	/// <summary>
	/// Picks the lowest-numbered visible review row after the current one, and wraps around if none
	/// follows, e.g. with row 3 selected and rows 1, 2 and 5 open, row 5 comes first, and after
	/// that row 1.
	/// </summary>
	private ReceiptBatchRow? NextVisibleBatchItem() => BatchResults
		.Where(x => x.NeedsReview && !ReferenceEquals(x, SelectedBatchRow))
		.OrderBy(x => x.Number <= (SelectedBatchRow?.Number ?? 0) ? 1 : 0)
		.ThenBy(x => x.Number)
		.FirstOrDefault();

	private bool BatchStorageReady => !batchUnstored;
	/// <summary>
	/// Without a store, any rows exist only in this session and count as unstored.
	/// </summary>
	public bool HasUnstoredBatch => batchUnstored || (batchStore is null && HasBatchWork);
	public string BatchStorageStatus => batchUnstored
		? "Prüfstand nicht vollständig bestätigt gespeichert. Gespeicherten Prüfstand neu laden; Originale bleiben erhalten."
		: batchStore is not null
			? "Stapel, Lesevorschläge und Prüfposition werden in dieser Buchhaltungsdatei gespeichert."
			: "Prüfliste nur in dieser Sitzung.";

	/// <summary>
	/// Replaces the two always-disabled commands from the initializers; their properties do not
	/// notify by themselves, hence the explicit Changed calls. A reload asks for confirmation only
	/// while unconfirmed changes exist.
	/// </summary>
	public void ConfigureBatchPersistence(IReceiptBatchStore store)
	{
		batchStore = store;
		LoadSavedBatchCommand = new(() => run(async () =>
		{
			if (batchUnstored && !interaction.Confirm("Gespeicherten Stapelstand neu laden? Nicht bestätigte Änderungen der Ansicht werden verworfen; Originale und gespeicherte Rechnungen bleiben erhalten."))
				return;
			await LoadAsync();
		}, "Gespeicherter Prüfstand geladen."), () => Enabled() && !ReceiptIsRunning);
		OpenBatchDraftCommand = new(() => run(async () =>
		{
			if (SelectedBatchRow?.DraftId is { } draft && openReceiptDraft is not null)
				await openReceiptDraft(draft);
		}, "Gespeicherte Erfassung geöffnet."), () => Enabled() && !ReceiptIsRunning && BatchHasVisibleSelection && openReceiptDraft is not null
			&& SelectedBatchRow?.DraftId is not null
			&& SelectedBatchRow.State is ReceiptBatchState.DraftSaved or ReceiptBatchState.Completed);
		Changed(nameof(LoadSavedBatchCommand));
		Changed(nameof(OpenBatchDraftCommand));
		NotifyBatch();
	}

	/// <summary>
	/// Supplies the id of the draft that is open now, used to tag transfers and to judge
	/// Transferred rows on restore, and a way to reopen saved drafts.
	/// </summary>
	public void ConfigureSavedReceiptDrafts(Func<Guid?> current, Func<Guid, Task<bool>> open)
	{
		currentReceiptDraft = current;
		openReceiptDraft = open;
		RefreshCommands();
	}

	/// <summary>
	/// Without a store this does nothing, which gives session-only mode. The expected revision is
	/// checked by the store; the revision is adopted only if the mandant is unchanged. Any failure
	/// sets the unstored flag and is wrapped in ReceiptBatchStorageException, and callers change
	/// memory only after this returns.
	/// </summary>
	private async Task PersistBatchChangeAsync(ReceiptBatchChange change)
	{
		if (batchStore is null) return;
		var owner = company!.Value;
		var expected = batchRevision;
		try
		{
			var revision = await Task.Run(() => batchStore!.AppendAsync(owner, expected, change, default));
			if (company == owner) batchRevision = revision;
			batchUnstored = false;
		}
		catch (Exception ex)
		{
			batchUnstored = true;
			NotifyBatch();
			throw new ReceiptBatchStorageException(ex is DomainValidationException
				? ex.Message + " Verarbeitung angehalten; gespeicherten Prüfstand neu laden."
				: "Stapelstand konnte nicht bestätigt gespeichert werden. Einlesen wurde angehalten. Originale bleiben erhalten; Speicherplatz/Zugriff prüfen und gespeicherten Prüfstand neu laden.", ex);
		}
	}

	/// <summary>
	/// Saves the selected row together with the OCR flag and rotation, but not while rows are being
	/// rebuilt.
	/// </summary>
	private Task PersistBatchSelectionAsync() => !batchHydrating && batchStore is not null
		? PersistBatchChangeAsync(new("select", null, null, SelectedBatchRow?.Id, null, ForceReceiptOcr, ReceiptRotation))
		: Task.CompletedTask;

	/// <summary>
	/// Fire-and-forget save of the position, attempted only when idle and confirmed; errors are
	/// left to run.
	/// </summary>
	private void SaveSelectionWhenIdle()
	{
		if (batchStore is not null && !batchHydrating && !ReceiptIsRunning && BatchStorageReady && ready())
			_ = run(PersistBatchSelectionAsync, "Prüfposition gespeichert.");
	}

	/// <summary>
	/// Rebuilds the rows from the store and reconciles each one with the saved drafts for its
	/// original. The state corrections are made in memory only; hydration suppresses selection
	/// writes during the rebuild. A load failure marks the state as unstored and rethrows.
	/// </summary>
	private async Task RestoreBatchAsync()
	{
		if (batchStore is null || BatchIsRunning) return;
		var owner = company;
		if (owner is null) return;
		StoredReceiptBatch stored;
		try
		{
			stored = await Task.Run(() => batchStore!.LoadAsync(owner.Value, default));
		}
		catch
		{
			batchUnstored = true;
			NotifyBatch();
			throw;
		}
		// The mandant may have changed during the load; the stale result is then discarded.
		if (company != owner) return;
		batchHydrating = true;
		try
		{
			batchRevision = stored.Revision;
			BatchItems.Clear();
			SelectedBatchRow = null;
			var openDraft = currentReceiptDraft?.Invoke();
			foreach (var item in stored.Items)
			{
				var row = new ReceiptBatchRow(item);
				// A missing list of drafts is treated as empty.
				var drafts = (stored.Documents ?? Array.Empty<ReceiptBatchDocument>()).Where(d => d.OriginalId == row.DocumentId).ToArray();
				if (row.State != ReceiptBatchState.Duplicate)
				{
					// More than one saved draft for an original is ambiguous, so the row becomes
					// Conflict and loses its draft link.
					if (drafts.Length > 1)
					{
						row.DraftId = null;
						row.Mark(ReceiptBatchState.Conflict, "Mehrere gespeicherte Erfassungen zum Original. Im Rechnungsbereich prüfen; keine weitere Übernahme.");
					}
					else if (drafts.Length == 1)
					{
						// A single draft is adopted: Completed if issued, otherwise DraftSaved,
						// unless the user had hidden the row.
						row.DraftId = drafts[0].Id;
						if (row.State != ReceiptBatchState.Skipped)
							row.Mark(drafts[0].Issued ? ReceiptBatchState.Completed : ReceiptBatchState.DraftSaved, "Gespeicherte Erfassung vorhanden. Bestehenden Entwurf / Rechnung öffnen verwenden; keine zweite Übernahme.");
					}
					else if (row.State == ReceiptBatchState.Transferred && (row.DraftId is null || row.DraftId != openDraft))
					{
						row.DraftId = null;
						row.Mark(row.Receipt is null ? ReceiptBatchState.Cancelled : ReceiptBatchState.Ready, "Der frühere Rechnungsentwurf war nur geöffnet und wurde nicht gespeichert. Vorschläge prüfen und bei Bedarf erneut übernehmen.");
					}
					else if (row.State is ReceiptBatchState.Importing or ReceiptBatchState.Reading)
						row.Mark(ReceiptBatchState.Cancelled, "Vorheriger Einleselauf wurde unterbrochen. Offenen Rest einlesen setzt ihn bewusst fort.");
					else if (row.State != ReceiptBatchState.Transferred)
						row.DraftId = null;
				}
				BatchItems.Add(row);
			}
			// These setters also clear the reading and try to save, but the save is skipped
			// because hydration is still on.
			ForceReceiptOcr = stored.ForceOcr;
			ReceiptRotation = stored.Rotation;
			batchUnstored = false;
			// Selection falls back from the saved row to the first row needing review, then to the
			// first row.
			SelectedBatchRow = BatchItems.FirstOrDefault(r => r.Id == stored.SelectedId)
				?? BatchItems.FirstOrDefault(r => r.NeedsReview)
				?? BatchItems.FirstOrDefault();
			if (BatchItems.Count > 0)
			{
				BatchExpanded = true;
				ArchiveExpanded = false;
				BatchProgress = "Gespeicherter Stapel geladen. Einzelprüfung fortsetzen; wartende oder unterbrochene Einträge werden erst auf Ihren Befehl eingelesen.";
			}
		}
		finally
		{
			batchHydrating = false;
			NotifyBatch();
		}
	}

	private string batchProgress = "Mehrere PDFs und Scans auswählen; danach jeden Beleg einzeln prüfen.";
	private bool batchExpanded = true;
	public ObservableCollection<ReceiptBatchRow> BatchItems { get; } = new();
	/// <summary>
	/// Null becomes empty, and the query is cut to 200 characters before it is stored and filtered.
	/// </summary>
	public string BatchQuery { get => batchQuery; set { value ??= ""; if (value.Length > 200) value = value[..200]; if (Set(ref batchQuery, value)) RefreshBatchFilter(); } } private string batchQuery = "";
	public int BatchStateFilter { get => batchStateFilter; set { if (Set(ref batchStateFilter, value)) RefreshBatchFilter(); } } private int batchStateFilter = 9;
	public ObservableCollection<ReceiptBatchRow> BatchResults { get; } = new();
	/// <summary>
	/// The worklist view (9) is listed first because it is also the default filter.
	/// </summary>
	public IReadOnlyList<BatchFilterChoice> BatchStateFilters { get; } =
	[
		new(9, "Arbeitsliste"),
		new(0, "Alle Einträge"),
		new(1, "Offene Bearbeitung"),
		new(2, "Noch einzulesen"),
		new(3, "Fehler / Klärung"),
		new(4, "Gespeicherte Entwürfe"),
		new(5, "Erfasste Rechnungen"),
		new(6, "Ausgeblendet / später"),
		new(7, "Doppelte Inhalte"),
		new(8, "Ungespeichert geöffnet")
	];
	public UiCommand LoadSavedBatchCommand { get; private set; } = new(() => Task.CompletedTask, () => false);
	public UiCommand OpenBatchDraftCommand { get; private set; } = new(() => Task.CompletedTask, () => false);
	/// <summary>
	/// Empty until LoadAsync succeeds, and again after ClearCatalog.
	/// </summary>
	private DocumentCatalog catalog = new([], []);
	private string companyName = "Kein Mandant ausgewählt";
	private string search = "";
	private string info = "";
	public ObservableCollection<DocumentBookingChoice> LinkedBookings { get; } = new();
	public ObservableCollection<DocumentInfo> Documents { get; } = new();
	public ObservableCollection<DocumentBookingChoice> Bookings { get; } = new();
	public ObservableCollection<DocumentHistoryItem> History { get; } = new();
	private string receiptStatus = "PDF oder Scan auswählen und einlesen. Erkannte Angaben anschließend am Original prüfen.";
	public ObservableCollection<ReceiptField> ReceiptFields { get; } = new();
	/// <summary>
	/// Angles are in degrees and are passed as they are to recognition and to the saved state.
	/// </summary>
	public IReadOnlyList<ReceiptRotation> ReceiptRotations { get; } =
	[
		new(0, "Ohne Drehung"), new(90, "90° im Uhrzeigersinn"),
		new(180, "180° drehen"), new(270, "90° gegen Uhrzeigersinn")
	];
	/// <summary>
	/// Builds the document commands first; LoadCommand must exist before Changed starts refreshing
	/// commands.
	/// </summary>
	public DocumentsViewModel(DocumentService service, IDocumentDialogs dialogs, IUserInteraction interaction, Func<Func<Task>, string, Task> run, Func<bool> ready, Func<Task>? changed = null)
	{
		this.service = service;
		this.dialogs = dialogs;
		this.interaction = interaction;
		this.run = run;
		this.ready = ready;
		this.changed = changed;
		LoadCommand = new(() => run(LoadAsync, "Belegliste geladen."), Enabled);
		ImportCommand = new(() => ImportAsync(false), Enabled);
		RevisionCommand = new(() => ImportAsync(true), () => Enabled() && SelectedDocument is not null);
		ExportCommand = new(ExportAsync, () => Enabled() && SelectedDocument is not null);
		AssignCommand = new(() => AssignAsync(true), () => Enabled() && SelectedDocument is not null && SelectedBooking is not null && !IsAssigned);
		UnassignCommand = new(() => AssignAsync(false), () => Enabled() && IsAssigned);
		OpenCommand = new(OpenAsync, () => Enabled() && SelectedDocument is not null);
		BeginBookingCommand = new(() => beginBooking!(SelectedDocument!.Id), () => Enabled() && SelectedDocument is not null && beginBooking is not null);
		ShowBookingCommand = new(() => showBooking!(SelectedLinkedBooking!.Id), () => Enabled() && SelectedLinkedBooking is not null && showBooking is not null);
		InitializeRecognition();
		InitializeBatch();
	}

	/// <summary>
	/// Shared gate for nearly every command: a mandant is selected and the host reports ready.
	/// </summary>
	private bool Enabled() => service is not null && dialogs is not null && company.HasValue && ready();
	public UiCommand LoadCommand { get; }
	public UiCommand ImportCommand { get; }
	public UiCommand RevisionCommand { get; }
	public UiCommand ExportCommand { get; }
	public UiCommand AssignCommand { get; }
	public UiCommand UnassignCommand { get; }
	public UiCommand OpenCommand { get; }
	public UiCommand BeginBookingCommand { get; }
	public UiCommand ShowBookingCommand { get; }
	public DocumentBookingChoice? SelectedLinkedBooking
	{
		get => selectedLinkedBooking;
		set => Set(ref selectedLinkedBooking, value);
	}
	public void ConfigureNavigation(Func<Guid, Task> begin, Func<Guid, Task> show)
	{
		beginBooking = begin;
		showBooking = show;
		RefreshCommands();
	}
	public string CompanyName => companyName;
	public string Info { get => info; private set => Set(ref info, value); }
	/// <summary>
	/// Each change refilters Documents and keeps the selection if it is still visible.
	/// </summary>
	public string Search { get => search; set { if (Set(ref search, value)) Filter(); } }
	/// <summary>
	/// A new document drops any reading on display and rebuilds the linked bookings and history.
	/// </summary>
	public DocumentInfo? SelectedDocument
	{
		get => selectedDocument;
		set { if (Set(ref selectedDocument, value)) { ClearReceipt(); UpdateHistory(); Changed(nameof(Details)); Changed(nameof(ReceiptSourceLabel)); Changed(nameof(IsAssigned)); Changed(nameof(ActiveAssignments)); } }
	}
	public DocumentBookingChoice? SelectedBooking
	{
		get => selectedBooking;
		set { if (Set(ref selectedBooking, value)) Changed(nameof(IsAssigned)); }
	}
	/// <summary>
	/// Only the latest event for this document and booking pair counts, e.g. Assigned followed by
	/// Unassigned yields false.
	/// </summary>
	public bool IsAssigned => SelectedDocument is not null && SelectedBooking is not null
		&& catalog.Events.LastOrDefault(x => x.DocumentId == SelectedDocument.Id && x.JournalEntryId == SelectedBooking.Id)?.EventType == "Assigned";
	public string Details => SelectedDocument is null ? "Beleg auswählen, um Hash, Fassungsbeziehung und Historie zu sehen."
		: $"Beleg-ID: {SelectedDocument.Id}\nSHA-256: {SelectedDocument.Sha256}\nVorgänger: {SelectedDocument.PreviousDocumentId?.ToString() ?? "keiner"}";
	/// <summary>
	/// Groups the document's events by journal entry and keeps entries whose last event is
	/// Assigned; entries missing from Bookings are shown by their raw id.
	/// </summary>
	public string ActiveAssignments
	{
		get
		{
			var active = catalog.Events.Where(x => x.DocumentId == SelectedDocument?.Id && x.JournalEntryId is not null).GroupBy(x => x.JournalEntryId!.Value)
				.Where(x => x.Last().EventType == "Assigned")
				.Select(x => Bookings.FirstOrDefault(b => b.Id == x.Key)?.Label ?? x.Key.ToString()).ToArray();
			return active.Length == 0 ? "Aktuelle Zuordnungen: keine"
				: "Aktuelle Zuordnungen:\n" + string.Join("\n", active);
		}
	}
	/// <summary>
	/// Null-conditional because the batch and recognition commands are still null while the
	/// constructor builds the first commands.
	/// </summary>
	public void RefreshCommands()
	{
		foreach (var command in new[] { LoadCommand, ImportCommand, RevisionCommand, ExportCommand, AssignCommand, UnassignCommand, OpenCommand, BeginBookingCommand, ShowBookingCommand, ReadReceiptCommand, CancelReceiptCommand, TransferReceiptCommand, ImportBatchCommand, ResumeBatchCommand, ShowBatchItemCommand, NextBatchItemCommand, SkipBatchItemCommand, ClearBatchCommand, LoadSavedBatchCommand, OpenBatchDraftCommand, ResetBatchFiltersCommand, ReopenBatchItemCommand })
			command?.Refresh();
	}
	/// <summary>
	/// Every property notification also re-evaluates command availability, once LoadCommand exists.
	/// </summary>
	protected override void Changed(string name = "")
	{
		base.Changed(name);
		if (LoadCommand is not null) RefreshCommands();
	}
	/// <summary>
	/// Rebuilds the booking list for the journal and always clears the catalog, so the caller must
	/// run LoadAsync afterwards. A booking selection survives only when the mandant stays the same;
	/// a new mandant also resets the worklist, search and info text.
	/// </summary>
	public void SetCompany(Application.Workspace.CompanyInfo? selected, IReadOnlyList<Application.Workspace.JournalInfo> journal)
	{
		var companyChanged = company != selected?.Id;
		company = selected?.Id;
		companyName = selected?.Name ?? "Kein Mandant ausgewählt";
		// Changing mandant also changes journal IDs; never keep a stale booking selection.
		var booking = companyChanged ? null : SelectedBooking?.Id;
		Bookings.Clear();
		foreach (var journalEntry in journal)
			Bookings.Add(new(journalEntry.Id, $"{journalEntry.BookingDate:dd.MM.yyyy} · {journalEntry.DocumentNumber} · {journalEntry.Description}"));
		SelectedBooking = Bookings.FirstOrDefault(x => x.Id == booking);
		ClearCatalog();
		if (companyChanged)
		{
			ResetBatch(true);
			Search = "";
			Info = "";
		}
		Changed(nameof(CompanyName));
	}

	private void ClearCatalog()
	{
		catalog = new([], []);
		Documents.Clear();
		SelectedDocument = null;
		History.Clear();
	}

	/// <summary>
	/// Keeps the selected document across the reload and restores the saved worklist after the
	/// catalog. Any failure clears the catalog before rethrowing, so no partial state stays on
	/// display.
	/// </summary>
	public async Task LoadAsync()
	{
		if (company is not { } owner || service is null) { ClearCatalog(); return; }
		var selected = SelectedDocument?.Id;
		try
		{
			catalog = await Task.Run(() => service.LoadAsync(company.Value));
			Filter(selected);
			await RestoreBatchAsync();
		}
		catch
		{
			ClearCatalog();
			throw;
		}
	}

	private void Filter() => Filter(SelectedDocument?.Id);

	/// <summary>
	/// File names match case-insensitively under the current culture, and hash and id match
	/// ordinally ignoring case; an empty search matches every document. The previous selection is
	/// kept if still listed, otherwise the first document is selected.
	/// </summary>
	private void Filter(Guid? selected)
	{
		Documents.Clear();
		foreach (var document in catalog.Documents.Where(x => x.FileName.Contains(Search, StringComparison.CurrentCultureIgnoreCase)
			|| x.Sha256.Contains(Search, StringComparison.OrdinalIgnoreCase) || x.Id.ToString().Contains(Search, StringComparison.OrdinalIgnoreCase)))
			Documents.Add(document);
		SelectedDocument = Documents.FirstOrDefault(x => x.Id == selected) ?? Documents.FirstOrDefault();
		UpdateHistory();
		Changed(nameof(IsAssigned));
		Changed(nameof(ActiveAssignments));
	}

	/// <summary>
	/// Linked bookings use the same last-event-wins rule as ActiveAssignments. History is listed
	/// newest first, known event types are translated, and unknown ones are shown as they are.
	/// </summary>
	private void UpdateHistory()
	{
		var selectedLinked = SelectedLinkedBooking?.Id;
		var active = catalog.Events
			.Where(x => x.DocumentId == SelectedDocument?.Id && x.JournalEntryId is not null)
			.GroupBy(x => x.JournalEntryId!.Value)
			.Where(x => x.Last().EventType == "Assigned")
			.Select(x => x.Key).ToHashSet();
		LinkedBookings.Clear();
		foreach (var booking in Bookings.Where(x => active.Contains(x.Id)))
			LinkedBookings.Add(booking);
		SelectedLinkedBooking = LinkedBookings.FirstOrDefault(x => x.Id == selectedLinked) ?? LinkedBookings.FirstOrDefault();
		History.Clear();
		foreach (var entry in catalog.Events.Where(x => x.DocumentId == SelectedDocument?.Id).Reverse())
			History.Add(new(entry.Sequence, entry.Timestamp.ToLocalTime(), entry.EventType switch
			{
				"Imported" => "Importiert", "Assigned" => "Zugeordnet", "Unassigned" => "Zuordnung aufgehoben", _ => entry.EventType
			}, entry.JournalEntryId is { } id ? Bookings.FirstOrDefault(x => x.Id == id)?.Label ?? id.ToString() : "—", entry.Actor));
	}

	/// <summary>
	/// A new revision needs confirmation and stores the selected document as its predecessor. If
	/// the content already exists for the mandant, the existing document is selected instead.
	/// </summary>
	private Task ImportAsync(bool revision)
	{
		var previous = revision ? SelectedDocument?.Id : null;
		if (revision && !interaction.Confirm("Eine neue Fassung als eigenen Originalbeleg speichern? Der ausgewählte Beleg und seine Zuordnungen bleiben erhalten. Zuordnungen werden nicht automatisch übertragen."))
			return Task.CompletedTask;
		var path = dialogs.OpenDocument();
		return path is null ? Task.CompletedTask : run(async () =>
		{
			Info = "";
			var result = await Task.Run(() => service!.ImportAsync(company!.Value, path, previous));
			Info = result.AlreadyExists ? "Dieser Inhalt ist beim Mandanten bereits vorhanden. Bestehender Beleg wurde ausgewählt; keine neue Fassung oder Zuordnung angelegt." : "Originalbeleg in der .ledger-Datei gespeichert. Zuordnungen können jetzt ergänzt werden.";
			await ReloadAfterWriteAsync();
			Search = "";
			SelectedDocument = Documents.FirstOrDefault(x => x.Id == result.DocumentId);
			ArchiveExpanded = true;
		}, "Belegimport geprüft und abgeschlossen.");
	}

	/// <summary>
	/// The document is captured before the dialog, so later selection changes do not alter what is
	/// exported.
	/// </summary>
	private Task ExportAsync()
	{
		var selected = SelectedDocument!;
		var destination = dialogs.SaveDocument(selected.FileName);
		return destination is null ? Task.CompletedTask : run(async () =>
		{
			Info = "";
			await Task.Run(() => service!.ExportAsync(company!.Value, selected.Id, destination));
			Info = $"Originalbeleg nach Hashprüfung unverschlüsselt exportiert: {destination}";
		}, "Originalbeleg exportiert.");
	}

	/// <summary>
	/// Ids are captured before run starts, so the preview belongs to the document that was selected
	/// when the command ran.
	/// </summary>
	private Task OpenAsync()
	{
		var document = SelectedDocument!.Id;
		var selectedCompany = company!.Value;
		return run(async () =>
		{
			var original = await Task.Run(() => service!.ReadAsync(selectedCompany, document));
			dialogs.ShowPreview(original);
		}, "Belegvorschau geöffnet.");
	}

	private Task AssignAsync(bool assign)
	{
		var document = SelectedDocument!.Id;
		var entry = SelectedBooking!.Id;
		return run(async () =>
		{
			Info = "";
			await Task.Run(() => service!.SetAssignmentAsync(company!.Value, document, entry, assign));
			Info = assign ? "Zuordnung gespeichert und protokolliert." : "Zuordnung aufgehoben und protokolliert.";
			await ReloadAfterWriteAsync();
		}, "Belegzuordnung gespeichert.");
	}
	/// <summary>
	/// Runs after a write that already succeeded; if the reload or the host callback fails, Info
	/// says so and the exception is rethrown.
	/// </summary>
	private async Task ReloadAfterWriteAsync()
	{
		try
		{
			await LoadAsync();
			if (changed is not null) await changed();
		}
		catch
		{
			Info += " Die Änderung ist gespeichert, aber die Ansicht konnte nicht neu geladen werden. Bitte aktualisieren.";
			throw;
		}
	}

	public string ReceiptStatus
	{
		get => receiptStatus;
		private set => Set(ref receiptStatus, value);
	}

	public string ReceiptText => receipt?.Reading.Text ?? "";
	public string ReceiptSourceLabel => SelectedDocument is null
		? "Kein archiviertes Original zur Einzelprüfung ausgewählt."
		: $"Ausgewähltes Original: {SelectedDocument.FileName}";
	public string ReceiptSummary => receipt is null ? ""
		: $"Gelesene Gesamtsummen · Netto: {receipt.Reading.Value("net")} · Steuer: {receipt.Reading.Value("tax")} · Brutto: {receipt.Reading.Value("gross")} · Währung: {receipt.Reading.Value("currency")}";
	/// <summary>
	/// A single read and a batch run exclude each other through this flag.
	/// </summary>
	public bool ReceiptIsRunning => receiptCancellation is not null || BatchIsRunning;
	public bool ReceiptExpanded
	{
		get => receiptExpanded;
		set => Set(ref receiptExpanded, value);
	}
	/// <summary>
	/// Changing the OCR mode or the rotation invalidates the reading on display, because it was
	/// produced with the old settings.
	/// </summary>
	public bool ForceReceiptOcr
	{
		get => forceReceiptOcr;
		set { if (Set(ref forceReceiptOcr, value)) { ClearReceipt(); SaveSelectionWhenIdle(); } }
	}
	public int ReceiptRotation
	{
		get => receiptRotation;
		set { if (Set(ref receiptRotation, value)) { ClearReceipt(); SaveSelectionWhenIdle(); } }
	}
	public UiCommand ReadReceiptCommand { get; private set; } = null!;
	public UiCommand CancelReceiptCommand { get; private set; } = null!;
	public UiCommand TransferReceiptCommand { get; private set; } = null!;

	public void ConfigureRecognition(ReceiptRecognitionService value)
	{
		recognition = value;
		RefreshCommands();
	}

	public void ConfigureReceiptTransfer(Func<RecognizedReceipt, Task<bool>> value)
	{
		receiptTransfer = value;
		RefreshCommands();
	}

	/// <summary>
	/// Reading is offered only for PDF, PNG, JPEG and TIFF originals.
	/// </summary>
	private void InitializeRecognition()
	{
		ReadReceiptCommand = new(ReadReceiptAsync, () => Enabled()
			&& recognition is not null && BatchStorageReady
			&& SelectedDocument?.MediaType is "application/pdf" or "image/png" or "image/jpeg" or "image/tiff"
			&& !ReceiptIsRunning);
		// Cancels whichever of the two operations is running; it stays enabled while either has a
		// token that has not been cancelled yet.
		CancelReceiptCommand = new(() =>
		{
			receiptCancellation?.Cancel();
			batchCancellation?.Cancel();
			RefreshCommands();
			return Task.CompletedTask;
		}, () => (receiptCancellation is not null && !receiptCancellation.IsCancellationRequested)
			|| (batchCancellation is not null && !batchCancellation.IsCancellationRequested));
		// At execution the reading is checked again against mandant, document and hash, since the
		// selection may have changed after the command was enabled. The batch is updated only when
		// the transfer delegate reports success.
		TransferReceiptCommand = new(() => run(async () =>
		{
			var current = receipt;
			if (current is null || current.CompanyId != company || current.DocumentId != SelectedDocument?.Id || current.Sha256 != SelectedDocument.Sha256)
				return;

			if (await receiptTransfer!(current))
			{
				await RecordBatchTransferAsync(current);
				ReceiptStatus = "Angaben in den Rechnungsassistenten übernommen. Original, Empfänger, Lieferant, Datum, Währung, Positionen, Steuern und Konten dort prüfen; noch nichts gespeichert oder gebucht.";
			}
		}, "Übernahme geprüft."), () => Enabled()
			&& receiptTransfer is not null
			&& receipt?.CompanyId == company
			&& receipt.DocumentId == SelectedDocument?.Id
			&& !ReceiptIsRunning
			&& BatchAllowsTransfer());
	}

	/// <summary>
	/// Also cancels a running single read, so changing the selection, OCR mode or rotation aborts
	/// it.
	/// </summary>
	private void ClearReceipt()
	{
		receiptCancellation?.Cancel();
		receipt = null;
		ReceiptFields.Clear();
		Changed(nameof(ReceiptText));
		Changed(nameof(ReceiptSummary));
		ReceiptStatus = "PDF oder Scan auswählen und einlesen. Erkannte Angaben anschließend am Original prüfen.";
	}

	/// <summary>
	/// Settings are captured before ClearReceipt, which cancels only an earlier read, because the
	/// new token is created later inside run.
	/// </summary>
	private Task ReadReceiptAsync()
	{
		var id = SelectedDocument!.Id;
		var owner = company!.Value;
		var force = ForceReceiptOcr;
		var angle = ReceiptRotation;
		ClearReceipt();
		ReceiptExpanded = true;
		return run(async () =>
		{
			using var cancellation = new CancellationTokenSource();
			receiptCancellation = cancellation;
			Changed(nameof(ReceiptIsRunning));
			RefreshCommands();
			ReceiptStatus = "Lese Beleg lokal … Textebene und bei Bedarf OCR. Abbrechen ist unten im Statusbereich möglich.";
			try
			{
				var result = await Task.Run(() => recognition!.ReadAsync(owner, id, force, angle, cancellation.Token));
				// A cancellation that arrives after the service has finished still discards the
				// result.
				cancellation.Token.ThrowIfCancellationRequested();
				// Results for a mandant or document that is no longer selected are dropped without
				// a status change.
				if (company != owner || SelectedDocument?.Id != id) return;
				await RecordBatchReadingAsync(result);
				DisplayReceipt(result);
			}
			catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
			{
				if (company == owner && SelectedDocument?.Id == id)
					ReceiptStatus = "Einlesen abgebrochen. Kein Entwurf angelegt; archiviertes Original erhalten.";
			}
			catch (Exception ex)
			{
				receipt = null;
				ReceiptFields.Clear();
				Changed(nameof(ReceiptText));
				ReceiptStatus = ex is ReceiptRecognitionException || ex is DomainValidationException ? ex.Message
					: "Beleg konnte nicht vollständig gelesen werden. Kein Entwurf angelegt; Original bleibt erhalten. Fehlermeldung beachten oder manuell erfassen.";
				throw;
			}
			finally
			{
				receiptCancellation = null;
				Changed(nameof(ReceiptIsRunning));
				RefreshCommands();
			}
		}, "Belegerkennung beendet.");
	}

	/// <summary>
	/// The status counts fields with a non-empty value, e.g. 7 of 10 fields filled gives "7 von 10
	/// Angaben vorgeschlagen".
	/// </summary>
	private void DisplayReceipt(RecognizedReceipt result)
	{
		receipt = result;
		ReceiptFields.Clear();
		foreach (var field in result.Reading.Fields) ReceiptFields.Add(field);
		Changed(nameof(ReceiptText));
		Changed(nameof(ReceiptSummary));
		ReceiptStatus = $"{result.Reading.Pages.Count} Seite(n) gelesen. {result.Reading.Fields.Count(f => f.Value.Length > 0)} von {result.Reading.Fields.Count} Angaben vorgeschlagen. Keine fachliche Prüfung. {result.Reading.TotalsStatus}";
	}
	/// <summary>
	/// Batch actions need the selected row to be visible under the current filter, not only
	/// selected.
	/// </summary>
	private bool BatchHasVisibleSelection
	{
		get
		{
			var row = SelectedBatchRow;
			return row is not null && BatchResults.Contains(row);
		}
	}
	private bool CanReopenBatchItem() => Enabled() && !ReceiptIsRunning && BatchStorageReady && BatchHasVisibleSelection && SelectedBatchRow?.State == ReceiptBatchState.Skipped;
}
