/*
 * Bank contract per company: load a catalog, import a preview and get its id, and match or undo
 * matches. Matching and undoing take both a bank revision and an invoice revision.
 */
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Banking;

namespace RenmeVik.Application.Banking;

public interface IBankStore
{
    Task<BankCatalog> LoadAsync(Guid company,CancellationToken ct);
    Task<Guid> ImportAsync(BankPreview preview,CancellationToken ct);
    Task MatchAsync(Guid company,long revision,long invoiceRevision,
        BankMatchCommand command,CancellationToken ct);
    Task UndoAsync(Guid company,long revision,long invoiceRevision,Guid matchId,
        DateOnly date,string note,CancellationToken ct);
}
