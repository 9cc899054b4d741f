/*
 * Export workflow per company. Build a preview from settings, prepare an artifact from it with a
 * repeat flag, and read the artifact back. The file write is bracketed by StartWriteAsync, whose
 * returned int goes to FinishWriteAsync together with the outcome.
 */
using RenmeVik.Domain.Datev;

namespace RenmeVik.Application.Datev;

public interface IDatevStore
{
    Task<DatevCatalog> LoadAsync(Guid company,CancellationToken ct);
    Task<DatevPreview> PreviewAsync(Guid company,DatevSettings settings,
        CancellationToken ct);
    Task<DatevArtifact> PrepareAsync(Guid company,DatevPreview preview,
        bool repeatConfirmed,CancellationToken ct);
    Task<DatevArtifact> ReadArtifactAsync(Guid company,Guid export,CancellationToken ct);
    Task<int> StartWriteAsync(Guid company,Guid export,string path,CancellationToken ct);
    Task FinishWriteAsync(Guid company,Guid export,int version,bool success,
        CancellationToken ct);
}
