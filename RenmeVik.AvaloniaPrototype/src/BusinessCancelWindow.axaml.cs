/*
 * Lets the user cancel one sales document. The internal constructor stores the service, catalog
 * and document, shows the document in the heading and fills in today's date. The cancel handler
 * passes its checks and the service call to SaveAndCloseAsync.
 */
using Avalonia.Interactivity;
using RenmeVik.Application.Business;
using RenmeVik.Domain.Business;

namespace RenmeVik.AvaloniaPrototype;

public partial class BusinessCancelWindow : LedgerOperationWindow
{
    private BusinessService? service;
    private BusinessCatalog? catalog;
    private SalesDocument? document;

    public BusinessCancelWindow() => InitializeComponent();

    internal BusinessCancelWindow(BusinessService service, BusinessCatalog catalog, SalesDocument document) : this()
    {
        this.service = service;
        this.catalog = catalog;
        this.document = document;
        Heading.Text = $"{document.KindLabel} {document.Number} · {document.Gross:N2} EUR";
        EffectiveDate.Text = System.DateTime.Today.ToString("dd.MM.yyyy", Program.German);
    }

    private async void CancelDocument(object? sender, RoutedEventArgs e)
    {
        // The fields stay null when the window is built with the parameterless constructor, so
        // cancelling then does nothing.
        if (service is null || catalog is null || document is null) return;
        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            // A review box that is unchecked or indeterminate raises a validation error before any
            // date is parsed or the service is called.
            if (Reviewed.IsChecked != true) throw new RenmeVik.Domain.DomainValidationException("Bitte die Korrektur ausdrücklich prüfen und bestätigen.");
            var date = RequiredDate(EffectiveDate.Text, "Stornodatum");
            var reason = Reason.Text?.Trim() ?? "";
            // Task.Run moves the cancellation call off the UI thread.
            await System.Threading.Tasks.Task.Run(() => service.CancelAsync(catalog, document.Id, date, reason, true));
            return true;
        });
    }

    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
