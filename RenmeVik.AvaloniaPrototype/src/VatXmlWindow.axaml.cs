/*
 * Turns a saved VAT report into an XML preview, shows it for explicit approval, and then exports
 * it to a file the user picks. Prepare builds the preview on a background task from the tax number
 * and supplier fields and shows its source hash and period. Save writes that same preview only
 * when approval is ticked. Any text edit discards the preview and disables approval and export,
 * and the preparing flag blocks closing and a second preparation while one runs.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Vat;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class VatXmlWindow : LedgerOperationWindow
{
    VatService service;
    VatSavedReport saved;
    VatXmlDocument preview;
    bool preparing;

    public VatXmlWindow()
    {
        InitializeComponent();
        // The |= keeps a cancel set elsewhere and adds one while a preview is being prepared.
        Closing += (_, args) => args.Cancel |= preparing;
    }

    internal VatXmlWindow(VatService service, VatSavedReport saved) : this()
    {
        this.service = service;
        this.saved = saved;
        var result = saved.Payload.Result;
        Heading.Text = $"{saved.Payload.Input.CompanyName} · UStVA {result.Year} · Stand {saved.Info.Version} · {result.From:dd.MM.yyyy} bis {result.Until:dd.MM.yyyy}";
        Description.Text = "Lokale Vorprüfung. Die Annahme dieser Datei durch Mein ELSTER ist noch nicht durch einen Portalimport bestätigt.";
    }

    /// <summary>
    /// Null or blank fields become empty strings after trimming, and the year always comes from the
    /// saved report.
    /// </summary>
    VatXmlOptions Options() => new(saved.Payload.Result.Year, TaxNumber.Text?.Trim() ?? "", Supplier.Text?.Trim() ?? "");

    void Change(object sender, TextChangedEventArgs args) => Invalidate();
    void Invalidate()
    {
        preview = null;
        // Returns early while the named controls are still null, so only the preview is cleared
        // then.
        if (Xml is null || Approved is null || ExportButton is null) return;
        // Unchecking approval here means an earlier approval never carries over to changed input.
        Xml.Text = null; Approved.IsChecked = Approved.IsEnabled = ExportButton.IsEnabled = false;
    }

    async void Prepare(object sender, RoutedEventArgs args)
    {
        // Locals fix the service and report seen at the start, and the background lambda uses
        // them.
        var current = service;
        var data = saved;
        if (preparing || current is null || data is null) return;
        // The editor is disabled so the fields cannot change while the preview is built.
        Invalidate(); preparing = true; Editor.IsEnabled = false;
        try
        {
            var options = Options();
            var today = DateOnly.FromDateTime(DateTime.Today);
            var document = await Task.Run(() => current.PreviewXmlAsync(data.Payload.Input.CompanyId, data.Info.Id, options, today));
            preview = document;
            Xml.Text = document.Xml;
            ExportButton.IsEnabled = Approved.IsEnabled = true;
            Status.Text = "Quellstand SHA-256 " + document.SourceSha256 + " · ELSTER-Zeitraum " + document.Period;
            Status.IsVisible = true;
        }
        catch (Exception error) when (LocalStorageErrors.IsExpected(error))
        {
            Status.Text = LocalStorageErrors.Describe(error);
            Status.IsVisible = true;
        }
        finally
        {
            Editor.IsEnabled = true;
            preparing = false;
        }
    }

    async void Save(object sender, RoutedEventArgs args)
    {
        var current = service;
        var data = saved;
        var document = preview;
        if (preparing || current is null || data is null || document is null) return;
        // A null or false checkbox state both count as not approved.
        if (Approved.IsChecked != true)
        {
            Status.Text = "Bitte die XML-Vorschau ausdrücklich prüfen.";
            Status.IsVisible = true;
            return;
        }
        try
        {
            var path = await LocalExportPicker.PickAsync(StorageProvider, "Unverschlüsselte UStVA-XML speichern", document.FileName);
            // A cancelled picker yields null and nothing is written.
            if (path is null) return;
            await SaveAndCloseAsync(Editor, Status, async () =>
            {
                // Options are re-read here, and they still match the preview because any edit
                // would have cleared it.
                var options = Options();
                await Task.Run(() => current.ExportXmlAsync(data.Payload.Input.CompanyId, data.Info.Id, options, document, path));
                return true;
            });
        }
        catch (Exception error) when (LocalStorageErrors.IsExpected(error))
        {
            Status.Text = LocalStorageErrors.Describe(error);
            Status.IsVisible = true;
        }
    }
    void Dismiss(object sender, RoutedEventArgs args) => Close();
}
