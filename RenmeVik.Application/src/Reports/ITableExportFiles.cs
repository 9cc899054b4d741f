/*
 * Saves an export table to a file path.
 */
namespace RenmeVik.Application.Reports;

public interface ITableExportFiles
{
    Task SaveAsync(ExportTable table,string path,CancellationToken ct=default);
}
