/*
 * BusinessCatalog is a read model over one company's event list: its properties filter events by
 * Kind, deserialize the JSON payloads, and keep the last event per entity. Every property is
 * recomputed on each access. BusinessService holds no state of its own and forwards each call to
 * IBusinessStore. Its write methods take a catalog that was loaded first and pass its CompanyId
 * and Revision to the store.
 */
using System.Text.Json;
using RenmeVik.Application.Configuration;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain.Business;

namespace RenmeVik.Application.Business;

/// <summary>
/// One stored event. Kind decides which catalog member reads its Json, EntityId groups versions of
/// the same item, and PreviousHash and Hash travel with it unchanged here.
/// </summary>
public sealed record BusinessEvent(
    long Revision,
    Guid EntityId,
    string Kind,
    string Json,
    string PreviousHash,
    string Hash,
    DateTimeOffset Timestamp,
    string Actor);

public sealed record BusinessCatalog(
    Guid CompanyId,
    long Revision,
    IReadOnlyList<BusinessEvent> Events,
    InvoiceCatalog Invoices)
{
    public TaxRevision Tax { get; init; }
    /// <summary>
    /// Every company-profile event is returned, not just the last per entity, so ProfileOn can
    /// choose among all versions.
    /// </summary>
    public IReadOnlyList<CompanyProfile> CompanyHistory =>
        Events.Where(x => x.Kind == "company-profile")
            .Select(x => JsonSerializer.Deserialize<CompanyProfile>(x.Json)!)
            .ToArray();
    /// <summary>
    /// Picks the profile with the greatest ValidFrom not after date, with ties broken by Version.
    /// For profiles at d1 v1, d2 v1 and d2 v2 and a date after d2, the result is d2 v2. If none is
    /// valid yet, this returns null, because the ! only silences the nullable warning.
    /// </summary>
    public CompanyProfile ProfileOn(DateOnly date) =>
        CompanyHistory.Where(x => x.ValidFrom <= date)
            .OrderBy(x => x.ValidFrom).ThenBy(x => x.Version).LastOrDefault()!;
    /// <summary>
    /// GroupBy keeps source order inside each group, so Last() is the entity's final event in list
    /// order. Each EntityId yields exactly one item.
    /// </summary>
    public IReadOnlyList<T> Latest<T>(string kind) =>
        Events.Where(x => x.Kind == kind).GroupBy(x => x.EntityId)
            .Select(x => JsonSerializer.Deserialize<T>(x.Last().Json)!).ToArray();
    public IReadOnlyList<SalesDocument> Documents => Latest<SalesDocument>("document");
    public IReadOnlyList<RenmeVik.Domain.Business.Article> Articles =>
        Latest<RenmeVik.Domain.Business.Article>("article");
    public IReadOnlyList<BookingTemplate> BookingTemplates => Latest<BookingTemplate>("booking-template");
    public IReadOnlyList<RecurringInvoice> Recurring => Latest<RecurringInvoice>("recurring");
    /// <summary>
    /// An empty result falls back to the built-in default. SingleOrDefault throws if finance events
    /// exist under more than one EntityId.
    /// </summary>
    public FinanceSettings Finance => Latest<FinanceSettings>("finance").SingleOrDefault() ??
        new FinanceSettings([], []);
    public PaymentQrSettings PaymentQr => Latest<PaymentQrSettings>("payment-qr").SingleOrDefault() ??
        new PaymentQrSettings(false, "");
    public PaymentTerms TermsFor(Guid? customer)
    {
        var set = Latest<PaymentTerms>("payment-terms");
        // The HasValue check stops a null customer from matching the company-wide entry, since
        // null == null is true for Guid?.
        var item = set.SingleOrDefault(x => x.CustomerId == customer && customer.HasValue);
        // The customer's own terms are used only when they exist and UseCompany is false.
        // Otherwise the entry with no CustomerId is used, and failing that the built-in
        // PaymentTerms(null, 14, "", false).
        return item is null || item.UseCompany
            ? set.SingleOrDefault(x => !x.CustomerId.HasValue) ?? new PaymentTerms(null, 14, "", false)
            : item;
    }
}

public sealed class BusinessService
{
    IBusinessStore store;
    public BusinessService(IBusinessStore store) => this.store = store;
    public Task<BusinessCatalog> LoadAsync(Guid company, CancellationToken ct = default) => store.LoadAsync(company, ct);
    public Task SaveAsync<T>(BusinessCatalog data, Guid id, string kind, T value, CancellationToken ct = default) =>
        store.SaveAsync(data.CompanyId, data.Revision, id, kind, value, ct);
    public Task<SalesDocument> IssueAsync(BusinessCatalog data, Guid id, bool reviewed, CancellationToken ct = default) =>
        store.IssueAsync(data.CompanyId, data.Revision, id, reviewed, ct);
    public Task RunBookingAsync(BusinessCatalog data, Guid id, DateOnly due, bool reviewed, CancellationToken ct = default) =>
        store.RunBookingAsync(data.CompanyId, data.Revision, id, due, reviewed, ct);
    public Task GenerateRecurringAsync(BusinessCatalog data, Guid id, DateOnly due, CancellationToken ct = default) =>
        store.GenerateRecurringAsync(data.CompanyId, data.Revision, id, due, ct);
    public Task CloseCashAsync(BusinessCatalog data, CashClose close, CancellationToken ct = default) =>
        store.CloseCashAsync(data.CompanyId, data.Revision, close, ct);
    public Task SetActiveAsync(BusinessCatalog data, Guid id, string kind, bool active, CancellationToken ct = default) =>
        store.SetActiveAsync(data.CompanyId, data.Revision, id, kind, active, ct);
    public Task CancelAsync(BusinessCatalog data, Guid id, DateOnly date, string reason, bool reviewed, CancellationToken ct = default) =>
        store.CancelAsync(data.CompanyId, data.Revision, id, date, reason, reviewed, ct);
    /// <summary>
    /// Audit export and closing preview take only a company id, so no catalog or revision is
    /// needed.
    /// </summary>
    public Task<byte[]> AuditPackageAsync(Guid company, CancellationToken ct = default) =>
        store.AuditPackageAsync(company, ct);
    public Task<ClosingReport> PreviewClosingAsync(Guid company, ClosingRequest request, CancellationToken ct = default) =>
        store.PreviewClosingAsync(company, request, ct);
    public Task<ClosingReceipt> CompleteClosingAsync(BusinessCatalog data,
        ClosingRequest request, string fingerprint, CancellationToken ct = default) =>
        store.CompleteClosingAsync(data.CompanyId, data.Revision, request, fingerprint, ct);
    public Task RecognizeTaxAsync(BusinessCatalog data, Guid document,
        CancellationToken ct = default) => store.RecognizeTaxAsync(data.CompanyId, data.Revision, document, ct);
    public Task ResolveTaxAsync(BusinessCatalog data, Guid document, bool keepDue,
        DateOnly date, string evidence, CancellationToken ct = default) =>
        store.ResolveTaxAsync(data.CompanyId, data.Revision, document, keepDue, date, evidence, ct);
}
