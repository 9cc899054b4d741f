/*
 * Lets the user build an Office document from one invoice. The sender fields are prefilled from
 * the company profile and the template list is filtered to the chosen output format. Prepare
 * builds a text preview and reads the template bytes, and export is only allowed after the user
 * ticks the review box. Every handler that calls Invalidate discards the prepared preview and
 * template bytes and unticks the review box, so an export cannot use a preview built from older
 * inputs. The preparing flag blocks a second preparation, any export and closing the window while
 * preparation runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Invoices;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class InvoiceOfficeWindow : LedgerOperationWindow
{
    private InvoiceDocumentService? service;
    private IDocumentTemplates? templates;
    private Invoice? invoice;
    private InvoiceDocumentPreview? preview;
    private byte[]? templateBytes;
    /// <summary>
    /// True only while Prepare awaits its background work; the Closing handler, Prepare and Export
    /// all check it.
    /// </summary>
    private bool preparing;
    private OutputFormat? SelectedFormat => (Format?.SelectedItem as FormChoice<OutputFormat>)?.Value;

    public InvoiceOfficeWindow()
    {
        InitializeComponent();
        // The |= keeps a cancellation that another Closing handler has already set.
        Closing += (_, args) => args.Cancel |= preparing;
    }

    internal InvoiceOfficeWindow(InvoiceDocumentService service, Invoice invoice, CompanyProfile? profile,
        InvoiceSenderIdentity identity, string companyName) : this()
    {
        this.service = service;
        this.invoice = invoice;
        templates = OfficeTemplatesWindow.For(DocumentTemplatePurpose.Invoice);
        Heading.Text = $"{invoice.Number} · {invoice.Partner.Profile.Name} · {invoice.Gross:N2} EUR";
        Sender.Text = profile?.LegalName ?? companyName;
        Address.Text = profile?.Address;
        // A sender identity with a version above zero overrides the profile's VAT id; otherwise
        // the profile value, possibly null, is shown.
        VatId.Text = identity.Version > 0 ? identity.VatId : profile?.VatId;
        Contact.Text = profile?.Contact;
        Payment.Text = profile?.Payment;
        Footer.Text = profile?.LegalDetails;
        Format.ItemsSource = new[]
        {
            new FormChoice<OutputFormat>(new OutputFormat(".docx", ".dotx"), "Word (.docx)"),
            new FormChoice<OutputFormat>(new OutputFormat(".odt", ".ott"), "OpenDocument (.odt)")
        };
        Format.SelectedIndex = 0;
    }

    private void ChangeFormat(object? sender, SelectionChangedEventArgs e)
    {
        Invalidate();
        ReloadTemplates();
    }

    private void ReloadTemplates()
    {
        var library = templates;
        // Returns without change while the template library, a selected format or the template
        // control is not yet available.
        if (library is null || SelectedFormat is not { } format || TemplateChoice is null) return;
        try
        {
            var matches = library.List().Where(item => item.Extension == format.TemplateExtension).ToArray();
            // The library's selected template is only requested when some template has the
            // format's template extension, for example .ott for OpenDocument; with no matches,
            // preferred stays null.
            var preferred = matches.Length == 0 ? null : library.Selected(format.TemplateExtension).Id;
            var choices = matches.Select(item => new FormChoice<DocumentTemplate>(item, item.Name)).ToArray();
            TemplateChoice.ItemsSource = choices;
            // Falls back to the first listed template when the preferred id is not in the list,
            // and to null when the list is empty.
            TemplateChoice.SelectedItem = choices.FirstOrDefault(item => item.Value.Id == preferred) ?? choices.FirstOrDefault();
        }
        catch (Exception exception) when (LocalStorageErrors.IsExpected(exception))
        {
            ShowStatus(LocalStorageErrors.Describe(exception));
        }
    }

    private async void ManageTemplates(object? sender, RoutedEventArgs e)
    {
        if (templates is null) return;
        await new OfficeTemplatesWindow(templates, DocumentTemplatePurpose.Invoice).ShowDialog(this);
        Invalidate();
        ReloadTemplates();
    }

    private void ChangeTemplate(object? sender, SelectionChangedEventArgs e) => Invalidate();
    private void ChangeInput(object? sender, TextChangedEventArgs e) => Invalidate();

    private void Invalidate()
    {
        preview = null;
        templateBytes = null;
        if (PreviewText is not null) PreviewText.Text = null;
        if (Reviewed is not null)
        {
            Reviewed.IsChecked = false;
            Reviewed.IsEnabled = false;
        }
    }

    private async void Prepare(object? sender, RoutedEventArgs e)
    {
        if (service is not { } current || templates is not { } library || invoice is not { } selected || preparing) return;
        // Clearing first means a failed preparation leaves no earlier preview that Export could
        // accept.
        Invalidate();
        preparing = true;
        Editor.IsEnabled = false;
        try
        {
            if ((TemplateChoice.SelectedItem as FormChoice<DocumentTemplate>)?.Value is not { } template)
                throw new DomainValidationException("Bitte die Office-Dokumentvorlage auswählen.");
            // Empty text boxes become empty strings, except the VAT id, which is passed as it
            // stands.
            var options = new InvoiceDocumentOptions(Sender.Text ?? "", Address.Text ?? "", Contact.Text ?? "",
                                                     Payment.Text ?? "", Footer.Text ?? "", VatId.Text);
            (preview, templateBytes) = await Task.Run(async () =>
                (await current.PreviewAsync(selected.CompanyId, selected.Id, options), library.Read(template.Id)));
            PreviewText.Text = preview.Text;
            Reviewed.IsEnabled = true;
            ShowStatus("Textvorschau erstellt.");
        }
        catch (Exception exception) when (LocalStorageErrors.IsExpected(exception))
        {
            ShowStatus(LocalStorageErrors.Describe(exception));
        }
        finally
        {
            // Runs on success and failure, so the editor is re-enabled and the preparing flag
            // released even when an exception escapes the catch filter.
            Editor.IsEnabled = true;
            preparing = false;
        }
    }

    private async void Export(object? sender, RoutedEventArgs e)
    {
        if (service is not { } current || invoice is not { } selected || SelectedFormat is not { } format || preparing) return;
        // Export needs both results of Prepare plus an explicit tick; the tick is only enabled
        // after a successful preview.
        if (preview is not { } prepared || templateBytes is not { } bytes || Reviewed.IsChecked != true)
        {
            ShowStatus("Bitte zuerst die Textvorschau erstellen und den Inhalt zur Ausgabe prüfen.");
            return;
        }
        // Every character that is not an ASCII letter, digit, hyphen or underscore becomes an
        // underscore; for example "RE 17/A" gives "RE_17_A" and the suggested name
        // "Rechnung-RE_17_A.docx".
        var safe = string.Concat(selected.Number.Select(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '_' ? character : '_'));
        try
        {
            var path = await LocalExportPicker.PickAsync(StorageProvider,
                "Unverschlüsselte Office-Kopie speichern", $"Rechnung-{safe}{format.Extension}");
            // A null path means the picker was dismissed, so nothing is written.
            if (path is null) return;
            await SaveAndCloseAsync(Editor, Status, async () =>
            {
                await Task.Run(() => current.ExportAsync(prepared, path, bytes));
                return true;
            });
        }
        catch (Exception exception) when (LocalStorageErrors.IsExpected(exception))
        {
            ShowStatus(LocalStorageErrors.Describe(exception));
        }
    }

    private void ShowStatus(string message)
    {
        Status.Text = message;
        Status.IsVisible = true;
    }

    private void Dismiss(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Extension names the output file; TemplateExtension selects which library templates fit that
    /// output.
    /// </summary>
    private sealed record OutputFormat(string Extension, string TemplateExtension);
}
