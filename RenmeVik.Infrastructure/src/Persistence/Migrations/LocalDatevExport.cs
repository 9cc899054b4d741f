/*
 * Adds the DATEV export tables. Each export stores its generated file content together with a JSON
 * manifest and two hashes. A separate event table logs attempts to write that file to a path. Both
 * tables take an autoincrementing Sequence as their primary key. Exports also carry a Guid Id,
 * which with CompanyId forms the alternate key that the event rows point at. A BEFORE INSERT
 * trigger checks each manifest against the row's own CompanyId before the row is stored.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenmeVik.Infrastructure.Persistence.Migrations;

/// <summary>
/// DATEV export batches and the history of their file writes.
/// </summary>
[DbContext(typeof(LedgerDbContext))]
[Migration("20261022150000_LocalDatevExport")]
public sealed class LocalDatevExport : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // No column here has a maxLength; the only length limits are those in CK_DatevExport.
        migrationBuilder.CreateTable(
            name: "DatevExports",
            columns: table => new
            {
                Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                Actor = table.Column<string>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Content = table.Column<byte[]>(type: "BLOB", nullable: false),
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ManifestHash = table.Column<string>(type: "TEXT", nullable: false),
                ManifestJson = table.Column<string>(type: "TEXT", nullable: false),
                Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // With AUTOINCREMENT, SQLite never reuses a Sequence value, even after the highest
                // row is deleted, so Sequence follows insertion order.
                table.PrimaryKey("PK_DatevExports", x => x.Sequence);
                table.UniqueConstraint("AK_DatevExports_Id_CompanyId", x => new { x.Id, x.CompanyId });
                // length(ManifestJson)>2 turns away the empty object {} and the empty array [].
                // Content needs at least one byte. Both hashes must be exactly 64 characters from
                // 0-9 and A-F, so lowercase hex fails.
                table.CheckConstraint("CK_DatevExport", "json_valid(ManifestJson) AND length(ManifestJson)>2 AND length(Content)>0 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(ManifestHash)=64 AND ManifestHash NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                table.ForeignKey(
                    name: "FK_DatevExports_Companies_CompanyId",
                    column: x => x.CompanyId,
                    principalTable: "Companies",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "DatevExportEvents",
            columns: table => new
            {
                Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                Actor = table.Column<string>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                ExportId = table.Column<Guid>(type: "TEXT", nullable: false),
                Path = table.Column<string>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", nullable: false),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_DatevExportEvents", x => x.Sequence);
                // Status accepts only the three listed strings, Version must be positive, and Path
                // may be 1 to 32767 characters long.
                table.CheckConstraint("CK_DatevEvent", "Version>0 AND Status IN ('WriteStarted','Written','WriteFailed') AND length(Path) BETWEEN 1 AND 32767 AND length(trim(Actor)) BETWEEN 1 AND 200");
                // The key includes CompanyId, so an event can only point at an export of the
                // company stored on the event row.
                table.ForeignKey(
                    name: "FK_DatevExportEvents_DatevExports_ExportId_CompanyId",
                    columns: x => new { x.ExportId, x.CompanyId },
                    principalTable: "DatevExports",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex(
            name: "IX_DatevExportEvents_ExportId_CompanyId",
            table: "DatevExportEvents",
            columns: new[] { "ExportId", "CompanyId" });

        // Unique, so each event of one export needs a Version not yet used for that export;
        // inserting a second event with version 1 for the same export fails.
        migrationBuilder.CreateIndex(
            name: "IX_DatevExportEvents_ExportId_Version",
            table: "DatevExportEvents",
            columns: new[] { "ExportId", "Version" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_DatevExports_CompanyId",
            table: "DatevExports",
            column: "CompanyId");
        // Only version-1 manifests of the exporting company with 1 to 99999 rows are accepted;
        // DatevAutomaticTax later widens this trigger to version 2.
        migrationBuilder.Sql("CREATE TRIGGER DatevExport_Source BEFORE INSERT ON DatevExports BEGIN\n  SELECT CASE WHEN json_extract(NEW.ManifestJson,'$.Version')<>1 OR\n    json_extract(NEW.ManifestJson,'$.Source.CompanyId')<>lower(NEW.CompanyId) OR\n    json_array_length(NEW.ManifestJson,'$.Rows') NOT BETWEEN 1 AND 99999\n    THEN RAISE(ABORT,'ledger:datev-source') END;\nEND;", false);
    }

    /// <summary>
    /// Children are dropped before their parents, because the foreign keys restrict deletes.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping DatevExports also removes the DatevExport_Source trigger, because SQLite drops
        // a table's triggers with it.
        migrationBuilder.DropTable(name: "DatevExportEvents");
        migrationBuilder.DropTable(name: "DatevExports");
    }
}
