/*
 * Replaces the benefit-version insert trigger so scenario payloads may carry Version 1 or 2, where
 * Version 2 also needs Combination objects under both the scenario input and the benefit result.
 * Down first fails unless no stored record has Version 2. It writes that count into a temporary
 * table whose CHECK demands 0, so three such records make the insert fail before anything is
 * dropped. Only after that check passes is the version-1-only trigger restored.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace RenmeVik.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LedgerDbContext))]
[Migration("20261024210000_PayrollCombinations")]
public sealed class PayrollCombinations : Migration
{
 /// <summary>
 /// The separate IS NULL test is needed because NOT IN on a missing Version yields NULL rather than
 /// true, which would otherwise let a scenario without a Version through.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(
 """
DROP TRIGGER Payroll_BenefitVersion;
CREATE TRIGGER Payroll_BenefitVersion BEFORE INSERT ON PayrollRecords
WHEN json_type(NEW.Payload,'$.Run.Input.Scenario') IS NOT NULL
  AND json_type(NEW.Payload,'$.Run.Input.Scenario')<>'null'
  AND (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') NOT IN (1,2)
    OR json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IS NULL
    OR json_type(NEW.Payload,'$.Run.Result.Benefits') IS NOT 'object'
    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=2 AND
      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination') IS NOT 'object'
        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination') IS NOT 'object')))
BEGIN SELECT RAISE(ABORT,'ledger:payroll-benefit-version'); END;
""");

 // A concrete guard turns incompatible history into a SQLite migration
 // failure; no rewriting or historical version substitution is performed.
 protected override void Down(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(
 """
CREATE TEMP TABLE PayrollDownGuard(Value INTEGER CHECK(Value=0));
INSERT INTO PayrollDownGuard SELECT count(*) FROM PayrollRecords WHERE json_extract(Payload,'$.Run.Input.Scenario.Version')=2;
DROP TABLE PayrollDownGuard;
DROP TRIGGER Payroll_BenefitVersion;
CREATE TRIGGER Payroll_BenefitVersion BEFORE INSERT ON PayrollRecords
WHEN json_type(NEW.Payload,'$.Run.Input.Scenario') IS NOT NULL
  AND json_type(NEW.Payload,'$.Run.Input.Scenario')<>'null'
  AND (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IS NOT 1
    OR json_type(NEW.Payload,'$.Run.Result.Benefits') IS NOT 'object')
BEGIN SELECT RAISE(ABORT,'ledger:payroll-benefit-version'); END;
""");
}
