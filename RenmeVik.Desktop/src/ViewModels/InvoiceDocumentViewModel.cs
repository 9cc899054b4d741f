/*
 * Builds an editable document copy of a recorded outgoing invoice, as an Office file or a ZUGFeRD
 * PDF, without touching the booked invoice itself. The host sets the company and the invoice
 * through SetCompany and SetInvoice, and the user fills in sender and commercial details. Any
 * change to an input clears the current preview and the review flag through Invalidate, so export
 * needs a fresh preview and a renewed confirmation. The sender VAT ID is stored per company
 * through the optional identity service; every other input lives only in memory. Each command's
 * availability is recomputed in Refresh.
 */
using RenmeVik.Application.Documents;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Workspace;
using RenmeVik.Desktop.Services;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Invoices;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace RenmeVik.Desktop.ViewModels;

/// <summary>
/// Explizite Kopie der erfassten Rechnung. Sie fordert keine eigene
/// Nummer an und verändert den gebuchten Datensatz nicht. Ergänzende
/// Dokumentangaben verbleiben in dieser Sitzung.
/// </summary>
public sealed class InvoiceDocumentViewModel : ObservableObject
{
    /// <summary>
    /// Plain Office formats use this service; the ZUGFeRD path uses zugferdService instead.
    /// </summary>
    private readonly InvoiceDocumentService service;
    private readonly IDocumentTemplates templates;
    private readonly IInvoiceDocumentDialogs dialogs;
    private readonly IUserInteraction interaction;
    /// <summary>
    /// Global readiness check from the host; it is part of every command's CanExecute and of
    /// CanPrepare.
    /// </summary>
    private readonly Func<bool> ready;
    /// <summary>
    /// Runner that receives the asynchronous work and a completion message; previews, exports,
    /// profile loading and VAT saving all go through it.
    /// </summary>
    private readonly Func<Func<Task>, string, Task> run;
    private readonly InvoiceSenderIdentityService? identityService;
    /// <summary>
    /// Version of the stored sender identity as last read; it is passed back on save and replaced
    /// by the reread value afterwards.
    /// </summary>
    private int identityVersion;
    private string senderVatId = "";
    /// <summary>
    /// Last value loaded from or saved to storage; Reset falls back to it so that discarding inputs
    /// does not lose a persisted VAT ID.
    /// </summary>
    private string savedSenderVatId = "";
    /// <summary>
    /// True while the VAT ID differs from what was loaded or saved; CanPrepare stays false until it
    /// is saved or discarded.
    /// </summary>
    private bool vatDirty;

    /// <summary>
    /// The two PDF entries differ only in template extension, so choosing one decides whether Word
    /// or OpenOffice templates are listed.
    /// </summary>
    public IReadOnlyList<InvoiceOutputFormat> Formats { get; } =
    [
        new(".docx", ".dotx", "Word (.docx)"),
        new(".odt", ".ott", "OpenOffice (.odt)"),
        new(".pdf", ".dotx", "ZUGFeRD-PDF · Word-Vorlage", true),
        new(".pdf", ".ott", "ZUGFeRD-PDF · OpenOffice-Vorlage", true)
    ];

    public ObservableCollection<DocumentTemplate> Templates { get; } = new();

    private Guid companyId;
    private Invoice? invoice;
    private InvoiceDocumentPreview? preview;
    /// <summary>
    /// Always one of the Formats entries; the setter rejects anything else.
    /// </summary>
    private InvoiceOutputFormat format;
    private DocumentTemplate? selectedTemplate;
    private string sender = "", address = "", contact = "", payment = "", footer = "", status = "";
    /// <summary>
    /// dirty tracks unsaved document inputs other than the VAT ID; reviewed is the user's
    /// confirmation that the current preview matches the original.
    /// </summary>
    private bool dirty, reviewed;

    // Pflicht-/kaufmännische Ergänzungen
    private string sellerStreet = "", sellerPostal = "", sellerCity = "", sellerCountry = "DE",
        sellerTaxNumber = "", buyerCountry = "", serviceDate = "", iban = "", accountName = "",
        buyerReference = "", sellerIdentifier = "";
    public IReadOnlyList<ZugferdPayment> PaymentMethods { get; } =
    [
        new("1", ZugferdInvoiceService.PaymentLabel("1")),
        new("10", ZugferdInvoiceService.PaymentLabel("10")),
        new("58", ZugferdInvoiceService.PaymentLabel("58"))
    ];
    /// <summary>
    /// Starts equal to the first PaymentMethods entry; ResetZugferdInputs later assigns that exact
    /// instance.
    /// </summary>
    private ZugferdPayment selectedPayment = new("1", ZugferdInvoiceService.PaymentLabel("1"));
    public ObservableCollection<ZugferdLineInput> ZugferdLines { get; } = new();

    private ZugferdInvoiceService? zugferdService;
    private ZugferdPreview? zugferdPreview;
    /// <summary>
    /// Stays null until ConfigureCompanyProfiles runs, which is why Refresh calls it with a null
    /// check.
    /// </summary>
    public UiCommand ApplyCompanyProfileCommand { get; private set; } = null!;

    /// <summary>
    /// Replaces the command and raises a change for it so bound controls pick up the new instance.
    /// </summary>
    public void ConfigureCompanyProfiles(Func<Guid, DateOnly, Task<CompanyProfile?>> source)
    {
        ApplyCompanyProfileCommand = new UiCommand(() => run(async () =>
        {
            // The profile is looked up for the invoice date rather than today, so that historic
            // company data is used; a missing profile aborts with a validation error.
            var profile = await source(companyId, invoice!.InvoiceDate)
                ?? throw new DomainValidationException("Für das historische Rechnungsdatum fehlen Unternehmensstammdaten. Angaben anhand des Originals prüfen.");
            Sender = profile.LegalName;
            // The tax number is appended on its own line only when present, for example an address
            // followed by a line reading Steuernummer and the number.
            Address = profile.Address + (profile.TaxNumber.Length > 0 ? "\nSteuernummer: " + profile.TaxNumber : "");
            Contact = profile.Contact;
            Footer = profile.LegalDetails;
            PaymentInstructions = profile.Payment;
            // Goes through the SenderVatId setter, so a loaded VAT ID counts as unsaved and blocks
            // preparing until it is saved.
            SenderVatId = profile.VatId ?? "";
        }, "Historisch passenden Unternehmensstand übernommen; mit Originalrechnung abgleichen."),
            () => ready() && invoice is not null && companyId != Guid.Empty);
        Changed(nameof(ApplyCompanyProfileCommand));
    }

    public InvoiceDocumentViewModel(
        InvoiceDocumentService service, IDocumentTemplates templates, IInvoiceDocumentDialogs dialogs,
        IUserInteraction interaction, Func<Func<Task>, string, Task> run, Func<bool> ready,
        InvoiceSenderIdentityService? identityService = null)
    {
        this.service = service;
        this.templates = templates;
        this.dialogs = dialogs;
        this.interaction = interaction;
        this.run = run;
        this.ready = ready;
        this.identityService = identityService;
        // Defaults to Word output, and the ReloadTemplates call below fills the template list for
        // that extension.
        format = Formats[0];
        PreviewCommand = new UiCommand(PreviewAsync, () => CanPrepare);
        // Export requires the preview matching the current mode, a confirmed review and a
        // template; since Invalidate clears all of these, any edit disables export again.
        ExportCommand = new UiCommand(ExportAsync, () => CanPrepare && (IsZugferd ? zugferdPreview is not null : preview is not null) && reviewed && selectedTemplate is not null);
        OpenPdfPreviewCommand = new UiCommand(() => run(() =>
        {
            // Opens a copy of the PDF held by the current ZUGFeRD preview.
            dialogs.OpenPdf(zugferdPreview!.CopyPdf());
            return Task.CompletedTask;
        }, "Lokale PDF-Vorschau geöffnet."), () => ready() && zugferdPreview is not null);
        ClearCommand = new UiCommand(() =>
        {
            // Asks for confirmation only when there are unsaved inputs; otherwise clears
            // immediately.
            if (!HasChanges || interaction.Confirm("Ungespeicherte Dokumentangaben verwerfen?"))
                Reset();
            return Task.CompletedTask;
        }, ready);
        SaveSenderVatIdCommand = new UiCommand(
            () => run(async () =>
            {
                var value = RenmeVik.Domain.Partners.VatIdentity.Normalize(SenderVatId);
                // Saves the normalized value together with the version read earlier, then reads
                // the identity back for the new version and stored value.
                await identityService!.SaveAsync(companyId, identityVersion, value);
                var identity = await identityService.ReadAsync(companyId);
                identityVersion = identity.Version;
                // Fields are assigned directly to bypass the setter, which would mark the VAT ID
                // dirty again.
                savedSenderVatId = senderVatId = identity.VatId ?? "";
                vatDirty = false;
                Invalidate();
                Changed(nameof(SenderVatId));
                Changed(nameof(HasChanges));
                Status = "Absender-USt-IdNr. für diesen Mandanten dauerhaft gespeichert. Weitere Dokumentangaben bleiben nur in der Sitzung.";
            }, "Absender-USt-IdNr. gespeichert."),
            () => ready() && identityService is not null && companyId != Guid.Empty && vatDirty);
        ReloadTemplates();
    }

    public InvoiceOutputFormat Format
    {
        get => format;
        set
        {
            // Same-value assignments, nulls and values outside Formats are ignored; a real change
            // drops the preview and reloads templates for the new template extension.
            if (value is not null && Formats.Contains(value) && Set(ref format, value))
            {
                Invalidate();
                ReloadTemplates();
                Changed(nameof(IsZugferd));
                Changed(nameof(IsOffice));
            }
        }
    }

    public DocumentTemplate? SelectedTemplate
    {
        get => selectedTemplate;
        set { if (Set(ref selectedTemplate, value)) Invalidate(); }
    }

    public string Sender { get => sender; set => Input(ref sender, value); }
    public string Address { get => address; set => Input(ref address, value); }
    public string Contact { get => contact; set => Input(ref contact, value); }
    public string PaymentInstructions { get => payment; set => Input(ref payment, value); }
    public string Footer { get => footer; set => Input(ref footer, value); }
    public string SenderVatId
    {
        get => senderVatId;
        set
        {
            // Unlike Input, this sets vatDirty instead of dirty, so only the save command or Reset
            // clears it.
            if (Set(ref senderVatId, value))
            {
                vatDirty = true;
                Invalidate();
                Changed(nameof(HasChanges));
            }
        }
    }
    public string RecipientVatId => invoice?.Partner.Profile.VatId ?? "";

    /// <summary>
    /// Shared setter for the plain text inputs: on a real change it marks the inputs dirty, drops
    /// the preview and updates HasChanges; CallerMemberName supplies the property name.
    /// </summary>
    private void Input(ref string field, string value,
        [CallerMemberName] string name = "")
    {
        if (Set(ref field, value, name)) { dirty = true; Invalidate(); Changed(nameof(HasChanges)); }
    }
    public bool HasChanges => dirty || vatDirty;
    /// <summary>
    /// Office output needs a non-blank address, while ZUGFeRD output needs a configured service
    /// instead, because its address is assembled from the street, postal code and city fields.
    /// </summary>
    public bool CanPrepare => ready() && !vatDirty && companyId != Guid.Empty && invoice is { Kind: InvoiceKind.Outgoing }
        && Sender.Trim().Length > 0 && (IsZugferd
            ? zugferdService is not null
            : Address.Trim().Length > 0);

    public string InvoiceLabel => invoice is null
        ? "Zuerst unter Offene Posten eine Ausgangsrechnung auswählen."
        : $"{invoice.Number} · {invoice.Partner.Profile.Name} · {invoice.Gross:N2} EUR";
    public string PreviewText
    {
        get
        {
            // A ZUGFeRD preview takes precedence; an empty string is shown when neither exists.
            var value = zugferdPreview?.Text ?? preview?.Text;
            return value ?? "";
        }
    }
    public string Status
    {
        get => status;
        private set => Set(ref status, value);
    }
    public bool Reviewed
    {
        get => reviewed;
        // Only refreshes commands; unlike the inputs it does not invalidate the preview.
        set { if (Set(ref reviewed, value)) Refresh(); }
    }

    public UiCommand PreviewCommand { get; }
    public UiCommand ExportCommand { get; }
    public UiCommand ClearCommand { get; }
    public UiCommand SaveSenderVatIdCommand { get; }

    public void SetCompany(CompanyInfo? company)
    {
        // Gleiche Reaktivierung darf die vorhandene Kopie nicht
        // verwerfen.
        var value = company?.Id ?? Guid.Empty;
        if (companyId == value)
            return;
        // A different company discards the invoice, the loaded identity version and all inputs.
        companyId = value;
        invoice = null;
        identityVersion = 0;
        senderVatId = savedSenderVatId = "";
        Reset();
        // Assigned after Reset and directly to the field, so the company name prefills the sender
        // without marking the inputs dirty.
        sender = company?.Name ?? "";
        Changed(nameof(Sender));
        Changed(nameof(SenderVatId));
        Changed(nameof(RecipientVatId));
        Changed(nameof(InvoiceLabel));
        Refresh();
    }
    public void SetInvoice(Invoice? value)
    {
        var current = invoice?.Id;
        // Compares ids only, so passing the same invoice again, or null twice, keeps the current
        // preview.
        if (current == value?.Id)
            return;
        invoice = value;
        // Rebuilds the line inputs and buyer country for the new invoice; sender and other
        // document inputs are kept.
        SetZugferdInvoice(value);
        Invalidate();
        Changed(nameof(InvoiceLabel));
        Changed(nameof(RecipientVatId));
    }

    public async Task LoadSenderIdentityAsync()
    {
        // Does nothing while an unsaved VAT ID edit exists, so reloading never overwrites the
        // user's pending value.
        if (identityService is null || companyId == Guid.Empty || vatDirty) return;
        var identity = await identityService.ReadAsync(companyId);
        identityVersion = identity.Version;
        savedSenderVatId = senderVatId = identity.VatId ?? "";
        Changed(nameof(SenderVatId));
        Invalidate();
    }
    public void DiscardInputs() => Reset();
    private void Reset()
    {
        // Assigned to the fields directly, so change events come from the loop at the end and
        // dirty is cleared explicitly.
        sender = address = contact = payment = footer = "";
        senderVatId = savedSenderVatId;
        // Also rebuilds the ZUGFeRD lines from the current invoice, so edited line data is
        // discarded too.
        ResetZugferdInputs();
        dirty = vatDirty = false;
        Status = "";
        Invalidate();
        foreach (var n in new[] { nameof(Sender), nameof(Address), nameof(Contact), nameof(PaymentInstructions), nameof(Footer), nameof(SenderVatId), nameof(HasChanges) })
            Changed(n);
    }

    private void Invalidate()
    {
        preview = null;
        zugferdPreview = null;
        // Clearing reviewed forces the user to confirm again after any change before export is
        // enabled.
        reviewed = false;
        Changed(nameof(PreviewText));
        Changed(nameof(Reviewed));
        Changed(nameof(ZugferdReport));
        Changed(nameof(ZugferdXmlText));
        Refresh();
    }
    private void ReloadTemplates()
    {
        // Defekte lokale Vorlagen dürfen die Startoberfläche nicht
        // mehr reißen; JsonException ist bewusst nicht gefangen.
        try
        {
            // Remembers the selected id so the same template stays selected when it is still in
            // the reloaded list.
            var previous = selectedTemplate?.Id;
            Templates.Clear();
            foreach (var template in templates.List().Where(x => x.Extension == format.TemplateExtension))
                Templates.Add(template);
            // Otherwise falls back to the default that the template store reports for this
            // extension; assigning the field directly avoids another Invalidate.
            selectedTemplate = Templates.FirstOrDefault(x => x.Id == previous) ?? templates.Selected(format.TemplateExtension);
            Changed(nameof(SelectedTemplate));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            // On the caught exceptions the list may be partly filled; with no template selected,
            // export stays disabled and a ZUGFeRD preview fails.
            selectedTemplate = null;
            Status = "Vorlage nicht verfügbar: " + exception.Message;
            Changed(nameof(SelectedTemplate));
        }
    }
    public void Refresh()
    {
        PreviewCommand.Refresh(); ExportCommand.Refresh(); ClearCommand.Refresh();
        // These may not be assigned yet, hence the null checks.
        SaveSenderVatIdCommand?.Refresh(); OpenPdfPreviewCommand?.Refresh();
        ApplyCompanyProfileCommand?.Refresh();
        Changed(nameof(CanPrepare));
    }

    private Task PreviewAsync()
    {
        if (IsZugferd)
            return PreviewZugferdAsync();
        // Invoice id, company and options are captured before the asynchronous work starts, so
        // later edits do not change the request in flight.
        var invoiceId = invoice!.Id; var company = companyId;
        var options = new InvoiceDocumentOptions(Sender,
            Address, Contact, PaymentInstructions, Footer, RenmeVik.Domain.Partners.VatIdentity.Normalize(SenderVatId));
        // Drops the previous preview and rereads the templates before the new preview is
        // requested.
        Invalidate();
        ReloadTemplates();
        return run(async () =>
        {
            var value = await service.PreviewAsync(company, invoiceId,
                options);
            preview = value;
            Changed(nameof(PreviewText));
            Status = "Inhalt mit dem Original abgleichen. Absender, Anschrift, Steuer-/Kontaktangaben und Zahlungshinweise sind Ihre ergänzten Angaben. Danach Prüfung bestätigen und speichern.";
            Refresh();
        }, "Rechnungsvorschau erstellt.");
    }
    private async Task ExportAsync()
    {
        if (IsZugferd)
        {
            await ExportZugferdAsync();
            return;
        }
        // The export writes exactly the previewed snapshot, not the current inputs, which may only
        // be changed together with an Invalidate.
        var snapshot = preview!;
        var template = selectedTemplate!.Id; var suffix = format.Extension;
        if (!interaction.Confirm("Die geprüften erfassten Rechnungsdaten mit Ihren ergänzten Angaben als bearbeitbare, unverschlüsselte Dokumentkopie speichern? Dies erstellt keine neue Rechnungsnummer oder Buchung. Die Datei außerhalb von GDesk getrennt sichern."))
            return;
        var path = dialogs.Save(suffix);
        // A cancelled save dialog ends the export without a message.
        if (path is null)
        {
            return;
        }
        await run(async () =>
        {
            var layout = templates.Read(template);
            await service.ExportAsync(snapshot, path,
                layout);
            // Only dirty is cleared; a pending VAT ID edit would still count as a change.
            dirty = false;
            Changed(nameof(HasChanges));
            Status = "Dokumentkopie gespeichert: " + path +
                "\nDie gespeicherte Rechnung, ihr Originalbeleg und ihre OP-Historie bleiben unverändert. Die Kopie wird nicht in GDesk archiviert.";
        }, "Rechnung als Dokument ausgegeben.");
    }

    public void ConfigureZugferd(ZugferdInvoiceService service)
    { zugferdService = service; Refresh(); }

    public bool IsZugferd => format.Zugferd;
    public bool IsOffice => !IsZugferd;

    public string SellerStreet { get => sellerStreet; set => Input(ref sellerStreet, value); }
    public string SellerPostalCode { get => sellerPostal; set => Input(ref sellerPostal, value); }
    public string SellerCity { get => sellerCity; set => Input(ref sellerCity, value); }
    public string SellerCountry { get => sellerCountry; set => Input(ref sellerCountry, value); }
    public string SellerTaxNumber { get => sellerTaxNumber; set => Input(ref sellerTaxNumber, value); }
    public string SellerIdentifier { get => sellerIdentifier; set => Input(ref sellerIdentifier, value); }
    public string BuyerCountry { get => buyerCountry; set => Input(ref buyerCountry, value); }
    public string ServiceDate { get => serviceDate; set => Input(ref serviceDate, value); }
    public string Iban { get => iban; set => Input(ref iban, value); }
    public string AccountName { get => accountName; set => Input(ref accountName, value); }
    public string BuyerReference { get => buyerReference; set => Input(ref buyerReference, value); }
    public ZugferdPayment SelectedPayment
    {
        get => selectedPayment;
        set
        {
            // Null is ignored; a real change counts as an input edit like the text fields.
            if (value is not null && Set(ref selectedPayment, value))
            { dirty = true; Invalidate(); Changed(nameof(HasChanges)); }
        }
    }
    public string ZugferdReport => zugferdPreview?.Report ?? "Noch keine vollständig geprüfte ZUGFeRD-Vorschau.";
    public string ZugferdXmlText => zugferdPreview?.XmlText ?? "";
    public UiCommand OpenPdfPreviewCommand { get; }

    private void SetZugferdInvoice(Invoice? value)
    {
        ZugferdLines.Clear();
        // Each line edit calls back to mark inputs dirty and drop the preview, just as a text
        // field change does.
        foreach (var line in value?.Lines ?? [])
            ZugferdLines.Add(new ZugferdLineInput(line.Description, line.Net, () =>
            { dirty = true; Invalidate(); Changed(nameof(HasChanges)); }));
        // Nur die eindeutig deutschen Anzeigebezeichnungen werden
        // vereinheitlicht.
        var buyerCountry = value?.Partner.Profile.Country ?? "";
        // Only these two names become DE; any other value is just upper-cased, for example at
        // becomes AT and an empty country stays empty.
        this.buyerCountry = buyerCountry.Equals("Deutschland", StringComparison.OrdinalIgnoreCase) ||
            buyerCountry.Equals("Germany", StringComparison.OrdinalIgnoreCase)
            ? "DE"
            : buyerCountry.ToUpperInvariant();
        // The service date is cleared, so it must be entered again for every invoice.
        serviceDate = "";
        Changed(nameof(BuyerCountry));
        Changed(nameof(ServiceDate));
    }

    private void ResetZugferdInputs()
    {
        sellerStreet = sellerPostal = sellerCity = sellerTaxNumber = serviceDate = iban = accountName = buyerReference = sellerIdentifier = "";
        sellerCountry = "DE";
        // Reset also restores the default payment method and seller country DE.
        selectedPayment = PaymentMethods[0];
        SetZugferdInvoice(invoice);
        foreach (var n in new[] { nameof(SellerStreet), nameof(SellerPostalCode), nameof(SellerCity), nameof(SellerCountry), nameof(SellerTaxNumber), nameof(SellerIdentifier), nameof(ServiceDate), nameof(Iban), nameof(AccountName), nameof(BuyerReference), nameof(SelectedPayment) })
            Changed(n);
    }

    private Task PreviewZugferdAsync()
    {
        var invoiceId = invoice!.Id; var company = companyId;
        Invalidate(); ReloadTemplates();
        return run(async () =>
        {
            // These checks run inside run, so a missing template or invalid date fails like any
            // other preview error.
            if (selectedTemplate is null) throw new DomainValidationException("Rechnungsvorlage auswählen.");
            // Accepts exactly two-digit day, two-digit month and four-digit year separated by
            // dots; the parsed value is passed on as the service date.
            if (!DateOnly.TryParseExact(ServiceDate, "dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE"), System.Globalization.DateTimeStyles.None, out var due))
                throw new DomainValidationException("Leistungs-/Lieferdatum als TT.MM.JJJJ laut Original ergänzen.");
            var lines = ZugferdLines.Select(x => x.Read()).ToArray();
            var zugferdOptions = new ZugferdOptions(SellerStreet.Trim(), SellerPostalCode.Trim(), SellerCity.Trim(), SellerCountry.Trim().ToUpperInvariant(), SellerTaxNumber.Trim(), BuyerCountry.Trim().ToUpperInvariant(), due, SelectedPayment.Code, Iban.Trim(), AccountName.Trim(), BuyerReference.Trim(), lines, SellerIdentifier.Trim());
            // The document address is built from the ZUGFeRD fields, for example Hauptstr. 1,
            // 12345 and Berlin give Hauptstr. 1, a line break, then 12345 Berlin; the Address
            // input is not used here.
            var docs = new InvoiceDocumentOptions(Sender, zugferdOptions.SellerStreet + "\n" + zugferdOptions.SellerPostalCode + " " + zugferdOptions.SellerCity, Contact, PaymentInstructions, Footer, RenmeVik.Domain.Partners.VatIdentity.Normalize(SenderVatId));
            var value = await zugferdService!.PreviewAsync(company, invoiceId, docs, zugferdOptions, templates.Read(selectedTemplate.Id));
            zugferdPreview = value;
            Changed(nameof(PreviewText)); Changed(nameof(ZugferdReport)); Changed(nameof(ZugferdXmlText));
            Status = "Technische PDF/A-/XML-Prüfung bestanden. PDF-Vorschau öffnen und Layout sowie alle Angaben mit dem Original abgleichen. Anschließend Prüfung bestätigen und die ZUGFeRD-Datei speichern. Aktuelle OP-Zahlungen verändern den Originalrechnungsbetrag dieser Kopie nicht.";
            Refresh();
        }, "ZUGFeRD-Vorschau einschließlich PDF/A und XML geprüft.");
    }

    private async Task ExportZugferdAsync()
    {
        // Uses the checked snapshot and the template id captured now, so the saved file matches
        // what was previewed.
        var snapshot = zugferdPreview!;
        var template = selectedTemplate!.Id;
        if (!interaction.Confirm("Geprüfte ZUGFeRD-Datei (PDF/A-3 mit eingebetteter XML) unverschlüsselt speichern? Inhalt und PDF-Layout müssen mit dem Original abgeglichen sein. Es entstehen keine neue Rechnung, Nummer oder Buchung. Die Datei wird nicht automatisch archiviert oder versandt."))
            return;
        // ZUGFeRD output is always saved with the .pdf extension, whichever template family is
        // chosen.
        var path = dialogs.Save(".pdf");
        if (path is null) return;
        await run(async () =>
        {
            await zugferdService!.ExportAsync(snapshot, path, templates.Read(template));
            dirty = false; Changed(nameof(HasChanges));
            Status = "ZUGFeRD-Datei gespeichert: " + path + "\nPDF und XML technisch geprüft; Quellen unverändert. Diese ausgegebene Datei separat sichern.";
        }, "ZUGFeRD-Datei ausgegeben.");
    }
}
