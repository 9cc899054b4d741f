/*
 * Creates an append-only, hash-chained payroll ledger directly in SQLite: a per-company event
 * counter, the payroll records themselves, and permanent links from records to journal entries.
 * Triggers forbid updating or deleting records and links, and forbid deleting counter rows. A
 * counter row must be inserted with EventCount 0. After that, each record must be inserted first
 * and the counter raised by exactly one afterwards, because the record trigger compares against
 * the old count and the counter trigger requires the new count to equal the number of records.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace RenmeVik.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LedgerDbContext))]
[Migration("20261024180000_LocalPayroll")]
public sealed class LocalPayroll : Migration
{
 /// <summary>
 /// Worked sequence: with two records stored and EventCount at 2, the next insert needs Version 3
 /// and a PreviousHash equal to the Sha256 of Version 2. A company's first record uses an empty
 /// PreviousHash, which the length check of 0 or 64 allows. The counter update must then set
 /// EventCount to 3; any other value aborts with the payroll-state error.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(
 """
CREATE TABLE PayrollState (
    CompanyId TEXT NOT NULL PRIMARY KEY REFERENCES Companies(Id) ON DELETE RESTRICT,
    EventCount INTEGER NOT NULL CHECK(typeof(EventCount)='integer' AND EventCount>=0));
CREATE TABLE PayrollRecords (
    Id TEXT NOT NULL PRIMARY KEY,
    CompanyId TEXT NOT NULL REFERENCES PayrollState(CompanyId) ON DELETE RESTRICT,
    Version INTEGER NOT NULL CHECK(typeof(Version)='integer' AND Version>0),
    Kind INTEGER NOT NULL CHECK(Kind BETWEEN 1 AND 6),
    Payload TEXT NOT NULL CHECK(length(Payload) BETWEEN 1 AND 2097152 AND json_valid(Payload)),
    CreatedUtc TEXT NOT NULL, Actor TEXT NOT NULL CHECK(length(trim(Actor)) BETWEEN 1 AND 200),
    PreviousHash TEXT NOT NULL CHECK(length(PreviousHash) IN (0,64)),
    Sha256 TEXT NOT NULL CHECK(length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*'),
    GrossCents INTEGER NOT NULL CHECK(typeof(GrossCents)='integer' AND GrossCents>=0),
    NetCents INTEGER NOT NULL CHECK(typeof(NetCents)='integer'),
    PayoutCents INTEGER NOT NULL CHECK(typeof(PayoutCents)='integer' AND PayoutCents>=0),
    WageTaxCents INTEGER NOT NULL CHECK(typeof(WageTaxCents)='integer' AND WageTaxCents>=0),
    EmployeeSocialCents INTEGER NOT NULL CHECK(typeof(EmployeeSocialCents)='integer' AND EmployeeSocialCents>=0),
    EmployerSocialCents INTEGER NOT NULL CHECK(typeof(EmployerSocialCents)='integer' AND EmployerSocialCents>=0),
    UNIQUE(CompanyId,Version));
CREATE TRIGGER Payroll_NoUpdate BEFORE UPDATE ON PayrollRecords BEGIN SELECT RAISE(ABORT,'ledger:immutable-payroll'); END;
CREATE TRIGGER Payroll_NoDelete BEFORE DELETE ON PayrollRecords BEGIN SELECT RAISE(ABORT,'ledger:immutable-payroll'); END;
CREATE TRIGGER Payroll_StateNoDelete BEFORE DELETE ON PayrollState BEGIN SELECT RAISE(ABORT,'ledger:payroll-state'); END;
CREATE TRIGGER Payroll_StateInsert BEFORE INSERT ON PayrollState WHEN NEW.EventCount<>0 BEGIN SELECT RAISE(ABORT,'ledger:payroll-state'); END;
CREATE TRIGGER Payroll_Sequence BEFORE INSERT ON PayrollRecords
    WHEN NEW.Version<>(SELECT EventCount+1 FROM PayrollState WHERE CompanyId=NEW.CompanyId)
      OR NEW.Version<>(SELECT count(*)+1 FROM PayrollRecords WHERE CompanyId=NEW.CompanyId)
      OR NEW.PreviousHash<>coalesce((SELECT Sha256 FROM PayrollRecords WHERE CompanyId=NEW.CompanyId ORDER BY Version DESC LIMIT 1),'')
    BEGIN SELECT RAISE(ABORT,'ledger:payroll-sequence'); END;
CREATE TRIGGER Payroll_StateUpdate BEFORE UPDATE ON PayrollState
    WHEN NEW.CompanyId<>OLD.CompanyId OR NEW.EventCount<>OLD.EventCount+1
      OR NEW.EventCount<>(SELECT count(*) FROM PayrollRecords WHERE CompanyId=NEW.CompanyId)
    BEGIN SELECT RAISE(ABORT,'ledger:payroll-state'); END;
CREATE TABLE PayrollJournalLinks (
    RunId TEXT NOT NULL PRIMARY KEY,
    CompanyId TEXT NOT NULL REFERENCES Companies(Id) ON DELETE RESTRICT,
    JournalId TEXT NOT NULL UNIQUE,
    RecordId TEXT NOT NULL UNIQUE REFERENCES PayrollRecords(Id) ON DELETE RESTRICT,
    FOREIGN KEY(JournalId,CompanyId) REFERENCES JournalEntries(Id,CompanyId) ON DELETE RESTRICT);
CREATE TRIGGER Payroll_LinksNoUpdate BEFORE UPDATE ON PayrollJournalLinks BEGIN SELECT RAISE(ABORT,'ledger:immutable-payroll-link'); END;
CREATE TRIGGER Payroll_LinksNoDelete BEFORE DELETE ON PayrollJournalLinks BEGIN SELECT RAISE(ABORT,'ledger:immutable-payroll-link'); END;
""");
 /// <summary>
 /// Links are dropped before records, and records before the counter table, since each references
 /// the next; SQLite removes each table's triggers along with it.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql("DROP TABLE PayrollJournalLinks; DROP TABLE PayrollRecords; DROP TABLE PayrollState;");
}
