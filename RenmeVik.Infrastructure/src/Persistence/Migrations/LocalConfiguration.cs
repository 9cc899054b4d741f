/*
 * Adds four tables to the ledger schema: chart imports with the accounts each import brought in,
 * and tax revisions with the accounts each revision refers to. Each parent table gets an alternate
 * key on (Id, CompanyId), and its link table points at both that key and the Accounts table's (Id,
 * CompanyId) pair. A link row can therefore only join a parent and an account of the same company.
 * Check constraints bound every text length, count and hash. All foreign keys restrict deletes,
 * and LocalLedgerDatabase turns foreign keys on, so a referenced company, account, import or
 * revision cannot be deleted while rows still point at it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenmeVik.Infrastructure.Persistence.Migrations;

/// <summary>
/// Imported charts of accounts and the versioned tax configuration with its account references.
/// </summary>
[DbContext(typeof(LedgerDbContext))]
[Migration("20261022130000_LocalConfiguration")]
public sealed class LocalConfiguration : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every column is NOT NULL. The maxLength values match the bounds in CK_ChartImport, but
        // SQLite gives TEXT no length limit of its own, so only the check constraint enforces
        // them.
        migrationBuilder.CreateTable(
            name: "ChartImports",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                AccountCount = table.Column<int>(type: "INTEGER", nullable: false),
                Actor = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Edition = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 240, nullable: false),
                Sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                Source = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UsageNote = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ChartImports", x => x.Id);
                // Id alone is already unique, so this adds no new uniqueness rule. It exists to
                // give the composite foreign key from ChartImportAccounts a unique target.
                table.UniqueConstraint("AK_ChartImports_Id_CompanyId", x => new { x.Id, x.CompanyId });
                // Text is measured after trim, so a value of only spaces fails. GLOB is
                // case-sensitive, so a lowercase hex digest is rejected. Example: AccountCount 0
                // or 10001 fails, while 1 or 10000 passes.
                table.CheckConstraint("CK_ChartImport", "AccountCount BETWEEN 1 AND 10000 AND length(trim(Name)) BETWEEN 1 AND 240 AND length(trim(Edition)) BETWEEN 1 AND 100 AND length(trim(Source)) BETWEEN 1 AND 1000 AND length(trim(UsageNote)) BETWEEN 1 AND 1000 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                // Restrict keeps a company from being deleted while any import still names it.
                table.ForeignKey(
                    name: "FK_ChartImports_Companies_CompanyId",
                    column: x => x.CompanyId,
                    principalTable: "Companies",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Payload has no maxLength; its size limit lives only in CK_TaxRevision.
        migrationBuilder.CreateTable(
            name: "TaxRevisions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Actor = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Payload = table.Column<string>(type: "TEXT", nullable: false),
                ReferenceCount = table.Column<int>(type: "INTEGER", nullable: false),
                Sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TaxRevisions", x => x.Id);
                // The same composite target as on ChartImports, here for TaxAccountReferences.
                table.UniqueConstraint("AK_TaxRevisions_Id_CompanyId", x => new { x.Id, x.CompanyId });
                // Version runs from 1 to int.MaxValue, so 0 or a negative version fails. For TEXT,
                // length counts characters, so Payload may hold at most 5242880 characters of
                // valid JSON. ReferenceCount may be 0, so a revision may refer to no account at
                // all.
                table.CheckConstraint("CK_TaxRevision", "ReferenceCount BETWEEN 0 AND 20000 AND Version BETWEEN 1 AND 2147483647 AND json_valid(Payload) AND length(Payload)<=5242880 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                table.ForeignKey(
                    name: "FK_TaxRevisions_Companies_CompanyId",
                    column: x => x.CompanyId,
                    principalTable: "Companies",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // The link tables come after ChartImports and TaxRevisions, because their foreign keys
        // name those tables.
        migrationBuilder.CreateTable(
            name: "ChartImportAccounts",
            columns: table => new
            {
                ChartImportId = table.Column<Guid>(type: "TEXT", nullable: false),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 240, nullable: false),
                Number = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                Type = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // With this key, one import lists a given account at most once.
                table.PrimaryKey("PK_ChartImportAccounts", x => new { x.ChartImportId, x.AccountId });
                // Number may have 1 to 20 and Name 1 to 240 non-blank characters. Type is held to
                // the five ints 0 through 4.
                table.CheckConstraint("CK_ChartImportAccount", "length(trim(Number)) BETWEEN 1 AND 20 AND length(trim(Name)) BETWEEN 1 AND 240 AND Type BETWEEN 0 AND 4");
                // Both foreign keys of this table use the row's own CompanyId. A row that links
                // one company's import to another company's account therefore fails.
                table.ForeignKey(
                    name: "FK_ChartImportAccounts_Accounts_AccountId_CompanyId",
                    columns: x => new { x.AccountId, x.CompanyId },
                    principalTable: "Accounts",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_ChartImportAccounts_ChartImports_ChartImportId_CompanyId",
                    columns: x => new { x.ChartImportId, x.CompanyId },
                    principalTable: "ChartImports",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        // Holds only ids, which record the accounts a revision refers to, and no copy of account
        // data.
        migrationBuilder.CreateTable(
            name: "TaxAccountReferences",
            columns: table => new
            {
                TaxRevisionId = table.Column<Guid>(type: "TEXT", nullable: false),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // With this key, a revision lists a given account at most once.
                table.PrimaryKey("PK_TaxAccountReferences", x => new { x.TaxRevisionId, x.AccountId });
                table.ForeignKey(
                    name: "FK_TaxAccountReferences_Accounts_AccountId_CompanyId",
                    columns: x => new { x.AccountId, x.CompanyId },
                    principalTable: "Accounts",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_TaxAccountReferences_TaxRevisions_TaxRevisionId_CompanyId",
                    columns: x => new { x.TaxRevisionId, x.CompanyId },
                    principalTable: "TaxRevisions",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        // Indexes on the columns of each composite foreign key let SQLite find child rows quickly
        // when it checks a delete of the parent row.
        migrationBuilder.CreateIndex(
            name: "IX_ChartImportAccounts_AccountId_CompanyId",
            table: "ChartImportAccounts",
            columns: new[] { "AccountId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_ChartImportAccounts_ChartImportId_CompanyId",
            table: "ChartImportAccounts",
            columns: new[] { "ChartImportId", "CompanyId" });

        // Unique, so an account number appears only once within one import, even if two different
        // account ids carry it.
        migrationBuilder.CreateIndex(
            name: "IX_ChartImportAccounts_ChartImportId_Number",
            table: "ChartImportAccounts",
            columns: new[] { "ChartImportId", "Number" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_ChartImports_CompanyId",
            table: "ChartImports",
            column: "CompanyId");

        migrationBuilder.CreateIndex(
            name: "IX_TaxAccountReferences_AccountId_CompanyId",
            table: "TaxAccountReferences",
            columns: new[] { "AccountId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_TaxAccountReferences_TaxRevisionId_CompanyId",
            table: "TaxAccountReferences",
            columns: new[] { "TaxRevisionId", "CompanyId" });

        // Unique, so two revisions of one company cannot share a version number, while each
        // company still has its own version 1.
        migrationBuilder.CreateIndex(
            name: "IX_TaxRevisions_CompanyId_Version",
            table: "TaxRevisions",
            columns: new[] { "CompanyId", "Version" },
            unique: true);
    }

    /// <summary>
    /// Children are dropped before their parents, because the foreign keys restrict deletes.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Indexes and check constraints belong to their tables and go with them, so DropTable
        // calls alone undo the migration.
        migrationBuilder.DropTable(name: "TaxAccountReferences");
        migrationBuilder.DropTable(name: "TaxRevisions");
        migrationBuilder.DropTable(name: "ChartImportAccounts");
        migrationBuilder.DropTable(name: "ChartImports");
    }
}
