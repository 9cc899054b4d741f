/*
 * Immutable export table holding a title, company and scope text, column headers, and rows of
 * nullable cells.
 */
namespace RenmeVik.Application.Reports;
public sealed record ExportTable(string Title,string Company,string Scope,IReadOnlyList<string> Headers,IReadOnlyList<IReadOnlyList<object?>> Rows);
