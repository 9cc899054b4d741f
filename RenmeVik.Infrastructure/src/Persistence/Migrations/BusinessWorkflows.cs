/*
 * Creates the per-company business event log and the cash-day locks, makes both immutable through
 * abort triggers, and makes SQLite refuse journal lines booked into a locked day. Events form a
 * hash chain: each insert must name the Hash of that company's newest event as its PreviousHash.
 * Rollback removes all of this only while the event log is empty.
 */
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RenmeVik.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LedgerDbContext))]
[Migration("20261025100000_BusinessWorkflows")]
public sealed class BusinessWorkflows : Migration
{
    /// <summary>
    /// A company's first event must carry PreviousHash '', because coalesce turns the missing
    /// predecessor into ''. Each later event must repeat the Hash of the row with the highest
    /// Revision for that company, so of two inserts built on the same tail only the first succeeds.
    /// The backdating trigger reads the entry's BookingDate and rejects the line if it is on or
    /// before any ClosedOn for the same company and account.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        CREATE TABLE BusinessEvents (
            Revision INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
            CompanyId TEXT NOT NULL REFERENCES Companies(Id) ON DELETE RESTRICT,
            EntityId TEXT NOT NULL, Kind TEXT NOT NULL, Json TEXT NOT NULL CHECK(json_valid(Json) AND length(Json)<=20971520),
            PreviousHash TEXT NOT NULL, Hash TEXT NOT NULL CHECK(length(Hash)=64),
            Timestamp TEXT NOT NULL, Actor TEXT NOT NULL CHECK(length(trim(Actor)) BETWEEN 1 AND 200));
        CREATE INDEX IX_BusinessEvents_Company ON BusinessEvents(CompanyId,Revision);
        CREATE TRIGGER BusinessEvents_NoUpdate BEFORE UPDATE ON BusinessEvents BEGIN SELECT RAISE(ABORT,'ledger:business-immutable'); END;
        CREATE TRIGGER BusinessEvents_NoDelete BEFORE DELETE ON BusinessEvents BEGIN SELECT RAISE(ABORT,'ledger:business-immutable'); END;
        CREATE TRIGGER BusinessEvents_Chain BEFORE INSERT ON BusinessEvents
        WHEN NEW.PreviousHash<>coalesce((SELECT Hash FROM BusinessEvents WHERE CompanyId=NEW.CompanyId ORDER BY Revision DESC LIMIT 1),'')
        BEGIN SELECT RAISE(ABORT,'ledger:business-chain'); END;
        CREATE TABLE BusinessCashLocks (
            Id TEXT NOT NULL PRIMARY KEY, CompanyId TEXT NOT NULL, AccountId TEXT NOT NULL, ClosedOn TEXT NOT NULL,
            FOREIGN KEY(AccountId,CompanyId) REFERENCES Accounts(Id,CompanyId) ON DELETE RESTRICT,
            UNIQUE(AccountId,ClosedOn));
        CREATE TRIGGER BusinessCashLocks_NoUpdate BEFORE UPDATE ON BusinessCashLocks BEGIN SELECT RAISE(ABORT,'ledger:cash-close-immutable'); END;
        CREATE TRIGGER BusinessCashLocks_NoDelete BEFORE DELETE ON BusinessCashLocks BEGIN SELECT RAISE(ABORT,'ledger:cash-close-immutable'); END;
        CREATE TRIGGER BusinessCashLocks_StopBackdating BEFORE INSERT ON JournalLines
        WHEN EXISTS(SELECT 1 FROM BusinessCashLocks c JOIN JournalEntries j ON j.Id=NEW.JournalEntryId
            WHERE c.CompanyId=NEW.CompanyId AND c.AccountId=NEW.AccountId AND j.BookingDate<=c.ClosedOn)
        BEGIN SELECT RAISE(ABORT,'ledger:cash-day-closed'); END;
        """);

    /// <summary>
    /// After the guard confirms there are zero events, StopBackdating is dropped first. It sits on
    /// JournalLines, so dropping BusinessCashLocks alone would leave it querying a table that no
    /// longer exists.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("CREATE TEMP TABLE BusinessDownGuard(Value INTEGER CHECK(Value=0));\nINSERT INTO BusinessDownGuard SELECT count(*) FROM BusinessEvents;\nDROP TABLE BusinessDownGuard;\nDROP TRIGGER BusinessCashLocks_StopBackdating;\nDROP TABLE BusinessCashLocks;\nDROP TABLE BusinessEvents;");
}
