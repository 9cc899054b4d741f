/*
 * Works through a batch of selected receipt files one at a time. Each file is imported into a
 * document unless it already carries one, then read by the recognition service, and every stage is
 * reported through the notify callback as a ReceiptBatchUpdate. Importing is done by an optional
 * delegate, and without it items that have no document fail. A set of handled document ids, seeded
 * by the caller, keeps one document from being read twice in a run. Cancellation is checked
 * between stages, and the returned ReceiptBatchRun gives the number of attempted items and whether
 * the run was cancelled.
 */
namespace RenmeVik.Application.Documents;

public sealed record ReceiptBatchItem(
    Guid Id,
    string FilePath,
    Guid? DocumentId = null,
    bool AlreadyExists = false
);

public sealed record ReceiptBatchUpdate(
    Guid ItemId,
    ReceiptBatchState State,
    Guid? DocumentId,
    bool AlreadyExists,
    string Message,
    RecognizedReceipt? Receipt = null
);

public sealed record ReceiptBatchRun(
    int Attempted,
    bool Cancelled
);

public sealed class ReceiptBatchService(
    DocumentService documents,
    ReceiptRecognitionService recognition,
    Func<ReceiptBatchItem, CancellationToken, Task<DocumentImportResult>>? import = null)
{
    public const int MaximumFiles = 25;

    /// <summary>
    /// Updates are sent in order, each awaited before the next step, and an exception thrown by
    /// notify itself escapes the method.
    /// </summary>
    public async Task<ReceiptBatchRun> ReadAsync(
        Guid company,
        IReadOnlyList<ReceiptBatchItem> items,
        IReadOnlyCollection<Guid> handledDocuments,
        bool forceOcr,
        int clockwiseRotation,
        Func<ReceiptBatchUpdate, Task> notify,
        CancellationToken ct)
    {
        var attempted = 0;
        // Copied into a local set so the caller's collection is never changed, while duplicates
        // within this run are still caught.
        var handled = handledDocuments.ToHashSet();

        IEnumerator<ReceiptBatchItem>? enumerator;
        // Getting the enumerator and each MoveNext are wrapped by hand, so a failure while reading
        // the caller's list becomes a ReceiptRecognitionException that asks the user to select the
        // files again.
        try
        {
            enumerator = items.GetEnumerator();
        }
        catch (Exception exception)
        {
            throw new ReceiptRecognitionException(
                "Die ausgewählten Dateien konnten nicht geprüft werden. Bitte wählen Sie die Dateien erneut aus.",
                exception);
        }

        using (enumerator)
        {
            while (true)
            {
                ReceiptBatchItem item;
                try
                {
                    if (!enumerator.MoveNext())
                    {
                        break;
                    }

                    item = enumerator.Current;
                }
                catch (Exception exception)
                {
                    throw new ReceiptRecognitionException(
                        "Die ausgewählten Dateien konnten nicht geprüft werden. Bitte wählen Sie die Dateien erneut aus.",
                        exception);
                }

                // Items with an empty id or a blank path are skipped without an update and are not
                // counted.
                if (item.Id == Guid.Empty || string.IsNullOrWhiteSpace(item.FilePath))
                {
                    continue;
                }
                // If cancellation is seen before an item starts, that item is reported as
                // Cancelled but not counted as attempted.
                if (ct.IsCancellationRequested)
                {
                    await notify(new ReceiptBatchUpdate(item.Id, ReceiptBatchState.Cancelled, null, false,
                        "Auslesung abgebrochen")).ConfigureAwait(false);
                    return new ReceiptBatchRun(attempted, true);
                }

                attempted++;
                // Captured by the local Notify, so updates sent after import carry the imported
                // document id and its existed flag.
                Guid? document = item.DocumentId;
                var existed = item.AlreadyExists;

                Task Notify(ReceiptBatchState state, string message, RecognizedReceipt? receipt = null) =>
                    notify(new ReceiptBatchUpdate(item.Id, state, document, existed, message, receipt));

                // Waiting and then Importing are sent even when the item already has a document
                // and no import takes place.
                await Notify(ReceiptBatchState.Waiting, "Wartet").ConfigureAwait(false);
                try
                {
                    await Notify(ReceiptBatchState.Importing, "Wird geprüft").ConfigureAwait(false);
                    if (document is null)
                    {
                        if (import is null)
                        {
                            throw new InvalidOperationException("Die Datei konnte nicht importiert werden.");
                        }
                        var imported = await import(item, ct).ConfigureAwait(false);
                        document = imported.DocumentId;
                        existed = imported.AlreadyExists;
                        // Add returns false when the id was already handled, for example when two
                        // files import to the same existing document; the second one is reported
                        // as Duplicate and skipped. Items that arrive with a DocumentId bypass
                        // this check and are not added.
                        if (!handled.Add(document.Value))
                        {
                            await Notify(ReceiptBatchState.Duplicate,
                                "Die Datei entspricht einem bereits bearbeiteten Beleg.").ConfigureAwait(false);
                            if (ct.IsCancellationRequested)
                            {
                                await Notify(ReceiptBatchState.Cancelled, "Auslesung abgebrochen").ConfigureAwait(false);
                                return new ReceiptBatchRun(attempted, true);
                            }
                            continue;
                        }
                        await Notify(
                            ReceiptBatchState.Importing,
                            existed ? "Bereits vorhanden – wird verwendet" : "Importiert").ConfigureAwait(false);
                        if (ct.IsCancellationRequested)
                        {
                            await Notify(ReceiptBatchState.Cancelled, "Auslesung abgebrochen").ConfigureAwait(false);
                            return new ReceiptBatchRun(attempted, true);
                        }
                    }
                    await Notify(ReceiptBatchState.Reading, existed
                        ? "Bereits vorhanden – wird gelesen"
                        : "Wird gelesen").ConfigureAwait(false);
                    var receipt = await recognition.ReadAsync(company, document.Value, forceOcr, clockwiseRotation, ct)
                        .ConfigureAwait(false);
                    await Notify(ReceiptBatchState.Ready,
                        existed ? "Bereits vorhanden – gelesen, bitte prüfen" : "Gelesen, bitte prüfen",
                        receipt).ConfigureAwait(false);
                    if (ct.IsCancellationRequested)
                    {
                        await Notify(ReceiptBatchState.Cancelled, "Auslesung abgebrochen").ConfigureAwait(false);
                        return new ReceiptBatchRun(attempted, true);
                    }
                }
                catch (OperationCanceledException)
                {
                    await Notify(ReceiptBatchState.Cancelled, "Auslesung abgebrochen").ConfigureAwait(false);
                    return new ReceiptBatchRun(attempted, true);
                }
                catch (Exception exception)
                {
                    await Notify(ReceiptBatchState.Failed,
                        string.IsNullOrWhiteSpace(exception.Message)
                            ? "Der Beleg konnte nicht ausgelesen werden."
                            : exception.Message).ConfigureAwait(false);
                    if (ct.IsCancellationRequested)
                    {
                        await Notify(ReceiptBatchState.Cancelled, "Auslesung abgebrochen").ConfigureAwait(false);
                        return new ReceiptBatchRun(attempted, true);
                    }
                }
            }
        }
        // The flag still reports a cancellation requested after the last check, for example while
        // trailing items were being skipped.
        return new ReceiptBatchRun(attempted, ct.IsCancellationRequested);
    }
}
