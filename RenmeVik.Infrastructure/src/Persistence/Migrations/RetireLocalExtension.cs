/*
 * Makes the payroll tables read-only by aborting every insert into PayrollRecords,
 * PayrollJournalLinks and PayrollState, and every update of PayrollState. Rollback removes these
 * triggers only while PayrollRecords is empty.
 */
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RenmeVik.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LedgerDbContext))]
[Migration("20261025020000_RetireLocalExtension")]
public sealed class RetireLocalExtension : Migration
{
    /// <summary>
    /// None of these triggers has a WHEN clause, so each fires on every row. From here on, no new
    /// PayrollRecords row gets through, whatever the version triggers of earlier migrations would
    /// accept.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("CREATE TRIGGER RetiredExtension_NoRecords BEFORE INSERT ON PayrollRecords BEGIN SELECT RAISE(ABORT,'ledger:retired-extension-readonly'); END;\nCREATE TRIGGER RetiredExtension_NoLinks BEFORE INSERT ON PayrollJournalLinks BEGIN SELECT RAISE(ABORT,'ledger:retired-extension-readonly'); END;\nCREATE TRIGGER RetiredExtension_NoState BEFORE INSERT ON PayrollState BEGIN SELECT RAISE(ABORT,'ledger:retired-extension-readonly'); END;\nCREATE TRIGGER RetiredExtension_NoStateChange BEFORE UPDATE ON PayrollState BEGIN SELECT RAISE(ABORT,'ledger:retired-extension-readonly'); END;");
    /// <summary>
    /// Any row in PayrollRecords makes the count nonzero, the CHECK fails, and the triggers stay in
    /// place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("CREATE TEMP TABLE RetiredExtensionDownGuard(Value INTEGER CHECK(Value=0));\nINSERT INTO RetiredExtensionDownGuard SELECT count(*) FROM PayrollRecords;\nDROP TABLE RetiredExtensionDownGuard;\nDROP TRIGGER RetiredExtension_NoRecords;\nDROP TRIGGER RetiredExtension_NoLinks;\nDROP TRIGGER RetiredExtension_NoState;\nDROP TRIGGER RetiredExtension_NoStateChange;");
}
