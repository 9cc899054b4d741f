/*
 * Shows a ReportOutputView for an export table in its own window, which closes when the view asks
 * it to.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using RenmeVik.Application.Reports;

namespace RenmeVik.AvaloniaPrototype;

public partial class ReportOutputWindow : Window
{
    public ReportOutputWindow()
    {
        InitializeComponent();
    }

    internal ReportOutputWindow(ExportTable table, string fileName, string? exportBlock = null)
        : this()
    {
        Title = table.Title;
        var output = new ReportOutputView(table, fileName, exportBlock, false);
        ReportHost.Child = output;
        output.CloseRequested += (_, _) => Close();
        // The |= keeps any cancel already set by other handlers, and closing is refused while the
        // view is saving.
        Closing += (_, args) => args.Cancel |= output.IsSaving;
    }
}
