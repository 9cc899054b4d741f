/*
 * Makes no schema change going up. Going down, it refuses to roll back while any business event
 * still has data in the article or document fields listed in its guard query.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace RenmeVik.Infrastructure.Persistence.Migrations;
[DbContext(typeof(LedgerDbContext)),Migration("20261031200000_DocumentConvenience")]
public sealed class DocumentConvenience:Migration{
 protected override void Up(MigrationBuilder m)=>m.Sql("SELECT 1;",false);
 /// <summary>
 /// A count above zero breaks the temp table's CHECK, so one article event with a non-empty
 /// SupplierArticleNumber is enough to stop Down.
 /// </summary>
 protected override void Down(MigrationBuilder m)=>m.Sql("CREATE TEMP TABLE DocumentConvenienceDownGuard(Value INTEGER CHECK(Value=0));\r\nINSERT INTO DocumentConvenienceDownGuard SELECT count(*) FROM BusinessEvents WHERE\r\n  (Kind='article' AND (coalesce(json_extract(Json,'$.Code'),'')<>'' OR coalesce(json_extract(Json,'$.SupplierArticleNumber'),'')<>''))\r\n  OR (Kind='document' AND (coalesce(json_extract(Json,'$.Title'),'')<>'' OR coalesce(json_extract(Json,'$.PublicNote'),'')<>'' OR coalesce(json_extract(Json,'$.AlternateRecipient'),'')<>''));\r\nDROP TABLE DocumentConvenienceDownGuard;",false);
}
