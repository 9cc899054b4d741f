/*
 * Validates one change against a stored receipt batch and builds the next state without changing
 * the given one. Apply copies the items, selection, OCR flag and rotation, then branches on the
 * change kind: add, update, select or clear. Any input that breaks a rule raises
 * DomainValidationException. Otherwise Apply returns a new batch whose revision is one higher. The
 * records declared alongside describe a change request and an import outcome.
 */
using System.Security.Cryptography;
using RenmeVik.Domain;
using RenmeVik.Domain.Documents;

namespace RenmeVik.Application.Documents;

public sealed record ReceiptBatchImportResult(Guid DocumentId, bool AlreadyExists, long Revision);
/// <summary>
/// Kind selects the branch in Apply, and each branch reads only its own properties: Items for add,
/// Update and DraftId for update, and SelectedId, ForceOcr and Rotation for select.
/// </summary>
public sealed record ReceiptBatchChange(string Kind, IReadOnlyList<StoredReceiptBatchItem>? Items = null, ReceiptBatchUpdate? Update = null,
    Guid? SelectedId = null, Guid? DraftId = null, bool ForceOcr = false, int Rotation = 0);

public sealed class ReceiptBatchStorageException(string message, Exception? inner = null) : InvalidOperationException(message, inner);

public static class StoredReceiptBatchRules
{
    public static StoredReceiptBatch Apply(Guid company, StoredReceiptBatch state, ReceiptBatchChange change, bool historicalPaths = false)
    {
        if (company == Guid.Empty || change.Rotation is not (0 or 90 or 180 or 270)) throw new DomainValidationException("Ungültiger gespeicherter Stapelstand.");
        // Edits a copy, so a rejected change leaves the item list of state untouched.
        var items = state.Items.ToList();
        var selected = state.SelectedId;
        var ocr = state.ForceOcr;
        var rotation = state.Rotation;
        switch (change.Kind)
        {
            case "add":
                // An add must bring at least one row and keep the total within
                // ReceiptBatchService.MaximumFiles, and a rejected add stores none of its rows.
                if (change.Items is null || change.Items.Count == 0 || items.Count + change.Items.Count > ReceiptBatchService.MaximumFiles) throw new DomainValidationException("Gespeicherter Stapel überschreitet 25 Dateien.");
                foreach (var row in change.Items)
                {
                    // Numbers continue from the growing count, so with 3 stored the new rows must
                    // be 4, 5 and so on. Because rows are appended one by one, a duplicate id
                    // within the same change is caught too.
                    if (row.Id == Guid.Empty || row.Number != items.Count + 1 || items.Any(r => r.Id == row.Id) || row.State != ReceiptBatchState.Waiting || row.DocumentId is not null || row.Receipt is not null || row.DraftId is not null || row.AlreadyExists) throw new DomainValidationException("Ungültiger neuer Stapeleintrag.");
                    if (!IsSourcePath(row.FilePath, historicalPaths)) throw new DomainValidationException("Stapel benötigt einen absoluten lokalen Quelldateipfad.");
                    Text(row.Message);
                    items.Add(row);
                }
                break;
            case "update":
                var update = change.Update ?? throw new DomainValidationException("Stapeländerung fehlt.");
                var index = items.FindIndex(x => x.Id == update.ItemId);
                // Guid.Empty is refused wherever a document or draft id is given, while null means
                // none.
                if (index < 0 || !Enum.IsDefined(update.State) || (update.DocumentId is Guid original && original == Guid.Empty) || (change.DraftId is Guid draft && draft == Guid.Empty)) throw new DomainValidationException("Stapeleintrag oder Zustand ungültig.");
                var previous = items[index];
                // Once an item has a document id, every later update must repeat that exact id,
                // and null fails as well.
                if (previous.DocumentId is Guid prior && prior != update.DocumentId) throw new DomainValidationException("Archiviertes Stapeloriginal darf nicht ersetzt werden.");
                if (update.State is ReceiptBatchState.Ready or ReceiptBatchState.Completed or ReceiptBatchState.Transferred && update.DocumentId is null) throw new DomainValidationException("Stapelzustand benötigt ein Original.");
                Text(update.Message);
                // Importing and Reading drop any reading. Other states keep the previous one
                // unless a new one arrives.
                var source = update.State is ReceiptBatchState.Importing or ReceiptBatchState.Reading ? null : update.Receipt ?? previous.Receipt;
                if (update.Receipt is { } actual)
                {
                    // The reading must belong to this company and document and carry a hash of 64
                    // uppercase hex characters.
                    if (actual.CompanyId != company || actual.DocumentId != update.DocumentId || actual.Sha256.Length != 64 || actual.Sha256.Any(c => !char.IsAsciiHexDigitUpper(c)) || actual.FileName.Length is < 1 or > 240) throw new DomainValidationException("Stapel-Lesevorschlag gehört nicht zum Original.");
                    var recomputed = ReceiptReader.Read(actual.Reading.Pages);
                    if (actual.Reading.Pages.Any(p => p.Method.Length is < 1 or > 100 || p.Method.Any(char.IsControl))) throw new DomainValidationException("Ungültige gespeicherte Lesemethode.");
                    // Stored fields must equal what ReceiptReader.Read derives from the stored
                    // pages, so fields edited without matching page text fail.
                    if (!recomputed.Fields.SequenceEqual(actual.Reading.Fields)) throw new DomainValidationException("Gespeicherte Lesevorschläge und Fundstellen widersprechen dem Text.");
                }
                if (update.State == ReceiptBatchState.Ready && source is null) throw new DomainValidationException("Lesebereiter Stapeleintrag benötigt Vorschläge.");
                // The item's DraftId survives when the change gives none.
                items[index] = previous with { DocumentId = update.DocumentId, AlreadyExists = update.AlreadyExists, State = update.State, Message = update.Message, Receipt = source, DraftId = change.DraftId ?? previous.DraftId };
                break;
            case "select":
                if (change.SelectedId is not Guid chosen || !items.Any(r => r.Id == chosen)) throw new DomainValidationException("Gespeicherte Prüfposition fehlt im Stapel.");
                // ForceOcr and Rotation are taken from the change on every select.
                selected = change.SelectedId; ocr = change.ForceOcr; rotation = change.Rotation;
                break;
            case "clear":
                // Clear keeps ForceOcr and Rotation.
                items.Clear(); selected = null;
                break;
            default:
                throw new DomainValidationException("Unbekannte Stapeländerung.");
        }
        // Every accepted change, even clearing an empty batch, raises the revision by exactly one.
        return new(state.Revision + 1, items, selected, ocr, rotation);
    }
    /// <summary>
    /// Leading \\ or // is refused first. With historical set, "/x" or "C:/x" also pass where they
    /// are not fully qualified.
    /// </summary>
    private static bool IsSourcePath(string path, bool historical) => !string.IsNullOrWhiteSpace(path) && path.Length <= 32767 && !path.Any(char.IsControl) && !path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith("//", StringComparison.Ordinal) && (Path.IsPathFullyQualified(path) || (historical && (path[0] == '/' || (path.Length > 2 && char.IsAsciiLetter(path[0]) && path[1] is ':' && path[2] is '/' or '\\'))));
    /// <summary>
    /// Null is refused, so every row and update needs a message. The only control characters
    /// allowed are newline, carriage return and tab.
    /// </summary>
    private static void Text(string? value) { if (value is null || value.Length > 4000 || value.Any(c => char.IsControl(c) && c is not '\n' and not '\r' and not '\t')) throw new DomainValidationException("Ungültiger Stapelhinweis."); }
}
