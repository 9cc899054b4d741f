/*
 * Lists the states a receipt batch item can be in, and declares an importer that imports one item
 * by id against a revision.
 */
using RenmeVik.Domain.Documents;

namespace RenmeVik.Application.Documents;

public enum ReceiptBatchState
    { Waiting, Importing, Reading, Ready, Duplicate, Failed, Cancelled, Transferred,
      Skipped, DraftSaved, Completed, Conflict }

public interface IReceiptBatchImporter
{
    Task<ReceiptBatchImportResult> ImportAsync(Guid company,long revision,
        Guid itemId,CancellationToken ct);
}
