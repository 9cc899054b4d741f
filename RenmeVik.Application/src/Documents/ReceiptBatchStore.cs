/*
 * Immutable records describe a stored batch of receipt files, with per-item state and an optional
 * recognition result, plus batch-wide revision, selection, OCR and rotation settings.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Documents;

namespace RenmeVik.Application.Documents;

public sealed record StoredReceiptBatchItem(
    Guid Id,
    int Number,
    string FilePath,
    Guid? DocumentId,
    bool AlreadyExists,
    ReceiptBatchState State,
    string Message,
    RecognizedReceipt? Receipt = null,
    Guid? DraftId = null);

public sealed record ReceiptBatchDocument(Guid Id, Guid OriginalId, bool Issued);

/// <summary>
/// Documents defaults to null, so readers must handle a missing list as well as an empty one.
/// </summary>
public sealed record StoredReceiptBatch(
    long Revision,
    IReadOnlyList<StoredReceiptBatchItem> Items,
    Guid? SelectedId = null,
    bool ForceOcr = false,
    int Rotation = 0,
    IReadOnlyList<ReceiptBatchDocument>? Documents = null);
