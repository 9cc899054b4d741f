/*
 * Widens the SQLite check on VatAmounts tax dates from 2026 alone to 2026 through 2027, carrying
 * every existing row into a rebuilt table. Up passes the year to RebuildAmounts, which creates a
 * replacement table with the wider check and copies the rows. It then swaps that table in by
 * rename and restores the indexes and the three triggers. The insert trigger now also ties each
 * amount's tax year to its record's payload. Down first refuses to run while any VatRecords
 * payload names 2027, then RestoreLegacyAmounts rebuilds the 2026-only table around a temporary
 * copy of the rows. In both directions rows are copied before the triggers are recreated.
 */
using System;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenmeVik.Infrastructure.Persistence.Migrations;

/// <summary>
/// The DbContext attribute binds this migration to LedgerDbContext, and the Migration identifier
/// fixes its place in the applied-migrations order.
/// </summary>
[DbContext(typeof(LedgerDbContext))]
[Migration("20261204110000_VatYear2027")]
/// <summary>Extend the allowed VAT amount tax dates through 2027 while preserving
/// the existing VAT amount rows.</summary>
public sealed class VatYear2027 : Migration
{
    /// <summary>Rebuild the VAT amounts table so tax dates through 2027 are accepted.</summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // 2027 becomes the last year in the check text, so accepted tax dates run from
        // '2026-01-01' to '2027-12-31'.
        RebuildAmounts(migrationBuilder, 2027);
    }

    /// <summary>Restore strict 2026 facts after proving no 2027 evidence exists.</summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // A CHECK requiring Records to be zero on a scratch temp table turns the count into a hard
        // stop. If one Kind=2 record has TaxYear 2027, the count is 1, the INSERT violates the
        // check and the batch fails before any table is touched. Each kind keeps its year at a
        // different JSON path, so all three are tested. The scratch table is dropped only when the
        // count was zero.
        migrationBuilder.Sql("""
            CREATE TEMP TABLE VatYearDownGuard(Records INTEGER CHECK(Records=0));
            INSERT INTO VatYearDownGuard SELECT count(*) FROM VatRecords
              WHERE (Kind=1 AND json_extract(CAST(Payload AS TEXT),'$.Year')=2027)
                OR (Kind=2 AND json_extract(CAST(Payload AS TEXT),'$.TaxYear')=2027)
                OR (Kind=3 AND json_extract(CAST(Payload AS TEXT),'$.Result.Year')=2027);
            DROP TABLE VatYearDownGuard;
            """, suppressTransaction: false);
        // Runs only after the guard passed; any amount row whose TaxDate lies in 2027 would still
        // fail the restored 2026-only check when copied back, failing the migration.
        RestoreLegacyAmounts(migrationBuilder);
    }

    /// <summary>
    /// SQLite cannot change a CHECK constraint in place, so the rows are parked in a temp copy
    /// while VatAmounts is dropped and recreated under the same name.
    /// </summary>
    private static void RestoreLegacyAmounts(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            CREATE TEMP TABLE VatAmounts_Copy AS SELECT * FROM VatAmounts;
            DROP TABLE VatAmounts;
            """, suppressTransaction: false);
        // Column types match the raw SQL in RebuildAmounts: Guid and DateOnly values are stored as
        // TEXT, positions and cents as INTEGER, and only PaymentJournalId is nullable.
        migrationBuilder.CreateTable(
            name: "VatAmounts",
            columns: table => new
            {
                RecordId = table.Column<Guid>(type: "TEXT", nullable: false),
                Position = table.Column<int>(type: "INTEGER", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                JournalId = table.Column<Guid>(type: "TEXT", nullable: false),
                SourcePosition = table.Column<int>(type: "INTEGER", nullable: false),
                Code = table.Column<string>(type: "TEXT", nullable: false),
                TaxDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                AmountCents = table.Column<long>(type: "INTEGER", nullable: false),
                PaymentJournalId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_VatAmounts", x => new { x.RecordId, x.Position });
                // Same rule as the rebuilt table but with the year fixed to 2026; TaxDate is
                // compared as text, which orders correctly for ISO yyyy-MM-dd strings.
                table.CheckConstraint("CK_VatAmount", "Position>=0 AND typeof(AmountCents)='integer' AND AmountCents<>0 AND TaxDate BETWEEN '2026-01-01' AND '2026-12-31' AND length(Code) BETWEEN 2 AND 3");
                table.ForeignKey(name: "FK_VatAmounts_JournalEntries_JournalId_CompanyId", columns: x => new { x.JournalId, x.CompanyId }, principalTable: "JournalEntries", principalColumns: new[] { "Id", "CompanyId" }, onDelete: ReferentialAction.Restrict);
                table.ForeignKey(name: "FK_VatAmounts_JournalEntries_PaymentJournalId_CompanyId", columns: x => new { x.PaymentJournalId, x.CompanyId }, principalTable: "JournalEntries", principalColumns: new[] { "Id", "CompanyId" }, onDelete: ReferentialAction.Restrict);
                table.ForeignKey(name: "FK_VatAmounts_JournalLines_JournalId_SourcePosition", columns: x => new { x.JournalId, x.SourcePosition }, principalTable: "JournalLines", principalColumns: new[] { "JournalEntryId", "Position" }, onDelete: ReferentialAction.Restrict);
                table.ForeignKey(name: "FK_VatAmounts_VatRecords_RecordId_CompanyId", columns: x => new { x.RecordId, x.CompanyId }, principalTable: "VatRecords", principalColumns: new[] { "Id", "CompanyId" }, onDelete: ReferentialAction.Restrict);
            });
        // Dropping the table removed its indexes, so all four are recreated under their earlier
        // names.
        migrationBuilder.CreateIndex(
            name: "IX_VatAmounts_JournalId_CompanyId",
            table: "VatAmounts",
            columns: new[] { "JournalId", "CompanyId" });
        migrationBuilder.CreateIndex(
            name: "IX_VatAmounts_JournalId_SourcePosition",
            table: "VatAmounts",
            columns: new[] { "JournalId", "SourcePosition" });
        migrationBuilder.CreateIndex(
            name: "IX_VatAmounts_PaymentJournalId_CompanyId",
            table: "VatAmounts",
            columns: new[] { "PaymentJournalId", "CompanyId" });
        migrationBuilder.CreateIndex(
            name: "IX_VatAmounts_RecordId_CompanyId",
            table: "VatAmounts",
            columns: new[] { "RecordId", "CompanyId" });
        // Rows are copied back before the triggers exist, so the insert trigger is not applied to
        // saved rows. The restored VatAmount_Source has no tax-year test, unlike the one
        // RebuildAmounts creates.
        migrationBuilder.Sql("""
            INSERT INTO VatAmounts(RecordId,Position,CompanyId,JournalId,SourcePosition,Code,TaxDate,AmountCents,PaymentJournalId)
              SELECT RecordId,Position,CompanyId,JournalId,SourcePosition,Code,TaxDate,AmountCents,PaymentJournalId FROM VatAmounts_Copy;
            DROP TABLE VatAmounts_Copy;
            CREATE TRIGGER VatAmounts_NoUPDATE BEFORE UPDATE ON VatAmounts BEGIN SELECT RAISE(ABORT,'ledger:immutable-vat'); END;
            CREATE TRIGGER VatAmounts_NoDELETE BEFORE DELETE ON VatAmounts BEGIN SELECT RAISE(ABORT,'ledger:immutable-vat'); END;
            CREATE TRIGGER VatAmount_Source BEFORE INSERT ON VatAmounts BEGIN
              SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM VatRecords r JOIN VatStates s ON s.CompanyId=r.CompanyId WHERE r.Id=NEW.RecordId AND r.CompanyId=NEW.CompanyId AND r.Kind=2 AND r.SubjectId=NEW.JournalId AND r.Sequence=s.Count+1)
                THEN RAISE(ABORT,'ledger:vat-source') END;
            END;
            """, suppressTransaction: false);
    }
    /// <summary>
    /// throughYear is interpolated directly into the CHECK text as the last accepted year, while
    /// the lower bound stays fixed at 2026-01-01.
    /// </summary>
    private static void RebuildAmounts(MigrationBuilder migrationBuilder, int throughYear)
    {
        // The table is rebuilt by creating VatAmounts_New, copying the rows, dropping the old
        // table and renaming the new one. Dropping the old table also drops its indexes and
        // triggers, so they are recreated after the copy. The new insert trigger adds a year test:
        // for TaxDate '2027-03-15', substr gives 2027, which must equal the payload's TaxYear. A
        // payload without TaxYear counts as 2026.
        migrationBuilder.Sql($"""
            CREATE TABLE VatAmounts_New(
              RecordId TEXT NOT NULL, Position INTEGER NOT NULL, CompanyId TEXT NOT NULL,
              JournalId TEXT NOT NULL, SourcePosition INTEGER NOT NULL, Code TEXT NOT NULL,
              TaxDate TEXT NOT NULL, AmountCents INTEGER NOT NULL, PaymentJournalId TEXT NULL,
              CONSTRAINT PK_VatAmounts PRIMARY KEY(RecordId,Position),
              CONSTRAINT CK_VatAmount CHECK(Position>=0 AND typeof(AmountCents)='integer'
                AND AmountCents<>0 AND TaxDate BETWEEN '2026-01-01' AND '{throughYear}-12-31'
                AND length(Code) BETWEEN 2 AND 3),
              CONSTRAINT FK_VatAmounts_JournalEntries_JournalId_CompanyId
                FOREIGN KEY(JournalId,CompanyId) REFERENCES JournalEntries(Id,CompanyId) ON DELETE RESTRICT,
              CONSTRAINT FK_VatAmounts_JournalEntries_PaymentJournalId_CompanyId
                FOREIGN KEY(PaymentJournalId,CompanyId) REFERENCES JournalEntries(Id,CompanyId) ON DELETE RESTRICT,
              CONSTRAINT FK_VatAmounts_JournalLines_JournalId_SourcePosition
                FOREIGN KEY(JournalId,SourcePosition) REFERENCES JournalLines(JournalEntryId,Position) ON DELETE RESTRICT,
              CONSTRAINT FK_VatAmounts_VatRecords_RecordId_CompanyId
                FOREIGN KEY(RecordId,CompanyId) REFERENCES VatRecords(Id,CompanyId) ON DELETE RESTRICT
            );
            INSERT INTO VatAmounts_New(RecordId,Position,CompanyId,JournalId,SourcePosition,Code,TaxDate,AmountCents,PaymentJournalId)
              SELECT RecordId,Position,CompanyId,JournalId,SourcePosition,Code,TaxDate,AmountCents,PaymentJournalId FROM VatAmounts;
            DROP TABLE VatAmounts;
            ALTER TABLE VatAmounts_New RENAME TO VatAmounts;
            CREATE INDEX IX_VatAmounts_JournalId_CompanyId ON VatAmounts(JournalId,CompanyId);
            CREATE INDEX IX_VatAmounts_JournalId_SourcePosition ON VatAmounts(JournalId,SourcePosition);
            CREATE INDEX IX_VatAmounts_PaymentJournalId_CompanyId ON VatAmounts(PaymentJournalId,CompanyId);
            CREATE INDEX IX_VatAmounts_RecordId_CompanyId ON VatAmounts(RecordId,CompanyId);
            CREATE TRIGGER VatAmounts_NoUPDATE BEFORE UPDATE ON VatAmounts
              BEGIN SELECT RAISE(ABORT,'ledger:immutable-vat'); END;
            CREATE TRIGGER VatAmounts_NoDELETE BEFORE DELETE ON VatAmounts
              BEGIN SELECT RAISE(ABORT,'ledger:immutable-vat'); END;
            CREATE TRIGGER VatAmount_Source BEFORE INSERT ON VatAmounts BEGIN
              SELECT CASE WHEN NOT EXISTS(
                SELECT 1 FROM VatRecords r JOIN VatStates s ON s.CompanyId=r.CompanyId
                WHERE r.Id=NEW.RecordId AND r.CompanyId=NEW.CompanyId AND r.Kind=2
                  AND r.SubjectId=NEW.JournalId AND r.Sequence=s.Count+1
                  AND CAST(substr(NEW.TaxDate,1,4) AS INTEGER)=COALESCE(
                    json_extract(CAST(r.Payload AS TEXT),'$.TaxYear'),2026)
              ) THEN RAISE(ABORT,'ledger:vat-source') END;
            END;
            """, suppressTransaction: false);
    }
}
