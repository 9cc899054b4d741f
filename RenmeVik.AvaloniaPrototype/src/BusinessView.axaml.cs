/*
 * Lists a company's sales and incoming documents with filters and a detail panel, and offers the
 * actions allowed for each document: create, edit, issue, follow-up, copy, cancel, tax steps, and
 * PDF or XML preview and export. SetWorkspace binds the control to a database and company and
 * builds the service. ActivateAsync loads a catalog snapshot off the UI thread, and ApplyFilter
 * turns that snapshot into rows, reselecting a remembered document id. Each button handler runs
 * its work through the host's run delegate. After a write, the handler reloads through
 * ActivateAsync or refreshWorkspace, filters to the affected document and reports a status text.
 * SetActions should come first, since the default delegates do nothing or throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Business;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;
public partial class BusinessView : UserControl
{
    /// <summary>
    /// catalog is the last loaded snapshot for the current company. It is null until ActivateAsync
    /// succeeds and is reset on every workspace change, so handlers and ApplyFilter quietly return
    /// while it is missing.
    /// </summary>
    private LocalLedgerDatabase? database; private CompanyInfo? company; private BusinessService? service; private BusinessCatalog? catalog;
    /// <summary>
    /// These defaults let the control run before SetActions. run and refreshWorkspace do nothing
    /// then, and readBookingDraft throws InvalidOperationException if the templates window asks for
    /// a booking draft.
    /// </summary>
    private Func<Func<Task>, Task> run = _ => Task.CompletedTask; private Func<Task> refreshWorkspace = () => Task.CompletedTask; private Func<CreateBookingCommand> readBookingDraft = () => throw new InvalidOperationException(); private Action<string> report = _ => { };
    /// <summary>
    /// The null-conditional on Rows covers filter events raised while InitializeComponent is still
    /// assigning the named controls.
    /// </summary>
    private SalesDocument? Selected => (Rows?.SelectedItem as BusinessDocumentRow)?.Document;

    public BusinessView()
    {
        InitializeComponent();
        // The first entry has a null value and means "all kinds"; the other labels come from
        // BusinessPdf.Kind.
        KindFilter.ItemsSource = Enum.GetValues<SalesKind>().Select(kind => new FormChoice<SalesKind?>(kind, BusinessPdf.Kind(kind)))
            .Prepend(new FormChoice<SalesKind?>(null, "Alle Arten")).ToArray();
        // As with the kind filter, index 0 carries null and applies no restriction, which
        // ClearFilters relies on.
        StateFilter.ItemsSource = new[] { new FormChoice<DocumentState?>(null, "Alle"), new(DocumentState.Draft, "Entwurf"), new(DocumentState.Issued, "Ausgestellt"), new(DocumentState.Cancelled, "Storniert") };
        // The selection changes raised here reach ApplyFilter, which returns at once because no
        // catalog is loaded yet.
        ClearFilters();
    }

    /// <summary>
    /// The host supplies the wrapper for every handler's work, the workspace-wide refresh, the
    /// booking-draft reader passed on to the templates window, and the status reporter.
    /// </summary>
    internal void SetActions(Func<Func<Task>, Task> run, Func<Task> refreshWorkspace, Func<CreateBookingCommand> readBookingDraft, Action<string> report)
    { this.run = run; this.refreshWorkspace = refreshWorkspace; this.readBookingDraft = readBookingDraft; this.report = report; }
    internal void SetWorkspace(LocalLedgerDatabase? selectedDatabase, CompanyInfo? selectedCompany)
    {
        // With the same database instance and the same company id, the loaded catalog and the
        // user's filters are kept. Two null companies also count as the same.
        if (ReferenceEquals(database, selectedDatabase) && company?.Id == selectedCompany?.Id) return;
        database = selectedDatabase; company = selectedCompany;
        // Without a database there is no service, so every handler that needs one returns early.
        service = database is null ? null : new(new SqliteBusinessStore(database, "MelteVio Avalonia"));
        // Dropping the old company's catalog and rows keeps its documents from showing or being
        // acted on until ActivateAsync loads the new company.
        catalog = null; Rows.ItemsSource = null; Count.Text = null; ClearFilters();
        NoCompany.IsVisible = company is null; WorkspacePane.IsVisible = company is not null;
    }
    private void ClearFilters() { From.Text = Until.Text = SearchInput.Text = null; KindFilter.SelectedIndex = StateFilter.SelectedIndex = 0; }
    internal async Task ActivateAsync()
    {
        // ActivateAsync does nothing until SetWorkspace has supplied both a service and a company.
        if (service is not { } current || company is not { } selected) return;
        // The id is captured before the reload so ApplyFilter can reselect the same document in
        // the new snapshot.
        var id = Selected?.Id;
        // Task.Run keeps the store load off the UI thread; the assignment and filtering continue
        // after the await.
        catalog = await Task.Run(() => current.LoadAsync(selected.Id));
        ApplyFilter(id);
    }
    private async void Reload(object? sender, RoutedEventArgs e) => await run(ActivateAsync);
    /// <summary>
    /// Typing and filter changes rebuild the rows but keep the current document selected while it
    /// still matches.
    /// </summary>
    private void Search(object? sender, TextChangedEventArgs e) => ApplyFilter(Selected?.Id);
    private void ChangeFilter(object? sender, SelectionChangedEventArgs e) => ApplyFilter(Selected?.Id);
    private void ApplyFilter(Guid? id)
    {
        // The Count check covers events that fire during InitializeComponent before that control
        // exists.
        if (catalog is not { } data || Count is null) return;
        // An empty From field means no lower bound, and an empty Until field means no upper bound.
        // Text that does not parse, parses to the default date, or gives a start after the end
        // clears the list and shows the format hint instead of a count.
        if (!TryFilterDate(From.Text, DateOnly.MinValue, out var from) || !TryFilterDate(Until.Text, DateOnly.MaxValue, out var until) || from > until)
        { Rows.ItemsSource = null; Count.Text = "Bitte einen gültigen Zeitraum im Format TT.MM.JJJJ eingeben."; return; }
        var kind = (KindFilter.SelectedItem as FormChoice<SalesKind?>)?.Value;
        var state = (StateFilter.SelectedItem as FormChoice<DocumentState?>)?.Value;
        // Partner names are looked up by id. An empty search string matches every row, because
        // Contains with an empty string is true.
        var search = SearchInput.Text?.Trim() ?? ""; var partners = data.Invoices.Partners.Partners.ToDictionary(item => item.Id, item => item.Profile.Name);
        // The kind, state and inclusive date range are checked first. Documents whose partner is
        // unknown show the label "Partner". The search is a case-insensitive substring match over
        // partner, number, title, description and order number, and results are sorted newest
        // first, then by number.
        var rows = data.Documents.Where(document => (kind is null || document.Kind == kind) && (state is null || document.State == state) && document.Date >= from && document.Date <= until)
            .Select(document => new BusinessDocumentRow(document, partners.GetValueOrDefault(document.PartnerId, "Partner")))
            .Where(row => $"{row.Partner} {row.Document.Number} {row.Document.Title} {row.Document.Description} {row.Document.CustomerOrderNumber}".Contains(search, StringComparison.CurrentCultureIgnoreCase))
            .OrderByDescending(row => row.Document.Date).ThenBy(row => row.Document.Number).ToArray();
        // The requested id is reselected if it survived the filter, otherwise the first row is.
        // Setting SelectedItem raises SelectDocument, which refreshes the detail panel and
        // buttons.
        Rows.ItemsSource = rows; Rows.SelectedItem = rows.FirstOrDefault(row => row.Document.Id == id) ?? rows.FirstOrDefault(); Count.Text = $"{rows.Length} Dokumente";
    }

    private void SelectDocument(object? sender, SelectionChangedEventArgs e)
    {
        // The panel is hidden first, so an empty selection or missing catalog leaves it hidden.
        if (Details is null) return; Details.IsVisible = false;
        if (Selected is not { } document || catalog is not { } data) return;
        Details.IsVisible = true;
        // The cast holds because Selected is non-null only when the selected item is a
        // BusinessDocumentRow.
        var row = (BusinessDocumentRow)Rows.SelectedItem!;
        var draft = document.State == DocumentState.Draft; var issued = document.State == DocumentState.Issued; var cancelled = document.State == DocumentState.Cancelled;
        Heading.Text = row.Heading; Summary.Text = row.Summary;
        // For a document linked to an invoice, the open-item projection as of today adds the
        // payment status and remaining amount to the summary.
        if (document.InvoiceId is { } invoiceId && data.Invoices.Invoices.FirstOrDefault(item => item.Id == invoiceId) is { } invoice)
        { var open = InvoiceRules.Project(invoice, data.Invoices.Events, DateOnly.FromDateTime(DateTime.Today)); Summary.Text += $"\n{open.Status} · Offen {open.Remaining:N2} EUR"; }
        // Only drafts can be edited or issued.
        EditButton.IsVisible = IssueButton.IsVisible = draft;
        // Follow-up documents are offered only for issued offers, orders and delivery notes, the
        // only sources the business store accepts for a follow-up.
        FollowUpButton.IsVisible = issued && document.Kind is SalesKind.Offer or SalesKind.Order or SalesKind.Delivery;
        // Only issued documents can be cancelled, and only cancelled ones can be copied. XML
        // export appears only when a non-empty e-invoice XML is stored.
        CancelButton.IsVisible = issued; CopyButton.IsVisible = cancelled; ExportXmlButton.IsVisible = document.EInvoiceXml is { Length: > 0 };
        CancelPdfButton.IsVisible = ExportCancelButton.IsVisible = cancelled;
        // SingleOrDefault throws if more than one settlement record names this document; a missing
        // record makes settlement null.
        var settlement = data.Latest<SqliteBusinessStore.TaxSettlement>("tax-settlement").SingleOrDefault(item => item.DocumentId == document.Id);
        // Recognising tax requires an issued document with positive tax and no settlement yet. Its
        // assurance must use the Received method with a deferred tax account, and its tax date
        // must fall after the effective posting date.
        RecognizeTaxButton.IsVisible = issued && settlement is null && document.Tax > 0 && document.Assurance is { Method: TaxationMethod.Received, DeferredTaxAccount: not null } facts && facts.TaxDate > document.EffectivePostingDate;
        // Resolving is offered only when an existing settlement is flagged for review.
        ResolveTaxButton.IsVisible = issued && settlement?.NeedsReview == true;
        // These look up the source document and the archived original file; either may be absent
        // and is then left out of the text.
        var original = data.Documents.FirstOrDefault(item => item.Id == document.SourceId);
        var originalFile = data.Invoices.Documents.FirstOrDefault(item => item.Id == document.OriginalDocumentId);
        // Null and whitespace-only parts are dropped before joining, so empty fields leave no
        // blank lines. Quantities show up to six decimals without trailing zeros.
        DetailsText.Text = string.Join("\n", new[] { document.Title, document.Description, $"Leistung {document.ServiceLabel} · Fälligkeit {document.DueDate:dd.MM.yyyy}",
            document.CustomerOrderNumber.Length == 0 ? null : $"Kundenbestellnummer {document.CustomerOrderNumber}",
            document.Sender, document.Recipient,
            document.PaymentText, original is null ? null : $"Ursprung {original.KindLabel} {original.Number}", originalFile is null ? null : $"Originalbeleg {originalFile.FileName}",
            document.ReviewNote, document.CancellationReason, document.TechnicalReport,
            string.Join("\n", document.Lines.Select(line => $"{line.Quantity:0.######} {line.Unit} · {line.Description} · {line.Gross:N2} EUR")) }.Where(value => !string.IsNullOrWhiteSpace(value)));
        DetailsScroll.Offset = new(0, 0);
    }

    /// <summary>
    /// A null draft makes the editor start a new document.
    /// </summary>
    private async void CreateDocument(object? sender, RoutedEventArgs e) => await run(() => EditDocumentAsync(null));
    /// <summary>
    /// The draft state is checked again inside run, because the selection may have changed after
    /// the button was shown.
    /// </summary>
    private async void Edit(object? sender, RoutedEventArgs e) => await run(async () => { if (Selected is { State: DocumentState.Draft } document) await EditDocumentAsync(document); });
    private async Task EditDocumentAsync(SalesDocument? draft, string? originalHint = null)
    {
        if (service is not { } current || catalog is not { } data || TopLevel.GetTopLevel(this) is not Window owner) return;
        // The editor returns the saved document's id, or null when closed without saving.
        var editor = new BusinessDocumentWindow(current, data, draft, originalHint); var id = await editor.ShowDialog<Guid?>(owner); if (id is null) return;
        // Filters are cleared after the reload so the saved document is sure to be listed and
        // selected, even if it falls outside the previous filter.
        await ActivateAsync(); ClearFilters(); ApplyFilter(id); report("Faktura-Entwurf gespeichert.");
    }

    internal async Task OpenIncomingAsync(RenmeVik.Application.EInvoices.EInvoiceDetail detail)
    {
        // Reloading first lets the duplicate check below see documents saved since the last load.
        await ActivateAsync(); if (catalog is not { } data) return;
        // If the archived e-invoice already has a non-cancelled document, that document is opened
        // instead of creating a second one.
        if (await OpenExistingReceiptAsync(data, detail.Info.DocumentId)) return;
        // The draft values come from the assessment of the last history entry.
        var source = EInvoiceDraftReader.Read(detail.History.Last().Assessment);
        // Active suppliers match by VAT id when the invoice has one, otherwise by name ignoring
        // case. Take(2) is enough to tell a unique match from an ambiguous one.
        var supplier = data.Invoices.Partners.Partners.Where(row => row.IsActive && row.Role == PartnerRole.Supplier && (source.Supplier.VatId is not null ? row.Profile.VatId == source.Supplier.VatId : row.Profile.Name.Equals(source.Supplier.Name, StringComparison.CurrentCultureIgnoreCase))).Take(2).ToArray();
        // With zero or several matches the draft gets no partner, which means Guid.Empty and
        // version 0.
        var partner = supplier.Length == 1 ? supplier[0] : null;
        // The sender block joins the supplier's address parts and VAT line, skipping blank ones.
        var sender = string.Join("\n", new[] { source.Supplier.Name, source.Supplier.Street, $"{source.Supplier.PostalCode} {source.Supplier.City}".Trim(), source.Supplier.Country, VatIdentity.Line(source.Supplier.VatId) }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // A missing service date becomes default. The e-invoice's document id is passed in so
        // later imports of the same file find this draft.
        var document = new SalesDocument(Guid.NewGuid(), SalesKind.Incoming, DocumentState.Draft, source.Number, partner?.Id ?? Guid.Empty, partner?.Version ?? 0, source.Date, source.DueDate, source.ServiceDate ?? default, "Übernahme E-Rechnung " + source.Number, sender, "", "", source.Lines, null, null, detail.Info.DocumentId, null, null, "", null, "", null, null, null, "", source.CustomerOrderNumber, source.ServiceUntil, null, null, "", "", "");
        await EditDocumentAsync(document, source.Notes);
    }

    internal async Task OpenReceiptAsync(Guid id, RenmeVik.Application.Documents.RecognizedReceipt? recognized, RenmeVik.Application.Bookings.OcrBookingDraft fields)
    {
        await ActivateAsync(); if (catalog is not { } data) return;
        if (await OpenExistingReceiptAsync(data, id)) return;
        // The receipt must be an archived file of the loaded company; otherwise a validation
        // exception stops the import.
        var file = data.Invoices.Documents.SingleOrDefault(row => row.Id == id) ?? throw new RenmeVik.Domain.DomainValidationException("Archiviertes Original desselben Mandanten wählen.");
        // OCR results are used only if they belong to this company, this file id and the same
        // SHA-256 hash.
        if (recognized is not null && (recognized.CompanyId != data.CompanyId || recognized.DocumentId != id || recognized.Sha256 != file.Sha256)) throw new RenmeVik.Domain.DomainValidationException("Die Texterkennung gehört zu einem anderen Original.");
        var reading = recognized?.Reading; var supplierName = reading?.Value("supplier")?.Trim();
        // Receipts match suppliers by name only, and a blank recognised name matches none.
        var supplier = data.Invoices.Partners.Partners.Where(row => row.IsActive && row.Role == PartnerRole.Supplier && !string.IsNullOrWhiteSpace(supplierName) && row.Profile.Name.Equals(supplierName, StringComparison.CurrentCultureIgnoreCase)).Take(2).ToArray();
        var partner = supplier.Length == 1 ? supplier[0] : null;
        // ReadDate returns default for unreadable text, and default here becomes a null service
        // end.
        var serviceDate = ReadDate(reading?.Value("until"));
        var document = new SalesDocument(Guid.NewGuid(), SalesKind.Incoming, DocumentState.Draft, fields.Number?.Trim() ?? "", partner?.Id ?? Guid.Empty, partner?.Version ?? 0, ReadDate(fields.Date), ReadDate(reading?.Value("due")), ReadDate(reading?.Value("from")), "Belegerfassung " + file.FileName, supplierName ?? "", "", "", [], null, null, id, null, null, "", null, "", null, null, null, "", reading?.Value("order") ?? "", serviceDate == default ? null : serviceDate, null, null, "", "", "");
        // Without OCR, the hint shows the proposed amount or "offen". With OCR, it shows the
        // recognised net, tax, gross and totals status.
        var amountSummary = reading is null ? "Betragsvorschlag " + (fields.Amount ?? "offen") : $"Netto {reading.Value("net")} · Steuer {reading.Value("tax")} · Brutto {reading.Value("gross")}\n{reading.TotalsStatus}";
        await EditDocumentAsync(document, $"{file.FileName} · SHA-256 {file.Sha256}\n{amountSummary}\nLieferant, Termine, Beträge und Positionen am Original prüfen. Für denselben Beleg nur einen Buchungsweg verwenden.");
    }

    private async Task<bool> OpenExistingReceiptAsync(BusinessCatalog data, Guid id)
    {
        // The last non-cancelled document in catalog order that references this archived file
        // wins. With none, the caller goes on to create a draft.
        if (data.Documents.LastOrDefault(document => document.OriginalDocumentId == id && document.State != DocumentState.Cancelled) is not { } document) return false;
        // An existing draft opens in the editor, while an already issued document is only selected
        // and reported. Either way the caller must not create another.
        ClearFilters(); ApplyFilter(document.Id); if (document.State == DocumentState.Draft) await EditDocumentAsync(document); else report("Die Rechnung ist bereits erfasst.");
        return true;
    }

    private async void RecognizeTax(object? sender, RoutedEventArgs args) => await run(async () =>
    {
        // The selected document must carry assurance facts, since the confirmation shows its tax
        // date and evidence.
        if (service is not { } current || catalog is not { } data || Selected is not { Assurance: { } facts } document || TopLevel.GetTopLevel(this) is not Window owner) return;
        if (!await new ConfirmActionWindow("Umsatzsteuer fällig buchen", $"{document.Number} · Steuerdatum {facts.TaxDate:dd.MM.yyyy}\n{facts.TaxEvidence}\nGeprüfte Umbuchung festschreiben?", "Umbuchung speichern").ShowDialog<bool>(owner)) return;
        // The service call runs off the UI thread. A full workspace refresh follows, because the
        // change is not limited to this view.
        await Task.Run(() => current.RecognizeTaxAsync(data, document.Id)); await refreshWorkspace(); report("Steuerumbuchung gespeichert.");
    });

    private async void ResolveTax(object? sender, RoutedEventArgs args) => await run(async () =>
    {
        if (service is not { } current || catalog is not { } data || Selected is not { } document || TopLevel.GetTopLevel(this) is not Window owner) return;
        // The decision window saves through the service itself; true means a decision was stored.
        if (!await new BusinessTaxDecisionWindow(current, data, document).ShowDialog<bool>(owner)) return;
        await refreshWorkspace(); report("Steuerentscheidung gespeichert.");
    });

    private async void EditCompany(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (service is not { } current || catalog is not { } data || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
        // The company's name is passed to the profile window along with the service and catalog.
        if (!await new CompanyProfileWindow(current, data, selected.Name).ShowDialog<bool>(owner)) return;
        await ActivateAsync(); report("Unternehmensstammdaten gespeichert.");
    });
    private async void EditSettings(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (service is not { } current || catalog is not { } data || TopLevel.GetTopLevel(this) is not Window owner) return;
        // Reloading after a saved setting makes later drafts use the new values.
        if (!await new BusinessSettingsWindow(current, data).ShowDialog<bool>(owner)) return;
        await ActivateAsync(); report("Faktura-Einstellung gespeichert.");
    });
    private async void EditTemplates(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (service is not { } current || catalog is not { } data || TopLevel.GetTopLevel(this) is not Window owner) return;
        // The window stays open until closed, and its Changed flag decides whether the workspace
        // is refreshed.
        var manager = new BusinessTemplatesWindow(current, data, readBookingDraft); await manager.ShowDialog(owner);
        if (manager.Changed) { await refreshWorkspace(); report("Artikel und Vorlagen aktualisiert."); }
    });

    private async void Issue(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (service is not { } current || catalog is not { } data || Selected is not { State: DocumentState.Draft } draft || TopLevel.GetTopLevel(this) is not Window owner) return;
        // The preflight runs on the draft and loaded catalog before the confirmation dialog is
        // shown.
        InvoicePreflight.Require(data, draft);
        // Fiscal kinds create a booking and open item; other kinds only receive a number and a
        // final PDF.
        var message = BusinessDocumentWindow.IsFiscal(draft.Kind)
            ? "Die Ausstellung speichert Dokument, Buchung und offenen Posten nach den geprüften Angaben."
            : "Die Ausstellung vergibt die Dokumentnummer und speichert die endgültige PDF-Fassung.";
        if (!await new ConfirmActionWindow("Dokument ausstellen", $"{draft.KindLabel} · {draft.Date:dd.MM.yyyy} · {draft.Gross:N2} EUR\n\n{message}\n\nInhalt, Empfänger und Kontierung geprüft?",
            "Geprüft ausstellen").ShowDialog<bool>(owner)) return;
        var result = await Task.Run(() => current.IssueAsync(data, draft.Id, true));
        // The issued result's id is selected with cleared filters, so the newly numbered document
        // is visible.
        await refreshWorkspace(); ClearFilters(); ApplyFilter(result.Id); report(result.KindLabel + " " + result.Number + " ausgestellt.");
    });

    private async void FollowUp(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (Selected is not { State: DocumentState.Issued } original || TopLevel.GetTopLevel(this) is not Window owner) return;
        // The dialog returns the chosen follow-up kind, or null when cancelled.
        if (await new BusinessFollowUpWindow(original).ShowDialog<SalesKind?>(owner) is not { } kind) return;
        // The follow-up draft records the issued document as its source.
        await EditDocumentAsync(NewFrom(original, kind, original.Id));
    });
    /// <summary>
    /// A copy keeps the cancelled document's kind and its source id, so it points at the same
    /// predecessor as the cancelled one did.
    /// </summary>
    private async void CopyCancelled(object? sender, RoutedEventArgs e) => await run(async () => { if (Selected is { State: DocumentState.Cancelled } original) await EditDocumentAsync(NewFrom(original, original.Kind, original.SourceId)); });
    private SalesDocument NewFrom(SalesDocument original, SalesKind kind, Guid? source)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Incoming kinds keep the number, dates, original file and sender. Other kinds get an
        // empty number, today's date, a due date fourteen days later, and the company sender valid
        // today, falling back to the original's. Advances survive only for final invoices, and all
        // issuance results such as invoice, journal, PDF, XML and QR are cleared.
        return original with { Id = Guid.NewGuid(), Kind = kind, State = DocumentState.Draft, Number = kind == SalesKind.Incoming ? original.Number : "",
            Date = kind == SalesKind.Incoming ? original.Date : today,
            DueDate = kind == SalesKind.Incoming ? original.DueDate : today.AddDays(14), PostingDate = null, SourceId = source,
            OriginalDocumentId = kind == SalesKind.Incoming ? original.OriginalDocumentId : null,
            Advances = kind == SalesKind.FinalInvoice ? original.Advances : null,
            InvoiceId = null, JournalId = null, Assurance = null, Pdf = null, EInvoiceXml = null, PaymentQr = null, TechnicalReport = "",
            Recipient = "", ReviewNote = "", CancellationReason = "", Terms = null,
            AlternateRecipient = DocumentConvenienceRules.SupportsAlternateRecipient(kind) ? original.AlternateRecipient : "",
            Sender = kind == SalesKind.Incoming ? original.Sender : catalog?.ProfileOn(today)?.Sender ?? original.Sender };
    }
    private async void CancelDocument(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        // Only issued documents can be cancelled; the cancel window stores the cancellation record
        // itself.
        if (service is not { } current || catalog is not { } data || Selected is not { State: DocumentState.Issued } document || TopLevel.GetTopLevel(this) is not Window owner) return;
        if (!await new BusinessCancelWindow(current, data, document).ShowDialog<bool>(owner)) return;
        // The cancelled document is reselected with cleared filters so its new state and buttons
        // show at once.
        await refreshWorkspace(); ClearFilters(); ApplyFilter(document.Id); report("Stornonachweis für " + document.Number + " gespeichert.");
    });
    private async void PreviewPdf(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (Selected is not { } document || TopLevel.GetTopLevel(this) is not Window owner) return;
        // A stored PDF is shown as is, while a draft is rendered on the fly.
        var bytes = await ReadPdfAsync(document);
        await new DocumentPreviewWindow(DocumentConvenienceRules.PdfFileName(document, document.State == DocumentState.Draft), "application/pdf", bytes).ShowDialog(owner);
    });
    private async void ExportPdf(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (Selected is not { } document || TopLevel.GetTopLevel(this) is not Window owner) return;
        // Passing the read as a delegate defers building the PDF until a target path has been
        // chosen.
        await ExportAsync(owner, DocumentConvenienceRules.PdfFileName(document, document.State == DocumentState.Draft), () => ReadPdfAsync(document));
    });
    private async void ExportXml(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (Selected is not { EInvoiceXml: { Length: > 0 } xml } document || TopLevel.GetTopLevel(this) is not Window owner) return;
        // The XML name is the non-draft PDF name with its extension replaced by xml.
        await ExportAsync(owner, Path.ChangeExtension(DocumentConvenienceRules.PdfFileName(document, false), "xml"), () => Task.FromResult(xml));
    });
    private async void ShowCancellation(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (Selected is not { State: DocumentState.Cancelled } document || TopLevel.GetTopLevel(this) is not Window owner) return;
        // ReadCancellation throws when no cancellation record exists for the document.
        var cancellation = ReadCancellation(document.Id);
        await new DocumentPreviewWindow(CancellationName(document), "application/pdf", cancellation.Pdf).ShowDialog(owner);
    });
    private async void ExportCancellation(object? sender, RoutedEventArgs e) => await run(async () =>
    {
        if (Selected is not { State: DocumentState.Cancelled } document || TopLevel.GetTopLevel(this) is not Window owner) return;
        await ExportAsync(owner, CancellationName(document), () => Task.FromResult(ReadCancellation(document.Id).Pdf));
    });
    private async Task<byte[]> ReadPdfAsync(SalesDocument document)
    {
        // Any stored PDF wins. Otherwise only drafts can be rendered, and an issued document
        // without a PDF raises a validation error.
        if (document.Pdf?.Length > 0) return document.Pdf;
        if (catalog is not { } data || document.State != DocumentState.Draft) throw new RenmeVik.Domain.DomainValidationException("Für dieses Dokument ist keine PDF-Fassung gespeichert.");
        // Validation runs first. Single throws unless exactly one partner has the document's
        // partner id.
        return await Task.Run(() => { BusinessRules.ValidateDocument(document); var partner = data.Invoices.Partners.Partners.Single(row => row.Id == document.PartnerId).Profile;
            var partnerLines = string.Join("\n", new[] { partner.Name, partner.Contact, partner.Street, $"{partner.PostalCode} {partner.City}".Trim(), partner.Country, VatIdentity.Line(partner.VatId) }.Where(value => !string.IsNullOrWhiteSpace(value))); var advances = data.Documents.Where(row => document.Advances?.Contains(row.Id) == true).ToArray();
            // A non-empty alternate recipient replaces the partner's address. The advances are the
            // catalog documents whose ids the document lists.
            return BusinessPdf.RenderDocument(document with { Recipient = document.AlternateRecipient.Length > 0 ? document.AlternateRecipient : partnerLines }, advances); });
    }
    private async Task ExportAsync(Window owner, string fileName, Func<Task<byte[]>> read)
    {
        var path = await LocalExportPicker.PickAsync(owner.StorageProvider, "Dokument als unverschlüsselte Datei speichern", fileName);
        // A cancelled picker returns null, so nothing is read or written.
        if (path is null) return; var bytes = await read();
        await Task.Run(() => new RenmeVik.Infrastructure.Documents.LocalDocumentFiles().ExportAsync(path, bytes, CancellationToken.None)); report("Dokument exportiert.");
    }

    /// <summary>
    /// The first matching entry of the latest cancellation records is used.
    /// </summary>
    private SqliteBusinessStore.BusinessCancellation ReadCancellation(Guid id) => catalog?.Latest<SqliteBusinessStore.BusinessCancellation>("cancellation").FirstOrDefault(row => row.DocumentId == id)
        ?? throw new RenmeVik.Domain.DomainValidationException("Für dieses Dokument ist kein Stornonachweis gespeichert.");
    private static string CancellationName(SalesDocument document) => "Storno-" + DocumentConvenienceRules.PdfFileName(document, false);
    /// <summary>
    /// The view's date format is tried first, then ISO yyyy-MM-dd. If both fail, default is
    /// returned, which callers treat as no date.
    /// </summary>
    internal static DateOnly ReadDate(string? value) => MainWindow.TryReadDate(value, out var date) || System.DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date) ? date : default;
    /// <summary>
    /// Blank text yields the fallback and true. Other text must parse to a non-default date,
    /// otherwise the filter rejects it.
    /// </summary>
    private static bool TryFilterDate(string? text, DateOnly fallback, out DateOnly date) { date = fallback; return string.IsNullOrWhiteSpace(text) || (MainWindow.TryReadDate(text, out date) && date != default); }
}
