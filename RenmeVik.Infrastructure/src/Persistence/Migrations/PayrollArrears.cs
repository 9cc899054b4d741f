/*
 * Extends the insert checks on PayrollRecords to scenario version 9 and to arrears recalculations.
 * Up drops and recreates the benefit and employment triggers with 9 added to their accepted
 * versions, and recreates the recalculation trigger with an unchanged condition. It also adds a
 * trigger that ties version 9 to year 2025 and validates an Arrears block. Every trigger is BEFORE
 * INSERT and aborts with its own 'ledger:' message, so a single failing rule rejects the whole
 * row. Down reverses this only while no stored record uses version 9 or arrears.
 */
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RenmeVik.Infrastructure.Persistence.Migrations;

/// <summary>
/// EF Core applies migrations in order of this id, so this runs after PayrollCorrections. Its DROP
/// TRIGGER statements depend on the three triggers that migration created.
/// </summary>
[DbContext(typeof(LedgerDbContext))]
[Migration("20261025010000_PayrollArrears")]
public sealed class PayrollArrears : Migration
{
    /// <summary>
    /// A payload with no Run.Input.Scenario, or with Scenario set to JSON null, skips the benefit
    /// checks. Otherwise Version must be 1 to 9 and Result.Benefits must be an object, and the
    /// nested requirements add up by version. Version 6 needs Combination, Settlement, Adjustments
    /// and MonthAllocation, version 8 needs Batch and PostEmployment, and version 9 needs nothing
    /// more. Year 2025 with version 8 trips the first arrears branch, and version 9 with year 2024
    /// trips the second. A present Arrears needs both review flags to extract as 1, which JSON true
    /// does.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        DROP TRIGGER Payroll_BenefitVersion;
        CREATE TRIGGER Payroll_BenefitVersion BEFORE INSERT ON PayrollRecords
        WHEN json_type(NEW.Payload,'$.Run.Input.Scenario') IS NOT NULL
          AND json_type(NEW.Payload,'$.Run.Input.Scenario')<>'null'
          AND (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') NOT IN (1,2,3,4,5,6,7,8,9)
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
          OR (json_type(NEW.Payload,'$.Run.Employee.Employment')='object' AND coalesce(json_extract(NEW.Payload,'$.Run.Input.Scenario.Version'),0) NOT IN (7,8,9))
        BEGIN SELECT RAISE(ABORT,'ledger:payroll-employment-version'); END;

        DROP TRIGGER Payroll_RecalculationVersion;
        CREATE TRIGGER Payroll_RecalculationVersion BEFORE INSERT ON PayrollRecords
        WHEN json_type(NEW.Payload,'$.Run.Recalculation') IS NOT NULL
          AND (json_type(NEW.Payload,'$.Run.Recalculation') IS NOT 'object' OR json_type(NEW.Payload,'$.Run.Recalculation.Originals') IS NOT 'array' OR json_extract(NEW.Payload,'$.Run.Recalculation.Reviewed') IS NOT 1)
        BEGIN SELECT RAISE(ABORT,'ledger:payroll-recalculation-version'); END;

        CREATE TRIGGER Payroll_ArrearsVersion BEFORE INSERT ON PayrollRecords
        WHEN (json_extract(NEW.Payload,'$.Run.Input.Year')=2025 AND json_extract(NEW.Payload,'$.Run.Input.Scenario.Version') IS NOT 9)
          OR (json_extract(NEW.Payload,'$.Run.Input.Scenario.Version')=9 AND json_extract(NEW.Payload,'$.Run.Input.Year') IS NOT 2025)
          OR (json_type(NEW.Payload,'$.Run.Recalculation.Arrears') IS NOT NULL
            AND json_type(NEW.Payload,'$.Run.Recalculation.Arrears')<>'null'
            AND (json_type(NEW.Payload,'$.Run.Recalculation.Arrears') IS NOT 'object'
              OR json_type(NEW.Payload,'$.Run.Recalculation.Arrears.Request') IS NOT 'object'
              OR json_extract(NEW.Payload,'$.Run.Recalculation.Arrears.Request.Reviewed') IS NOT 1
              OR json_extract(NEW.Payload,'$.Run.Recalculation.Arrears.Request.EmployeeDeductionReviewed') IS NOT 1))
        BEGIN SELECT RAISE(ABORT,'ledger:payroll-arrears-version'); END;
        """);

    /// <summary>
    /// The guard counts version 9 records plus records whose Arrears is neither missing nor JSON
    /// null, the same test Up's arrears rule used. Any such row fails CHECK(Value=0) and stops the
    /// rollback before any trigger is touched. After that, the arrears trigger is removed and the
    /// other three are rebuilt exactly as PayrollCorrections left them: versions 1 to 8 for
    /// benefits, 7 and 8 for an employment object, and the same recalculation rule. This matters
    /// because the restored benefit trigger would reject the version 9 rows the guard has just
    /// ruled out.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        CREATE TEMP TABLE LedgerArrearsDownGuard(Value INTEGER CHECK(Value=0));
        INSERT INTO LedgerArrearsDownGuard SELECT count(*) FROM PayrollRecords
          WHERE json_extract(Payload,'$.Run.Input.Scenario.Version')=9
             OR (json_type(Payload,'$.Run.Recalculation.Arrears') IS NOT NULL AND json_type(Payload,'$.Run.Recalculation.Arrears')<>'null');
        DROP TABLE LedgerArrearsDownGuard;
        DROP TRIGGER Payroll_ArrearsVersion;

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

        DROP TRIGGER Payroll_RecalculationVersion;
        CREATE TRIGGER Payroll_RecalculationVersion BEFORE INSERT ON PayrollRecords
        WHEN json_type(NEW.Payload,'$.Run.Recalculation') IS NOT NULL
          AND (json_type(NEW.Payload,'$.Run.Recalculation') IS NOT 'object' OR json_type(NEW.Payload,'$.Run.Recalculation.Originals') IS NOT 'array' OR json_extract(NEW.Payload,'$.Run.Recalculation.Reviewed') IS NOT 1)
        BEGIN SELECT RAISE(ABORT,'ledger:payroll-recalculation-version'); END;
        """);
}
