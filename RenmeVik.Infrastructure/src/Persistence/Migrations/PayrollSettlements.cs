/*
 * Moves the PayrollRecords insert trigger from versions 1 to 3 up to version 4. Version 4 requires
 * a Settlement object under Combination on both the input scenario and the result benefits. Up
 * replaces the trigger. Down stops while any row holds version 4, then brings back the version 1
 * to 3 rule that the Continuations step wrote.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RenmeVik.Infrastructure.Persistence;
#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Its ID places it after Continuations and before Adjustments. This Up therefore drops the
    /// trigger Continuations created, and Adjustments' Down restores the exact text written here.
    /// </summary>
    [DbContext(typeof(LedgerDbContext))]
    [Migration("20261024230000_PayrollSettlements")]
    public sealed class PayrollSettlements : Migration
    {
        /// <summary>
        /// Version 4 needs Combination and Settlement but not Continuation, because that rule stays
        /// tied to version 3 alone. For example, a version 4 payload missing
        /// Run.Input.Scenario.Combination.Settlement gets NULL from json_type. NULL IS NOT 'object'
        /// is true, so the insert aborts with the ledger:payroll-benefit-version message.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql("""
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
        /// <summary>
        /// With one version 4 row the guard inserts 1, CHECK(1=0) fails, and the trigger keeps its
        /// version 4 form because the drop is never reached. With zero rows the insert succeeds,
        /// the temp table is dropped, and the three-version trigger is restored.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql("""
                CREATE TEMP TABLE PayrollDownGuard(Value INTEGER CHECK(Value=0));
                INSERT INTO PayrollDownGuard SELECT count(*) FROM PayrollRecords WHERE json_extract(Payload,'$.Run.Input.Scenario.Version')=4;
                DROP TABLE PayrollDownGuard;
                DROP TRIGGER Payroll_BenefitVersion;
                CREATE TRIGGER Payroll_BenefitVersion BEFORE INSERT ON PayrollRecords
                WHEN json_type(NEW.Payload,'$.Run.Input.Scenario') IS NOT NULL
                  AND json_type(NEW.Payload,'$.Run.Input.Scenario')<>'null'
                  AND (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') NOT IN (1,2,3)
                    OR json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IS NULL
                    OR json_type(NEW.Payload,'$.Run.Result.Benefits') IS NOT 'object'
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IN (2,3) AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination') IS NOT 'object'))
                    OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=3 AND
                      (json_type(NEW.Payload,'$.Run.Input.Scenario.Combination.Continuation') IS NOT 'object'
                        OR json_type(NEW.Payload,'$.Run.Result.Benefits.Combination.Continuation') IS NOT 'object')))
                BEGIN SELECT RAISE(ABORT,'ledger:payroll-benefit-version'); END;
                """);
    }
}
