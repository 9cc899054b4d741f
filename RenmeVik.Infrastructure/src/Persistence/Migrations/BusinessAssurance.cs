/*
 * Up runs only a no-op query, while Down refuses to roll back as long as any event of the kinds
 * listed there exists, or any document carries Assurance data.
 */
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RenmeVik.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LedgerDbContext))]
[Migration("20261025170000_BusinessAssurance")]
public sealed class BusinessAssurance : Migration
{
    // The JSON timeline is the schema.
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("SELECT 1;");
    /// <summary>
    /// Counting into a column checked as 0 makes the INSERT fail as soon as one matching event
    /// exists, so the rollback stops with an error.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("CREATE TEMP TABLE AssuranceDownGuard(Value INTEGER CHECK(Value=0));\nINSERT INTO AssuranceDownGuard SELECT count(*) FROM BusinessEvents WHERE Kind IN('company-profile','euer-payment-review','euer-timing','closing','tax-settlement','tax-decision','tax-review-link') OR (Kind='document' AND json_extract(Json,'$.Assurance') IS NOT NULL);\nDROP TABLE AssuranceDownGuard;");
}
