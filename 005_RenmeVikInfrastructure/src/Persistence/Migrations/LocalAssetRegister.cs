#nullable disable

using RenmeVik.Domain.Entities;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations;

public partial class LocalAssetRegister : Migration
{
    /// <summary>
    /// Rolling back drops both tables, deleting every stored asset and its recorded events.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "AssetEvents");

        migrationBuilder.DropTable(
            name: "Assets");
    }
}
