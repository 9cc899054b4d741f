/*
 * Computes a sales line's net, tax and gross amounts on each read, letting stored original amounts
 * take precedence over recomputation.
 */
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Domain.Business;

public sealed record SalesLine(
    string Description,
    decimal Quantity,
    string Unit,
    decimal Price,
    int RateBasisPoints,
    TaxCategory Category,
    string TaxNote,
    Guid AccountId,
    Guid? TaxAccountId,
    Guid? ArticleId = null,
    decimal? OriginalNet = null,
    decimal? OriginalTax = null)
{
    public decimal Net => OriginalNet ?? BusinessRules.Round(Quantity * Price);
    /// <summary>
    /// Rate is in basis points, so 2500 on a net of 100.00 gives 25.00.
    /// </summary>
    public decimal Tax => OriginalTax ?? BusinessRules.Round(Net * RateBasisPoints / 10000m);
    public decimal Gross => Net + Tax;
}
