/*
 * Creates a per-company, append-only, hash-chained dunning ledger in SQLite. It has two tables:
 * DunningStates holds one counter row per company, and DunningRecords holds rows that each carry a
 * sequence number and the SHA-256 of the row before them. Column CHECKs and foreign keys fix the
 * shape of each row. Triggers installed after the tables reject updates and deletes, enforce the
 * chain and check each Kind's subject. Appending follows a fixed order: insert the company's state
 * row with Count 0, insert each record with Sequence Count+1, then raise Count by one.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
#pragma warning disable CS1591

namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LedgerDbContext))]
    [Migration("20261022181321_LocalDunning")]
    public partial class LocalDunning : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per company, keyed by CompanyId, holds how many records that company has
            // appended; the triggers keep Count equal to the actual record count.
            migrationBuilder.CreateTable(
                name: "DunningStates",
                columns: table => new
                {
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Count = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Using CompanyId as the key allows at most one counter per company.
                    table.PrimaryKey("PK_DunningStates", x => x.CompanyId);
                    table.CheckConstraint("CK_DunningState", "Count>=0 AND Count<=2147483647");
                    table.ForeignKey(
                        name: "FK_DunningStates_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "DunningRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Actor = table.Column<string>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    PartnerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Payload = table.Column<byte[]>(type: "BLOB", nullable: false),
                    PreviousHash = table.Column<string>(type: "TEXT", nullable: false),
                    RelatedId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RemainingCents = table.Column<long>(type: "INTEGER", nullable: false),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                    Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                    TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The extra unique pair (Id, CompanyId) gives the composite self-reference on
                    // RelatedId something to target, so a related record must belong to the same
                    // company.
                    table.PrimaryKey("PK_DunningRecords", x => x.Id);
                    table.UniqueConstraint("AK_DunningRecords_Id_CompanyId", x => new { x.Id, x.CompanyId });
                    // Sha256 must be 64 uppercase hex characters, since lowercase fails the GLOB.
                    // PreviousHash is empty or 64 characters long. Payload must be a blob of 1 to
                    // 5242880 bytes. The Actor text, once trimmed, must be 1 to 200 characters, so
                    // whitespace alone is rejected. The typeof checks stop SQLite's type affinity
                    // from storing a real or text value. Kind 3 needs RemainingCents above zero
                    // plus an invoice and a partner, while every other Kind needs zero. Kinds 4–7
                    // need RelatedId and Kinds 1–3 forbid it.
                    table.CheckConstraint("CK_DunningRecord", "Sequence>=1 AND Kind BETWEEN 1 AND 7 AND typeof(RemainingCents)='integer' AND ((Kind=3 AND RemainingCents>0 AND InvoiceId IS NOT NULL AND PartnerId IS NOT NULL) OR (Kind<>3 AND RemainingCents=0)) AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 5242880 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND (PreviousHash='' OR length(PreviousHash)=64) AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Kind IN (4,5,6,7) AND RelatedId IS NOT NULL) OR (Kind IN (1,2,3) AND RelatedId IS NULL))");
                    // Partner and invoice links pair the id with CompanyId, so a record cannot
                    // point at another company's partner or invoice; Restrict blocks deleting a
                    // referenced row.
                    table.ForeignKey(
                        name: "FK_DunningRecords_BusinessPartners_PartnerId_CompanyId",
                        columns: x => new { x.PartnerId, x.CompanyId },
                        principalTable: "BusinessPartners",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_DunningRecords_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Self-reference that lets Kinds 4–7 point at an earlier record of the same
                    // company.
                    table.ForeignKey(
                        name: "FK_DunningRecords_DunningRecords_RelatedId_CompanyId",
                        columns: x => new { x.RelatedId, x.CompanyId },
                        principalTable: "DunningRecords",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_DunningRecords_Invoices_InvoiceId_CompanyId",
                        columns: x => new { x.InvoiceId, x.CompanyId },
                        principalTable: "Invoices",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique per company, so two records can never claim the same Sequence even if the
            // triggers were bypassed.
            migrationBuilder.CreateIndex(
                name: "IX_DunningRecords_CompanyId_Sequence",
                table: "DunningRecords",
                columns: new[] { "CompanyId", "Sequence" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DunningRecords_InvoiceId_CompanyId",
                table: "DunningRecords",
                columns: new[] { "InvoiceId", "CompanyId" });

            migrationBuilder.CreateIndex(
                name: "IX_DunningRecords_PartnerId_CompanyId",
                table: "DunningRecords",
                columns: new[] { "PartnerId", "CompanyId" });

            // Across Kinds 4, 6 and 7 together, a given RelatedId may appear at most once. Kind 5
            // rows are left out of this index, so several Kind 5 rows can point at the same
            // record.
            migrationBuilder.CreateIndex(
                name: "IX_DunningRecords_RelatedId",
                table: "DunningRecords",
                column: "RelatedId",
                unique: true,
                filter: "Kind IN (4,6,7)");

            migrationBuilder.CreateIndex(
                name: "IX_DunningRecords_RelatedId_CompanyId",
                table: "DunningRecords",
                columns: new[] { "RelatedId", "CompanyId" });

            // The triggers refer to both tables, so they are installed only after the tables and
            // indexes exist.
            InstallDunningGuards(migrationBuilder);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table in SQLite also drops the triggers defined on it, so no separate
            // trigger cleanup is needed here.
            migrationBuilder.DropTable(name: "DunningRecords");
            migrationBuilder.DropTable(name: "DunningStates");
        }

        /// <summary>
        /// Worked append: a company whose state Count is 2 has two records. The next insert must
        /// use Sequence 3, with PreviousHash equal to the Sha256 of Sequence 2. The state update
        /// must then set Count to 3, which has to equal the new record count. For the first record,
        /// Count is 0, Sequence is 1, and PreviousHash is '' because coalesce finds no earlier row.
        /// Kinds 4/5 need a related Kind 3 record with no Kind 4 already pointing at it. Kinds 6/7
        /// need a related Kind 5 record. Kinds 2/3 need a Role 1 partner. Running inside the
        /// migration transaction means a failure leaves no partial set of triggers.
        /// </summary>
        static void InstallDunningGuards(MigrationBuilder m) => m.Sql(
@"CREATE TRIGGER DunningStates_Initial BEFORE INSERT ON DunningStates WHEN NEW.Count<>0 BEGIN SELECT RAISE(ABORT,'ledger:dunning-initial'); END;
CREATE TRIGGER DunningStates_NoDELETE BEFORE DELETE ON DunningStates BEGIN SELECT RAISE(ABORT,'ledger:immutable-dunning-count'); END;
CREATE TRIGGER DunningStates_Advance BEFORE UPDATE ON DunningStates WHEN NEW.CompanyId<>OLD.CompanyId OR NEW.Count<>OLD.Count+1 OR NEW.Count<>(SELECT count(*) FROM DunningRecords WHERE CompanyId=OLD.CompanyId) BEGIN SELECT RAISE(ABORT,'ledger:dunning-counter'); END;
CREATE TRIGGER DunningRecords_NoUPDATE BEFORE UPDATE ON DunningRecords BEGIN SELECT RAISE(ABORT,'ledger:immutable-dunning'); END;
CREATE TRIGGER DunningRecords_NoDELETE BEFORE DELETE ON DunningRecords BEGIN SELECT RAISE(ABORT,'ledger:immutable-dunning'); END;
CREATE TRIGGER DunningRecords_Append BEFORE INSERT ON DunningRecords BEGIN
  SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM DunningStates s WHERE s.CompanyId=NEW.CompanyId AND NEW.Sequence=s.Count+1 AND s.Count=(SELECT count(*) FROM DunningRecords r WHERE r.CompanyId=s.CompanyId))
    OR NEW.PreviousHash<>coalesce((SELECT r.Sha256 FROM DunningRecords r WHERE r.CompanyId=NEW.CompanyId ORDER BY r.Sequence DESC LIMIT 1),'') THEN RAISE(ABORT,'ledger:dunning-chain') END;
  SELECT CASE WHEN NEW.Kind=1 AND (NEW.InvoiceId IS NOT NULL OR NEW.PartnerId IS NOT NULL) THEN RAISE(ABORT,'ledger:dunning-settings-subject') END;
  SELECT CASE WHEN NEW.Kind IN (2,3) AND (NEW.PartnerId IS NULL OR NOT EXISTS(SELECT 1 FROM BusinessPartners p WHERE p.Id=NEW.PartnerId AND p.CompanyId=NEW.CompanyId AND p.Role=1)
    OR (NEW.InvoiceId IS NOT NULL AND NOT EXISTS(SELECT 1 FROM Invoices i WHERE i.Id=NEW.InvoiceId AND i.CompanyId=NEW.CompanyId AND i.PartnerId=NEW.PartnerId AND i.Kind=1 AND i.Nature=1))) THEN RAISE(ABORT,'ledger:dunning-subject') END;
  SELECT CASE WHEN NEW.Kind IN (4,5) AND (NEW.InvoiceId IS NOT NULL OR NEW.PartnerId IS NOT NULL OR NOT EXISTS(SELECT 1 FROM DunningRecords r WHERE r.Id=NEW.RelatedId AND r.CompanyId=NEW.CompanyId AND r.Kind=3)
    OR EXISTS(SELECT 1 FROM DunningRecords r WHERE r.RelatedId=NEW.RelatedId AND r.Kind=4)) THEN RAISE(ABORT,'ledger:dunning-document-status') END;
  SELECT CASE WHEN NEW.Kind IN (6,7) AND (NEW.InvoiceId IS NOT NULL OR NEW.PartnerId IS NOT NULL OR NOT EXISTS(SELECT 1 FROM DunningRecords r WHERE r.Id=NEW.RelatedId AND r.CompanyId=NEW.CompanyId AND r.Kind=5)) THEN RAISE(ABORT,'ledger:dunning-export-attempt') END;
END;", suppressTransaction: false);
    }
}
