/*
 * Adds scenario version 8 and recalculation payloads to the insert checks on PayrollRecords. Up
 * replaces the benefit trigger with one that accepts version 8 when Batch and PostEmployment
 * objects are present. It widens the employment trigger from version 7 alone to 7 and 8, and
 * creates a new recalculation trigger. Down first confirms that no record uses either feature,
 * then drops all three triggers. It restores the benefit rule for versions 1 to 7 and the
 * employment rule for version 7 only.
 */
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RenmeVik.Infrastructure.Persistence.Migrations;

/// <summary>
/// Its id sorts before PayrollArrears, which drops and recreates all three triggers made here,
/// including Payroll_RecalculationVersion. The two migrations can therefore only apply in this
/// order.
/// </summary>
[DbContext(typeof(LedgerDbContext))]
[Migration("20261025002000_PayrollCorrections")]
public sealed class PayrollCorrections : Migration
{
    /// <summary>
    /// Version 3 needs Combination and Continuation objects in both the input scenario and
    /// Result.Benefits. Version 7 needs Combination, Settlement, Adjustments and Batch, but not
    /// MonthAllocation, which only version 6 requires. Version 8 falls outside every 2 to 7 branch
    /// and instead needs input Batch and PostEmployment, plus result PostEmployment and Batch.
    /// Unlike the scenario rule, the recalculation rule has no JSON null exception: json_type
    /// returns 'null' for such a value, and that IS NOT 'object'. When present, Recalculation must
    /// have an array Originals and a Reviewed that extracts as 1.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        DROP TRIGGER Payroll_BenefitVersion;
        CREATE TRIGGER Payroll_BenefitVersion BEFORE INSERT ON PayrollRecords
        WHEN json_type(NEW.Payload,'$.Run.Input.Scenario') IS NOT NULL
          AND json_type(NEW.Payload,'$.Run.Input.Scenario')<>'null'
          AND (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') NOT IN (1,2,3,4,5,6,7,8)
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
                OR json_type(NEW.Payload,'$.Run.Result.Benefits.Batch') IS NOT 'object'))
            OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=8 AND
              (json_type(NEW.Payload,'$.Run.Input.Scenario.Batch') IS NOT 'object' OR json_type(NEW.Payload,'$.Run.Input.Scenario.PostEmployment') IS NOT 'object' OR json_type(NEW.Payload,'$.Run.Result.Benefits.PostEmployment') IS NOT 'object' OR json_type(NEW.Payload,'$.Run.Result.Benefits.Batch') IS NOT 'object')))
        BEGIN SELECT RAISE(ABORT,'ledger:payroll-benefit-version'); END;
        DROP TRIGGER Payroll_EmploymentVersion;
        CREATE TRIGGER Payroll_EmploymentVersion BEFORE INSERT ON PayrollRecords
        WHEN (json_type(NEW.Payload,'$.Employee.Employment') IS NOT NULL AND json_type(NEW.Payload,'$.Employee.Employment') IS NOT 'object')
          OR (json_type(NEW.Payload,'$.Run.Employee.Employment')='object' AND coalesce(json_extract(NEW.Payload,'$.Run.Input.Scenario.Version'),0) NOT IN (7,8))
        BEGIN SELECT RAISE(ABORT,'ledger:payroll-employment-version'); END;

        CREATE TRIGGER Payroll_RecalculationVersion BEFORE INSERT ON PayrollRecords
        WHEN json_type(NEW.Payload,'$.Run.Recalculation') IS NOT NULL
          AND (json_type(NEW.Payload,'$.Run.Recalculation') IS NOT 'object' OR json_type(NEW.Payload,'$.Run.Recalculation.Originals') IS NOT 'array' OR json_extract(NEW.Payload,'$.Run.Recalculation.Reviewed') IS NOT 1)
        BEGIN SELECT RAISE(ABORT,'ledger:payroll-recalculation-version'); END;
        """);

    /// <summary>
    /// The guard counts version 8 records and every record with any Recalculation value, JSON null
    /// included, so one such row fails CHECK(Value=0) before any trigger is dropped. All three
    /// triggers are dropped before any is recreated, and Payroll_RecalculationVersion is not
    /// recreated at all. The restored employment rule uses IS NOT 7 without coalesce. A missing
    /// version gives NULL, and NULL IS NOT 7 is true, so an Employment object without a version is
    /// still rejected.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        CREATE TEMP TABLE PayrollDownGuard(Value INTEGER CHECK(Value=0));
        INSERT INTO PayrollDownGuard SELECT count(*) FROM PayrollRecords WHERE json_extract(Payload,'$.Run.Input.Scenario.Version')=8 OR json_type(Payload,'$.Run.Recalculation') IS NOT NULL;
        DROP TABLE PayrollDownGuard;
        DROP TRIGGER Payroll_RecalculationVersion;
        DROP TRIGGER Payroll_EmploymentVersion;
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
}
