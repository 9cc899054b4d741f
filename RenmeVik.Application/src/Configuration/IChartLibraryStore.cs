/*
 * Stores saved charts with no company parameter. It can list them, read one by id, save a
 * definition, and delete by id together with an expected SHA-256 hash.
 */
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Application.Configuration;

public interface IChartLibraryStore
{
    Task<IReadOnlyList<SavedChart>> LoadAsync(CancellationToken ct);
    Task<SavedChart> ReadAsync(Guid id,CancellationToken ct);
    Task<SavedChart> SaveAsync(ChartDefinition definition,CancellationToken ct);
    Task DeleteAsync(Guid id,string expectedSha256,CancellationToken ct);
}
