/*
 * Adds scenario version 7 to the PayrollRecords insert trigger and creates a second insert trigger
 * that polices Employment objects in the payload. Version 7 must carry a Batch object under both
 * Run.Input.Scenario and Run.Result.Benefits, on top of the Combination, Settlement and
 * Adjustments checks. It does not need MonthAllocation, which only version 6 requires. Down
 * refuses while any row has version 7 or an object at Employee.Employment, then drops both
 * triggers and restores the version 1 to 6 benefit rule.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RenmeVik.Infrastructure.Persistence;
#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// This has the latest ID among these migrations, so it runs last on upgrade and first on
    /// downgrade. Its Down must put the benefit trigger back exactly as MonthAllocations' Up built
    /// it.
    /// </summary>
    [DbContext(typeof(LedgerDbContext))]
    [Migration("20261024235500_PayrollPaymentsReentry")]
    public sealed class PayrollPaymentsReentry : Migration
    {
        /// <summary>
        /// Batch sits directly under Scenario and under Benefits, not under Combination, so a
        /// version 7 payload lacking Run.Result.Benefits.Batch gets NULL from json_type and is
        /// rejected. The new employment trigger fires even without a scenario. It aborts when
        /// Employee.Employment exists but is not an object, JSON null included, because json_type
        /// returns 'null' for it. It also aborts when Run.Employee.Employment is an object and the
        /// version is anything but 7, including a missing version, since NULL IS NOT 7 is true.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql("""
                DROP TRIGGER Payroll_BenefitVersion;
                CREATE TRIGGER Payroll_BenefitVersion BEFORE INSERT ON PayrollRecords
                WHEN json_type(NEW.Payload,'$.Run.Input.Scenario') IS NOT NULL
                  AND json_type(NEW.Payload,'$.Run.Input.Scenario')<>'null'
                  AND (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') NOT IN (1,2,3,4,5,6,7)
                    OR json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IS NULL
                    OR json_type(NEW.Payload,'$.Run.Result.Benefits') IS NOT 'object'
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IN (2,3,4,5,6,7) AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=3 AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Continuation') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Continuation') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IN (4,5,6,7) AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Settlement') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Settlement') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IN (5,6,7) AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Settlement.Adjustments') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Settlement.Adjustments') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=6 AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Settlement.Adjustments.MonthAllocation') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Settlement.Adjustments.MonthAllocation') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=7 AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Batch') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Batch') IS NOT 'object')))
                BEGIN SELECT RAISE(ABORT,'ledger:payroll-benefit-version'); END;
                CREATE TRIGGER Payroll_EmploymentVersion BEFORE INSERT ON PayrollRecords
                WHEN (json_type(NEW.Payload,'$.Employee.Employment') IS NOT NULL AND json_type(NEW.Payload,'$.Employee.Employment') IS NOT 'object')
                  OR (json_type(NEW.Payload,'$.Run.Employee.Employment')='object' AND json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IS NOT 7)
                BEGIN SELECT RAISE(ABORT,'ledger:payroll-employment-version'); END;

                """);
        /// <summary>
        /// The guard counts both kinds of row the new rules allowed: version 7 rows and rows with
        /// an Employee.Employment object. A single row of either kind makes CHECK(Value=0) fail
        /// before any trigger is dropped. Payroll_EmploymentVersion is dropped rather than
        /// rewritten, because Up creates it without IF NOT EXISTS and so it cannot have existed
        /// beforehand.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql("""
                CREATE TEMP TABLE PayrollDownGuard(Value INTEGER CHECK(Value=0));
                INSERT INTO PayrollDownGuard SELECT count(*) FROM PayrollRecords WHERE json_extract(Payload,'$.Run.Input.Scenario.Version')=7 OR json_type(Payload,'$.Employee.Employment')='object';
                DROP TABLE PayrollDownGuard;
                DROP TRIGGER Payroll_EmploymentVersion;
                DROP TRIGGER Payroll_BenefitVersion;
                CREATE TRIGGER Payroll_BenefitVersion BEFORE INSERT ON PayrollRecords
                WHEN json_type(NEW.Payload,'$.Run.Input.Scenario') IS NOT NULL
                  AND json_type(NEW.Payload,'$.Run.Input.Scenario')<>'null'
                  AND (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') NOT IN (1,2,3,4,5,6)
                    OR json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IS NULL
                    OR json_type(NEW.Payload,'$.Run.Result.Benefits') IS NOT 'object'
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IN (2,3,4,5,6) AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=3 AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Continuation') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Continuation') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IN (4,5,6) AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Settlement') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Settlement') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IN (5,6) AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Settlement.Adjustments') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Settlement.Adjustments') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=6 AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Settlement.Adjustments.MonthAllocation') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Settlement.Adjustments.MonthAllocation') IS NOT 'object')))
                BEGIN SELECT RAISE(ABORT,'ledger:payroll-benefit-version'); END;
                """);
    }
}
