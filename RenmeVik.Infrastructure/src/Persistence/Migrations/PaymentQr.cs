using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RenmeVik.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LedgerDbContext))]
[Migration("20261031160000_PaymentQr")]
public sealed class PaymentQr : Migration
{
    // QR rendering is derived from immutable business facts. The chained activation
    // stores are the schema, so existing history needs no destructive transformation.
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("SELECT 1;");
    /// <summary>
    /// Refuses rollback while any payment-qr event, or any document with a non-null PaymentQr
    /// field, exists; the nonzero count fails the temp table's CHECK.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("CREATE TEMP TABLE PaymentQrDownGuard(Value INTEGER CHECK(Value=0));\nINSERT INTO PaymentQrDownGuard SELECT count(*) FROM BusinessEvents WHERE Kind='payment-qr'\n  OR (Kind='document' AND json_extract(Json,'$.PaymentQr') IS NOT NULL);\nDROP TABLE PaymentQrDownGuard;");
}
