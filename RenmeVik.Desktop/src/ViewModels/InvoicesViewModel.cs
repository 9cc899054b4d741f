/*
 * Drives the invoice and open-item screen: it loads a company's invoice catalog through
 * InvoiceService on a background task and fills the choice lists for registering an invoice and
 * for allocating payments, discounts or credit offsets. Each invoice is projected with
 * InvoiceRules against the event list at the AsOf date, then searched, filtered and sorted into
 * Items. Two dirty flags track the invoice draft and the allocation form separately, and the
 * shared filling flag suppresses that tracking while the code itself changes properties. Each
 * write sends the loaded catalog revision to the service and then reloads, reselecting the
 * affected invoice.
 */
namespace RenmeVik.Desktop.ViewModels;

using System.Collections.ObjectModel;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Partners;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Invoices;

public sealed class InvoicesViewModel : ObservableObject
{
    private readonly InvoiceService service;
    private readonly Desktop.Services.IUserInteraction interaction;
    /// <summary>
    /// Host-supplied runner. Command bodies that validate or write are passed to it together with a
    /// success message, so status and error reporting are handled outside this class.
    /// </summary>
    private readonly Func<Func<Task>, string, Task> run;
    /// <summary>
    /// Extra host condition ANDed into Enabled, so the host can disable every command at once.
    /// </summary>
    private readonly Func<bool> ready;
    private CompanyInfo? company;
    /// <summary>
    /// Catalog currently on screen. It starts as the empty catalog with revision 0 and is replaced
    /// only by a completed LoadAsync for the current company; its Revision is sent with every
    /// write.
    /// </summary>
    private InvoiceCatalog data = Empty();
    /// <summary>
    /// While true, the Changed override marks nothing dirty, clears no results and refreshes no
    /// commands, and selection and filter setters skip their discard prompts. Nested helpers save
    /// and restore the previous value instead of resetting it to false.
    /// </summary>
    private bool filling;
    private string info = "", summary = "", renderedDate = "";
    private string search = "";
    private string filter = "Alle";
    private string asOf = Today();
    private InvoiceKind kind = InvoiceKind.Outgoing;
    private InvoiceNature nature = InvoiceNature.Invoice;
    private InvoicePartnerChoice? partner;
    private InvoiceJournalChoice? invoiceJournal;
    private string number = "";
    private string invoiceDate = Today(), dueDate = Today();
    private string serviceDescription = "", review = "";
    private InvoiceDocumentChoice? document;
    private InvoiceChoice? original;
    private string lineDescription = "", net = "", tax = "", rate = "", taxNote = "";
    private TaxCategory? category;
    private InvoiceLine? selectedLine;
    private OpenItemRow? selectedInvoice;
    private InvoiceHistoryRow? selectedHistory;
    /// <summary>
    /// Chosen action for the allocation form; Payment is the default that ResetAllocation restores.
    /// </summary>
    private InvoiceAction allocationAction = InvoiceAction.Payment;
    private string allocationAmount = "", allocationNote = "";
    private string operationDate = Today();
    private InvoiceJournalChoice? allocationJournal;
    private AccountChoice? cashAccount;
    private InvoiceChoice? credit;
    /// <summary>
    /// Only sent to the service for a Discount allocation; for other actions the request carries
    /// false.
    /// </summary>
    private bool taxReviewed;
    /// <summary>
    /// Set by edits to any draft field or to Lines. Only ResetInvoice clears it, and while it is
    /// set Allocate, Undo and Void stay disabled.
    /// </summary>
    private bool invoiceDirty;
    /// <summary>
    /// Set by edits to the allocation form and cleared only by ResetAllocation. While set, it
    /// blocks Register and makes filter and selection changes ask before discarding.
    /// </summary>
    private bool allocationDirty;
    private int selectedSection;
    public InvoiceDocumentViewModel? DocumentOutput { get; private set; }

    /// <summary>
    /// Brings a newly attached document panel up to the current company and selected invoice. From
    /// then on its HasChanges feeds this view model's HasChanges, raised through base.Changed so
    /// the override's dirty tracking and command refresh are bypassed.
    /// </summary>
    public void ConfigureDocumentOutput(InvoiceDocumentViewModel output)
    {
        DocumentOutput = output;
        output.SetCompany(company);
        output.SetInvoice(SelectedInvoice?.Item.Invoice);
        output.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(InvoiceDocumentViewModel.HasChanges)) base.Changed(nameof(HasChanges)); };
        base.Changed(nameof(DocumentOutput));
    }

    public ReportExportViewModel? Export { get; set; }
    /// <summary>
    /// Exports exactly the rows currently in Items, in display order, and puts the active filter
    /// and search text in the header line. It throws until ApplyView has set RenderedDate; changing
    /// AsOf, Search or Filter clears that date again.
    /// </summary>
    public RenmeVik.Application.Reports.ExportTable CreateExport()
    {
        if (RenderedDate.Length == 0) throw new InvalidOperationException("OP-Liste zuerst anzeigen.");
        return new("Rechnungen und offene Posten", CompanyName, RenderedDate + $"; Filter: {Filter}; Suche: {Search}. Beträge entsprechen dem angezeigten Erfassungsstand, keine historische Hauptbuchrekonstruktion.",
            ["Rechnungs-ID", "Nummer", "Partner", "Richtung", "Art", "Belegdatum", "Buchungsdatum", "Fälligkeit", "Brutto EUR", "Rest EUR", "Status"],
            Items.Select(x => (IReadOnlyList<object>)[x.Id.ToString(), x.Number, x.Partner, x.Kind, x.Nature, x.InvoiceDate, x.BookingDate, x.DueDate, x.Gross, x.Remaining, x.Status]).ToArray());
    }
    public ObservableCollection<OpenItemRow> Items { get; } = [];
    public ObservableCollection<InvoicePartnerChoice> Partners { get; } = [];
    public ObservableCollection<InvoiceJournalChoice> RegistrationJournals { get; } = [];
    public ObservableCollection<InvoiceJournalChoice> AllocationJournals { get; } = [];
    public ObservableCollection<InvoiceDocumentChoice> Documents { get; } = [];
    public ObservableCollection<InvoiceChoice> Originals { get; } = [];
    public ObservableCollection<InvoiceChoice> Credits { get; } = [];
    public ObservableCollection<AccountChoice> CashAccounts { get; } = [];
    public ObservableCollection<InvoiceLine> Lines { get; } = [];
    public ObservableCollection<InvoiceHistoryRow> History { get; } = [];
    public IReadOnlyList<InvoiceKindChoice> Kinds { get; } = [new(InvoiceKind.Outgoing, "Ausgangsrechnung / Kunde"), new(InvoiceKind.Incoming, "Eingangsrechnung / Lieferant")];
    public IReadOnlyList<InvoiceNatureChoice> Natures { get; } =
    [
        new(InvoiceNature.Invoice, "Rechnung"),
        new(InvoiceNature.Credit, "Rechnungskorrektur (kaufmännische Gutschrift)")
    ];
    public IReadOnlyList<InvoiceActionChoice> Actions { get; } = [new(InvoiceAction.Payment,"Zahlung / Erstattung"), new(InvoiceAction.Discount,"Bereits gebuchtes Skonto"), new(InvoiceAction.CreditOffset,"Rechnungskorrektur verrechnen")];
    public IReadOnlyList<CategoryChoice> Categories { get; } = [new(TaxCategory.OutputVat,"Umsatzsteuer"),new(TaxCategory.InputVat,"Vorsteuer"),new(TaxCategory.Exempt,"Steuerfrei"),new(TaxCategory.OutsideScope,"Nicht steuerbar")];
    /// <summary>
    /// ApplyView special-cases "Alle" (everything) and "Offen" (not voided with a positive
    /// remainder); every other entry must equal an OpenItemRow.Status text exactly to match.
    /// </summary>
    public IReadOnlyList<string> Filters { get; } = ["Alle", "Offen", "Überfällig", "Ausgeglichen", "Erfassung aufgehoben"];
    public InvoicesViewModel(InvoiceService service, Desktop.Services.IUserInteraction interaction, Func<Func<Task>, string, Task> run, Func<bool> ready)
    {
        this.service = service; this.interaction = interaction; this.run = run; this.ready = ready;
        // Asks before throwing away draft, allocation and document-panel input, then refetches the
        // whole catalog.
        LoadCommand = new(() => { if (!ConfirmDiscard()) return Task.CompletedTask; DocumentOutput?.DiscardInputs(); return run(LoadAsync, "Rechnungen und offene Posten geladen."); }, Enabled);
        // Rebuilds the list from the already loaded catalog without refetching, so changes made
        // elsewhere appear only after Load.
        ShowCommand = new(() => { if (allocationDirty && !interaction.Confirm("Ungespeicherte OP-Zuordnung vor erneutem Anzeigen verwerfen?")) return Task.CompletedTask; ResetAllocation(); return run(() => { ApplyView(); return Task.CompletedTask; }, "OP-Liste angezeigt."); }, Enabled);
        NewCommand = new(() => { if (!invoiceDirty || interaction.Confirm("Ungespeicherten Rechnungsentwurf verwerfen?")) ResetInvoice(); return Task.CompletedTask; }, Enabled);
        // Parses the pending line input inside run, so a bad amount, a rate outside 0–100 or a
        // missing tax category is raised as DomainValidationException and nothing is added. The
        // rate is stored in basis points by Percent.
        AddLineCommand = new(() => run(() => { Lines.Add(new(LineDescription, Money(Net), Money(Tax), Category ?? throw new RenmeVik.Domain.DomainValidationException("Steuerart wählen."), Percent(Rate), TaxNote)); ClearLine(); invoiceDirty = true; Changed(nameof(DraftTotals)); return Task.CompletedTask; }, "Position zum ungespeicherten Rechnungsentwurf hinzugefügt."), Enabled);
        RemoveLineCommand = new(() => { _ = Lines.Remove(SelectedLine!); SelectedLine = null; invoiceDirty = true; Changed(nameof(DraftTotals)); return Task.CompletedTask; }, () => Enabled() && SelectedLine is not null);
        ClearLineCommand = new(() => { ClearLine(); return Task.CompletedTask; }, () => Enabled() && HasLineInput);
        // Pending line input blocks registration, so a line that was typed but never added cannot
        // be silently dropped. A blank number or review note also keeps the command disabled.
        RegisterCommand = new(RegisterAsync, () => Enabled() && !allocationDirty && Lines.Count > 0 && !HasLineInput && Partner is not null && InvoiceJournal is not null && Number.Trim().Length > 0 && ReviewNote.Trim().Length > 0);
        // SelectedCurrent is the projection including all events, not the AsOf projection shown in
        // the row, so a row that looks open at an earlier AsOf date still cannot be allocated once
        // it is settled or voided.
        AllocateCommand = new(AllocateAsync, () => Enabled() && !invoiceDirty && SelectedCurrent is { Voided: false, Remaining: > 0 } && AllocationAmount.Trim().Length > 0 && AllocationNote.Trim().Length > 0);
        ClearAllocationCommand = new(() => { ResetAllocation(); return Task.CompletedTask; }, () => Enabled() && allocationDirty);
        // Only history rows that InvoiceRules.Active reported as active can be undone, and the
        // allocation note field doubles as the required reason.
        UndoCommand = new(UndoAsync, () => Enabled() && !invoiceDirty && SelectedHistory is { Active: true } && AllocationNote.Trim().Length > 0);
        VoidCommand = new(VoidAsync, () => Enabled() && !invoiceDirty && SelectedCurrent is { Voided: false } && AllocationNote.Trim().Length > 0);
        // Any user change to Lines marks the draft dirty and refreshes the totals. Clears made by
        // ResetInvoice run under filling and do not count.
        Lines.CollectionChanged += (_, _) => { if (!filling) { invoiceDirty = true; Changed(nameof(DraftTotals)); } };
    }
    /// <summary>
    /// Empty catalog with revision 0, used before the first load and after a failed load or a
    /// company switch.
    /// </summary>
    private static InvoiceCatalog Empty() => new(0, Array.Empty<Invoice>(), Array.Empty<RenmeVik.Domain.Invoices.InvoiceEvent>(), new(Array.Empty<RenmeVik.Domain.Partners.BusinessPartner>(), Array.Empty<PersonalAccountInfo>(), Array.Empty<RenmeVik.Domain.Accounts.Account>(), Array.Empty<PartnerHistoryInfo>()), Array.Empty<InvoiceJournalChoice>(), Array.Empty<RenmeVik.Application.Documents.DocumentInfo>(), Array.Empty<RenmeVik.Domain.Accounts.Account>());
    /// <summary>
    /// Same dd.MM.yyyy format that Date parses, so the default field values always parse.
    /// </summary>
    private static string Today() => DateTime.Today.ToString("dd.MM.yyyy");
    /// <summary>
    /// Commands need a service, a selected company and the host's ready signal.
    /// </summary>
    private bool Enabled() => service is not null && company is not null && ready();
    public UiCommand LoadCommand { get; }
    public UiCommand ShowCommand { get; }
    public UiCommand NewCommand { get; }
    public UiCommand AddLineCommand { get; }
    public UiCommand RemoveLineCommand { get; }
    public UiCommand ClearLineCommand { get; }
    public UiCommand RegisterCommand { get; }
    public UiCommand AllocateCommand { get; }
    public UiCommand ClearAllocationCommand { get; }
    public UiCommand UndoCommand { get; }
    public UiCommand VoidCommand { get; }
    public string CompanyName => company?.Name ?? "Kein Mandant ausgewählt";
    /// <summary>
    /// Also true when the document panel has unsaved input, so company switches and reloads ask
    /// about that too.
    /// </summary>
    public bool HasChanges => invoiceDirty || allocationDirty || DocumentOutput?.HasChanges == true;
    public bool CanChangeFilters => !allocationDirty;
    public int SelectedSection { get => selectedSection; set => Set(ref selectedSection, value); }
    public string Info { get => info; private set => Set(ref info, value); }
    public string Summary { get => summary; private set => Set(ref summary, value); }
    public string RenderedDate { get => renderedDate; private set => Set(ref renderedDate, value); }
    /// <summary>
    /// When FilterAllowed refuses, the old value is kept but the property is still raised, so a
    /// two-way binding snaps the control back to the stored value.
    /// </summary>
    public string AsOf { get => asOf; set { if (FilterAllowed()) Set(ref asOf, value); else base.Changed(nameof(AsOf)); } }
    public string Search { get => search; set { if (FilterAllowed()) Set(ref search, value); else base.Changed(nameof(Search)); } }
    public string Filter { get => filter; set { if (FilterAllowed()) Set(ref filter, value); else base.Changed(nameof(Filter)); } }
    /// <summary>
    /// Changing the filters would rebuild the list and lose the selection the allocation belongs
    /// to. A dirty allocation therefore has to be confirmed and reset first, except during
    /// programmatic filling.
    /// </summary>
    private bool FilterAllowed()
    {
        if (filling || !allocationDirty) return true;
        if (!interaction.Confirm("Ungespeicherte OP-Zuordnung vor Änderung des Anzeigefilters verwerfen?")) return false;
        ResetAllocation(); return true;
    }
    /// <summary>
    /// Outgoing invoices list customers and incoming ones list suppliers, so a user change of Kind
    /// rebuilds Partners and clears the chosen partner.
    /// </summary>
    public InvoiceKind Kind { get => kind; set { if (Set(ref kind, value) && !filling) UpdatePartnerChoices(); } }
    public InvoiceNature Nature { get => nature; set => Set(ref nature, value); }
    public InvoicePartnerChoice? Partner { get => partner; set => Set(ref partner, value); }
    public InvoiceJournalChoice? InvoiceJournal { get => invoiceJournal; set => Set(ref invoiceJournal, value); }
    public InvoiceDocumentChoice? Document { get => document; set => Set(ref document, value); }
    public InvoiceChoice? Original { get => original; set => Set(ref original, value); }
    public string Number { get => number; set => Set(ref number, value); }
    public string InvoiceDate { get => invoiceDate; set => Set(ref invoiceDate, value); }
    public string DueDate { get => dueDate; set => Set(ref dueDate, value); }
    public string ServiceDescription { get => serviceDescription; set => Set(ref serviceDescription, value); }
    public string ReviewNote { get => review; set => Set(ref review, value); }
    public string LineDescription { get => lineDescription; set => Set(ref lineDescription, value); }
    public string Net { get => net; set => Set(ref net, value); }
    public string Tax { get => tax; set => Set(ref tax, value); }
    public string Rate { get => rate; set => Set(ref rate, value); }
    public string TaxNote { get => taxNote; set => Set(ref taxNote, value); }
    public TaxCategory? Category { get => category; set => Set(ref category, value); }
    public InvoiceLine? SelectedLine { get => selectedLine; set => Set(ref selectedLine, value); }
    public bool HasLineInput => new[] { LineDescription, Net, Tax, Rate, TaxNote }.Any(x => x.Length > 0) || Category is not null;
    /// <summary>
    /// The booking date shown is the date of the chosen existing journal entry; registration
    /// creates no booking of its own.
    /// </summary>
    public string DraftTotals => $"Entwurf: Netto {Lines.Sum(x => x.Net):N2} EUR · Steuer {Lines.Sum(x => x.Tax):N2} EUR · Brutto {Lines.Sum(x => x.Gross):N2} EUR\nBuchungsdatum: {(InvoiceJournal is null ? "noch keine Buchung gewählt" : InvoiceJournal.Journal.Date.ToString("dd.MM.yyyy"))}";
    public OpenItemRow? SelectedInvoice
    {
        get => selectedInvoice;
        set
        {
            // Comparing by Id means selecting the same invoice again, or null while nothing is
            // selected, does nothing.
            if (value?.Id == selectedInvoice?.Id) return;
            // When the user keeps the allocation, the stored selection stays and is re-raised so
            // the list control reverts.
            if (!filling && allocationDirty && !interaction.Confirm("Ungespeicherte OP-Zuordnung vor Rechnungsauswahl verwerfen?")) { base.Changed(nameof(SelectedInvoice)); return; }
            if (!filling) ResetAllocation();
            // Set returns true only on an actual change. Only then are the document panel,
            // history, details and credit choices rebuilt for the new invoice.
            if (Set(ref selectedInvoice, value))
            {
                DocumentOutput?.SetInvoice(value?.Item.Invoice);
                BuildHistory();
                Changed(nameof(InvoiceDetails));
                UpdateCredits();
            }
        }
    }
    /// <summary>
    /// Projects with DateOnly.MaxValue, so all events count regardless of AsOf. The command checks
    /// and details therefore show the latest state.
    /// </summary>
    private OpenItem? SelectedCurrent => SelectedInvoice is null ? null : InvoiceRules.Project(SelectedInvoice.Item.Invoice, data.Events, DateOnly.MaxValue);
    public string InvoiceDetails => SelectedCurrent is not { } current ? "Rechnung auswählen. Beträge sind EUR." : Detail(current);

    private string Detail(OpenItem current)
    {
        var invoice = current.Invoice;
        var p = invoice.Partner;
        // Voided wins over settled: a voided invoice with remainder 0 is shown as "Erfassung
        // aufgehoben", not "Ausgeglichen".
        var state = current.Voided ? "Erfassung aufgehoben" : current.Remaining == 0 ? "Ausgeglichen" : "Offen";
        return $"{(invoice.Kind == InvoiceKind.Outgoing ? "Ausgang" : "Eingang")} · {(invoice.Nature == InvoiceNature.Credit ? "Rechnungskorrektur" : "Rechnung")} {invoice.Number} · Erfassungsfassung {invoice.RecordVersion}\n" +
            $"Beleg {invoice.InvoiceDate:dd.MM.yyyy} · Buchung {invoice.BookingDate:dd.MM.yyyy} · Fällig {invoice.DueDate:dd.MM.yyyy}\n" +
            $"{p.Number} · Stammdatenversion {p.Version} · {p.Profile.Name}\n{p.Profile.Street} · {p.Profile.PostalCode} {p.Profile.City} · {p.Profile.Country}\n" +
            $"Leistung: {invoice.ServiceDescription}\nNetto {invoice.Net:N2} · Steuer {invoice.Tax:N2} · Brutto {invoice.Gross:N2} EUR\nAktueller Rest einschließlich späterer Vorgänge: {current.Remaining:N2} EUR · {state}\n" +
            $"Journal: {data.Journal.FirstOrDefault(x => x.Journal.Id == invoice.JournalEntryId)?.Label}\nOriginalbeleg: {data.Documents.FirstOrDefault(x => x.Id == invoice.DocumentId)?.FileName ?? "nicht hinterlegt"}\n" +
            $"Korrekturbezug: {data.Invoices.FirstOrDefault(x => x.Id == invoice.OriginalInvoiceId)?.Number ?? "keiner"}\n" +
            $"Prüfvermerk: {invoice.ReviewNote}\n{string.Join("\n", invoice.Lines.Select((l, n) => $"{n + 1}. {l.Description}: Netto {l.Net:N2}, Steuer {l.Tax:N2} ({l.RateBasisPoints / 100m:N2} %) · {Categories.First(c => c.Value == l.Category).Label} · {l.TaxNote}"))}";
    }
    public InvoiceHistoryRow? SelectedHistory { get => selectedHistory; set { if (Set(ref selectedHistory, value)) Changed(nameof(HistoryDetails)); } }
    /// <summary>
    /// Read-only details for the chosen history row; they include the debit and credit lines of its
    /// linked journal entry when there is one.
    /// </summary>
    public string HistoryDetails => SelectedHistory is not { } h ? "Historienvorgang auswählen, um Bezug und Prüfvermerk vollständig zu lesen." : $"{h.Action} · Version {h.Version} · wirksam {h.Date:dd.MM.yyyy} · {h.Amount:N2} EUR\n{h.Timestamp:dd.MM.yyyy HH:mm:ss} UTC · {h.Actor}\nBezug: {h.Reference}\nVermerk: {h.Note}\n{JournalDetails(h.Event.JournalEntryId)}";
    /// <summary>
    /// Returns an empty string when the id is null or the journal entry is not in the loaded
    /// catalog.
    /// </summary>
    private string JournalDetails(Guid? id)
    {
        var j = data.Journal.FirstOrDefault(x => x.Journal.Id == id);
        return j is null ? "" : string.Join("\n", j.Journal.Lines.Select(x =>
        {
            var a = data.Accounts.FirstOrDefault(a => a.Id == x.AccountId);
            return $"{a?.Number} · {a?.Name}: Soll {x.Debit:N2} EUR · Haben {x.Credit:N2} EUR";
        }));
    }

    public InvoiceAction AllocationAction
    {
        get => allocationAction;
        set
        {
            // A user switch of action clears the journal, cash account, credit and tax
            // confirmation, because each action uses a different subset of them. During filling
            // the reset code sets these fields itself.
            if (Set(ref allocationAction, value) && !filling)
            {
                allocationJournal = null; cashAccount = null; credit = null; taxReviewed = false;
                // Raised through base.Changed because the fields were written directly; the
                // AllocationAction change itself already marks the form dirty.
                base.Changed(nameof(AllocationJournal)); base.Changed(nameof(CashAccount)); base.Changed(nameof(Credit)); base.Changed(nameof(TaxReviewed));
                Changed(nameof(IsPayment)); Changed(nameof(IsDiscount)); Changed(nameof(IsOffset));
            }
        }
    }
    public bool IsPayment => AllocationAction == InvoiceAction.Payment;
    public bool IsDiscount => AllocationAction == InvoiceAction.Discount;
    public bool IsOffset => AllocationAction == InvoiceAction.CreditOffset;
    public string AllocationAmount { get => allocationAmount; set => Set(ref allocationAmount, value); }
    public string AllocationNote { get => allocationNote; set => Set(ref allocationNote, value); }
    public string OperationDate { get => operationDate; set => Set(ref operationDate, value); }
    public InvoiceJournalChoice? AllocationJournal { get => allocationJournal; set => Set(ref allocationJournal, value); }
    public AccountChoice? CashAccount { get => cashAccount; set => Set(ref cashAccount, value); }
    public InvoiceChoice? Credit { get => credit; set => Set(ref credit, value); }
    public bool TaxReviewed { get => taxReviewed; set => Set(ref taxReviewed, value); }

    /// <summary>
    /// Central change hook. Beyond notifying, it maps each property to the dirty flag it belongs to
    /// and refreshes every command's enabled state.
    /// </summary>
    protected override void Changed(string name = "")
    {
        base.Changed(name);
        // The LoadCommand null check skips tracking until the constructor has created the
        // commands, because RefreshCommands calls Refresh on each of them.
        if (filling || LoadCommand is null) return;
        if (name is nameof(Kind) or nameof(Nature) or nameof(Partner) or nameof(InvoiceJournal) or nameof(Document) or nameof(Original) or nameof(Number) or nameof(InvoiceDate) or nameof(DueDate) or nameof(ServiceDescription) or nameof(ReviewNote) or nameof(LineDescription) or nameof(Net) or nameof(Tax) or nameof(Rate) or nameof(TaxNote) or nameof(Category))
            invoiceDirty = true;
        if (name is nameof(AllocationAction) or nameof(AllocationAmount) or nameof(AllocationNote) or nameof(OperationDate) or nameof(AllocationJournal) or nameof(CashAccount) or nameof(Credit) or nameof(TaxReviewed))
            allocationDirty = true;
        // A changed AsOf, search or filter empties the shown list and RenderedDate, so export and
        // allocation wait until the list is shown again.
        if (name is nameof(AsOf) or nameof(Search) or nameof(Filter)) ClearResults();
        if (name == nameof(InvoiceJournal)) base.Changed(nameof(DraftTotals));
        base.Changed(nameof(HasChanges)); base.Changed(nameof(CanChangeFilters)); RefreshCommands();
    }
    public void RefreshCommands()
    {
        foreach (var command in new[] { LoadCommand, ShowCommand, NewCommand, AddLineCommand, RemoveLineCommand, ClearLineCommand, RegisterCommand, AllocateCommand, ClearAllocationCommand, UndoCommand, VoidCommand }) command.Refresh();
        Export?.Refresh();
        DocumentOutput?.Refresh();
    }
    /// <summary>
    /// True without a prompt when nothing is unsaved; otherwise the user's answer decides.
    /// </summary>
    public bool ConfirmDiscard() => !HasChanges || interaction.Confirm("Ungespeicherte Rechnungs-/OP-Eingaben und Dokumentangaben verwerfen?");
    /// <summary>
    /// Switching to the same company id does nothing. Any other switch drops the loaded catalog and
    /// all inputs without asking; callers are expected to use ConfirmDiscard first.
    /// </summary>
    public void SetCompany(CompanyInfo? value)
    {
        if (company?.Id == value?.Id) return;
        company = value; DocumentOutput?.SetCompany(value); ClearData(); ResetInvoice(); ResetAllocation(); Info = ""; Changed(nameof(CompanyName));
    }
    /// <summary>
    /// Skips the automatic load while unsaved input exists, so opening the screen does not wipe it.
    /// </summary>
    public async Task EnsureLoadedAsync() { if (!HasChanges) await LoadAsync(); }
    public async Task LoadAsync()
    {
        if (company is null || service is null) return;
        // Captured so that a result arriving after the user switched company is thrown away
        // instead of being shown under the wrong company.
        var requested = company.Id;
        // Order matters: FillCatalog must come before ResetInvoice, which takes the first
        // Documents and Originals entries as defaults. The sender identity is loaded only when the
        // document panel has no pending edits.
        try { var loaded = await Task.Run(() => service.LoadAsync(requested)); if (company?.Id != requested) return; data = loaded; FillCatalog(); ResetInvoice(); ResetAllocation(); ApplyView(); if (DocumentOutput is not null && !DocumentOutput.HasChanges) await DocumentOutput.LoadSenderIdentityAsync(); }
        catch { ClearData(); ResetInvoice(); ResetAllocation(); throw; }
    }
    /// <summary>
    /// Empties the catalog and every choice list. It runs under filling, so the clears mark nothing
    /// dirty.
    /// </summary>
    private void ClearData()
    {
        data = Empty(); filling = true;
        try { Partners.Clear(); RegistrationJournals.Clear(); AllocationJournals.Clear(); Documents.Clear(); Originals.Clear(); Credits.Clear(); CashAccounts.Clear(); ClearResults(); }
        finally { filling = false; }
    }
    private void FillCatalog()
    {
        filling = true;
        try
        {
            RegistrationJournals.Clear(); AllocationJournals.Clear();
            var projectedEvents = InvoiceRules.Active(data.Events, DateOnly.MaxValue);
            // Only posted entries that are neither reversed nor reversals themselves can be
            // referenced; all of them are offered for allocations.
            foreach (var j in data.Journal.Where(x => x.Journal.Posted && !x.Journal.Reversed && x.Journal.ReversesId is null))
            {
                AllocationJournals.Add(j);
                // Registration offers a journal only if no active event and no non-voided invoice
                // already references it, so a live booking is not linked to a second invoice.
                if (!projectedEvents.Any(x => x.JournalEntryId == j.Journal.Id) && !data.Invoices.Any(x => x.JournalEntryId == j.Journal.Id && !InvoiceRules.Project(x, data.Events, DateOnly.MaxValue).Voided))
                    RegistrationJournals.Add(j);
            }
            // A null placeholder is placed first so that ResetInvoice's FirstOrDefault defaults to
            // "no document". Originals uses the same scheme.
            Documents.Clear(); Documents.Add(new(null, "Kein Originalbeleg ausgewählt"));
            foreach (var d in data.Documents) Documents.Add(new(d.Id, d.FileName));
            Originals.Clear(); Originals.Add(new(null, "Kein Korrekturbezug"));
            // Credit notes and voided invoices cannot be the original of a correction.
            foreach (var i in data.Invoices.Where(x => x.Nature == InvoiceNature.Invoice && !InvoiceRules.Project(x, data.Events, DateOnly.MaxValue).Voided))
                Originals.Add(new(i, $"{i.Number} · {i.Partner.Profile.Name} · {i.Gross:N2} EUR"));
            CashAccounts.Clear();
            // Cash accounts are active asset accounts that are not any partner's personal account.
            foreach (var a in data.Accounts.Where(x => x.IsActive && x.Type == Domain.Accounts.AccountType.Asset && !data.Partners.PersonalAccounts.Any(p => p.AccountId == x.Id))) CashAccounts.Add(new(a));
        }
        finally { filling = false; }
        // Called after filling is reset, because the choice rebuild saves and restores filling
        // itself.
        UpdatePartnerChoices();
    }
    private void UpdatePartnerChoices()
    {
        // Keeps the caller's filling value, so calls from within ResetInvoice or FillCatalog do
        // not end their suppression early.
        var old = filling; filling = true;
        try
        {
            Partner = null; Partners.Clear();
            foreach (var p in data.Partners.Partners.Where(x => x.IsActive && (Kind == InvoiceKind.Outgoing ? Domain.Partners.PartnerRole.Customer : Domain.Partners.PartnerRole.Supplier) == x.Role))
            {
                var account = data.Partners.PersonalAccounts.FirstOrDefault(x => x.PartnerId == p.Id && x.IsActive);
                // Partners without an active personal account are left out, so they cannot be
                // chosen for an invoice.
                if (account is not null) Partners.Add(new(p, account.Number));
            }
        }
        finally { filling = old; }
    }
    private void UpdateCredits()
    {
        var old = filling; filling = true;
        try
        {
            Credit = null; Credits.Clear();
            // Offers only non-voided credit notes that were registered against the selected
            // invoice and still have a positive remainder; with no selection the list stays empty.
            foreach (var c in data.Invoices.Where(x => SelectedInvoice is not null && x.Nature == InvoiceNature.Credit && x.OriginalInvoiceId == SelectedInvoice.Id && InvoiceRules.Project(x, data.Events, DateOnly.MaxValue) is { Voided: false } item && item.Remaining > 0))
                Credits.Add(new(c, $"{c.Number} · Rest {InvoiceRules.Project(c, data.Events, DateOnly.MaxValue).Remaining:N2} EUR"));
        }
        finally { filling = old; }
    }

    private void ClearResults()
    {
        var old = filling; filling = true;
        // The selectedInvoice field is written directly to avoid the setter's prompt and
        // allocation reset, then raised by hand so bindings see the cleared selection.
        try { Items.Clear(); selectedInvoice = null; DocumentOutput?.SetInvoice(null); Changed(nameof(SelectedInvoice)); History.Clear(); SelectedHistory = null; Credits.Clear(); Credit = null; Summary = ""; RenderedDate = ""; Changed(nameof(InvoiceDetails)); }
        finally { filling = old; }
    }

    /// <summary>
    /// The select parameter reselects an invoice by id after the list is rebuilt; SavedAsync uses
    /// it to keep the edited invoice in focus.
    /// </summary>
    private void ApplyView(Guid? select = null)
    {
        ClearResults();
        // Parsing comes after ClearResults, so an invalid AsOf leaves an empty list and no
        // RenderedDate.
        var date = Date(AsOf);
        // Invoices whose booking lies after the AsOf date count as not yet booked and are excluded
        // from both the list and the summary.
        var rows = data.Invoices.Select(x => new OpenItemRow(InvoiceRules.Project(x, data.Events, date))).Where(x => !x.Item.NotYetBooked).ToArray();
        // Search matches the invoice number and partner text joined by a space,
        // case-insensitively, so text that spans both can also match.
        var visible = rows.Where(x => (Search.Trim().Length == 0 || (x.Number + " " + x.Partner).Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase))
            && (Filter == "Alle" || (Filter == "Offen" && !x.Item.Voided && x.Remaining > 0) || x.Status == Filter))
            .OrderBy(x=>x.DueDate).ThenBy(x=>x.Number).ToArray();
        // filling keeps the Items adds and the reselection from marking anything dirty or
        // resetting the allocation form.
        filling = true;
        try { foreach (var x in visible) Items.Add(x); SelectedInvoice = visible.FirstOrDefault(x => x.Id == select); }
        finally { filling = false; }
        // The totals use all rows at the AsOf date, not only the filtered ones, as the summary
        // text itself states.
        var openRows = rows.Where(x => !x.Item.Voided && x.Remaining > 0).ToArray();
        // IsDebit decides whether a remainder counts as a receivable or a payable.
        Summary = $"Alle OP am Stichtag, unabhängig vom Listenfilter: Forderungen {openRows.Where(x => x.Item.Invoice.IsDebit).Sum(x => x.Remaining):N2} EUR · Verbindlichkeiten {openRows.Where(x => !x.Item.Invoice.IsDebit).Sum(x => x.Remaining):N2} EUR";
        RenderedDate = $"OP-Stichtag {date:dd.MM.yyyy} · {visible.Length} Einträge";
        RefreshCommands();
    }
    /// <summary>
    /// Collects every event that touches the selected invoice, newest first by Sequence.
    /// </summary>
    private void BuildHistory()
    {
        History.Clear(); SelectedHistory = null;
        if (selectedInvoice is null) return;
        var id = selectedInvoice.Id;
        var positions = InvoiceRules.Active(data.Events, DateOnly.MaxValue).Select(x => x.Id).ToHashSet();
        // An event belongs here if it is on this invoice, uses this invoice as the offset credit,
        // or reverses an event that used this invoice as credit. The last case makes undone credit
        // offsets appear in the credit note's history.
        foreach (var e in data.Events.Where(x => x.InvoiceId == id || x.CreditInvoiceId == id || data.Events.Any(a => a.Id == x.ReversesEventId && a.CreditInvoiceId == id)).OrderByDescending(x => x.Sequence))
            History.Add(new(e, ActionLabel(e.Action), e.JournalEntryId is not null ? data.Journal.FirstOrDefault(x => x.Journal.Id == e.JournalEntryId)?.Label ?? "" : e.CreditInvoiceId is not null ? data.Invoices.First(x => x.Id == e.CreditInvoiceId).Number : e.ReversesEventId?.ToString() ?? "", positions.Contains(e.Id)));
    }
    /// <summary>
    /// Maps event actions to German labels; unknown values are shown as "Unbekannt".
    /// </summary>
    private static string ActionLabel(InvoiceAction action) => action switch
    {
        InvoiceAction.Registered => "Erfasst", InvoiceAction.Payment => "Zahlung", InvoiceAction.Discount => "Skonto", InvoiceAction.CreditOffset => "Korrekturverrechnung",
        InvoiceAction.Undo => "Zuordnung aufgehoben", InvoiceAction.Void => "Erfassung aufgehoben", _ => "Unbekannt"
    };
    private void ResetInvoice()
    {
        filling = true;
        try
        {
            Lines.Clear(); Number = ServiceDescription = ReviewNote = ""; InvoiceDate = DueDate = Today();
            // Kind is set under filling, so its setter does not rebuild Partners; that rebuild
            // follows explicitly after filling ends.
            Kind = InvoiceKind.Outgoing; Nature = InvoiceNature.Invoice; Partner = null; InvoiceJournal = null; Document = Documents.FirstOrDefault(); Original = Originals.FirstOrDefault(); ClearLine(); invoiceDirty = false;
        }
        finally { filling = false; }
        UpdatePartnerChoices();
        Changed(nameof(DraftTotals)); Changed(nameof(HasChanges));
    }
    /// <summary>
    /// Empties only the line entry fields; lines already added stay in the draft.
    /// </summary>
    private void ClearLine()
    {
        var old = filling; filling = true;
        // Keeps the caller's filling value, so a user-triggered clear (filling false) marks the
        // draft dirty while a clear during a reset does not.
        try { LineDescription = Net = Tax = Rate = TaxNote = ""; Category = null; SelectedLine = null; }
        finally { filling = old; }
        RefreshCommands();
    }
    private void ResetAllocation()
    {
        filling = true;
        // AllocationAction is set under filling, so its setter skips the field clearing. Every
        // dependent field is therefore reset here explicitly before the dirty flag is cleared.
        try { AllocationAction = InvoiceAction.Payment; AllocationAmount = AllocationNote = ""; OperationDate = Today(); AllocationJournal = null; CashAccount = null; Credit = null; TaxReviewed = false; allocationDirty = false; }
        finally { filling = false; }
        Changed(nameof(IsPayment)); Changed(nameof(IsDiscount)); Changed(nameof(IsOffset)); Changed(nameof(HasChanges));
    }
    /// <summary>
    /// LoadAsync always rebuilds the view with no selection, so a second ApplyView reselects the
    /// saved invoice. If the reload fails, the message says the change was saved before the error
    /// is passed on.
    /// </summary>
    private async Task SavedAsync(string saved, Guid? select) { Info = saved; try { await LoadAsync(); if (select is not null) ApplyView(select); } catch { Info = saved + " Die Änderung ist gespeichert, die Ansicht konnte aber nicht geladen werden. Bitte neu laden."; throw; } }
    private Task RegisterAsync()
    {
        // The confirmation comes before run, so declining does nothing and shows no status
        // message.
        if (!interaction.Confirm("Rechnung mit Partner-Snapshot und der ausdrücklich gewählten bestehenden Journalbuchung dauerhaft erfassen? Es entsteht keine weitere Buchung. Einen gewählten Originalbeleg ordnet GDesk dieser Buchung zu.")) return Task.CompletedTask;
        return run(async () =>
        {
            Info = "";
            var p = Partner!.Partner;
            // A correction reference is sent only for credit notes; for a regular invoice any
            // chosen original is ignored. Invalid dates throw inside run before the service is
            // called.
            var request = new InvoiceDraft(p.Id, p.Version, Kind, Nature, Number, Date(InvoiceDate), Date(DueDate), ServiceDescription, ReviewNote, InvoiceJournal!.Journal.Id, Document?.Id, Nature == InvoiceNature.Credit ? Original?.Invoice?.Id : null, Lines.ToArray());
            var id = await Task.Run(() => service.RegisterAsync(company!.Id, data.Revision, request));
            // After the save the view switches back to section 0.
            await SavedAsync("Rechnung und Historie atomar gespeichert.", id); SelectedSection = 0;
        }, "Rechnung erfasst; vorhandene Buchung verknüpft.");
    }
    private Task AllocateAsync()
    {
        // The invoice id is captured before the prompt, so the save and the reselection use the
        // invoice that was selected when the command started.
        var selected = SelectedInvoice!.Id;
        if (!interaction.Confirm("Den angegebenen Betrag dem ausgewählten OP zuordnen und dauerhaft protokollieren? Die zugrunde liegende Buchung und bei Skonto deren Steuerkorrektur müssen fachlich geprüft sein."))
            return Task.CompletedTask;
        return run(async () =>
        {
            Info = "";
            // Each action uses its own fields: payment and discount send the journal, only payment
            // sends the cash account, and only a credit offset sends the credit note and the
            // operation date (otherwise default). The tax check is true only for a discount the
            // user has confirmed.
            var request = new InvoiceAllocation(selected, AllocationAction, Money(AllocationAmount), IsOffset ? null : AllocationJournal?.Journal.Id, IsPayment ? CashAccount?.Account.Id : null, IsOffset ? Credit?.Invoice?.Id : null, IsOffset ? Date(OperationDate) : default, IsDiscount && TaxReviewed, AllocationNote);
            await Task.Run(() => service.AllocateAsync(company!.Id, data.Revision, request));
            await SavedAsync("OP-Zuordnung und Historie gespeichert.", selected);
        }, "OP-Zuordnung gespeichert; keine weitere Buchung erzeugt.");
    }
    private Task UndoAsync()
    {
        // The undo takes its date and reason from the allocation form's operation date and note
        // fields.
        var e = SelectedHistory!.Event; var selected = SelectedInvoice?.Id;
        if (!interaction.Confirm("Diese OP-Zuordnung durch ein neues Aufhebungsereignis zurücknehmen? Die Journalbuchung bleibt bestehen und kann anschließend separat korrigiert/storniert werden."))
            return Task.CompletedTask;
        return run(async () =>
        {
            Info = "";
            // Records the undo as a new event against the selected history event; the journal
            // entry itself is not changed.
            await Task.Run(() => service.UndoAsync(company!.Id, data.Revision, e.Id, Date(OperationDate), AllocationNote));
            await SavedAsync("Aufhebung der OP-Zuordnung gespeichert.", selected);
        }, "OP-Zuordnung nachvollziehbar aufgehoben.");
    }
    private Task VoidAsync()
    {
        // The invoice to void is captured before the prompt; the same id is reselected after the
        // reload.
        var id = SelectedInvoice!.Id;
        if (!interaction.Confirm("Die Rechnungserfassung aufheben? Dies ist keine Rechnungskorrektur gegenüber dem Geschäftspartner und kein Journalstorno. Erfassung und Historie bleiben erhalten; aktive Zuordnungen/Korrekturen müssen vorher aufgehoben sein."))
            return Task.CompletedTask;
        return run(async () =>
        {
            Info = "";
            // Voiding also takes its date and reason from the operation date and note fields.
            await Task.Run(() => service.VoidAsync(company!.Id, data.Revision, id, Date(OperationDate), AllocationNote));
            await SavedAsync("Aufhebung der Rechnungserfassung gespeichert.", id);
        }, "Rechnungserfassung nachvollziehbar aufgehoben.");
    }

    /// <summary>
    /// Needs exactly two-digit day, two-digit month and four-digit year after trimming, so a
    /// single-digit day is rejected. The minimum DateOnly value is refused as well.
    /// </summary>
    private static DateOnly Date(string value) => !DateOnly.TryParseExact(value.Trim(), "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) || d == default ? throw new RenmeVik.Domain.DomainValidationException("Datum als TT.MM.JJJJ eingeben.") : d;
    /// <summary>
    /// Blank input is rejected even if TryMoney would accept it, so an empty amount never becomes
    /// zero.
    /// </summary>
    private static decimal Money(string value) => BookingLineViewModel.TryMoney(value, out var m) && value.Trim().Length > 0 ? m : throw new RenmeVik.Domain.DomainValidationException("Centgenauen Betrag mit Dezimalkomma eingeben.");
    /// <summary>
    /// Stores the rate in basis points: 19 becomes 1900 and 7.5 becomes 750. Values below 0 or
    /// above 100 are rejected, and any fraction below a hundredth of a percent is cut off by
    /// ToInt32.
    /// </summary>
    private static int Percent(string value) { var p = Money(value); return p < 0 || p > 100 ? throw new RenmeVik.Domain.DomainValidationException("Satz zwischen 0 und 100 Prozent erforderlich.") : decimal.ToInt32(p * 100); }
}
