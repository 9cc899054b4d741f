/*
 * Per-company configuration: load the catalog, apply a chart document, and save tax settings
 * against an expected version number.
 */
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Application.Configuration;

public interface IConfigurationStore
{
    Task<ConfigurationCatalog> LoadAsync(Guid companyId,CancellationToken ct);
    Task ApplyChartAsync(Guid companyId,ChartDocument document,CancellationToken ct);
    Task SaveTaxAsync(Guid companyId,int expectedVersion,
        TaxConfiguration configuration,CancellationToken ct);
}
