/*
 * Offers export commands for a report table: three fixed-format commands and one that uses the
 * selected format. Each command is enabled only while both ready and available return true. Each
 * export goes through the supplied run wrapper with a completion message. Refresh forwards to
 * every command's Refresh, so callers invoke it when those conditions may have changed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenmeVik.Application.Reports;
using RenmeVik.Desktop.Services;

namespace RenmeVik.Desktop.ViewModels;

public sealed class ReportExportViewModel : ObservableObject
{
    private ExportFormat? selectedFormat;

    public sealed record ExportFormat(string Name, string Extension);

    public ExportFormat SelectedFormat
    {
        // Until a format is set, the getter falls back to the first entry, Excel.
        get => selectedFormat ?? Formats[0];
        set => Set(ref selectedFormat, value);
    }

    public IReadOnlyList<ExportFormat> Formats { get; } =
    [
        new("Excel (.xlsx)", ".xlsx"),
        new("OpenOffice (.ods)", ".ods"),
        new("CSV (.csv)", ".csv")
    ];

    public ReportExportViewModel(Func<ExportTable> snapshot, Func<bool> available,
        IReportExportActions actions, Func<Func<Task>, string, Task> run, Func<bool> ready)
    {
        ExcelCommand = new(() => Export(".xlsx"), () => ready() && available());
        CsvCommand = new(() => Export(".csv"), () => ready() && available());
        OdsCommand = new(() => Export(".ods"), () => ready() && available());
        ExportCommand = new(() => Export(SelectedFormat.Extension), () => ready() && available());

        Task Export(string extension)
        {
            // Availability is checked again when the export runs, because it may have changed
            // since the command was enabled.
            if (!available())
                return Task.CompletedTask;
            // The snapshot is taken before run is called, so the export uses the table as it was
            // when the command fired.
            var table = snapshot();
            return run(() => actions.ExportAsync(table, extension),
                "Exportdialog abgeschlossen. Nur eine ausdrücklich gespeicherte Datei wurde ausgegeben.");
        }
    }

    public UiCommand ExcelCommand { get; }
    public UiCommand CsvCommand { get; }
    public UiCommand OdsCommand { get; }
    public UiCommand ExportCommand { get; }

    public void Refresh()
    {
        ExcelCommand.Refresh();
        CsvCommand.Refresh();
        OdsCommand.Refresh();
        ExportCommand.Refresh();
    }
}
