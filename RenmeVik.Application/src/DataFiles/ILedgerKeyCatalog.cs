/*
 * Catalog of ledgers addressed by ledger path. It can list entries, import with a key file, adopt,
 * verify, rename or forget a ledger. ListAsync is the only method that returns data.
 */
namespace RenmeVik.Application.DataFiles;

public interface ILedgerKeyCatalog
{
    Task<LedgerKeyListing> ListAsync(CancellationToken ct=default);
    Task ImportAsync(string ledgerPath,string keyFile,string displayName,
        CancellationToken ct=default);
    Task AdoptAsync(string ledgerPath,string displayName,CancellationToken ct=default);
    Task VerifyAsync(string ledgerPath,CancellationToken ct=default);
    Task RenameAsync(string ledgerPath,string displayName,CancellationToken ct=default);
    Task ForgetAsync(string ledgerPath,CancellationToken ct=default);
}
