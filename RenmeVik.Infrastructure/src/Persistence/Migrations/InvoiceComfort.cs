/*
 * Leaves the schema unchanged on upgrade, and on rollback refuses while any stored event uses the
 * invoice additions.
 */
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RenmeVik.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LedgerDbContext))]
[Migration("20261031140000_InvoiceComfort")]
public sealed class InvoiceComfort : Migration
{
    // Snapshot JSON grows additive columns. Legacy rows simply deserialize to no comfort data.
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("SELECT 1;");
    /// <summary>
    /// coalesce makes an empty CustomerOrderNumber count as absent, and json_extract gives NULL for
    /// both a missing key and a JSON null, so only real values block. For example, one
    /// 'payment-terms' event makes the count 1 and the guard INSERT fails.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("CREATE TEMP TABLE InvoiceComfortDownGuard(Value INTEGER CHECK(Value=0));\nINSERT INTO InvoiceComfortDownGuard SELECT count(*) FROM BusinessEvents WHERE Kind='payment-terms'\n  OR (Kind='document' AND (coalesce(json_extract(Json,'$.CustomerOrderNumber'),'')<>''\n  OR json_extract(Json,'$.ServiceUntil') IS NOT NULL OR json_extract(Json,'$.Terms') IS NOT NULL));\nDROP TABLE InvoiceComfortDownGuard;");
}
