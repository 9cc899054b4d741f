/*
 * Turns one invoice into a ZUGFeRD PDF and XML copy. The constructor fills the seller, buyer,
 * payment, template and line fields from the invoice, the company profile and the sender identity.
 * Any edit calls Invalidate, which drops the prepared preview and disables viewing and saving.
 * Prepare builds the options from the trimmed fields and asks the service for a preview on a
 * background thread. Save exports that preview only after the review box is ticked. Both go
 * through RunAsync, whose busy flag blocks re-entry and closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Persistence;
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace RenmeVik.AvaloniaPrototype;

public partial class InvoiceZugferdWindow : Window
{
    /// <summary>
    /// With the parameterless constructor, service, templates and invoice stay null, and RunAsync
    /// then returns without acting.
    /// </summary>
    private ZugferdInvoiceService? service;
    private IDocumentTemplates? templates;
    private Invoice? invoice;
    /// <summary>
    /// Prepare sets preview and preparedTemplate together, and Invalidate clears them together.
    /// </summary>
    private ZugferdPreview? preview;
    private string? preparedTemplate;
    private bool busy;

    public InvoiceZugferdWindow()
    {
        InitializeComponent(true);
        // While an operation runs, closing is cancelled; the |= keeps a cancel already requested
        // by another handler.
        Closing += (_, args) => args.Cancel |= busy;
    }

    internal InvoiceZugferdWindow(ZugferdInvoiceService service, Invoice invoice,
        Domain.Business.CompanyProfile? profile, InvoiceSenderIdentity identity,
        string companyName) : this()
    {
        this.service = service;
        this.invoice = invoice;
        templates = OfficeTemplatesWindow.For(DocumentTemplatePurpose.Invoice);
        // Only .dotx and .ott templates are offered; with none, the selection is -1 and Prepare
        // stops with a validation error.
        var choices = templates.List()
            .Where(item => item.Extension is ".dotx" or ".ott")
            .Select(item => new FormChoice<DocumentTemplate>(
                item, item.Name + " · " + item.Extension)).ToArray();
        TemplateChoice.ItemsSource = choices;
        TemplateChoice.SelectedIndex = choices.Length == 0 ? -1 : 0;
        Heading.Text = invoice.Number + " · " + invoice.Partner.Profile.Name
                       + " · " + invoice.Gross.ToString("N2", CultureInfo.CurrentCulture) + " EUR";
        var buyer = invoice.Partner.Profile;
        Buyer.Text = buyer.Name + "\n" + buyer.Street + "\n"
                     + buyer.PostalCode + " " + buyer.City + "\n" + buyer.Country;
        BuyerCountry.Text = AssuranceRules.Country(buyer.Country);
        SenderName.Text = profile?.LegalName ?? companyName;
        Street.Text = profile?.Street;
        Postal.Text = profile?.PostalCode;
        City.Text = profile?.City;
        SellerCountry.Text = profile?.Country ?? "DE";
        // The identity's VAT ID wins once its Version is above zero; otherwise the profile's VAT
        // ID, possibly null, is used.
        VatId.Text = identity.Version > 0 ? identity.VatId : profile?.VatId;
        TaxNumber.Text = profile?.TaxNumber;
        SellerId.Text = profile?.RegisterNumber;
        Contact.Text = profile?.Contact;
        Footer.Text = profile?.LegalDetails;
        Iban.Text = profile?.Iban;
        AccountName.Text = profile?.AccountHolder;
        PaymentText.Text = profile?.PaymentTerms;
        // Of these codes only "58" shows the bank pane and passes IBAN and account holder to the
        // options.
        PaymentCode.ItemsSource = new[] { "1", "10", "58" }
            .Select(code => new FormChoice<string>(
                code, ZugferdInvoiceService.PaymentLabel(code))).ToArray();
        PaymentCode.SelectedIndex = 0;
        // Rows are numbered from 1, so three invoice lines become 1, 2, 3; each row gets
        // Invalidate so that editing it drops the preview.
        Lines.ItemsSource = invoice.Lines.Select(
            (line, index) => new ZugferdLineInput(index + 1, line, Invalidate)).ToArray();
    }


    private void Change(object? sender, RoutedEventArgs args) => Invalidate();

    private void ChangePayment(object? sender, SelectionChangedEventArgs args)
    {
        // The pane is toggled only once it exists; Invalidate still runs either way.
        if (BankPane is not null)
            BankPane.IsVisible = (PaymentCode.SelectedItem as FormChoice<string>)?.Value == "58";
        Invalidate();
    }

    private void Invalidate()
    {
        // The state is cleared before the control checks, so Save can never reuse a stale preview
        // even when the controls are null.
        preview = null;
        preparedTemplate = null;
        if (PreviewText is null || Reviewed is null || XmlButton is null
            || ReportButton is null || PdfButton is null || SaveButton is null)
            return;
        PreviewText.Text = null;
        XmlButton.IsEnabled = ReportButton.IsEnabled = PdfButton.IsEnabled = SaveButton.IsEnabled = false;
        Reviewed.IsChecked = false;
        Reviewed.IsEnabled = false;
    }

    private async void Prepare(object? sender, RoutedEventArgs args)
    {
        await RunAsync(async (service, invoice, library) =>
        {
            // Invalidating first means a failed preparation leaves every output button disabled.
            Invalidate();
            if (TemplateChoice.SelectedItem is not FormChoice<DocumentTemplate> template
                || PaymentCode.SelectedItem is not FormChoice<string> payment)
                throw new DomainValidationException("Dokumentvorlage und Zahlungsart auswählen.");
            if (Lines.ItemsSource is not IReadOnlyList<ZugferdLineInput> rows)
                throw new DomainValidationException("Positionen der Originalrechnung prüfen.");
            var street = Input(Street);
            var place = Input(Postal) + " " + Input(City);
            // Both country codes are upper-cased; for any code other than "58", IBAN and account
            // holder are sent as empty strings.
            var options = new ZugferdOptions(
                street, Input(Postal), Input(City), Input(SellerCountry).ToUpperInvariant(),
                Input(TaxNumber), Input(BuyerCountry).ToUpperInvariant(),
                LedgerOperationWindow.RequiredDate(ServiceDate.Text, "Leistungsdatum"),
                payment.Value, payment.Value == "58" ? Input(Iban) : "",
                payment.Value == "58" ? Input(AccountName) : "", Input(BuyerReference),
                rows.Select(row => row.Read()).ToArray(), Input(SellerId), "",
                LedgerOperationWindow.OptionalDate(ServiceUntil.Text, "Leistungsende"), "");
            var document = new InvoiceDocumentOptions(
                Input(SenderName), street + "\n" + place, Input(Contact),
                Input(PaymentText), Input(Footer), VatIdentity.Normalize(Input(VatId)));
            Status.Text = "ZUGFeRD-PDF und XML werden lokal geprüft …";
            // The preview and the template read run off the UI thread, while the results are
            // applied back here after the await.
            var prepared = await Task.Run(()
                => service.PreviewAsync(invoice.CompanyId, invoice.Id, document, options,
                    library.Read(template.Value.Id)));
            preview = prepared;
            // Save reads this stored Id rather than the current selection, so the export uses the
            // same template as the checked preview.
            preparedTemplate = template.Value.Id;
            PreviewText.Text = prepared.Text;
            Reviewed.IsEnabled = PdfButton.IsEnabled = XmlButton.IsEnabled =
                ReportButton.IsEnabled = SaveButton.IsEnabled = true;
            Pages.SelectedItem = PreviewPage;
            Status.Text = "Technische Prüfung bestanden. Originaldaten und "
                          + "Layout abgleichen.";
        });
    }

    private async void ShowPdf(object? sender, RoutedEventArgs args)
    {
        if (preview is null || invoice is null) return;
        await new DocumentPreviewWindow(invoice.Number + ".pdf", "application/pdf",
            preview.CopyPdf()).ShowDialog(this);
    }

    private async void ShowXml(object? sender, RoutedEventArgs args)
    {
        if (preview is null) return;
        await new TextOutputWindow("Rechnungs-XML", preview.XmlText, "").ShowDialog(this);
    }

    private async void ShowReport(object? sender, RoutedEventArgs args)
    {
        if (preview is null) return;
        await new TextOutputWindow("Technischer ZUGFeRD-Prüfbericht", preview.Report, "")
            .ShowDialog(this);
    }

    private async void Save(object? sender, RoutedEventArgs args)
    {
        await RunAsync(async (service, invoice, library) =>
        {
            // Saving needs a prepared preview, its template and an explicit tick in the review
            // box.
            if (preview is not { } prepared || preparedTemplate is null
                || Reviewed.IsChecked != true)
                throw new DomainValidationException("Die fertige PDF-Vorschau mit dem "
                                                    + "Original abgleichen und die Prüfung bestätigen.");
            // Every character other than ASCII letters, digits, '-' and '_' becomes '_', so "R
            // 17/3" yields "R_17_3".
            var fileName = new string(invoice.Number.Select(
                character => char.IsAsciiLetterOrDigit(character)
                             || character is '-' or '_' ? character : '_').ToArray());
            var path = await LocalExportPicker.PickAsync(
                StorageProvider, "Unverschlüsselte ZUGFeRD-Kopie speichern",
                "ZUGFeRD-" + fileName + ".pdf");
            // A cancelled picker ends the action with the status left empty.
            if (path is null) return;
            await Task.Run(()
                => service.ExportAsync(prepared, path, library.Read(preparedTemplate)));
            Status.Text = "ZUGFeRD-Kopie gespeichert · " + Path.GetFileName(path);
        });
    }

    private async Task RunAsync(Func<ZugferdInvoiceService, Invoice, IDocumentTemplates, Task> action)
    {
        // A repeated click while busy, or a window built without data, returns silently.
        if (busy || service is not { } current || invoice is not { } selected
            || templates is not { } library) return;
        busy = true;
        Editor.IsEnabled = false;
        Status.Text = "";
        // Only exceptions that LocalStorageErrors accepts are shown in the status line; others
        // reach the calling handler, and finally still re-enables the editor.
        try { await action(current, selected, library); }
        catch (Exception exception) when (LocalStorageErrors.IsExpected(exception))
        { Status.Text = LocalStorageErrors.Describe(exception); }
        finally
        {
            busy = false;
            Editor.IsEnabled = true;
        }
    }

    /// <summary>
    /// A null text counts as empty, and surrounding whitespace is removed.
    /// </summary>
    private static string Input(TextBox box) => box.Text?.Trim() ?? "";
    private void Dismiss(object? sender, RoutedEventArgs args) => Close();
}
