/*
 * Declares a store of LedgerKey values keyed by ledger path, with presence checks, async load and
 * save, and removal; loading may yield null.
 */
namespace RenmeVik.Infrastructure.DataFiles;

public interface ILocalKeyStore
{
    bool Contains(string ledgerPath);
    Task<LedgerKey?> LoadAsync(string ledgerPath, CancellationToken ct = default);
    Task SaveAsync(string ledgerPath, LedgerKey key, CancellationToken ct = default);
    void Forget(string ledgerPath);
}
