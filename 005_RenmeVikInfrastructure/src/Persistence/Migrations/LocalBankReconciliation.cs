using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class LocalBankReconciliation : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The triggers sit on tables that survive this rollback, so they are dropped explicitly;
        // IF EXISTS skips any already missing.
        foreach (var t in new[]
        {
            "BankAccount_Type", "BankAccount_NoPersonal",
            "BankPayment_UndoGuard", "BankJournal_ReversalGuard", "BankPayment_Capacity",
            "BankInvoice_RegisterGuard"
        })
            migrationBuilder.Sql($"DROP TRIGGER IF EXISTS {t};");

        migrationBuilder.DropTable("BankMatches");
        migrationBuilder.DropTable("BankEntries");
        migrationBuilder.DropTable("BankImports");
    }
}
