/*
 * Drives a dunning screen. It loads a company's dunning workspace for a reference date and lists
 * invoice candidates for the chosen stage. From there it previews and saves a dunning document,
 * edits sender settings and dunning blocks, and reads, voids or exports stored documents. Three
 * dirty flags (settings, document, block) and a pending preview gate the commands, so only one
 * kind of change can be open at a time, and every save ends with a full reload. While code copies
 * values into properties, the `filling` flag keeps setters from marking anything dirty. Most
 * commands execute inside the injected `run` wrapper. `ready` feeds into every command's enabled
 * check.
 */
using System.Collections.ObjectModel;

namespace RenmeVik.Desktop.ViewModels;

public sealed class DunningViewModel : ObservableObject
{
    /// <summary>
    /// Stays null until ConfigureCompanyProfiles assigns it; RefreshCommands uses a
    /// null-conditional call so it tolerates that.
    /// </summary>
    public UiCommand ApplyCompanyProfileCommand { get; private set; } = null!;

    public void ConfigureCompanyProfiles(
        Func<Guid, DateOnly, Task<Domain.Business.CompanyProfile?>> source)
    {
        // A null profile for the company and parsed Date aborts with a validation error. Values
        // are written through the public setters, so each one goes through SettingsChanged:
        // settingsDirty is set and any preview is dropped. The command is disabled while document
        // or block changes are pending, so afterwards settings are the only pending kind and
        // SaveSettingsCommand can store them.
        ApplyCompanyProfileCommand = new UiCommand(() => run(async () =>
        {
            var profile = await source(
                    company!.Id,
                    Parse(Date))
                ?? throw new Domain.DomainValidationException(
                    "Für dieses Mahndatum fehlen gültige Unternehmensstammdaten.");
            Sender = profile.LegalName;
            Address = profile.Address;
            SenderVatId = profile.VatId ?? "";
            // Joins contact, a tax-number line and legal details, skipping empty parts; contact
            // "Tel 1", empty tax number and details "X" give "Tel 1\nX".
            Contact = string.Join(
                "\n",
                new[]
                {
                    profile.Contact,
                    profile.TaxNumber.Length == 0
                        ? ""
                        : "Steuernummer: " + profile.TaxNumber,
                    profile.LegalDetails
                }.Where(x => x.Length > 0));
            PaymentInstructions = profile.Payment;
            SettingsNote =
                $"Unternehmensstammdaten Version {profile.Version}; " +
                "vor Speichern der Mahneinstellungen prüfen. " +
                profile.Evidence;
        }, "Unternehmensangaben als prüfbare Mahneinstellungen übernommen."),
        () => Enabled() && !documentDirty && !blockDirty);
        // The property is replaced after construction, so bindings must be told about the new
        // instance.
        Changed(nameof(ApplyCompanyProfileCommand));
    }

    public IReadOnlyList<OutputFormat> OutputFormats { get; } =
    [
        new("PDF · archiviertes Original", ".pdf"),
        new("Word (.docx)", ".docx"),
        new("OpenOffice (.odt)", ".odt")
    ];
    /// <summary>
    /// Null means no explicit choice; the getter then falls back to the first entry, PDF.
    /// </summary>
    private OutputFormat? outputFormat;
    public OutputFormat SelectedOutputFormat
    {
        get => outputFormat ?? OutputFormats[0];
        set
        {
            // Templates depend on the format, so the old choice is cleared before the list is
            // rebuilt for the new format.
            if (Set(ref outputFormat, value))
            {
                SelectedOutputTemplate = null;
                Changed(nameof(IsOfficeOutput));
                RefreshDocumentTemplates();
            }
        }
    }
    public bool IsOfficeOutput =>
        SelectedOutputFormat.Extension != ".pdf";
    private RenmeVik.Application.Documents.IDocumentTemplates? documentTemplates;
    private IReadOnlyList<RenmeVik.Application.Documents.DocumentTemplate> availableTemplates = [];
    public IReadOnlyList<
        RenmeVik.Application.Documents.DocumentTemplate> AvailableTemplates =>
        availableTemplates;
    private RenmeVik.Application.Documents.DocumentTemplate? outputTemplate;
    public RenmeVik.Application.Documents.DocumentTemplate? SelectedOutputTemplate
    {
        get => outputTemplate;
        set
        {
            // Export needs a template for Office formats, so its enabled state is recomputed on
            // every selection change.
            Set(ref outputTemplate, value);
            ExportCommand?.Refresh();
        }
    }
    public void ConfigureDocumentTemplates(
        RenmeVik.Application.Documents.IDocumentTemplates templates)
    {
        documentTemplates = templates;
        RefreshDocumentTemplates();
    }
    /// <summary>
    /// Runs on every RefreshCommands call, not only on format changes, so the template list is
    /// fetched again each time.
    /// </summary>
    private void RefreshDocumentTemplates()
    {
        try
        {
            // DOCX needs .dotx and everything else .ott; with PDF selected the list is still
            // filtered this way, but the selection is left untouched.
            var requiredExtension = SelectedOutputFormat.Extension == ".docx"
                ? ".dotx"
                : ".ott";
            // With no templates service configured, the list is empty.
            availableTemplates = documentTemplates?.List()
                .Where(x => x.Extension == requiredExtension).ToArray()
                ?? [];
            if (IsOfficeOutput)
            {
                // Keeps the current template while its Id is still listed; otherwise falls back to
                // the service's selection for the extension, which may be null.
                if (SelectedOutputTemplate is null ||
                    availableTemplates.All(x => x.Id != SelectedOutputTemplate.Id))
                    SelectedOutputTemplate =
                        documentTemplates?.Selected(requiredExtension);
            }
        }
        catch (Exception ex) when (
            ex is IOException or InvalidDataException or
            UnauthorizedAccessException or ArgumentException or
            InvalidOperationException)
        {
            // Only the listed exception types are absorbed: the list is emptied and the message is
            // shown in Info. Any other exception propagates to the caller.
            availableTemplates = [];
            SelectedOutputTemplate = null;
            Info = "Dokumentenvorlagen nicht verfügbar: " + ex.Message;
        }
        Changed(nameof(AvailableTemplates));
    }
    public sealed record OutputFormat(string Name, string Extension);
    private readonly Application.Dunning.DunningService service;
    private readonly Services.IDunningDialogs dialogs;
    private readonly Services.IUserInteraction interaction;
    private readonly Func<Func<Task>, string, Task> run;
    private readonly Func<bool> ready;
    private Application.Workspace.CompanyInfo? company;
    private Application.Dunning.DunningWorkspace? data;
    private Application.Dunning.DunningPreview? preview;
    private Application.Dunning.DunningCandidate? selected;
    private Application.Dunning.DunningDocumentInfo? document;
    /// <summary>
    /// `filling` is true while code populates fields, and makes the Changed helpers ignore setter
    /// calls.
    /// </summary>
    private bool filling, settingsDirty, documentDirty, blockDirty, reviewed, repeat, customerBlock;
    /// <summary>
    /// A newly started block entry defaults to blocking rather than unblocking.
    /// </summary>
    private bool blocked = true;
    private int stage = 1;
    private string date = DateTime.Today.ToString("yyyy-MM-dd");
    private string deadline = DateTime.Today.AddDays(14).ToString("yyyy-MM-dd");
    private string sender = "", address = "", senderVatId = "", contact = "", payment = "", settingsNote = "", note = "", blockNote = "", until = "", display = "", info = "";
    public DunningViewModel(Application.Dunning.DunningService service, Services.IDunningDialogs dialogs,
        Services.IUserInteraction interaction, Func<Func<Task>, string, Task> run, Func<bool> ready)
    {
        this.service = service; this.dialogs = dialogs; this.interaction = interaction; this.run = run; this.ready = ready;
        // Asks before discarding pending changes, then reloads and reselects the current invoice
        // if it is still a candidate.
        LoadCommand = new UiCommand(() => ConfirmDiscard()
            ? run(() => ReloadAsync(selected?.Item.InvoiceId), "Mahnstand geladen.")
            : Task.CompletedTask, () => Enabled());
        // Builds settings from the fields and template editors and normalizes the sender VAT id.
        // The loaded revision goes to the service along with them. Enabled only when settings are
        // dirty and no document or block change is pending.
        SaveSettingsCommand = new UiCommand(() => run(async () =>
        {
            var value = new Domain.Dunning.DunningSettings(Sender, Address, Contact, PaymentInstructions,
                Templates.Select(x => x.ToValue()).ToArray(), SettingsNote,
                Domain.Partners.VatIdentity.Normalize(SenderVatId));
            await Task.Run(() => service.SaveSettingsAsync(company!.Id, data!.Revision, value));
            await ReloadAsync(selected?.Item.InvoiceId);
        }, "Geprüfte Mahnvorlagen lokal gespeichert."),
            () => Enabled() && data is not null && settingsDirty && !documentDirty && !blockDirty);
        PreviewCommand = new UiCommand(() => run(async () =>
        {
            // An earlier preview and its confirmations are dropped first, so a failed preview
            // never leaves stale text or a stale review.
            Invalidate();
            // Each preview gets a fresh request id; Date and Deadline go through Parse, so a
            // malformed date throws here.
            var r = new Domain.Dunning.DunningRequest(Guid.NewGuid(), selected!.Item.InvoiceId, Stage, Parse(Date), Parse(Deadline), Note);
            var value = await Task.Run(() => service.PreviewAsync(company!.Id, r));
            // A preview whose revision differs from the loaded workspace is rejected, and the user
            // must reload.
            if (value.Revision != data!.Revision) throw new Domain.DomainValidationException("Mahnstand wurde geändert. Neu laden und prüfen.");
            preview = value;
            Display = "VORSCHAU · keine Datei erzeugt, kein Versand\n\n" + value.Text + "\n\nPrüfhinweis: Aktueller Kundenstand wird verwendet; Original-Rechnungsstand ist getrennt archiviert. Dokumenterzeugung belegt keinen Versand/Zugang oder rechtlichen Verzug.";
            // The preview counts as a pending document change, which blocks settings and block
            // saves until it is saved or discarded.
            documentDirty = true;
            RefreshCommands();
        }, "Mahnvorschau erstellt; noch kein Dokument gespeichert."), () => Enabled() && data is not null && selected is not null && !settingsDirty && !blockDirty);
        SaveCommand = new UiCommand(() => run(async () =>
        {
            // The save is gated on Reviewed, and on RepeatConfirmed too when the preview marks a
            // repeated stage. The returned id lets the reload select the new document, and
            // ReadCoreAsync then shows the stored original instead of the preview.
            var id = await Task.Run(() => service.SaveAsync(company!.Id, preview!, Reviewed, RepeatConfirmed));
            await ReloadAsync(selected!.Item.InvoiceId, id);
            await ReadCoreAsync();
        }, "Mahndokument unveränderlich lokal erzeugt; kein Versand."),
            () => Enabled() && preview is not null && Reviewed && (!preview.Input.RepeatedStage || RepeatConfirmed)
                && !settingsDirty && !blockDirty);
        SaveBlockCommand = new UiCommand(() => run(async () =>
        {
            // With CustomerBlock set, the invoice id is null and the block applies to the partner;
            // an empty Until becomes null, otherwise it must parse.
            var b = new Domain.Dunning.DunningBlock(selected!.Item.PartnerId, CustomerBlock ? null :
                selected.Item.InvoiceId, Blocked,
                string.IsNullOrWhiteSpace(Until) ? null : Parse(Until), BlockNote);
            await Task.Run(() => service.SaveBlockAsync(company!.Id, data!.Revision, b));
            await ReloadAsync(selected.Item.InvoiceId);
        }, "Mahnsperrenstand nachvollziehbar gespeichert."),
            () => Enabled() && data is not null && selected is not null && blockDirty && !settingsDirty && !documentDirty);
        // Reading replaces the display, so it is only offered when nothing is pending.
        ReadCommand = new UiCommand(() => run(ReadCoreAsync,
            "Historisches lokales Dokument gelesen; kein Versand."),
            () => Enabled() && SelectedDocument is not null && !HasChanges);
        VoidCommand = new UiCommand(() => run(async () =>
        {
            // The selected invoice is captured before the service call so the reload reselects it.
            var invoice = selected?.Item.InvoiceId;
            // Note is sent as the void text; the command stays disabled while Note is blank, while
            // a preview exists, or when the document is already voided.
            await Task.Run(() => service.VoidAsync(company!.Id,
                data!.Revision, document!.Id, Note));
            await ReloadAsync(invoice);
        }, "Lokales Mahndokument aufgehoben; OP und Journal unverändert."),
            () => Enabled() && data is not null && document is { Voided: false } &&
                  !settingsDirty && !blockDirty && preview is null && !string.IsNullOrWhiteSpace(Note));
        // The confirmation and file dialog run outside `run`; format and template id are captured
        // before the dialog, and a cancelled dialog returns with no work done.
        ExportCommand = new UiCommand(async () =>
        {
            if (!interaction.Confirm(
                IsOfficeOutput
                    ? "Bearbeitbare unverschlüsselte Kopie des gespeicherten historischen Mahnstands ausgeben? Änderungen außerhalb von GDesk verändern das archivierte PDF nicht. Aktuellen Zahlungsstand vor Verwendung prüfen."
                    : "Das gespeicherte historische Original wird unverschlüsselt als lokale PDF-Datei ausgegeben. Aktuellen Zahlungsstand vor Verwendung gesondert prüfen. Exportieren?")) return;
            var format = SelectedOutputFormat;
            var templateId = SelectedOutputTemplate?.Id;
            var path = IsOfficeOutput ?
                dialogs.SaveOffice(format.Extension) : dialogs.SavePdf();
            if (path is null) return;
            await run(async () =>
            {
                var id = SelectedDocument!.Id;
                Exception? original = null;
                try
                {
                    if (format.Extension == ".pdf")
                        await Task.Run(() => service.ExportPdfAsync(company!.Id, id, path));
                    else
                    {
                        var template = templateId ??
                            throw new InvalidOperationException(
                                "Passende DOTX-/OTT-Vorlage wählen.");
                        // The template bytes are read from the templates service and passed to the
                        // Office export.
                        var bytes = documentTemplates!.Read(template);
                        await Task.Run(() => service.ExportOfficeAsync(
                            company!.Id, id, path, bytes));
                    }
                }
                catch (Exception ex) { original = ex; }
                // The reload runs whether or not the export failed. ExceptionDispatchInfo then
                // rethrows the original with its stack intact, so `run` reports it, and
                // ReadCoreAsync is reached only on success.
                await ReloadAsync(selected?.Item.InvoiceId, id);
                if (original is not null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo
                        .Capture(original).Throw();
                await ReadCoreAsync();
            }, "Mahndokument lokal ausgegeben; kein Versand.");
        }, () => Enabled() && dialogs is not null && SelectedDocument is { Voided: false } &&
                 !HasChanges && preview is null &&
                 (!IsOfficeOutput || SelectedOutputTemplate is not null));
    }

    public UiCommand LoadCommand { get; }
    public UiCommand SaveSettingsCommand { get; }
    public UiCommand PreviewCommand { get; }
    public UiCommand SaveCommand { get; }
    public UiCommand SaveBlockCommand { get; }
    public UiCommand ReadCommand { get; }
    public UiCommand VoidCommand { get; }
    public UiCommand ExportCommand { get; }
    public ObservableCollection<Application.Dunning.DunningCandidate> Items { get; } = [];
    public ObservableCollection<DunningTemplateEditor> Templates { get; } = [];
    public ObservableCollection<Domain.Dunning.DunningBlock> Blocks { get; } = [];
    public ObservableCollection<Application.Dunning.DunningDocumentInfo> Documents { get; } = [];
    public ObservableCollection<Application.Dunning.DunningHistory> History { get; } = [];
    public IReadOnlyList<int> Stages { get; } = [1, 2, 3];
    /// <summary>
    /// An unsaved preview counts as a change even after documentDirty has been cleared.
    /// </summary>
    public bool HasChanges => settingsDirty || documentDirty || blockDirty || preview is not null;
    public string CompanyName => company?.Name ?? "Kein Mandant";
    public string Display { get => display; private set => Set(ref display, value); }
    public string Info { get => info; private set => Set(ref info, value); }
    public Application.Dunning.DunningCandidate? SelectedInvoice
    {
        get => selected;
        set
        {
            // Choosing an invoice with the same id does nothing, which avoids reset loops from
            // list rebuilds.
            if (selected?.Item.InvoiceId == value?.Item.InvoiceId) return;
            // When not filling, a change is refused if the view is not ready or the user declines
            // to discard a pending document or block change. Raising Changed with the old value
            // makes the bound control snap back.
            if (!filling && (!ready() || ((documentDirty || blockDirty) && !ConfirmDiscard())))
            {
                Changed(nameof(SelectedInvoice));
                Changed(nameof(RecipientVatId));
                return;
            }
            selected = value;
            Changed(nameof(SelectedInvoice));
            Changed(nameof(RecipientVatId));
            // A user selection starts a clean action with a fresh preview, note, block fields and
            // deadline.
            if (!filling) ResetAction();
        }
    }
    public Application.Dunning.DunningDocumentInfo? SelectedDocument
    {
        get => document;
        set { Set(ref document , value); RefreshCommands(); }
    }
    public string Date
    {
        get => date;
        // While changes are pending, a new date is refused and Changed reverts the UI. Otherwise
        // the results are cleared and the user must reload; nothing reloads automatically.
        set { if (!filling && HasChanges) Changed(nameof(Date)); else if (Set(ref date, value) && !filling) { ClearResults(); Info = "Stichtag geändert. Neu laden."; } }
    }
    public string Deadline { get => deadline; set { if (Set(ref deadline, value)) ActionChanged(); } }
    public string Note { get => note; set { if (Set(ref note, value)) ActionChanged(); } }
    /// <summary>
    /// A stage change invalidates the action and rebuilds the candidate list, keeping the selected
    /// invoice if it is still a candidate for the new stage.
    /// </summary>
    public int Stage { get => stage; set { if (Set(ref stage, value) && !filling) { ActionChanged(); RebuildItems(); } } }
    public bool Reviewed { get => reviewed; set { Set(ref reviewed, value); RefreshCommands(); } }
    public bool RepeatConfirmed { get => repeat; set { Set(ref repeat, value); RefreshCommands(); } }
    public bool RepeatRequired => preview?.Input.RepeatedStage ?? false;
    public string Sender { get => sender; set { if (Set(ref sender, value)) SettingsChanged(); } }
    public string Address { get => address; set { if (Set(ref address, value)) SettingsChanged(); } }
    public string Contact { get => contact; set { if (Set(ref contact, value)) SettingsChanged(); } }
    public string PaymentInstructions { get => payment; set { if (Set(ref payment, value)) SettingsChanged(); } }
    public string SettingsNote { get => settingsNote; set { if (Set(ref settingsNote, value)) SettingsChanged(); } }
    public bool CustomerBlock { get => customerBlock; set { if (Set(ref customerBlock, value)) BlockChanged(); } }
    public bool Blocked { get => blocked; set { if (Set(ref blocked, value)) BlockChanged(); } }
    public string Until { get => until; set { if (Set(ref until, value)) BlockChanged(); } }
    public string BlockNote { get => blockNote; set { if (Set(ref blockNote, value)) BlockChanged(); } }
    /// <summary>
    /// Clears the preview and both confirmations through backing fields, so the notifications are
    /// raised by hand.
    /// </summary>
    void Invalidate()
    {
        preview = null;
        reviewed = repeat = false;
        Display = "";
        Changed(nameof(Reviewed));
        Changed(nameof(RepeatConfirmed));
        Changed(nameof(RepeatRequired));
        RefreshCommands();
    }
    /// <summary>
    /// The three helpers differ only in which dirty flag they set, and all of them do nothing
    /// during filling.
    /// </summary>
    void ActionChanged() { if (!filling) { documentDirty = true; Invalidate(); } }
    void BlockChanged() { if (!filling) { blockDirty = true; Invalidate(); } }
    void SettingsChanged() { if (!filling) { settingsDirty = true; Invalidate(); } }
    public string SenderVatId { get => senderVatId; set { if (Set(ref senderVatId, value)) SettingsChanged(); } }
    public string RecipientVatId => selected?.Item.Recipient.Profile.VatId ?? "";
    public bool ConfirmDiscard() => !HasChanges || interaction.Confirm("Ungespeicherte Mahnvorlagen, Mahnsperre oder Dokumentvorschau verwerfen?");
    /// <summary>
    /// Skips loading while anything is pending, so navigation cannot silently drop unsaved work.
    /// </summary>
    public Task EnsureLoadedAsync() => HasChanges ? Task.CompletedTask : LoadAsync();
    public Task LoadAsync() => ReloadAsync(selected?.Item.InvoiceId);
    public void SetCompany(Application.Workspace.CompanyInfo? value)
    {
        // Setting the same company id again is a no-op. Otherwise results and drafts are cleared
        // and settings reset to defaults for the company name. Workspace data is not loaded here;
        // that needs LoadAsync.
        if (company?.Id == value?.Id) return;
        company = value;
        ClearResults();
        filling = true;
        FillSettings(Domain.Dunning.DunningRules.Defaults(company?.Name ?? ""));
        filling = false;
        // Filling the defaults set no dirty flags, and this clears any that were left from the
        // previous company.
        settingsDirty = documentDirty = blockDirty = false;
        Info = "";
        Changed(nameof(CompanyName));
        RefreshCommands();
    }
    void ClearResults()
    {
        // ResetAction at the end sets filling back to false, so callers that fill afterwards must
        // set it again.
        filling = true;
        data = null;
        Items.Clear(); Blocks.Clear(); Documents.Clear(); History.Clear();
        selected = null; document = null;
        Changed(nameof(SelectedInvoice));
        Changed(nameof(RecipientVatId));
        Changed(nameof(SelectedDocument));
        ResetAction();
    }
    void ResetAction()
    {
        filling = true;
        Invalidate();
        note = blockNote = until = ""; customerBlock = false; blocked = true;
        // The deadline is reset to 14 days after the date. In year 9999 AddDays could overflow,
        // and an unparsable date has no day to add to, so in both cases the deadline copies the
        // date text.
        deadline = DateOnly.TryParseExact(date, "yyyy-MM-dd", out var day) && day.Year < 9999 ? day.AddDays(14).ToString("yyyy-MM-dd") : date;
        documentDirty = blockDirty = false;
        filling = false;
        foreach (var p in new[] { nameof(Note), nameof(BlockNote), nameof(Until), nameof(CustomerBlock), nameof(Blocked), nameof(Deadline) }) Changed(p);
        RefreshCommands();
    }
    /// <summary>
    /// Writes backing fields directly, then raises Changed for each settings property.
    /// </summary>
    void FillSettings(Domain.Dunning.DunningSettings settings)
    {
        sender = settings.Sender; address = settings.Address; senderVatId = settings.VatId ?? ""; contact = settings.Contact;
        payment = settings.PaymentInstructions; settingsNote = settings.Note;
        Templates.Clear();
        foreach (var template in settings.Templates)
        {
            var editor = new DunningTemplateEditor(template);
            // Any later edit in a template editor marks the settings dirty; SettingsChanged
            // ignores it while filling.
            editor.PropertyChanged += (_, _) => SettingsChanged();
            Templates.Add(editor);
        }
        foreach (var p in new[] { nameof(Sender), nameof(Address), nameof(SenderVatId), nameof(Contact), nameof(PaymentInstructions), nameof(SettingsNote) }) Changed(p);
    }
    void RebuildItems()
    {
        // Without loaded data there is nothing to rebuild, and the list is left as it is.
        if (data is null) return;
        var id = selected?.Item.InvoiceId;
        filling = true;
        Items.Clear();
        // Candidates are computed from the loaded data, Date and Stage without another service
        // call; Parse throws if Date is malformed.
        foreach (var c in Application.Dunning.DunningService.Candidates(data, Parse(Date), Stage)) Items.Add(c);
        selected = Items.SingleOrDefault(x => x.Item.InvoiceId == id);
        filling = false;
        Changed(nameof(SelectedInvoice)); Changed(nameof(RecipientVatId));
    }
    async Task ReloadAsync(Guid? invoice = null, Guid? saved = null)
    {
        // The date is parsed before anything is cleared, so an invalid date leaves the current
        // view intact.
        var day = Parse(Date);
        ClearResults();
        // With no company, the lists stay empty after ClearResults.
        if (service is null || company is null) return;
        data = await Task.Run(() => service!.LoadAsync(company!.Id, day));
        filling = true;
        // A workspace without stored settings shows the defaults built from the company name.
        FillSettings(data.Settings ?? Domain.Dunning.DunningRules.Defaults(company.Name));
        foreach (var block in data.Blocks) Blocks.Add(block);
        foreach (var item in data.Documents) Documents.Add(item);
        foreach (var item in data.History) History.Add(item);
        settingsDirty = documentDirty = blockDirty = false;
        filling = false;
        RebuildItems();
        filling = true;
        // Invoice and document are reselected by id; a null id or one that is gone leaves nothing
        // selected.
        selected = Items.SingleOrDefault(x => x.Item.InvoiceId == invoice);
        document = Documents.SingleOrDefault(x => x.Id == saved);
        filling = false;
        Changed(nameof(SelectedInvoice)); Changed(nameof(RecipientVatId)); Changed(nameof(SelectedDocument));
        Info = $"{Items.Count} Ausgangsrechnungen · {Documents.Count} lokale Dokumente · Stand {data.Revision}. Stufen werden manuell gewählt; Dokumenterzeugung ist kein Versand. Vorlagen, Mahnsperre und Dokumententwurf jeweils getrennt abschließen.";
        RefreshCommands();
    }
    async Task ReadCoreAsync()
    {
        // Any preview is dropped first, so the display then shows only the stored original.
        Invalidate();
        var r = await Task.Run(() => service.ReadAsync(company!.Id, document!.Id));
        Display = "HISTORISCHES ORIGINAL · aktueller Zahlungsstand kann abweichen\n\n" + r.Preview.Text;
        RefreshCommands();
    }
    public void RefreshCommands()
    {
        RefreshDocumentTemplates();
        foreach (var c in new[] { LoadCommand, SaveSettingsCommand, PreviewCommand, SaveCommand, SaveBlockCommand, ReadCommand, VoidCommand, ExportCommand, ApplyCompanyProfileCommand }) c?.Refresh();
        Changed(nameof(RepeatRequired));
    }
    /// <summary>
    /// Every command requires this, plus its own conditions.
    /// </summary>
    bool Enabled() => ready() && service is not null && company is not null;
    static DateOnly Parse(string text)
    {
        // Only exact yyyy-MM-dd in invariant culture is accepted; the DateOnly default value is
        // rejected as well.
        if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var value) || value == default)
            throw new Domain.DomainValidationException("Datum als yyyy-MM-dd eingeben.");
        return value;
    }
}
