/*
 * Represents one queued source file of a batch import as a bindable row. A row is either created
 * fresh from a sequence number and path, or rebuilt from a stored item so that saved state
 * survives a restart. Apply, Mark and ReadAgain are the only paths that change its state, and each
 * one ends by raising change notifications. Snapshot turns the row back into a stored item, while
 * Work passes on only the identifiers the import needs.
 */
using RenmeVik.Application.Documents;

namespace RenmeVik.Desktop.ViewModels;

// Eine Zeile der serialisierten Quellenverarbeitung. Der gespeicherte Zustand bleibt sichtbar,
// auch wenn eine spätere Sitzung den laufenden Import nicht erreicht.
public sealed class ReceiptBatchRow : ObservableObject
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Message { get; private set; } = "Zum Import vorgemerkt; noch nicht archiviert.";

    internal ReceiptBatchRow(int number, string path)
    {
        Number = number;
        FilePath = path;
    }

    /// <summary>
    /// Restores Id and DraftId first, then routes the rest through Apply, so the stored state,
    /// message and reading replace the default message.
    /// </summary>
    internal ReceiptBatchRow(StoredReceiptBatchItem item)
    {
        Id = item.Id;
        Number = item.Number;
        FilePath = item.FilePath;
        DraftId = item.DraftId;
        Apply(new ReceiptBatchUpdate(item.Id, item.State, item.DocumentId, item.AlreadyExists, item.Message, item.Receipt));
    }

    public int Number { get; }
    internal string FilePath { get; }
    public string FileName => Path.GetFileName(FilePath);
    public Guid? DocumentId { get; private set; }
    public bool AlreadyExists { get; private set; }
    public ReceiptBatchState State { get; private set; }

    /// <summary>
    /// Any state not listed here falls through to the hidden/later text.
    /// </summary>
    public string Status => State switch
    {
        ReceiptBatchState.Waiting => "Wartet",
        ReceiptBatchState.Importing => "Import läuft",
        ReceiptBatchState.Reading => "Einlesen läuft",
        ReceiptBatchState.Ready => "Einzeln prüfen",
        ReceiptBatchState.Duplicate => "Doppelt im Stapel",
        ReceiptBatchState.Failed => "Fehler – prüfen",
        ReceiptBatchState.Cancelled => "Abgebrochen",
        ReceiptBatchState.Transferred => "Entwurf ungespeichert",
        ReceiptBatchState.DraftSaved => "Entwurf gespeichert",
        ReceiptBatchState.Completed => "Rechnung erfasst",
        ReceiptBatchState.Conflict => "Mehrere Erfassungen",
        _ => "Ausgeblendet / später"
    };

    /// <summary>
    /// For example, a set DocumentId with AlreadyExists true gives "Wiederverwendet". Without a
    /// DocumentId, AlreadyExists is ignored.
    /// </summary>
    public string OriginalStatus => DocumentId is null
        ? "Noch nicht bestätigt"
        : AlreadyExists ? "Wiederverwendet" : "Archiviert";
    /// <summary>
    /// These three read fields of the current reading and show empty text when no receipt is held.
    /// </summary>
    public string InvoiceNumber => Receipt?.Reading.Value("number") ?? "";
    public string SupplierName => Receipt?.Reading.Value("supplier") ?? "";
    public string Gross => Receipt?.Reading.Value("gross") ?? "";
    internal RecognizedReceipt? Receipt { get; private set; }
    public Guid? DraftId { get; internal set; }

    internal StoredReceiptBatchItem Snapshot => new(
        Id,
        Number,
        FilePath,
        DocumentId,
        AlreadyExists,
        State,
        Message,
        Receipt,
        DraftId);

    /// <summary>
    /// Only Waiting, Failed or Cancelled rows may be read again. Importing, Reading and finished
    /// states are excluded.
    /// </summary>
    internal bool CanRead => State is ReceiptBatchState.Waiting
        or ReceiptBatchState.Failed
        or ReceiptBatchState.Cancelled;

    internal bool NeedsReview => State is ReceiptBatchState.Waiting
        or ReceiptBatchState.Ready
        or ReceiptBatchState.Failed
        or ReceiptBatchState.Cancelled
        or ReceiptBatchState.DraftSaved
        or ReceiptBatchState.Conflict;

    internal ReceiptBatchItem Work => new(Id, FilePath, DocumentId, AlreadyExists);

    /// <summary>
    /// Replaces all five fields at once, so an update without a receipt clears the invoice number,
    /// supplier and gross shown.
    /// </summary>
    internal void Apply(ReceiptBatchUpdate update)
    {
        State = update.State;
        DocumentId = update.DocumentId;
        AlreadyExists = update.AlreadyExists;
        Message = update.Message;
        Receipt = update.Receipt;
        Notify();
    }

    /// <summary>
    /// Changes only state and message; the document, the duplicate flag and the reading stay as
    /// they are.
    /// </summary>
    internal void Mark(ReceiptBatchState state, string message)
    {
        State = state;
        Message = message;
        Notify();
    }

    internal void ReadAgain(RecognizedReceipt value)
    {
        Receipt = value;
        // The document id comes from the new reading and overwrites any earlier one.
        DocumentId = value.DocumentId;
        // An unsaved draft stays Transferred after a new reading, so the pending draft is not
        // hidden behind Ready.
        if (State is not ReceiptBatchState.Transferred)
        {
            State = ReceiptBatchState.Ready;
        }
        Message = value.Reading.TotalsStatus;
        Notify();
    }

    private void Notify()
    {
        // Derived texts are raised by name because they are computed from State, DocumentId and
        // Receipt. DraftId is not in this list.
        foreach (string name in new[]
        {
            nameof(State), nameof(Status), nameof(DocumentId), nameof(AlreadyExists),
            nameof(OriginalStatus), nameof(Message), nameof(InvoiceNumber),
            nameof(SupplierName), nameof(Gross)
        }) Changed(name);
    }
}
