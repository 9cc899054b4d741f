/*
 * Holds one catalogue article as an immutable record: unit price, tax rate in basis points and
 * category, booking accounts, and optional supplier and purchase data.
 */
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Domain.Business;

public sealed record Article(
    Guid Id,
    string Number,
    string Description,
    string Unit,
    decimal Price,
    int RateBasisPoints,
    TaxCategory Category,
    string TaxNote,
    Guid AccountId,
    Guid? TaxAccountId,
    Guid? SupplierId,
    decimal? PurchasePrice,
    bool Active = true,
    string Code = "",
    string SupplierArticleNumber = "");
