/*
 * Creates the SQLite tables for a per-company, append-only chain of Elster records and their coded
 * amounts, plus a per-company counter row, and installs triggers that keep the chain gap-free and
 * hash-linked. Writers must follow a fixed order. First insert one ElsterStates row with Count 0.
 * Then insert a record with Sequence Count+1 and PreviousHash equal to the prior record's Sha256.
 * Then insert that record's amounts, and finally raise Count by exactly one.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LedgerDbContext))]
    [Migration("20261022170000_LocalElsterPreparation")]
    public partial class LocalElsterPreparation : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per company. Count is the number of ElsterRecords committed to that
            // company's chain, and the triggers only let it start at 0 and rise by one.
            migrationBuilder.CreateTable(
                name: "ElsterStates",
                columns: table => new
                {
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Count = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ElsterStates", x => x.CompanyId);
                    // Rejects negative counts and values beyond the range of the mapped int.
                    table.CheckConstraint("CK_ElsterState", "Count BETWEEN 0 AND 2147483647");
                    table.ForeignKey(
                        name: "FK_ElsterStates_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each row is one link: Sequence orders it and PreviousHash repeats the Sha256 of the
            // row before, or is empty for the first. Version counts rows sharing Kind and
            // SubjectId.
            migrationBuilder.CreateTable(
                name: "ElsterRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Actor = table.Column<string>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    Payload = table.Column<byte[]>(type: "BLOB", nullable: false),
                    PreviousHash = table.Column<string>(type: "TEXT", nullable: false),
                    ProfileRecordId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                    Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                    SubjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    VatRecordId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ElsterRecords", x => x.Id);
                    // Composite foreign keys target this (Id, CompanyId) key, so a reference can
                    // only reach a record of the same company.
                    table.UniqueConstraint("AK_ElsterRecords_Id_CompanyId", x => new { x.Id, x.CompanyId });
                    // Sha256 must be 64 uppercase hex characters; the GLOB rejects anything
                    // outside 0-9 and A-F. Payload is a non-empty blob of at most 10485760 bytes.
                    // A 'Vorbereitung' row needs both references, a 'Profil' row neither, and a
                    // 'Selbsttest' row no VAT reference but an optional profile reference.
                    table.CheckConstraint("CK_ElsterRecord", "Sequence>=1 AND Version>=1 AND Kind IN ('Profil','Vorbereitung','Selbsttest') AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 10485760 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND (PreviousHash='' OR length(PreviousHash)=64) AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Kind='Vorbereitung' AND VatRecordId IS NOT NULL AND ProfileRecordId IS NOT NULL) OR (Kind='Profil' AND VatRecordId IS NULL AND ProfileRecordId IS NULL) OR (Kind='Selbsttest' AND VatRecordId IS NULL))");
                    table.ForeignKey(
                        name: "FK_ElsterRecords_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The append trigger further requires the referenced record to have Kind
                    // 'Profil'.
                    table.ForeignKey(
                        name: "FK_ElsterRecords_ElsterRecords_ProfileRecordId_CompanyId",
                        columns: x => new { x.ProfileRecordId, x.CompanyId },
                        principalTable: "ElsterRecords",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                    // The append trigger further narrows this to VatRecords rows of the same
                    // company whose Kind is 3.
                    table.ForeignKey(
                        name: "FK_ElsterRecords_VatRecords_VatRecordId_CompanyId",
                        columns: x => new { x.VatRecordId, x.CompanyId },
                        principalTable: "VatRecords",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                });

            // CompanyId is repeated here so the composite foreign key ties each amount to a record
            // of the same company.
            migrationBuilder.CreateTable(
                name: "ElsterAmounts",
                columns: table => new
                {
                    RecordId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ValueCents = table.Column<long>(type: "INTEGER", nullable: false),
                    WholeEuros = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ElsterAmounts", x => new { x.RecordId, x.Position });
                    // When WholeEuros is 1, ValueCents must be a multiple of 100, so 12300 passes
                    // and 12345 fails.
                    table.CheckConstraint("CK_ElsterAmount", "Position BETWEEN 0 AND 70 AND length(Code)=2 AND typeof(ValueCents)='integer' AND WholeEuros IN (0,1) AND (WholeEuros=0 OR ValueCents%100=0)");
                    table.ForeignKey(
                        name: "FK_ElsterAmounts_ElsterRecords_RecordId_CompanyId",
                        columns: x => new { x.RecordId, x.CompanyId },
                        principalTable: "ElsterRecords",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique, so a record carries each Code at most once, just as the primary key allows
            // each Position once.
            migrationBuilder.CreateIndex(
                name: "IX_ElsterAmounts_RecordId_Code",
                table: "ElsterAmounts",
                columns: new[] { "RecordId", "Code" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ElsterAmounts_RecordId_CompanyId",
                table: "ElsterAmounts",
                columns: new[] { "RecordId", "CompanyId" });

            // Unique, so no two records of a company share Kind, SubjectId and Version.
            migrationBuilder.CreateIndex(
                name: "IX_ElsterRecords_CompanyId_Kind_SubjectId_Version",
                table: "ElsterRecords",
                columns: new[] { "CompanyId", "Kind", "SubjectId", "Version" },
                unique: true);

            // Unique, so no two rows of one company's chain share a Sequence.
            migrationBuilder.CreateIndex(
                name: "IX_ElsterRecords_CompanyId_Sequence",
                table: "ElsterRecords",
                columns: new[] { "CompanyId", "Sequence" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ElsterRecords_ProfileRecordId_CompanyId",
                table: "ElsterRecords",
                columns: new[] { "ProfileRecordId", "CompanyId" });

            migrationBuilder.CreateIndex(
                name: "IX_ElsterRecords_VatRecordId_CompanyId",
                table: "ElsterRecords",
                columns: new[] { "VatRecordId", "CompanyId" });

            InstallElsterGuards(migrationBuilder);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Amounts go first because they reference ElsterRecords; SQLite drops each table's
            // triggers along with it.
            migrationBuilder.DropTable(name: "ElsterAmounts");
            migrationBuilder.DropTable(name: "ElsterRecords");
            migrationBuilder.DropTable(name: "ElsterStates");
        }

        /// <summary>
        /// Adds the SQLite triggers for rules the column constraints cannot express; each violation
        /// aborts the statement with a 'ledger:' message.
        /// </summary>
        private static void InstallElsterGuards(MigrationBuilder m)
        {
            // Every UPDATE or DELETE on either table aborts, so written records and amounts stay
            // permanent.
            foreach(var c in new[] { "ElsterRecords", "ElsterAmounts" })
            {
                m.Sql($"CREATE TRIGGER {c}_NoUPDATE BEFORE UPDATE ON {c} BEGIN SELECT RAISE(ABORT,'ledger:immutable-elster-preparation'); END;");
                m.Sql($"CREATE TRIGGER {c}_NoDELETE BEFORE DELETE ON {c} BEGIN SELECT RAISE(ABORT,'ledger:immutable-elster-preparation'); END;");
            }
            // State rows start at Count 0, cannot be deleted, and may only move to OLD.Count+1
            // when that equals the company's record count. A record needs Sequence=Count+1 while
            // Count still equals the record count, so only one record can be pending. For example,
            // with Count 2 and two records, the next takes Sequence 3, then Count becomes 3.
            // Version must be the subject's current maximum plus one, so 1 for a new subject.
            // Amounts are accepted only for the pending 'Vorbereitung' record, before the counter
            // advances.
            m.Sql("CREATE TRIGGER ElsterState_Create BEFORE INSERT ON ElsterStates WHEN NEW.Count<>0\n  BEGIN SELECT RAISE(ABORT,'ledger:elster-state'); END;\nCREATE TRIGGER ElsterState_NoDELETE BEFORE DELETE ON ElsterStates\n  BEGIN SELECT RAISE(ABORT,'ledger:immutable-elster-preparation'); END;\nCREATE TRIGGER ElsterState_Advance BEFORE UPDATE ON ElsterStates BEGIN\n  SELECT CASE WHEN NEW.CompanyId<>OLD.CompanyId OR NEW.Count<>OLD.Count+1 OR NEW.Count<>(SELECT count(*) FROM ElsterRecords r WHERE r.CompanyId=OLD.CompanyId)\n    THEN RAISE(ABORT,'ledger:elster-state-count') END;\nEND;\nCREATE TRIGGER ElsterRecord_Append BEFORE INSERT ON ElsterRecords BEGIN\n  SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM ElsterStates s WHERE s.CompanyId=NEW.CompanyId AND NEW.Sequence=s.Count+1 AND s.Count=(SELECT count(*) FROM ElsterRecords r WHERE r.CompanyId=s.CompanyId))\n    OR NEW.PreviousHash<>coalesce((SELECT r.Sha256 FROM ElsterRecords r WHERE r.CompanyId=NEW.CompanyId ORDER BY r.Sequence DESC LIMIT 1),'')\n    OR NEW.Version<>coalesce((SELECT max(r.Version) FROM ElsterRecords r WHERE r.CompanyId=NEW.CompanyId AND r.Kind=NEW.Kind AND r.SubjectId=NEW.SubjectId),0)+1\n    OR (NEW.ProfileRecordId IS NOT NULL AND NOT EXISTS(SELECT 1 FROM ElsterRecords p WHERE p.Id=NEW.ProfileRecordId AND p.CompanyId=NEW.CompanyId AND p.Kind='Profil'))\n    OR (NEW.VatRecordId IS NOT NULL AND NOT EXISTS(SELECT 1 FROM VatRecords v WHERE v.Id=NEW.VatRecordId AND v.CompanyId=NEW.CompanyId AND v.Kind=3))\n    THEN RAISE(ABORT,'ledger:elster-chain-or-source') END;\nEND;\nCREATE TRIGGER ElsterAmount_Source BEFORE INSERT ON ElsterAmounts BEGIN\n  SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM ElsterRecords r JOIN ElsterStates s ON s.CompanyId=r.CompanyId WHERE r.Id=NEW.RecordId AND r.CompanyId=NEW.CompanyId AND r.Kind='Vorbereitung' AND r.Sequence=s.Count+1)\n    THEN RAISE(ABORT,'ledger:elster-amount-source') END;\nEND;");
        }
    }
}
