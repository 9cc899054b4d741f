/*
 * Creates the SQLite storage for a fixed-asset register: one row per asset, tied to a company, two
 * accounts, an acquisition journal line and optionally a document, plus an event table whose rows
 * carry a global sequence, a per-asset version, an action code, an amount and a hash with its
 * predecessor's hash. Check constraints hold types, lengths and the amount/journal rules per
 * action in the database itself, and composite foreign keys on (Id, CompanyId) keep every
 * reference inside one company. Up builds Assets before AssetEvents, then the indexes, then the
 * guards; Down undoes this in reverse order.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LedgerDbContext))]
[Migration("20261022173000_LocalAssetRegister")]
public partial class LocalAssetRegister : Migration
{
    /// <summary>
    /// Creates the asset register and its event history, then installs the asset guards.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Assets is created first because AssetEvents has a foreign key to it; money is kept as
        // whole cents in INTEGER columns.
        migrationBuilder.CreateTable(
            name: "Assets",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                AcquisitionJournalId = table.Column<Guid>(type: "TEXT", nullable: false),
                AssetAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                CostCents = table.Column<long>(type: "INTEGER", nullable: false),
                DocumentId = table.Column<Guid>(type: "TEXT", nullable: true),
                EventCount = table.Column<int>(type: "INTEGER", nullable: false),
                ExpenseAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                NumberKey = table.Column<string>(type: "TEXT", nullable: false),
                Payload = table.Column<byte[]>(type: "BLOB", nullable: false),
                ResidualCents = table.Column<long>(type: "INTEGER", nullable: false),
                Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                SourcePosition = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Assets", x => x.Id);
                // The alternate key on (Id, CompanyId) gives AssetEvents a unique parent key to
                // reference, so an event can only name an asset of its own company.
                table.UniqueConstraint("AK_Assets_Id_CompanyId", x => new { x.Id, x.CompanyId });
                // The typeof checks reject values SQLite would otherwise store as REAL or TEXT,
                // and CostCents>ResidualCents with ResidualCents>=0 means the cost is at least one
                // cent, e.g. cost 100000 with residual 100 passes, residual equal to cost fails.
                // The hash must be exactly 64 characters, and the NOT GLOB pattern matches any
                // character outside 0-9 and A-F, so lowercase hex is rejected.
                table.CheckConstraint("CK_Asset", "EventCount>=0 AND typeof(CostCents)='integer' AND typeof(ResidualCents)='integer' AND CostCents>ResidualCents AND ResidualCents>=0 AND length(NumberKey) BETWEEN 1 AND 30 AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 16384 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*'");
                // Pairing each account id with CompanyId makes the referenced account belong to
                // the asset's company; Restrict blocks deleting an account an asset still uses.
                table.ForeignKey(
                    name: "FK_Assets_Accounts_AssetAccountId_CompanyId",
                    columns: x => new { x.AssetAccountId, x.CompanyId },
                    principalTable: "Accounts",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Assets_Accounts_ExpenseAccountId_CompanyId",
                    columns: x => new { x.ExpenseAccountId, x.CompanyId },
                    principalTable: "Accounts",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Assets_Companies_CompanyId",
                    column: x => x.CompanyId,
                    principalTable: "Companies",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                // DocumentId may be NULL, and SQLite does not check a composite foreign key while
                // any of its columns is NULL, so assets without a document pass.
                table.ForeignKey(
                    name: "FK_Assets_Documents_DocumentId_CompanyId",
                    columns: x => new { x.DocumentId, x.CompanyId },
                    principalTable: "Documents",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Assets_JournalEntries_AcquisitionJournalId_CompanyId",
                    columns: x => new { x.AcquisitionJournalId, x.CompanyId },
                    principalTable: "JournalEntries",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // The acquisition line must exist as (JournalEntryId, Position) in JournalLines,
                // so SourcePosition has to name a line of that same acquisition journal.
                table.ForeignKey(
                    name: "FK_Assets_JournalLines_AcquisitionJournalId_SourcePosition",
                    columns: x => new { x.AcquisitionJournalId, x.SourcePosition },
                    principalTable: "JournalLines",
                    principalColumns: new[] { "JournalEntryId", "Position" },
                    onDelete: ReferentialAction.Restrict);
            });

        // Sequence is an AUTOINCREMENT rowid, so numbers keep rising and are not reused after rows
        // are deleted.
        migrationBuilder.CreateTable(
            name: "AssetEvents",
            columns: table => new
            {
                Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                Action = table.Column<int>(type: "INTEGER", nullable: false),
                Actor = table.Column<string>(type: "TEXT", nullable: false),
                AmountCents = table.Column<long>(type: "INTEGER", nullable: false),
                AssetId = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                ContraAccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                JournalId = table.Column<Guid>(type: "TEXT", nullable: true),
                Payload = table.Column<byte[]>(type: "BLOB", nullable: false),
                PreviousHash = table.Column<string>(type: "TEXT", nullable: false),
                ReversesId = table.Column<Guid>(type: "TEXT", nullable: true),
                Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AssetEvents", x => x.Sequence);
                // This key is the target of the reversal foreign key below and of nothing else in
                // this table.
                table.UniqueConstraint("AK_AssetEvents_Id_AssetId_CompanyId", x => new { x.Id, x.AssetId, x.CompanyId });
                // Actions 4 and 6 must name a reversed event and all others must not; action 3
                // needs a journal and a positive amount; action 5 is either positive with both
                // journal and contra account or zero with neither; every other action carries zero
                // and neither. E.g. action 5 with 12000 cents and a journal but no contra account
                // fails. Date>'0001-01-01' compares the stored text and rejects the default
                // DateOnly, and trimming the actor rejects blank names.
                table.CheckConstraint("CK_AssetEvent", "Version>=1 AND Action BETWEEN 1 AND 7 AND Date>'0001-01-01' AND typeof(AmountCents)='integer' AND AmountCents>=0 AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 16384 AND length(Sha256)=64 AND (PreviousHash='' OR length(PreviousHash)=64) AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Action IN (4,6) AND ReversesId IS NOT NULL) OR (Action NOT IN (4,6) AND ReversesId IS NULL)) AND ((Action=3 AND JournalId IS NOT NULL AND AmountCents>0) OR (Action=5 AND ((AmountCents>0 AND JournalId IS NOT NULL AND ContraAccountId IS NOT NULL) OR (AmountCents=0 AND JournalId IS NULL AND ContraAccountId IS NULL))) OR (Action NOT IN (3,5) AND AmountCents=0 AND JournalId IS NULL AND ContraAccountId IS NULL))");
                table.ForeignKey(
                    name: "FK_AssetEvents_Accounts_ContraAccountId_CompanyId",
                    columns: x => new { x.ContraAccountId, x.CompanyId },
                    principalTable: "Accounts",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // A reversal must point at an event of the same asset and company; rows with a
                // NULL ReversesId are not checked.
                table.ForeignKey(
                    name: "FK_AssetEvents_AssetEvents_ReversesId_AssetId_CompanyId",
                    columns: x => new { x.ReversesId, x.AssetId, x.CompanyId },
                    principalTable: "AssetEvents",
                    principalColumns: new[] { "Id", "AssetId", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_AssetEvents_Assets_AssetId_CompanyId",
                    columns: x => new { x.AssetId, x.CompanyId },
                    principalTable: "Assets",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_AssetEvents_JournalEntries_JournalId_CompanyId",
                    columns: x => new { x.JournalId, x.CompanyId },
                    principalTable: "JournalEntries",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex(
            name: "IX_AssetEvents_AssetId_CompanyId",
            table: "AssetEvents",
            columns: new[] { "AssetId", "CompanyId" });

        // Unique per asset, so two events of one asset cannot share a version number.
        migrationBuilder.CreateIndex(
            name: "IX_AssetEvents_AssetId_Version",
            table: "AssetEvents",
            columns: new[] { "AssetId", "Version" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_AssetEvents_CompanyId_Sequence",
            table: "AssetEvents",
            columns: new[] { "CompanyId", "Sequence" });

        migrationBuilder.CreateIndex(
            name: "IX_AssetEvents_ContraAccountId_CompanyId",
            table: "AssetEvents",
            columns: new[] { "ContraAccountId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_AssetEvents_JournalId_CompanyId",
            table: "AssetEvents",
            columns: new[] { "JournalId", "CompanyId" });

        // Unique while SQLite allows many NULLs here, so an event can be reversed at most once,
        // while non-reversal rows are unaffected.
        migrationBuilder.CreateIndex(
            name: "IX_AssetEvents_ReversesId",
            table: "AssetEvents",
            column: "ReversesId",
            unique: true);

        // Matches the columns of the reversal foreign key so lookups of reversing rows use an
        // index.
        migrationBuilder.CreateIndex(
            name: "IX_AssetEvents_ReversesId_AssetId_CompanyId",
            table: "AssetEvents",
            columns: new[] { "ReversesId", "AssetId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_Assets_AcquisitionJournalId_CompanyId",
            table: "Assets",
            columns: new[] { "AcquisitionJournalId", "CompanyId" });

        // Not unique: the shown schema lets several assets come from the same journal line.
        migrationBuilder.CreateIndex(
            name: "IX_Assets_AcquisitionJournalId_SourcePosition",
            table: "Assets",
            columns: new[] { "AcquisitionJournalId", "SourcePosition" });

        migrationBuilder.CreateIndex(
            name: "IX_Assets_AssetAccountId_CompanyId",
            table: "Assets",
            columns: new[] { "AssetAccountId", "CompanyId" });

        // Asset numbers must be distinct within a company but may repeat across companies.
        migrationBuilder.CreateIndex(
            name: "IX_Assets_CompanyId_NumberKey",
            table: "Assets",
            columns: new[] { "CompanyId", "NumberKey" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_Assets_DocumentId_CompanyId",
            table: "Assets",
            columns: new[] { "DocumentId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_Assets_ExpenseAccountId_CompanyId",
            table: "Assets",
            columns: new[] { "ExpenseAccountId", "CompanyId" });

        // The guards are installed last, once both tables and their indexes exist.
        InstallAssetGuards(migrationBuilder);
    }

    /// <summary>
    /// Rolling back drops both tables, deleting every stored asset and its recorded events. The
    /// guards on other tables go first, as dropping the tables leaves them in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP TRIGGER AssetJournal_ReversalGuard;\nDROP TRIGGER AssetAccount_Type;\nDROP TRIGGER AssetAccount_NoPersonal;");

        // AssetEvents is dropped before Assets because its rows reference Assets with Restrict,
        // which would block dropping the parent while events exist.
        migrationBuilder.DropTable(
            name: "AssetEvents");

        migrationBuilder.DropTable(
            name: "Assets");
    }
}
