/*
 * Lets the user choose where an in-memory export table is written, then passes the table and the
 * chosen path to the table-file writer. Cancelling the dialog writes nothing.
 */
using System.Threading.Tasks;
using RenmeVik.Application.Reports;
using Microsoft.Win32;

namespace RenmeVik.Desktop.Services;

/// <summary>Asks for the destination only after exact canonical rows exist in memory.</summary>
public sealed class ReportExportActions(ITableExportFiles files) : IReportExportActions
{
    public async Task ExportAsync(ExportTable table, string extension)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Auswertung als unverschlüsselte Datei speichern",
            Filter = extension switch
            {
                ".xlsx" => "Excel-Arbeitsmappe (*.xlsx)|*.xlsx",
                ".ods" => "OpenOffice-Tabelle (*.ods)|*.ods",
                _ => "CSV für Tabellenkalkulation (*.csv)|*.csv"
            },
            DefaultExt = extension,
            FileName = table.Title + extension,
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog() == true)
            await files.SaveAsync(table, dialog.FileName);
    }
}
