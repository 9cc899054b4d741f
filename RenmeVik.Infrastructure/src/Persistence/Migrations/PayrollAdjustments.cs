/*
 * Replaces the SQLite insert trigger on PayrollRecords so that payloads with scenario version 5
 * are accepted. A version 5 payload must carry an Adjustments object under Combination.Settlement
 * in both the input scenario and the result benefits. Up drops the current trigger and recreates
 * it with the wider rules. Down first refuses to run while any stored row has version 5, then
 * restores the rules that stop at version 4. Neither method modifies PayrollRecords rows; they
 * only rewrite the trigger.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RenmeVik.Infrastructure.Persistence;
#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Entity Framework applies migrations in ID order, so this step runs after Settlements and
    /// before MonthAllocations. Its Up drops the trigger that Settlements created, and
    /// MonthAllocations' Down rebuilds the trigger exactly as this Up writes it.
    /// </summary>
    [DbContext(typeof(LedgerDbContext))]
    [Migration("20261024233000_PayrollAdjustments")]
    public sealed class PayrollAdjustments : Migration
    {
        /// <summary>
        /// The checks nest by version. Version 1 needs only a Benefits object. Versions 2 to 5 also
        /// need Combination on both sides. Version 3 adds Continuation, versions 4 and 5 add
        /// Settlement, and version 5 adds Adjustments, so version 3 never needs Settlement. For
        /// example, if a version 5 payload has Settlement but no Adjustments under Run.Result,
        /// json_type returns NULL. NULL IS NOT 'object' is true, so RAISE(ABORT) rejects the
        /// insert.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql("""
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
        /// <summary>
        /// The guard inserts the count of version 5 rows into a temp table whose CHECK demands
        /// zero. With two such rows the check becomes 2=0, the insert fails, and the trigger swap
        /// after it never runs. With no such rows, the table is dropped and the version 1 to 4
        /// trigger returns.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql("""
                CREATE TEMP TABLE PayrollDownGuard(Value INTEGER CHECK(Value=0));
                INSERT INTO PayrollDownGuard SELECT count(*) FROM PayrollRecords WHERE json_extract(Payload,'$.Run.Input.Scenario.Version')=5;
                DROP TABLE PayrollDownGuard;

                DROP TRIGGER Payroll_BenefitVersion;
                CREATE TRIGGER Payroll_BenefitVersion BEFORE INSERT ON PayrollRecords
                WHEN json_type(NEW.Payload,'$.Run.Input.Scenario') IS NOT NULL
                  AND json_type(NEW.Payload,'$.Run.Input.Scenario')<>'null'
                  AND (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') NOT IN (1,2,3,4)
                    OR json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IS NULL
                    OR json_type(NEW.Payload,'$.Run.Result.Benefits') IS NOT 'object'
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IN (2,3,4) AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=3 AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Continuation') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Continuation') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=4 AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Settlement') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Settlement') IS NOT 'object')))
                BEGIN SELECT RAISE(ABORT,'ledger:payroll-benefit-version'); END;
                """);
    }
}
