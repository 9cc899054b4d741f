/*
 * Edits a single sales document in a form. The constructor fills the controls from an optional
 * draft, and the change handlers keep the partner list, advance list, payment text, totals and
 * review checks consistent with each other. Save rebuilds a SalesDocument from the controls and
 * hands it to the business service. The filling flag mutes the handlers while code itself sets
 * controls. fillingPaymentText tells code-rendered payment text apart from user edits, because a
 * user edit drops the payment terms.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Business;

namespace RenmeVik.AvaloniaPrototype;

public partial class BusinessDocumentWindow : LedgerOperationWindow
{
    /// <summary>
    /// Null when the parameterless constructor is used, in which case the handlers that need it
    /// return early.
    /// </summary>
    private BusinessService? service;
    private BusinessCatalog? catalog;
    /// <summary>
    /// Taken from the draft or newly generated, and also used in IsPaidAdvance so that this
    /// document never blocks its own advances.
    /// </summary>
    private Guid id;
    private Guid? sourceId;
    /// <summary>
    /// Follow-up documents keep the kind they were created with; UpdateTotals reads this flag to
    /// lock the kind selector.
    /// </summary>
    private bool fixedKind;
    /// <summary>
    /// While true, selection and text handlers do nothing, so code that fills controls does not
    /// trigger resets or recalculation.
    /// </summary>
    private bool filling;
    private bool fillingPaymentText;
    /// <summary>
    /// Cleared when the kind changes, and its check flags are reset by InvalidateChecks after any
    /// relevant edit.
    /// </summary>
    private InvoiceAssurance? assurance;
    /// <summary>
    /// When non-null, the payment text is rendered from these terms; a manual edit of the payment
    /// text sets this back to null.
    /// </summary>
    private PaymentTerms? terms;
    /// <summary>
    /// Falls back to Invoice when nothing is selected.
    /// </summary>
    private SalesKind DocumentKind =>
        (Kind?.SelectedItem as FormChoice<SalesKind>)?.Value ?? SalesKind.Invoice;
    private BusinessPartner? SelectedPartner =>
        (Partner?.SelectedItem as FormChoice<BusinessPartner>)?.Value;
    private readonly ObservableCollection<FormChoice<SalesLine>> lines = new();

    public BusinessDocumentWindow() => InitializeComponent();

    internal BusinessDocumentWindow(BusinessService service, BusinessCatalog catalog,
        SalesDocument? draft, string? originalHint = null) : this()
    {
        this.service = service;
        this.catalog = catalog;
        id = draft?.Id ?? Guid.NewGuid();
        sourceId = draft?.SourceId;
        fixedKind = sourceId != null;
        // Setting ItemsSource and SelectedItem below raises selection events, which must not run
        // the change handlers yet.
        filling = true;
        var kinds = Enum.GetValues<SalesKind>().Select(kind =>
            new FormChoice<SalesKind>(kind, BusinessPdf.Kind(kind))).ToArray();
        Kind.ItemsSource = kinds;
        Kind.SelectedItem = kinds.Single(choice => choice.Value == (draft?.Kind ?? SalesKind.Invoice));
        // The first entry, with a null value, stands for "no original", so a draft without an
        // original or with an unknown one selects it.
        var originals = new[] { new FormChoice<Guid?>(null, "Kein Original ausgewählt") }
            .Concat(catalog.Invoices.Documents.Select(document =>
                new FormChoice<Guid?>(document.Id, document.FileName))).ToArray();
        OriginalDocument.ItemsSource = originals;
        OriginalDocument.SelectedItem = originals.FirstOrDefault(choice =>
                choice.Value == draft?.OriginalDocumentId) ??
            originals[0];
        var today = DateOnly.FromDateTime(DateTime.Today);
        var date = draft?.Date ?? today;
        DocumentDate.Text = Day(date);
        ServiceDate.Text = Day(draft?.ServiceDate ?? today);
        ServiceUntil.Text = Day(draft?.ServiceUntil);
        // Without a draft, the due date defaults to 14 days after today.
        DueDate.Text = Day(draft?.DueDate ?? today.AddDays(14));
        PostingDate.Text = Day(draft?.PostingDate);
        DocumentTitle.Text = draft?.Title;
        DescriptionInput.Text = draft?.Description;
        InvoiceNumber.Text = draft?.Number;
        OrderNumber.Text = draft?.CustomerOrderNumber;
        AlternateRecipient.Text = draft?.AlternateRecipient;
        PublicNote.Text = draft?.PublicNote;
        ReviewNote.Text = draft?.ReviewNote;
        assurance = draft?.Assurance;
        terms = draft?.Terms;
        // Must run after Kind is selected, because it reads DocumentKind to choose suppliers or
        // customers, and it restores the draft's partner and chosen advances.
        ReloadParties(draft?.PartnerId, draft?.Advances);
        var profile = catalog.ProfileOn(date);
        // Incoming documents get no default sender, because the profile describes the own company
        // rather than the supplier.
        SenderInput.Text = draft?.Sender ?? (DocumentKind == SalesKind.Incoming ? null : profile?.Sender);
        PaymentText.Text = draft?.PaymentText ?? profile?.Payment;
        if (sourceId != null)
        {
            var source = catalog.Documents.FirstOrDefault(document => document.Id == sourceId);
            SourceLabel.Text = source == null
                ? "Folgedokument"
                : $"Folgedokument zu {source.KindLabel} {source.Number}";
            SourceLabel.IsVisible = true;
        }
        else if (!string.IsNullOrWhiteSpace(originalHint))
        {
            SourceLabel.Text = originalHint;
            SourceLabel.IsVisible = true;
        }

        foreach (var line in draft?.Lines ?? [])
            lines.Add(LineRow(line));
        Lines.ItemsSource = lines;
        // Totals and payment text are computed only once every control holds its draft value.
        filling = false;
        UpdateTotals();
        UpdateAssuranceStatus();
    }

    private void ChangeKind(object? sender, SelectionChangedEventArgs e)
    {
        // The assurance is discarded for any kind change, and the partner stays selected only if
        // it also appears in the new role's list.
        if (filling || catalog == null)
            return;
        assurance = null;
        ReloadParties(SelectedPartner?.Id);
        UpdateAssuranceStatus();
    }

    private void ReloadParties(Guid? id, IReadOnlyList<Guid>? existingAdvances = null)
    {
        var catalog = this.catalog;
        if (catalog == null)
            return;
        // The previous value is restored rather than set to false, so a call from the constructor
        // leaves filling on.
        var previous = filling;
        filling = true;
        try
        {
            var incoming = DocumentKind == SalesKind.Incoming;
            var role = incoming ? PartnerRole.Supplier : PartnerRole.Customer;
            var partners = catalog.Invoices.Partners.Partners
                .Where(partner => partner.IsActive && partner.Role == role)
                .Select(partner => new FormChoice<BusinessPartner>(partner,
                    $"{partner.Number} · {partner.Profile.Name}")).ToArray();
            Partner.ItemsSource = partners;
            // Becomes null when the id is not among the active partners of the current role.
            Partner.SelectedItem = partners.FirstOrDefault(choice => choice.Value.Id == id);
            IncomingPane.IsVisible = incoming;
            ApplySenderButton.IsVisible = ApplyTermsButton.IsVisible = !incoming;
            AdvancePane.IsVisible = DocumentKind == SalesKind.FinalInvoice;
            // Runs after AdvancePane visibility is set, because LoadAdvances reads it.
            LoadAdvances(existingAdvances ?? []);
        }
        finally
        {
            filling = previous;
        }
    }

    private void LoadAdvances(IReadOnlyList<Guid> selected)
    {
        var catalog = this.catalog;
        if (catalog == null || !AdvancePane.IsVisible)
        {
            Advances.ItemsSource = null;
            return;
        }

        // Offers issued advances of the selected partner that are linked to an invoice. An advance
        // appears if it was already chosen, so saved picks stay visible, or if it is fully paid
        // and unused.
        var choices = catalog.Documents.Where(document =>
                document.Kind == SalesKind.Advance &&
                document.State == DocumentState.Issued &&
                document.PartnerId == SelectedPartner?.Id &&
                document.InvoiceId != null).Where(document =>
                selected.Contains(document.Id) || IsPaidAdvance(document, catalog)).Select(document =>
            new FormChoice<SalesDocument>(document,
                $"{document.Number} · {document.Gross:N2} EUR")).ToArray();
        Advances.ItemsSource = choices;
        foreach (var choice in choices.Where(choice => selected.Contains(choice.Value.Id)))
            Advances.SelectedItems.Add(choice);
    }

    private bool IsPaidAdvance(SalesDocument document, BusinessCatalog data)
    {
        var invoice = data.Invoices.Invoices.FirstOrDefault(row => row.Id == document.InvoiceId);
        if (invoice == null)
            return false;
        // DateOnly.MaxValue projects the invoice through all of its events. The advance counts
        // only if it is not voided, paid exactly its gross amount with no discount or offset, and
        // not claimed by another issued document. For example, gross 1190 with 1000 paid is not
        // offered.
        var item = InvoiceRules.Project(invoice, data.Invoices.Events, DateOnly.MaxValue);
        return !item.Voided && item.Paid == document.Gross && item.Discount == 0 &&
            item.Offset == 0 &&
            !data.Documents.Any(row => row.Id != id && row.State == DocumentState.Issued &&
                row.Advances?.Contains(document.Id) == true);
    }

    private void ChangeParty(object? sender, SelectionChangedEventArgs e)
    {
        if (filling || catalog == null)
            return;
        // Any party change clears the checks. Only a partner change also clears the advance
        // selection and, if terms are in use, swaps in the new partner's terms without moving the
        // due date.
        InvalidateChecks();
        if (sender == Partner)
        {
            LoadAdvances([]);
            if (terms != null)
            {
                terms = catalog.TermsFor(SelectedPartner?.Id);
                UpdatePaymentText();
            }
        }
    }

    private void ChangeDates(object? sender, TextChangedEventArgs e)
    {
        if (!filling)
            InvalidateChecks();
    }

    private void ChangeAdvances(object? sender, SelectionChangedEventArgs e)
    {
        if (filling)
            return;
        InvalidateChecks();
        UpdatePaymentText();
    }

    private void ChangePaymentText(object? sender, TextChangedEventArgs e)
    {
        // A user edit detaches the text from the terms, so later updates no longer overwrite it.
        if (!filling && !fillingPaymentText)
            terms = null;
    }

    private void ApplySender(object? sender, RoutedEventArgs e) => UpdateForm(() =>
    {
        // A missing profile for the date throws, and UpdateForm turns that into the status
        // message.
        var profile = catalog!.ProfileOn(RequiredDate(DocumentDate.Text, "Dokumentdatum")) ??
            throw new DomainValidationException("Für dieses Datum fehlen Unternehmensstammdaten.");
        SenderInput.Text = profile.Sender;
        // With terms active, the text is rendered from them rather than copied from the profile.
        if (terms == null) PaymentText.Text = profile.Payment;
        else UpdatePaymentText();
        InvalidateChecks();
    });

    private void ApplyTerms(object? sender, RoutedEventArgs e) => UpdateForm(() =>
    {
        var partner = SelectedPartner ?? throw new DomainValidationException("Bitte einen Kunden auswählen.");
        var selected = catalog!.TermsFor(partner.Id);
        // The due date is derived from the document date and the partner's terms before the
        // payment text is rendered from them.
        DueDate.Text = Day(PaymentTermRules.DueOn(RequiredDate(DocumentDate.Text, "Dokumentdatum"),
            selected));
        terms = selected;
        UpdatePaymentText();
    });

    private void UpdatePaymentText()
    {
        // Returns without change when there are no terms or partner, when the controls are not
        // built yet, or when either date does not parse.
        if (terms == null || SelectedPartner == null || AdvancePane == null ||
            !MainWindow.TryReadDate(DueDate.Text, out var due) ||
            !MainWindow.TryReadDate(DocumentDate.Text, out var date))
            return;
        var profile = catalog?.ProfileOn(date);
        // The amount still due is the line gross minus the selected advances, for example 1190 −
        // 500 = 690.
        var gross = lines.Sum(line => line.Value.Gross) -
            SelectedAdvances().Sum(document => document.Gross);
        // Keeps ChangePaymentText from treating this assignment as a user edit and clearing the
        // terms.
        fillingPaymentText = true;
        try
        {
            // An empty template falls back to the profile's plain payment text.
            PaymentText.Text = terms.Template.Length == 0
                ? profile?.Payment
                : PaymentTermRules.Render(terms, "", gross, due, profile?.Iban ?? "",
                    SelectedPartner.Profile.Name, profile?.LegalName ?? "");
        }
        finally
        {
            fillingPaymentText = false;
        }
    }

    private async void AddLine(object? sender, RoutedEventArgs e) => await OpenLineAsync(-1);

    private async void EditLine(object? sender, RoutedEventArgs e)
    {
        if (Lines.SelectedIndex >= 0)
            await OpenLineAsync(Lines.SelectedIndex);
    }

    private async Task OpenLineAsync(int index)
    {
        var catalog = this.catalog;
        if (catalog == null)
            return;
        // An index of −1 means a new line. The non-deductible input tax flag comes from the
        // current assurance, and a null result means the dialog was cancelled.
        var selected = await new BusinessLineWindow(catalog, DocumentKind,
            assurance?.NonDeductibleInputTax == true, index < 0 ? null : lines[index].Value,
            false).ShowDialog<SalesLine?>(this);
        if (selected == null)
            return;
        if (index < 0)
        {
            index = lines.Count;
            lines.Add(LineRow(selected));
        }
        else
        {
            lines[index] = LineRow(selected);
        }

        // Selects the added or replaced row.
        Lines.SelectedIndex = index;
        UpdateTotals();
        InvalidateChecks();
    }

    private void RemoveLine(object? sender, RoutedEventArgs e)
    {
        if (Lines.SelectedIndex < 0)
            return;
        lines.RemoveAt(Lines.SelectedIndex);
        UpdateTotals();
        InvalidateChecks();
    }

    private void SelectLine(object? sender, SelectionChangedEventArgs e)
    {
        // Guards against the buttons not yet being assigned when the event fires.
        if (EditLineButton != null)
            EditLineButton.IsEnabled = RemoveLineButton.IsEnabled = Lines.SelectedItem != null;
    }

    private void UpdateTotals()
    {
        // The kind stays editable only for documents that are not follow-ups and have no lines.
        // Lines were built for one kind.
        Kind.IsEnabled = !fixedKind && lines.Count == 0;
        var net = lines.Sum(line => line.Value.Net);
        var tax = lines.Sum(line => line.Value.Tax);
        // For example, net 100 and tax 19 show as Brutto 119.00.
        Totals.Text = $"Netto {net:N2} EUR · Steuer {tax:N2} EUR · Brutto {net + tax:N2} EUR";
        UpdatePaymentText();
    }

    private void InvalidateChecks()
    {
        // Only the three check flags are reset; the other recorded values, such as the
        // non-deductible input tax flag, are kept.
        if (assurance != null)
            assurance = assurance with
            {
                RecipientChecked = false,
                AccountsChecked = false,
                OriginalChecked = false
            };
        UpdateAssuranceStatus();
    }

    private void UpdateAssuranceStatus()
    {
        if (ReviewStatus == null || AssuranceButton == null)
            return;
        AssuranceButton.IsVisible = IsFiscal(DocumentKind);
        // The status counts as captured once recipient and accounts are checked; the original
        // check is not part of this test.
        ReviewStatus.Text = assurance is { RecipientChecked: true, AccountsChecked: true }
            ? "Prüfstand erfasst. Die Vorprüfung prüft die Angaben gegen den gespeicherten Stand."
            : "Empfänger und Kontierung für die Ausstellung prüfen.";
    }

    private async void EditAssurance(object? sender, RoutedEventArgs e)
    {
        var catalog = this.catalog;
        if (catalog == null)
            return;
        try
        {
            var documentDate = RequiredDate(DocumentDate.Text, "Dokumentdatum");
            // Without a service end, the service date is used as the end.
            var serviceEnd = OptionalDate(ServiceUntil.Text, "Leistungsende") ??
                RequiredDate(ServiceDate.Text, "Leistungsdatum");
            var selected = await new InvoiceAssuranceWindow(catalog, DocumentKind, documentDate, serviceEnd,
                assurance).ShowDialog<InvoiceAssurance?>(this);
            // A cancelled dialog keeps the current assurance.
            if (selected != null)
                assurance = selected;
            UpdateAssuranceStatus();
            Status.IsVisible = false;
        }
        catch (Exception error) when (RenmeVik.Infrastructure.Persistence.LocalStorageErrors.IsExpected(error))
        {
            ShowError(error);
        }
    }

    private void RunPreflight(object? sender, RoutedEventArgs e) => UpdateForm(() =>
    {
        // BuildDocument throws on a missing partner or bad dates, and UpdateForm shows that as the
        // status.
        var findings = InvoicePreflight.Check(catalog!, BuildDocument());
        ReviewStatus.Text = findings.Count == 0
            ? "Vorprüfung bestanden. Zur Ausstellung den Entwurf speichern und ausdrücklich freigeben."
            : string.Join("\n\n", findings.Select(finding => $"{finding.Area} · {finding.Message}"));
    });

    /// <summary>
    /// Always builds a Draft. The number is kept only for incoming documents, the original only for
    /// incoming ones, and the assurance only for fiscal kinds. The arguments are positional, so
    /// their order must match the SalesDocument constructor.
    /// </summary>
    private SalesDocument BuildDocument() => new(id, DocumentKind, DocumentState.Draft,
        DocumentKind == SalesKind.Incoming ? Text(InvoiceNumber) : "",
        SelectedPartner?.Id ?? throw new DomainValidationException("Bitte einen aktiven Kunden oder Lieferanten auswählen."),
        SelectedPartner.Version,
        RequiredDate(DocumentDate.Text, "Dokumentdatum"),
        RequiredDate(DueDate.Text, "Fälligkeit"),
        RequiredDate(ServiceDate.Text, "Leistungsdatum"),
        Text(DescriptionInput), Text(SenderInput), Text(PaymentText), Text(ReviewNote),
        lines.Select(line => line.Value).ToArray(), sourceId, SelectedAdvances().Select(document => document.Id).ToArray(),
        DocumentKind == SalesKind.Incoming ? (OriginalDocument.SelectedItem as FormChoice<Guid?>)?.Value : null,
        null, null, "", null, "", OptionalDate(PostingDate.Text, "Buchungsdatum"),
        IsFiscal(DocumentKind) ? assurance : null, null, "", Text(OrderNumber),
        OptionalDate(ServiceUntil.Text, "Leistungsende"), terms, null,
        Text(DocumentTitle), Text(PublicNote), Text(AlternateRecipient));

    private async void Save(object? sender, RoutedEventArgs e)
    {
        if (service == null || catalog == null)
            return;
        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            // Re-renders the payment text first so the saved text matches the final lines and
            // advances.
            UpdatePaymentText();
            var document = BuildDocument();
            // Saving runs off the UI thread, and the id is returned to SaveAndCloseAsync.
            await Task.Run(() => service.SaveAsync(catalog, document.Id, "document", document));
            return (Guid?)document.Id;
        });
    }

    /// <summary>
    /// A hidden pane yields no advances, even if earlier selections remain in the list.
    /// </summary>
    private SalesDocument[] SelectedAdvances() => AdvancePane.IsVisible
        ? Advances.SelectedItems.Cast<FormChoice<SalesDocument>>().Select(choice => choice.Value).ToArray()
        : [];

    private void UpdateForm(Action change)
    {
        try
        {
            change();
            // On success, any earlier error message is hidden.
            Status.IsVisible = false;
        }
        catch (Exception error) when (RenmeVik.Infrastructure.Persistence.LocalStorageErrors.IsExpected(error))
        {
            ShowError(error);
        }
    }

    private void ShowError(Exception error)
    {
        Status.Text = RenmeVik.Infrastructure.Persistence.LocalStorageErrors.Describe(error);
        Status.IsVisible = true;
    }

    /// <summary>
    /// These four kinds get the assurance button and keep their assurance when built.
    /// </summary>
    internal static bool IsFiscal(SalesKind kind) => kind is SalesKind.Invoice or
        SalesKind.Advance or SalesKind.FinalInvoice or SalesKind.Incoming;

    private static FormChoice<SalesLine> LineRow(SalesLine line) => new(line,
        $"{line.Description} · {line.Quantity:0.######} {line.Unit} · {line.Gross:N2} EUR brutto");

    /// <summary>
    /// A null or default date gives null, which leaves the field empty.
    /// </summary>
    private static string? Day(DateOnly? date) => date == null || date.Value == default
        ? null
        : date.Value.ToString("dd.MM.yyyy", Program.German);

    /// <summary>
    /// Trims the text and turns a null text into an empty string.
    /// </summary>
    private static string Text(TextBox box) => box.Text?.Trim() ?? "";
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
