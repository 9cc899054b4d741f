/*
 * Shows a computed VAT report preview and saves it on request. The constructor writes a summary
 * heading, shows the warnings checkbox only when the result has warnings, and builds a text
 * listing of rows, totals, warnings and evidence. Save passes the preview, the trimmed note and
 * the warnings-acknowledged flag to the service off the UI thread, then saves and closes through
 * SaveAndCloseAsync.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ApplicationVatService = RenmeVik.Application.Vat.VatService;
using ApplicationVatPreview = RenmeVik.Application.Vat.VatPreview;

namespace RenmeVik.AvaloniaPrototype;

public partial class VatReportWindow : LedgerOperationWindow
{
    private ApplicationVatService? service;
    private ApplicationVatPreview? preview;

    /// <summary>
    /// With this constructor, service and preview stay null, so Save returns at once.
    /// </summary>
    public VatReportWindow() => InitializeComponent();

    internal VatReportWindow(ApplicationVatService service, ApplicationVatPreview preview) : this()
    {
        this.service = service;
        this.preview = preview;
        var result = preview.Result;
        Heading.Text = $"{preview.Input.CompanyName} · {result.From:dd.MM.yyyy} bis {result.Until:dd.MM.yyyy} · Kz 83 {result.Payable:N2} EUR";
        if (result.IsAmendment) Heading.Text += " · berichtigte Anmeldung";
        Warnings.IsVisible = result.Warnings.Count > 0;
        // Only rows with a nonzero source or declared amount or a booked tax are listed; an empty
        // string separates the warnings from the evidence lines, whose positions are shown
        // one-based.
        PreviewText.Text = string.Join("\n", ((string[])
        [
            .. result.Values.Where(row => row.SourceAmount != decimal.Zero || row.DeclaredAmount != decimal.Zero || row.BookedTax.HasValue)
                .Select(row => $"Kz {row.Code} · {row.Label} · Quelle {row.SourceAmount:N2} EUR · Ansatz {row.DeclaredAmount:N2} EUR"),
            $"Umsatzsteuer {result.OutputTax:N2} EUR · Vorsteuer/Berichtigung {result.InputTax:N2} EUR",
            $"Andere Steuerbeträge {result.OtherTax:N2} EUR · Sondervorauszahlung {result.Advance:N2} EUR",
            $"Kz 83 · {result.Payable:N2} EUR",
            .. result.Warnings.Select(note => "Prüfhinweis · " + note),
            "",
            .. result.Evidence.Select(row => $"{row.JournalNumber} · Position {row.SourcePosition + 1} · Kz {row.Code} · {row.TaxDate:dd.MM.yyyy} · {row.Amount:N2} EUR · {row.Evidence}")
        ]));
    }

    private async void Save(object? sender, RoutedEventArgs args)
    {
        if (service is null || preview is null) return;
        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            var note = Note.Text?.Trim() ?? "";
            // An unchecked or indeterminate (null) state counts as false.
            var warnings = Warnings.IsChecked == true;
            var id = await Task.Run(() => service.SaveReportAsync(preview.Input.CompanyId, preview, note, warnings));
            return (System.Guid?)id;
        });
    }

    private void Dismiss(object? sender, RoutedEventArgs args) => Close();
}
