/*
 * Persistence contract for one company's business area. It covers loading a catalog, saving typed
 * records by id and kind, issuing and cancelling documents, running bookings and recurring
 * templates, closing cash, recognizing and resolving tax, and building an audit package as bytes.
 * Every write method takes a revision number next to the company id.
 */
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Business;

namespace RenmeVik.Application.Business;

public interface IBusinessStore
{
    Task<BusinessCatalog> LoadAsync(Guid company,
        CancellationToken ct=default);
    /// <summary>
    /// The record type is a generic parameter and a kind string travels with the id, so one method
    /// serves several record kinds.
    /// </summary>
    Task SaveAsync<T>(Guid company,long revision,Guid id,string kind,T value,
        CancellationToken ct=default);
    Task<SalesDocument> IssueAsync(Guid company,long revision,
        Guid document,bool reviewed,CancellationToken ct=default);
    Task RunBookingAsync(Guid company,long revision,Guid template,
        DateOnly due,bool reviewed,CancellationToken ct=default);
    Task GenerateRecurringAsync(Guid company,long revision,
        Guid template,DateOnly due,CancellationToken ct=default);
    Task CloseCashAsync(Guid company,long revision,CashClose close,
        CancellationToken ct=default);
    Task SetActiveAsync(Guid company,long revision,Guid id,string kind,bool active,
        CancellationToken ct=default);
    Task CancelAsync(Guid company,long revision,Guid id,DateOnly date,
        string reason,bool reviewed,CancellationToken ct=default);
    Task<byte[]> AuditPackageAsync(Guid company,CancellationToken ct=default);
    Task<ClosingReport> PreviewClosingAsync(Guid company,ClosingRequest request,
        CancellationToken ct=default);
    /// <summary>
    /// Completion takes the same request type as PreviewClosingAsync and adds a revision and a
    /// fingerprint string. The preview takes no revision.
    /// </summary>
    Task<ClosingReceipt> CompleteClosingAsync(Guid company,long revision,
        ClosingRequest request,string fingerprint,CancellationToken ct=default);
    Task RecognizeTaxAsync(Guid company,long revision,Guid document,
        CancellationToken ct=default);
    Task ResolveTaxAsync(Guid company,long revision,Guid document,bool keepDue,
        DateOnly date,string evidence,CancellationToken ct=default);
}
