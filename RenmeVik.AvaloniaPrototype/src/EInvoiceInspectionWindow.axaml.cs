/*
 * Shows an e-invoice assessment in one of two modes. The service and inspection constructor allows
 * archiving once the review box is ticked, while the invoice and validation constructor shows a
 * stored validation report and hides the review box and archive button. Archiving runs through the
 * base class's SaveAndCloseAsync with the Editor and Status controls.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.EInvoices;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
namespace RenmeVik.AvaloniaPrototype;

/// <summary>E-Rechnungsprüfung vor der Archivierung für einen Mandanten.</summary>
public partial class EInvoiceInspectionWindow : LedgerOperationWindow
{
    /// <summary>
    /// In report mode and after the parameterless constructor these stay null, so Archive returns
    /// at once.
    /// </summary>
    private EInvoiceService? service; private EInvoiceInspection? inspection; private Guid companyId;
    public EInvoiceInspectionWindow() => InitializeComponent();
    internal EInvoiceInspectionWindow(EInvoiceService service, EInvoiceInspection inspection, CompanyInfo company) : this()
    { this.service = service; this.inspection = inspection; companyId = company.Id;
        Heading.Text = inspection.FileName + " · Mandant " + company.Name; Assessment.ShowAssessment(inspection.Assessment); }
    /// <summary>Archivbericht ohne Schreibfunktionen.</summary>
    internal EInvoiceInspectionWindow(EInvoiceInfo invoice, EInvoiceValidationInfo validation) : this()
    {
        Heading.Text = $"{invoice.FileName} · Prüfstand {validation.Version} · {validation.TimestampUtc.ToLocalTime():dd.MM.yyyy HH:mm}";
        Assessment.ShowAssessment(validation.Assessment);
        Reviewed.IsVisible = ArchiveButton.IsVisible = false;
    }
    private async void Archive(object? sender, RoutedEventArgs e)
    {
        if (service is null || inspection is null) return;
        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            // If the review box is not ticked, archiving stops with a domain validation error
            // before the service is called.
            if (Reviewed.IsChecked is not true) throw new DomainValidationException(
                "Bitte Absender, Empfänger und Mandanten zur Archivierung prüfen.");
            // Task.Run moves the archive call off the UI thread, and its result becomes the
            // delegate's result.
            return await Task.Run(() => service!.ArchiveAsync(companyId, inspection!));
        });
    }
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
