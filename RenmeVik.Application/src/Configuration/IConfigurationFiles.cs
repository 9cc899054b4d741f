/*
 * Reads a chart document from a path and exports a chart definition to a path.
 */
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Application.Configuration;

public interface IConfigurationFiles
{
    Task<ChartDocument> ReadChartAsync(string path,CancellationToken ct);
    Task ExportChartAsync(string path,ChartDefinition definition,CancellationToken ct);
}
