/*
 * Per-company workspace: save a profile draft, build a preview from a VAT report id and a note,
 * save that preview, run a self test, and read saved records by id. The profile and self-test
 * calls take an int revision.
 */
using RenmeVik.Domain.Elster;

namespace RenmeVik.Application.Elster;

public interface IElsterStore
{
    Task<ElsterWorkspace> LoadAsync(Guid company,CancellationToken ct);
    Task SaveProfileAsync(Guid company,int revision,ElsterProfileDraft draft,
        CancellationToken ct);
    Task<ElsterPreview> PreviewAsync(Guid company,Guid vatReport,string note,
        CancellationToken ct);
    Task<Guid> SavePreparationAsync(Guid company,ElsterPreview preview,
        CancellationToken ct);
    Task<Guid> RunSelfTestAsync(Guid company,int revision,string note,
        CancellationToken ct);
    Task<ElsterSavedRecord> ReadAsync(Guid company,Guid id,CancellationToken ct);
}
