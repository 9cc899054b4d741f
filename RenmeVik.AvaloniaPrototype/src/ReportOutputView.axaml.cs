/*
 * Shows a report table as a fixed-width grid under a header row, puts the selected row's values in
 * a detail line, and exports the table to a file format the user picks. The table-taking
 * constructor computes the column widths and per-column right-alignment flags once, and both the
 * header row and every row template reuse them so cells line up. The saving flag is shared by
 * Export and Dismiss: while a save runs, further exports are ignored and close requests are
 * dropped. Passing an export-block message shows it as status and disables the format choice and
 * export button from the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Reports;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Persistence;
using RenmeVik.Infrastructure.Documents;
using RenmeVik.Infrastructure.Reports;

namespace RenmeVik.AvaloniaPrototype;

public partial class ReportOutputView : UserControl
{
    private ExportTable? table;
    private bool saving;

    public ReportOutputView()
    {
        InitializeComponent();
        // Each choice's value is a file extension that Export appends to fileName; index 0 makes
        // .xlsx the default.
        Format.ItemsSource = new[]
        {
            new FormChoice<string>(".xlsx", "Excel (.xlsx)"),
            new FormChoice<string>(".ods", "OpenDocument (.ods)")
            , new FormChoice<string>(".csv", "CSV (.csv)")
            , new FormChoice<string>(".pdf", "PDF (.pdf)")
        };
        Format.SelectedIndex = 0;
    }

    /// <summary>
    /// Chains to the parameterless constructor so the Format list exists before the table is bound;
    /// inline hides the heading and close button.
    /// </summary>
    internal ReportOutputView(ExportTable table, string fileName, string? exportBlock = null, bool inline = false) : this()
    {
        this.table = table;
        this.fileName = fileName;
        Heading.Text = table.Title;
        Heading.IsVisible = CloseButton.IsVisible = !inline;
        Scope.Text = table.Company + " · " + table.Scope;
        var widths = table.Headers.Select(ColumnWidth).ToArray();
        // Alignment follows the first non-null value in each column: a column whose first non-null
        // value is decimal 12.5 is right-aligned even if later rows hold text, and with no rows
        // every column is left-aligned. Each row must have at least as many values as there are
        // headers, or the indexing throws.
        var numbers = Enumerable.Range(0, table.Headers.Count).Select(column =>
        {
            var c = table.Rows.FirstOrDefault(row => row[column] != null)?[column];
            return c is decimal or int;
        }).ToArray();
        Columns.Content = Row(table.Headers, widths, numbers, true);
        // Rows use the same widths and flags as the header; a null item yields no visual.
        Values.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<IReadOnlyList<object?>>((row, _) => row == null
            ? null
            : Row(row.Select(Text).ToArray(), widths, numbers, false));
        Values.ItemsSource = table.Rows;
        // Preselecting the first row lets ShowRow fill the detail line immediately.
        Values.SelectedIndex = table.Rows.Count > 0 ? 0 : -1;
        if (exportBlock == null) return;
        ShowStatus(exportBlock);
        Format.IsEnabled = ExportButton.IsEnabled = false;
    }

    internal bool IsSaving => saving;
    internal event EventHandler? CloseRequested;
    private string fileName = "Auswertung";

    private void ShowRow(object? sender, SelectionChangedEventArgs args)
    {
        // Returns early when no table is bound (parameterless constructor) or RowDetail is not
        // available.
        if (RowDetail is not { } output || table is not { } current) return;
        var row = Values.SelectedIndex;
        // Zip pairs headers and values up to the shorter of the two lists.
        output.Text = row < 0 || row >= current.Rows.Count
            ? ""
            : string.Join("   ", current.Headers.Zip(current.Rows[row], (header, value) => header + ": " + Text(value)));
    }

    private async void Export(object? sender, RoutedEventArgs args)
    {
        // Does nothing if a save is running, no table or format is set, or the view is not
        // attached to a top level.
        if (saving || table is not { } current || Format.SelectedItem is not FormChoice<string> format
            || TopLevel.GetTopLevel(this) is not { } top) return;
        // Set before awaiting the picker so a second click cannot open another dialog.
        saving = true;
        Format.IsEnabled = ExportButton.IsEnabled = false;
        // Only errors that LocalStorageErrors treats as expected become a status message; others
        // are not caught here, but finally still re-enables the controls.
        try
        {
            var path = await LocalExportPicker.PickAsync(top.StorageProvider,
                "Unverschlüsselte Auswertung speichern", fileName + format.Value);
            // A cancelled picker returns here, and finally still re-enables the controls.
            if (path == null) return;
            // Rendering and writing run on the thread pool so the UI stays responsive.
            await Task.Run(async () =>
            {
                if (format.Value == ".pdf")
                    await new LocalDocumentFiles().ExportAsync(path,
                        BusinessPdf.Render(current), default);
                else await new LocalTableExportFiles().SaveAsync(current, path);
            });
            ShowStatus("Datei gespeichert · " + Path.GetFileName(path));
        }
        catch (Exception error) when (LocalStorageErrors.IsExpected(error)) { ShowStatus(LocalStorageErrors.Describe(error)); }
        finally { saving = false; Format.IsEnabled = ExportButton.IsEnabled = true; }
    }

    /// <summary>
    /// Uses German formatting, so decimal 1234.5 becomes "1.234,50" and null becomes "".
    /// </summary>
    private static string Text(object? value) => value switch
    {
        DateOnly date => date.ToString("dd.MM.yyyy", Program.German),
        decimal amount => amount.ToString("N2", Program.German),
        bool flag => flag ? "Ja" : "Nein",
        _ => Convert.ToString(value, Program.German) ?? ""
    };

    /// <summary>
    /// Unlisted headers get a width based on length with a floor of 106: "Betrag" gives 22 + 6 × 8
    /// = 70, so 106, while a 15-character header gives 142.
    /// </summary>
    private static double ColumnWidth(string header) => header switch
    {
        "Konto" or "Aktiv" => 72,
        "Bezeichnung" or "Kontobezeichnung" or "Partner" => 215,
        "Vorgang" or "Buchungstext" or "Beschreibung" or "Zuordnung" or "Prüfpunkt" or "Nachweis" => 280,
        _ => Math.Max(106, 22 + header.Length * 8)
    };

    /// <summary>
    /// Builds one pixel-wide grid column per cell; widths and numbers must have at least as many
    /// entries as cells.
    /// </summary>
    private static Grid Row(IReadOnlyList<string> cells, IReadOnlyList<double> widths, IReadOnlyList<bool> numbers, bool heading)
    {
        var row = new Grid();
        for (var c = 0; c < cells.Count; c++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition(widths[c], GridUnitType.Pixel));
            var cell = new TextBlock
            {
                Text = cells[c],
                TextAlignment = numbers[c] ? Avalonia.Media.TextAlignment.Right : Avalonia.Media.TextAlignment.Left,
                FontWeight = heading ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal,
                TextWrapping = heading ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap,
                TextTrimming = heading ? Avalonia.Media.TextTrimming.None : Avalonia.Media.TextTrimming.CharacterEllipsis,
                Margin = new Avalonia.Thickness(8, 5)
            };
            Grid.SetColumn(cell, c);
            row.Children.Add(cell);
        }
        return row;
    }

    private void ShowStatus(string message)
    {
        Status.Text = message;
        Status.IsVisible = true;
    }
    private void Dismiss(object? sender, RoutedEventArgs args)
    {
        // A close request is ignored while a save is in progress.
        if (!saving) CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
