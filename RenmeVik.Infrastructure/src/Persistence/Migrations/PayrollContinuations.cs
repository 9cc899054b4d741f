/*
 * Extends the SQLite insert trigger on PayrollRecords from versions 1 and 2 to version 3. A
 * version 3 payload must carry a Continuation object under Combination in both the input scenario
 * and the result benefits. Up swaps in the wider trigger. Down aborts while any row holds version
 * 3, then restores the two-version rule.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RenmeVik.Infrastructure.Persistence;
#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// This has the earliest ID among these migrations. Its Up uses DROP TRIGGER without IF EXISTS,
    /// so Payroll_BenefitVersion must already exist when it runs, or the statement fails.
    /// </summary>
    [DbContext(typeof(LedgerDbContext))]
    [Migration("20261024220000_PayrollContinuations")]
    public sealed class PayrollContinuations : Migration
    {
        /// <summary>
        /// The trigger only fires when Run.Input.Scenario exists and is not JSON null, so payloads
        /// without a scenario insert freely. Version NULL is tested separately because NULL NOT IN
        /// (1,2,3) yields NULL rather than true, which would let a missing version slip past the
        /// abort.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql("""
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
        /// <summary>
        /// Rows with version 3 would break the restored two-version rule. The temp table's
        /// CHECK(Value=0) therefore stops Down whenever their count is above zero, before the
        /// trigger is touched.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql("""
                CREATE TEMP TABLE PayrollDownGuard(Value INTEGER CHECK(Value=0));
                INSERT INTO PayrollDownGuard SELECT count(*) FROM PayrollRecords WHERE json_extract(Payload,'$.Run.Input.Scenario.Version')=3;
                DROP TABLE PayrollDownGuard;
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
    }
}
