/*
 * Records holding loaded accounts, charts and tax revisions, and a chart import preview whose rows
 * each carry a status.
 */
namespace RenmeVik.Application.Configuration;

public sealed record ConfigurationCatalog(IReadOnlyList<RenmeVik.Domain.Accounts.Account> Accounts, IReadOnlyList<ChartReceipt> Charts, IReadOnlyList<TaxRevision> TaxRevisions);
public sealed record ChartPreviewRow(RenmeVik.Domain.Configuration.ChartAccount Account, ChartRowStatus Status, string Message);
public sealed record ChartImportPreview(ChartDocument Document, IReadOnlyList<ChartPreviewRow> Rows)
{
    /// <summary>
    /// False for an empty preview or if any row is a Conflict.
    /// </summary>
    public bool CanApply => Rows.Count > 0 && Rows.All(x => x.Status != ChartRowStatus.Conflict);
}
