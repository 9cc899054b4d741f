/*
 * Loads a company's stored receipt batch and appends a change given a revision, returning a long
 * value.
 */
namespace RenmeVik.Application.Documents;

public interface IReceiptBatchStore
{
    Task<StoredReceiptBatch> LoadAsync(Guid company,CancellationToken ct=default);
    Task<long> AppendAsync(Guid company,long revision,
        ReceiptBatchChange change,CancellationToken ct=default);
}
