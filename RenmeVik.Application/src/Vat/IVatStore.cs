/*
 * Per-company VAT workspace organized by year. Frequency settings and per-journal reviews with
 * assignment rows are saved against an expected version and a policy version. A report is saved
 * from a preview with a warnings confirmation and read back by id.
 */
using RenmeVik.Domain.Vat;

namespace RenmeVik.Application.Vat;

public interface IVatStore
{
    Task<VatWorkspace> LoadAsync(Guid company,CancellationToken ct);
    Task SaveSettingsAsync(Guid company,int year,int expectedVersion,
        VatFrequency frequency,int policyVersion,string? note,CancellationToken ct);
    Task SaveReviewAsync(Guid company,int year,Guid journal,int expectedVersion,
        int policyVersion,bool excluded,string? note,
        IReadOnlyList<VatAssignment> rows,CancellationToken ct);
    Task<Guid> SaveReportAsync(Guid company,VatPreview preview,string? note,
        bool warningsConfirmed,CancellationToken ct);
    Task<VatSavedReport> ReadReportAsync(Guid company,Guid report,CancellationToken ct);
}
