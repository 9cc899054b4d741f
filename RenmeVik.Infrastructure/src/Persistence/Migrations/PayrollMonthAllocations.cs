/*
 * Widens the SQLite insert trigger on PayrollRecords to accept scenario version 6. Version 6 keeps
 * every version 5 requirement and adds a MonthAllocation object under
 * Combination.Settlement.Adjustments on both the input and the result side. Up drops and recreates
 * the trigger. Down blocks while any row holds version 6, then rebuilds the version 1 to 5 rules
 * exactly as the Adjustments step wrote them. Stored rows are never rechecked, because the trigger
 * only runs before an INSERT.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RenmeVik.Infrastructure.Persistence;
#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Sorting by ID places this step between Adjustments and PaymentsReentry. This Down restores
    /// the trigger text written by Adjustments' Up, and PaymentsReentry's Down restores the text
    /// written by this Up.
    /// </summary>
    [DbContext(typeof(LedgerDbContext))]
    [Migration("20261024234500_PayrollMonthAllocations")]
    public sealed class PayrollMonthAllocations : Migration
    {
        /// <summary>
        /// The rules are joined by OR, so any single failing rule aborts the insert. A version 6
        /// payload must pass the Combination, Settlement, Adjustments and MonthAllocation checks.
        /// The same payload labelled 5 passes without MonthAllocation, while one labelled 7 fails
        /// NOT IN (1,2,3,4,5,6) immediately. IS NOT compares NULL as an ordinary value, so a
        /// missing path counts as not being an object.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql("""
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
        /// <summary>
        /// Counting version 6 rows into a column constrained to zero turns any surviving row into a
        /// constraint error. This keeps the downgrade from leaving behind rows that the restored
        /// trigger would have refused. The temp table is dropped right after, since it exists only
        /// for this check.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql("""
                CREATE TEMP TABLE PayrollDownGuard(Value INTEGER CHECK(Value=0));
                INSERT INTO PayrollDownGuard SELECT count(*) FROM PayrollRecords WHERE json_extract(Payload,'$.Run.Input.Scenario.Version')=6;
                DROP TABLE PayrollDownGuard;

                DROP TRIGGER Payroll_BenefitVersion;
                CREATE TRIGGER Payroll_BenefitVersion BEFORE INSERT ON PayrollRecords
                WHEN json_type(NEW.Payload,'$.Run.Input.Scenario') IS NOT NULL
                  AND json_type(NEW.Payload,'$.Run.Input.Scenario')<>'null'
                  AND (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') NOT IN (1,2,3,4,5)
                    OR json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IS NULL
                    OR json_type(NEW.Payload,'$.Run.Result.Benefits') IS NOT 'object'
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IN (2,3,4,5) AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=3 AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Continuation') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Continuation') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IN (4,5) AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Settlement') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Settlement') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=5 AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Settlement.Adjustments') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Settlement.Adjustments') IS NOT 'object')))
                BEGIN SELECT RAISE(ABORT,'ledger:payroll-benefit-version'); END;
                """);
    }
}
