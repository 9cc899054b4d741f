/*
 * Adds bank reconciliation storage to a SQLite database. It creates three tables: uploaded
 * statement files in BankImports, the bookings parsed from each file in BankEntries, and match and
 * undo records in BankMatches. Every foreign key pairs the referenced Id with CompanyId, and every
 * table exposes an (Id, CompanyId) alternate key, so a row can only point at rows of the same
 * company. Check constraints hold the ranges and row shapes that SQLite column types alone would
 * not. Up creates the tables parent-first, then the indexes, then calls InstallBankGuards. Down
 * drops a fixed list of triggers and then the tables child-first.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class LocalBankReconciliation : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // BankImports is created first because BankEntries references it through a foreign key.
        migrationBuilder.CreateTable(
            name: "BankImports",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                Actor = table.Column<string>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Content = table.Column<byte[]>(type: "BLOB", nullable: false),
                ExternalAccount = table.Column<string>(type: "TEXT", nullable: false),
                FileName = table.Column<string>(type: "TEXT", nullable: false),
                NewCount = table.Column<int>(type: "INTEGER", nullable: false),
                Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BankImports", x => x.Id);
                // The composite foreign key in BankEntries must target columns that are unique
                // together, and this alternate key on (Id, CompanyId) provides them.
                table.UniqueConstraint("AK_BankImports_Id_CompanyId", x => new { x.Id, x.CompanyId });
                // Content must be 1 to 10485760 bytes (10 MiB), and NewCount must be 1 to 10000.
                // Trimmed lengths reject whitespace-only account and actor values. The length of
                // 64 together with the GLOB, which matches any character outside 0-9A-F, requires
                // exactly 64 uppercase hex digits. A lowercase hash such as "ab12…" is therefore
                // rejected.
                table.CheckConstraint("CK_BankImport", "length(Content) BETWEEN 1 AND 10485760 AND NewCount BETWEEN 1 AND 10000 AND length(trim(ExternalAccount)) BETWEEN 1 AND 100 AND length(FileName) BETWEEN 1 AND 240 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                // Restrict blocks deleting an account while imports still reference it. Including
                // CompanyId means the account must belong to the same company as the import.
                table.ForeignKey(
                    name: "FK_BankImports_Accounts_AccountId_CompanyId",
                    columns: x => new { x.AccountId, x.CompanyId },
                    principalTable: "Accounts",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        // BankEntries is created before BankMatches, which references it.
        migrationBuilder.CreateTable(
            name: "BankEntries",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                AmountCents = table.Column<long>(type: "INTEGER", nullable: false),
                BookingDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                CounterAccount = table.Column<string>(type: "TEXT", nullable: false),
                EndToEnd = table.Column<string>(type: "TEXT", nullable: false),
                EventCount = table.Column<int>(type: "INTEGER", nullable: false),
                ExternalAccount = table.Column<string>(type: "TEXT", nullable: false),
                ImportId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Position = table.Column<int>(type: "INTEGER", nullable: false),
                Purpose = table.Column<string>(type: "TEXT", nullable: false),
                Reference = table.Column<string>(type: "TEXT", nullable: false),
                Reversal = table.Column<bool>(type: "INTEGER", nullable: false),
                ValueDate = table.Column<DateOnly>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BankEntries", x => x.Id);
                table.UniqueConstraint("AK_BankEntries_Id_CompanyId", x => new { x.Id, x.CompanyId });
                // typeof(AmountCents)='integer' rejects values SQLite would otherwise keep as REAL
                // or TEXT despite the INTEGER type. AmountCents may be negative or positive but
                // never 0. Dates are compared as text, so '0001-01-01', the stored form of
                // DateOnly.MinValue, fails. Position 0..9999 fits the 10000-entry ceiling of an
                // import's NewCount.
                table.CheckConstraint("CK_BankEntry", "Position BETWEEN 0 AND 9999 AND typeof(AmountCents)='integer' AND AmountCents<>0 AND BookingDate>'0001-01-01' AND ValueDate>'0001-01-01' AND length(trim(ExternalAccount)) BETWEEN 1 AND 100 AND length(trim(Reference)) BETWEEN 1 AND 140 AND length(Name)<=4000 AND length(CounterAccount)<=4000 AND length(Purpose)<=4000 AND length(EndToEnd)<=4000");
                table.ForeignKey(
                    name: "FK_BankEntries_Accounts_AccountId_CompanyId",
                    columns: x => new { x.AccountId, x.CompanyId },
                    principalTable: "Accounts",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // An entry must come from an import of the same company, and that import cannot be
                // deleted while entries reference it.
                table.ForeignKey(
                    name: "FK_BankEntries_BankImports_ImportId_CompanyId",
                    columns: x => new { x.ImportId, x.CompanyId },
                    principalTable: "BankImports",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        // Sequence is an AUTOINCREMENT key, so SQLite never reuses a value and rows keep their
        // insertion order. Id is the identifier that the other foreign keys use.
        migrationBuilder.CreateTable(
            name: "BankMatches",
            columns: table => new
            {
                Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                Actor = table.Column<string>(type: "TEXT", nullable: false),
                AmountCents = table.Column<long>(type: "INTEGER", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                CreatedPayment = table.Column<bool>(type: "INTEGER", nullable: false),
                Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                EntryId = table.Column<Guid>(type: "TEXT", nullable: false),
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                InvoiceRevision = table.Column<long>(type: "INTEGER", nullable: false),
                JournalId = table.Column<Guid>(type: "TEXT", nullable: true),
                Note = table.Column<string>(type: "TEXT", nullable: false),
                PaymentId = table.Column<Guid>(type: "TEXT", nullable: true),
                ReversesId = table.Column<Guid>(type: "TEXT", nullable: true),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Undo = table.Column<bool>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BankMatches", x => x.Sequence);
                table.UniqueConstraint("AK_BankMatches_Id_CompanyId", x => new { x.Id, x.CompanyId });
                // A row must take one of two shapes. A match has Undo=0, AmountCents>0, a
                // JournalId and no ReversesId, and needs a PaymentId whenever CreatedPayment=1. An
                // undo has Undo=1, AmountCents=0, no journal or payment, CreatedPayment=0 and a
                // ReversesId. For example, (Undo=1, AmountCents=500) fails both shapes and is
                // rejected.
                table.CheckConstraint("CK_BankMatch", "typeof(AmountCents)='integer' AND Date>'0001-01-01' AND length(trim(Note)) BETWEEN 1 AND 1000 AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Undo=0 AND AmountCents>0 AND JournalId IS NOT NULL AND ReversesId IS NULL AND (CreatedPayment=0 OR PaymentId IS NOT NULL)) OR (Undo=1 AND AmountCents=0 AND JournalId IS NULL AND PaymentId IS NULL AND CreatedPayment=0 AND ReversesId IS NOT NULL))");
                table.ForeignKey(
                    name: "FK_BankMatches_Accounts_AccountId_CompanyId",
                    columns: x => new { x.AccountId, x.CompanyId },
                    principalTable: "Accounts",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_BankMatches_BankEntries_EntryId_CompanyId",
                    columns: x => new { x.EntryId, x.CompanyId },
                    principalTable: "BankEntries",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // The self-reference lets an undo point at the match it reverses, and CompanyId
                // keeps both rows in the same company. SQLite skips enforcing a foreign key when
                // any of its columns is NULL, so match rows with ReversesId NULL pass.
                table.ForeignKey(
                    name: "FK_BankMatches_BankMatches_ReversesId_CompanyId",
                    columns: x => new { x.ReversesId, x.CompanyId },
                    principalTable: "BankMatches",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // PaymentId is nullable, so this key is only enforced on rows that name a payment.
                table.ForeignKey(
                    name: "FK_BankMatches_InvoiceEvents_PaymentId_CompanyId",
                    columns: x => new { x.PaymentId, x.CompanyId },
                    principalTable: "InvoiceEvents",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_BankMatches_JournalEntries_JournalId_CompanyId",
                    columns: x => new { x.JournalId, x.CompanyId },
                    principalTable: "JournalEntries",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex(
            name: "IX_BankEntries_AccountId_CompanyId",
            table: "BankEntries",
            columns: new[] { "AccountId", "CompanyId" });

        // Each (company, external account, reference) triple can be stored once. Re-importing the
        // same booking into BankEntries therefore fails on this index. The comparison uses the raw
        // values, not the trimmed ones.
        migrationBuilder.CreateIndex(
            name: "IX_BankEntries_CompanyId_ExternalAccount_Reference",
            table: "BankEntries",
            columns: new[] { "CompanyId", "ExternalAccount", "Reference" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_BankEntries_ImportId_CompanyId",
            table: "BankEntries",
            columns: new[] { "ImportId", "CompanyId" });

        // Positions are unique within one import, so two entries from the same file cannot share a
        // position.
        migrationBuilder.CreateIndex(
            name: "IX_BankEntries_ImportId_Position",
            table: "BankEntries",
            columns: new[] { "ImportId", "Position" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_BankImports_AccountId_CompanyId",
            table: "BankImports",
            columns: new[] { "AccountId", "CompanyId" });

        // The same file hash cannot be imported twice for the same account and company.
        migrationBuilder.CreateIndex(
            name: "IX_BankImports_CompanyId_AccountId_Sha256",
            table: "BankImports",
            columns: new[] { "CompanyId", "AccountId", "Sha256" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_BankMatches_AccountId_CompanyId",
            table: "BankMatches",
            columns: new[] { "AccountId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_BankMatches_EntryId_CompanyId",
            table: "BankMatches",
            columns: new[] { "EntryId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_BankMatches_JournalId_CompanyId",
            table: "BankMatches",
            columns: new[] { "JournalId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_BankMatches_PaymentId_CompanyId",
            table: "BankMatches",
            columns: new[] { "PaymentId", "CompanyId" });

        // Unique on ReversesId alone means each match can be undone at most once. SQLite unique
        // indexes allow repeated NULLs, so the many non-undo rows do not conflict.
        migrationBuilder.CreateIndex(
            name: "IX_BankMatches_ReversesId",
            table: "BankMatches",
            column: "ReversesId",
            unique: true);

        // This non-unique composite index covers the (ReversesId, CompanyId) foreign key lookup.
        // The unique index above enforces the once-only rule.
        migrationBuilder.CreateIndex(
            name: "IX_BankMatches_ReversesId_CompanyId",
            table: "BankMatches",
            columns: new[] { "ReversesId", "CompanyId" });

        // Runs last, after all three tables and every index are in place.
        InstallBankGuards(migrationBuilder);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // DROP TRIGGER IF EXISTS lets Down succeed even when a trigger in this list is absent.
        foreach (var t in new[]
        {
            "BankAccount_Type", "BankAccount_NoPersonal",
            "BankPayment_UndoGuard", "BankJournal_ReversalGuard", "BankPayment_Capacity",
            "BankInvoice_RegisterGuard"
        })
            migrationBuilder.Sql($"DROP TRIGGER IF EXISTS {t};");

        // Tables are dropped child-first, matches then entries then imports, so no remaining row
        // still references a dropped parent.
        migrationBuilder.DropTable("BankMatches");
        migrationBuilder.DropTable("BankEntries");
        migrationBuilder.DropTable("BankImports");
    }
}
