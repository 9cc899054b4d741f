/*
 * Creates the storage for rendered dunning PDFs: a per-company counter table and a table of PDF
 * documents, each keyed by the dunning record it renders and tied to that record's company. Up
 * builds both tables and their indexes and only then calls InstallPdfGuards, so the guards are
 * added to tables that already exist. Down drops both tables.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LedgerDbContext))]
    [Migration("20261022190421_LocalDunningPdf")]
    public partial class LocalDunningPdf : Migration
    {
        public LocalDunningPdf()
        { }
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per company: the primary key on CompanyId forbids a second counter row for
            // the same company, and the check keeps Count from going negative.
            migrationBuilder.CreateTable(
                name: "DunningPdfStates",
                columns: table => new
                {
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Count = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DunningPdfStates", x => x.CompanyId);
                    table.CheckConstraint("CK_DunningPdfState", "Count>=0");
                    // Restrict blocks deleting a company while its counter row still exists.
                    table.ForeignKey(
                        name: "FK_DunningPdfStates_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable("DunningPdfs", table => new
            {
                DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                RendererVersion = table.Column<int>(type: "INTEGER", nullable: false),
                Content = table.Column<byte[]>(type: "BLOB", nullable: false),
                ByteCount = table.Column<int>(type: "INTEGER", nullable: false),
                Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                SourceSha256 = table.Column<string>(type: "TEXT", nullable: false),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Actor = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey(
                    "PK_DunningPdfs",
                    x => x.DocumentId);
                // A stored PDF must meet every one of these conditions. Sequence starts at 1, and
                // only renderer version 1 is accepted. Content must really be a blob whose length
                // equals ByteCount, and that size must lie between 100 and 5242880 bytes (5 MiB),
                // so 5242881 bytes is rejected. Sha256 must be exactly 64 uppercase hex
                // characters, because the GLOB fails on any other character, including lowercase.
                // SourceSha256 is checked for length only. Actor must have 1 to 200 characters
                // after trimming.
                table.CheckConstraint("CK_DunningPdf",
                    "Sequence>=1 AND RendererVersion=1 AND typeof(Content)='blob' AND ByteCount=length(Content) AND ByteCount BETWEEN 100 AND 5242880 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(SourceSha256)=64 AND length(trim(Actor)) BETWEEN 1 AND 200");
                // The composite key means a PDF can only reference a dunning record that belongs
                // to the same company.
                table.ForeignKey(
                    "FK_DunningPdfs_DunningRecords_DocumentId_CompanyId",
                    x => new { x.DocumentId, x.CompanyId },
                    "DunningRecords",
                    new[] { "Id", "CompanyId" },
                    principalSchema: null,
                    onDelete: ReferentialAction.Restrict);
            });

            // The index is unique, so a sequence number is never reused within one company.
            migrationBuilder.CreateIndex(
                name: "IX_DunningPdfs_CompanyId_Sequence",
                table: "DunningPdfs",
                columns: new[] { "CompanyId", "Sequence" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DunningPdfs_DocumentId_CompanyId",
                table: "DunningPdfs",
                columns: new[] { "DocumentId", "CompanyId" });

            InstallPdfGuards(migrationBuilder);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "DunningPdfs");
            migrationBuilder.DropTable(name: "DunningPdfStates");
        }
    }
}
