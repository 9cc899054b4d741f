/*
 * Dunning contract per company. A workspace is loaded for a date, and settings and blocks are
 * saved with an int revision. Previews are saved with reviewed and repeat-confirmed flags, and
 * documents and PDFs are read by id or voided. Export is bracketed by BeginExportAsync, which
 * returns an attempt id that EndExportAsync receives along with the outcome.
 */
using RenmeVik.Domain.Dunning;

namespace RenmeVik.Application.Dunning;

public interface IDunningStore
{
    Task<DunningWorkspace> LoadAsync(Guid company,DateOnly date,
        CancellationToken ct);
    Task SaveSettingsAsync(Guid company,int revision,DunningSettings settings,
        CancellationToken ct);
    Task SaveBlockAsync(Guid company,int revision,DunningBlock block,
        CancellationToken ct);
    Task<DunningPreview> PreviewAsync(Guid company,DunningRequest request,
        CancellationToken ct);
    Task<Guid> SaveAsync(Guid company,DunningPreview preview,bool reviewed,
        bool repeatConfirmed,CancellationToken ct);
    Task<DunningDocument> ReadDocumentAsync(Guid company,Guid id,CancellationToken ct);
    Task<DunningPdf> ReadPdfAsync(Guid company,Guid id,CancellationToken ct);
    Task VoidAsync(Guid company,int revision,Guid id,string note,CancellationToken ct);
    Task<Guid> BeginExportAsync(Guid company,Guid id,string path,CancellationToken ct);
    Task EndExportAsync(Guid company,Guid attempt,bool success,CancellationToken ct);
}
