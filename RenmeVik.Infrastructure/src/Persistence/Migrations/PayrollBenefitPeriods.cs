/*
 * Adds an insert trigger on payroll records. When the payload's Run.Input.Scenario exists and is
 * not JSON null, Scenario.Version must be 1 and Run.Result.Benefits must be an object, or the
 * insert aborts; a missing Version counts as not 1. Down removes the trigger.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace RenmeVik.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LedgerDbContext))]
[Migration("20261024200000_PayrollBenefitPeriods")]
public sealed class PayrollBenefitPeriods : Migration
{
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(
 """
CREATE TRIGGER Payroll_BenefitVersion BEFORE INSERT ON PayrollRecords
WHEN json_type(NEW.Payload,'$.Run.Input.Scenario') IS NOT NULL
  AND json_type(NEW.Payload,'$.Run.Input.Scenario')<>'null'
  AND (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IS NOT 1
    OR json_type(NEW.Payload,'$.Run.Result.Benefits') IS NOT 'object')
BEGIN SELECT RAISE(ABORT,'ledger:payroll-benefit-version'); END;
""");
 protected override void Down(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(
 "DROP TRIGGER Payroll_BenefitVersion;");
}
