/*
 * Tracks one batch receipt through archiving, OCR, review and booking, and shows German status and
 * message texts for it. Apply takes each batch update and an optional OCR draft. It copies the
 * document id and duplicate flag into the work item and raises change notifications for FileName
 * and Status. SetReady goes through Apply with the Ready state and may record the saved fields and
 * version. Finish marks the row completed and clears all draft and saved data.
 */
using System;
using System.ComponentModel;
using System.IO;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Documents;

namespace RenmeVik.AvaloniaPrototype;

sealed class ReceiptDraftRow : INotifyPropertyChanged
{
    public ReceiptDraftRow(ReceiptBatchItem item)
    {
        Work = item;
        FileName = Path.GetFileName(item.FilePath);
        Message = "Bereit zum Einlesen.";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal ReceiptBatchItem Work { get; private set; }

    public string FileName { get; private set; }

    internal string Message { get; private set; }

    /// <summary>
    /// Waiting, Failed and Cancelled rows may be read again, while rows that are busy, ready,
    /// duplicate or completed may not.
    /// </summary>
    internal bool CanRead => State is (ReceiptBatchState.Waiting or ReceiptBatchState.Failed or ReceiptBatchState.Cancelled);
    internal bool IsFinished => State is ReceiptBatchState.Duplicate or ReceiptBatchState.Completed;
    /// <summary>
    /// Waiting and any unlisted state show the waiting text.
    /// </summary>
    public string Status => State switch
    {
        ReceiptBatchState.Importing => "Original wird archiviert",
        ReceiptBatchState.Reading => "Texterkennung läuft",
        ReceiptBatchState.Ready => "Entwurf zur Prüfung",
        ReceiptBatchState.Failed => "Einlesen fehlgeschlagen",
        ReceiptBatchState.Cancelled => "OCR abgebrochen",
        ReceiptBatchState.Duplicate => "Doppelt im Stapel",
        ReceiptBatchState.Completed => "Buchung gespeichert",
        _ => "Wartet auf OCR"
    };

    internal ReceiptBatchState State { get; private set; }

    internal void Apply(ReceiptBatchUpdate update, OcrBookingDraft? draft)
    {
        // Work is replaced by a copy that carries the update's document id and existence flag, and
        // all other fields are kept.
        Work = Work with { DocumentId = update.DocumentId, AlreadyExists = update.AlreadyExists };
        // An update without a receipt keeps the earlier receipt and file name.
        if (update.Receipt is { } receipt)
        {
            Receipt = receipt;
            FileName = receipt.FileName;
        }

        State = update.State;
        // When a draft is given, the review hint replaces the update's own message.
        Message = draft is null ? update.Message : "Angaben am Original prüfen und im Journal ergänzen.";
        Draft = draft;

        // Listeners are told only about FileName and Status.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
    }

    internal OcrBookingDraft? Draft { get; set; }
    internal RecognizedReceipt? Receipt { get; private set; }
    internal OcrBookingDraft? SavedFields { get; private set; }
    internal Guid? SavedVersion { get; private set; }

    internal void SetReady(OcrBookingDraft? fields, Guid? version, RecognizedReceipt? receipt = null)
    {
        Apply(new ReceiptBatchUpdate(Work.Id, ReceiptBatchState.Ready, Work.DocumentId, Work.AlreadyExists, "", receipt), fields);
        // When a version is given, these fields are stored as the saved state under it.
        if (version is { } saved) MarkSaved(fields!, saved);
    }

    internal void MarkSaved(OcrBookingDraft fields, Guid version)
    {
        SavedFields = fields;
        SavedVersion = version;
    }

    internal void Finish(string bookingNumber)
    {
        State = ReceiptBatchState.Completed;
        Message = "Buchung " + bookingNumber + " gespeichert und Originalbeleg zugeordnet.";
        Draft = null;
        Receipt = null;
        SavedFields = null;
        SavedVersion = null;
        // Only Status is announced here, and FileName stays as it was.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
    }
}
