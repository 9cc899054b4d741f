/*
 * Replaces the DatevExports insert trigger so an export manifest may have version 1 or 2. A
 * version-2 manifest must name a tax revision recorded for the same company. Down reinstates the
 * version-1-only trigger, but only when no version-2 export exists.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenmeVik.Infrastructure.Persistence.Migrations;
[DbContext(typeof(LedgerDbContext)),Migration(Id)]
public sealed class DatevAutomaticTax:Migration {
 /// <summary>
 /// The Migration attribute reads this id, and EF Core orders migrations by it, so the timestamp
 /// prefix fixes when this runs.
 /// </summary>
 internal const string Id="20261128074000_DatevAutomaticTax";
 protected override void Up(MigrationBuilder migrationBuilder)=>
  migrationBuilder.Sql("DROP TRIGGER DatevExport_Source;\nCREATE TRIGGER DatevExport_Source BEFORE INSERT ON DatevExports BEGIN\n  SELECT CASE WHEN coalesce(json_extract(NEW.ManifestJson,'$.Version'),0) NOT IN (1,2) OR\n    coalesce(json_extract(NEW.ManifestJson,'$.Source.CompanyId'),'')<>lower(NEW.CompanyId) OR\n    json_array_length(NEW.ManifestJson,'$.Rows') NOT BETWEEN 1 AND 99999 OR\n    (json_extract(NEW.ManifestJson,'$.Version')=2 AND NOT EXISTS (\n      SELECT 1 FROM TaxRevisions t WHERE t.CompanyId=NEW.CompanyId\n        AND t.Version=json_extract(NEW.ManifestJson,'$.TaxProfile.Revision')))\n    THEN RAISE(ABORT,'ledger:datev-source') END;\nEND;",false);
 protected override void Down(MigrationBuilder migrationBuilder)=>
  migrationBuilder.Sql("CREATE TEMP TABLE DatevAutomaticTaxDownGuard(ExportCount INTEGER CHECK(ExportCount=0));\nINSERT INTO DatevAutomaticTaxDownGuard SELECT count(*) FROM DatevExports\n  WHERE json_extract(ManifestJson,'$.Version')=2;\nDROP TABLE DatevAutomaticTaxDownGuard;\nDROP TRIGGER DatevExport_Source;\nCREATE TRIGGER DatevExport_Source BEFORE INSERT ON DatevExports BEGIN\n  SELECT CASE WHEN json_extract(NEW.ManifestJson,'$.Version')<>1 OR\n    json_extract(NEW.ManifestJson,'$.Source.CompanyId')<>lower(NEW.CompanyId) OR\n    json_array_length(NEW.ManifestJson,'$.Rows') NOT BETWEEN 1 AND 99999\n    THEN RAISE(ABORT,'ledger:datev-source') END;\nEND;",false);
}
