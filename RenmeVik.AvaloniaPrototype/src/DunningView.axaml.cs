/*
 * Shows the dunning work for one company: overdue invoices that could be dunned, the dunning
 * letters already issued, and their history. SetWorkspace builds a new store and service and
 * clears the view. ActivateAsync then loads a snapshot for the typed date off the UI thread and
 * refills every list, keeping earlier selections by id. Actions that write data need the typed
 * date to equal loadedDate. Every button handler runs through the run delegate from SetActions,
 * which must be set first because the handlers dereference it with !.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Dunning;
using RenmeVik.Application.Workspace;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Documents;
using RenmeVik.Infrastructure.Dunning;
using RenmeVik.Infrastructure.EInvoices;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;
/// <summary>Dedicated dunning area: workflow is separate from the invoice itself.</summary>
public partial class DunningView : UserControl
{
    LocalLedgerDatabase? database;
    CompanyInfo? company;
    SqliteDunningStore? store;
    DunningService? service;
    DunningWorkspace? workspace;
    /// <summary>
    /// Date of the loaded workspace snapshot. It is reset to default when the workspace changes, so
    /// DateIsCurrent stays false until a load.
    /// </summary>
    DateOnly loadedDate;
    Func<Func<Task>, Task>? run;
    Action<string>? report;
    /// <summary>
    /// Falls back to stage 1 when nothing is selected.
    /// </summary>
    int StageNumber => (Stage.SelectedItem as FormChoice<int>)?.Value ?? 1;
    DunningCandidate? Candidate => (Candidates?.SelectedItem as DunningCandidateRow)?.Candidate;
    DunningDocumentInfo? Selected => (Documents?.SelectedItem as FormChoice<DunningDocumentInfo>)?.Value;
    /// <summary>
    /// False when the text does not parse or differs from the snapshot date, e.g. a snapshot loaded
    /// for 15.03. while the box reads 16.03. disables Prepare, Block and Void until a reload.
    /// </summary>
    bool DateIsCurrent => MainWindow.TryReadDate(AsOf.Text, out var date) && date == loadedDate;
    public DunningView()
    {
        InitializeComponent();
        // Each value is a file extension, used for the suggested file name and to pick the export
        // path in Export.
        Format.ItemsSource = new[]
        {
            new FormChoice<string>(".pdf", "PDF"),
            new FormChoice<string>(".html", "HTML"),
            new FormChoice<string>(".docx", "Word (.docx)"),
            new FormChoice<string>(".odt", "OpenDocument (.odt)")
        };
        Format.SelectedIndex = 0;
        // No settings are loaded yet, so the stage list comes from the default rules.
        Stage.ItemsSource = Stages(null);
        Stage.SelectedIndex = 0;
    }
    internal void SetActions(Func<Func<Task>, Task> run, Action<string> report)
    {
        this.run = run;
        this.report = report;
    }
    internal void SetWorkspace(LocalLedgerDatabase? selectedDatabase, CompanyInfo? selectedCompany)
    {
        // Returns early for the same database instance and company id, so loaded data and
        // selections survive repeated calls.
        if (ReferenceEquals(database, selectedDatabase) && company?.Id == selectedCompany?.Id) return;
        database = selectedDatabase;
        company = selectedCompany;
        // A store and service exist only while a database is selected, and every action checks for
        // them.
        store = database == null ? null : new SqliteDunningStore(database, "MelteVio Avalonia");
        service = store == null ? null : new DunningService(store, new LocalDunningFiles(), new OfficeDocumentFiles());
        workspace = null;
        loadedDate = default;
        // Resets the date to today in the dd.MM.yyyy form that the date checks parse.
        AsOf.Text = DateTime.Today.ToString("dd.MM.yyyy", Program.German);
        Stage.SelectedIndex = 0;
        Candidates.ItemsSource = Documents.ItemsSource = null;
        History.Text = null;
        WorkspacePane.IsVisible = company != null;
        NoCompany.IsVisible = company == null;
        RefreshButtons();
    }
    internal async Task ActivateAsync()
    {
        if (service == null || company == null) return;
        // Captures the selections before the reload, because replacing ItemsSource drops them;
        // they are restored by id below.
        var invoice = Candidate?.Item.InvoiceId;
        var document = Selected?.Id;
        var stage = StageNumber;
        var date = LedgerOperationWindow.RequiredDate(AsOf.Text, "Stichtag");
        // Runs the load on a worker thread so the window stays responsive.
        var loaded = await Task.Run(() => service.LoadAsync(company.Id, date));
        workspace = loaded;
        loadedDate = date;
        var stages = Stages(loaded.Settings);
        Stage.ItemsSource = stages;
        // Keeps the previous stage if the loaded templates still define it, otherwise takes the
        // first one.
        Stage.SelectedItem = stages.FirstOrDefault(choice => choice.Value == stage) ?? stages[0];
        // Runs after the stage is set, because the candidates depend on StageNumber.
        Populate(invoice);
        // Newest letters come first; the label shows "Aufgehoben" for voided letters and the
        // export count otherwise.
        var documents = loaded.Documents.OrderByDescending(row => row.Date)
            .Select(row => new FormChoice<DunningDocumentInfo>(row, $"{row.Date:dd.MM.yyyy} · {row.InvoiceNumber} · Stufe {row.Stage} · {row.Remaining:N2} EUR · {(row.Voided ? "Aufgehoben" : $"{row.Exports} Exporte")}")).ToArray();
        Documents.ItemsSource = documents;
        Documents.SelectedItem = documents.FirstOrDefault(row => row.Value.Id == document) ?? documents.FirstOrDefault();
        // Entries appear newest sequence first, with UTC timestamps shown in local time.
        History.Text = string.Join("\n\n", loaded.History.OrderByDescending(row => row.Sequence)
            .Select(row => $"{row.TimestampUtc.ToLocalTime():dd.MM.yyyy HH:mm} · {row.Actor}\n{row.Note}\nSHA-256 {row.Sha256}"));
        RefreshButtons();
    }
    /// <summary>
    /// Uses the loaded templates, or the default rules when settings is null, ordered by stage
    /// number.
    /// </summary>
    static FormChoice<int>[] Stages(Domain.Dunning.DunningSettings? settings)
        => (settings?.Templates ?? Domain.Dunning.DunningRules.Defaults("").Templates).OrderBy(row => row.Stage)
            .Select(row => new FormChoice<int>(row.Stage, $"{row.Stage} · {row.Title}")).ToArray();
    void Populate(Guid? invoice)
    {
        if (workspace == null || Candidates == null) return;
        // Candidates are computed for loadedDate, not the typed date, and sorted by due date, then
        // invoice number.
        var rows = DunningService.Candidates(workspace, loadedDate, StageNumber).OrderBy(row => row.Item.DueDate)
            .ThenBy(row => row.Item.Number).Select(row => new DunningCandidateRow(row)).ToArray();
        Candidates.ItemsSource = rows;
        Candidates.SelectedItem = rows.FirstOrDefault(row => row.Candidate.Item.InvoiceId == invoice) ?? rows.FirstOrDefault();
        RefreshButtons();
    }
    void ChangeDate(object sender, TextChangedEventArgs e) => RefreshButtons();
    /// <summary>
    /// A stage change recomputes the candidates but keeps the current invoice selected if it is
    /// still listed.
    /// </summary>
    void ChangeStage(object sender, SelectionChangedEventArgs e) => Populate(Candidate?.Item.InvoiceId);
    void SelectCandidate(object sender, SelectionChangedEventArgs e) => RefreshButtons();
    void SelectDocument(object sender, SelectionChangedEventArgs e) => RefreshButtons();
    void RefreshButtons()
    {
        // Events can fire during InitializeComponent before the buttons exist, so the method skips
        // until they are assigned.
        if (PrepareButton == null || VoidButton == null) return;
        // Preparing needs a current date and a candidate with an empty Exclusion; blocking accepts
        // any candidate.
        PrepareButton.IsEnabled = DateIsCurrent && Candidate is { Exclusion.Length: 0 };
        BlockButton.IsEnabled = DateIsCurrent && Candidate != null;
        // Preview and export read stored letters, so they do not depend on the typed date.
        PreviewButton.IsEnabled = Selected != null;
        ExportButton.IsEnabled = Selected is { Voided: false };
        VoidButton.IsEnabled = DateIsCurrent && Selected is { Voided: false };
    }
    async void Reload(object? sender, RoutedEventArgs e) => await run!(ActivateAsync);
    async void EditSettings(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (service == null || database == null || company == null || TopLevel.GetTopLevel(this) is not Window owner) return;
        // Reloads first when the snapshot is missing or stale, so the dialog edits data for the
        // typed date.
        if (!DateIsCurrent || workspace == null) await ActivateAsync();
        var data = workspace;
        if (data == null) return;
        var business = new Application.Business.BusinessService(new SqliteBusinessStore(database, "MelteVio Avalonia"));
        var catalog = await Task.Run(() => business.LoadAsync(company.Id));
        // The business profile is taken as of the snapshot date.
        var profile = catalog.ProfileOn(loadedDate);
        var dialog = new DunningSettingsWindow(service, data, profile);
        // A false result means the dialog was cancelled; nothing is reloaded or reported.
        if (!await dialog.ShowDialog<bool>(owner)) return;
        await ActivateAsync();
        report!("Mahneinstellungen gespeichert.");
    });
    async void ManageTemplates(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (TopLevel.GetTopLevel(this) is Window owner)
            await new OfficeTemplatesWindow(OfficeTemplatesWindow.For(Application.Documents.DocumentTemplatePurpose.Dunning),
                Application.Documents.DocumentTemplatePurpose.Dunning).ShowDialog(owner);
    });
    async void Prepare(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (service == null || Candidate is not { Exclusion.Length: 0 } selected || !DateIsCurrent ||
            TopLevel.GetTopLevel(this) is not Window owner) return;
        // The compose window returns the new letter's id, or null when it is cancelled.
        var id = await new DunningComposeWindow(service, selected.Item, loadedDate, StageNumber).ShowDialog<Guid?>(owner);
        if (id == null) return;
        await ActivateAsync();
        // Switches to the second tab and selects the new letter from the freshly loaded list.
        Areas.SelectedIndex = 1;
        Documents.SelectedItem = Documents.ItemsSource?.Cast<FormChoice<DunningDocumentInfo>>()
            .FirstOrDefault(row => row.Value.Id == id);
        report!("Mahnschreiben lokal gespeichert.");
    });
    async void EditBlock(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (service == null || workspace == null || Candidate is not { } selected || !DateIsCurrent ||
            TopLevel.GetTopLevel(this) is not Window owner) return;
        // The same action window handles the dunning block when given an invoice item.
        if (!await new DunningActionWindow(service, workspace, selected.Item).ShowDialog<bool>(owner)) return;
        await ActivateAsync();
        report!("Mahnsperre aktualisiert.");
    });
    async void Void(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (service == null || workspace == null || Selected is not { Voided: false } document || !DateIsCurrent ||
            TopLevel.GetTopLevel(this) is not Window owner) return;
        // Given a letter that is not voided, the action window voids it.
        if (!await new DunningActionWindow(service, workspace, document).ShowDialog<bool>(owner)) return;
        await ActivateAsync();
        report!("Mahnschreiben aufgehoben.");
    });
    async void Preview(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (store == null || company == null || Selected is not { } document || TopLevel.GetTopLevel(this) is not Window owner)
            return;
        // Reads the stored PDF, so voided letters can still be previewed.
        var pdf = await Task.Run(() => store.ReadPdfAsync(company.Id, document.Id, CancellationToken.None));
        await new DocumentPreviewWindow(FileName(document, ".pdf"), "application/pdf", pdf.Content).ShowDialog(owner);
    });
    async void Export(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (service == null || company == null || Selected is not { Voided: false } document ||
            Format.SelectedItem is not FormChoice<string> format || TopLevel.GetTopLevel(this) is not Window owner) return;
        var path = await LocalExportPicker.PickAsync(owner.StorageProvider, "Mahnschreiben unverschlüsselt speichern",
            FileName(document, format.Value));
        if (path == null) return;
        await Task.Run(async () =>
        {
            // HTML and PDF are exported directly. Word and OpenDocument need the selected office
            // template: .dotx for .docx, .ott for .odt.
            if (format.Value == ".html")
                await service.ExportAsync(company.Id, document.Id, path);
            else if (format.Value == ".pdf")
                await service.ExportPdfAsync(company.Id, document.Id, path);
            else
            {
                var templates = OfficeTemplatesWindow.For(Application.Documents.DocumentTemplatePurpose.Dunning);
                var choice = templates.Selected(format.Value == ".docx" ? ".dotx" : ".ott");
                var template = templates.Read(choice.Id);
                await service.ExportOfficeAsync(company.Id, document.Id, path, template);
            }
        });
        // Reloads only when the date is current, which refreshes the export count without loading
        // a different date.
        if (DateIsCurrent) await ActivateAsync();
        report!("Mahnschreiben exportiert.");
    });
    /// <summary>
    /// Joins the letter date as yyyyMMdd and its id as 32 hex digits without hyphens, then the
    /// extension.
    /// </summary>
    static string FileName(DunningDocumentInfo document, string extension)
        => $"Mahnung-{document.Date:yyyyMMdd}-{document.Id:N}{extension}";
}
