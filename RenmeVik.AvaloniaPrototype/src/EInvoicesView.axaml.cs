/*
 * Lets the user browse, search, check and archive e-invoices for the selected company in an
 * Avalonia view. The host supplies callbacks through SetActions and the current database and
 * company through SetWorkspace, which builds the services and resets the list. ActivateAsync loads
 * the catalog on a worker thread, filters it by the search text and shows the detail of the
 * selected row. Button handlers hand their work to the host's run delegate, so SetActions must
 * come before any click. The filling flag mutes the search and selection handlers while the code
 * itself changes the list.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RenmeVik.Application.Documents;
using RenmeVik.Application.EInvoices;
using RenmeVik.Application.Workspace;
using RenmeVik.Infrastructure.Documents;
using RenmeVik.Infrastructure.EInvoices;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class EInvoicesView : UserControl
{
    private IReadOnlyList<EInvoiceInfo> catalog = [];
    private LocalLedgerDatabase? database;
    private CompanyInfo? company;
    private EInvoiceService? service;
    private DocumentService? documents;
    private EInvoiceDetail? detail;
    /// <summary>
    /// True while the code sets the search text, the items source or the selection, so Search and
    /// SelectInvoice ignore the events this raises.
    /// </summary>
    private bool filling;
    /// <summary>
    /// Null when no row is selected or Rows is not built yet.
    /// </summary>
    private EInvoiceInfo? Selected => (Rows?.SelectedItem as EInvoiceArchiveRow)?.Info;
    /// <summary>
    /// The host wraps each user action in this delegate, and the handlers await it rather than
    /// their work directly.
    /// </summary>
    private Func<Func<Task>, Task>? run;
    private Func<Task>? refreshWorkspace;
    private Func<EInvoiceDetail, Task>? transfer;
    private Action<string>? report;

    public EInvoicesView() => InitializeComponent();

    internal void SetActions(
        Func<Func<Task>, Task> run,
        Func<Task> refreshWorkspace,
        Func<EInvoiceDetail, Task> transfer,
        Action<string> report)
    {
        this.run = run;
        this.refreshWorkspace = refreshWorkspace;
        this.transfer = transfer;
        this.report = report;
    }

    internal void SetWorkspace(LocalLedgerDatabase? selectedDatabase, CompanyInfo? selectedCompany)
    {
        // Skips the rebuild for the same database instance and the same company id, including the
        // case where both are null, so a new CompanyInfo object with the same id counts as
        // unchanged.
        if (ReferenceEquals(database, selectedDatabase) && company?.Id == selectedCompany?.Id) return;
        database = selectedDatabase;
        company = selectedCompany;
        if (database is not null)
        {
            var files = new LocalDocumentFiles();
            // One document store backs both services, so archived e-invoices and their originals
            // use the same store and file access.
            var store = new SqliteDocumentStore(database, "SelbenixDesk Avalonia");
            documents = new(store, files);
            service = new(new SqliteEInvoiceStore(database, "SelbenixDesk Avalonia"),
                new LocalEInvoiceProcessor(new LocalEInvoiceEngine()), store, files);
        }
        else { service = null; documents = null; }
        catalog = [];
        // Without filling, clearing the text and the source would trigger Search and SelectInvoice
        // against a half-reset view.
        filling = true;
        SearchInput.Text = null;
        Rows.ItemsSource = null;
        filling = false;
        ClearDetail();
        Workspace.IsVisible = company is not null;
        NoCompany.IsVisible = company is null;
    }

    internal async Task ActivateAsync(Guid? id = null)
    {
        // Without an explicit id the current selection is kept, so a plain reload stays on the
        // same document.
        if (service is not { } current || company is not { } selected) return;
        id ??= Selected?.DocumentId;
        catalog = await Task.Run(() => current.LoadAsync(selected.Id));
        // selectFirst is true here, so if id is not among the filtered rows the first row is
        // chosen instead.
        Filter(id, true);
        await LoadDetailAsync();
    }

    private async void Reload(object? sender, RoutedEventArgs e) => await run!(() => ActivateAsync());

    private void Search(object? sender, TextChangedEventArgs e)
    {
        // Rows is null if the text changes during InitializeComponent.
        if (filling || Rows is null) return;
        // selectFirst is false, so a row stays selected only if it still matches, and otherwise
        // the detail is cleared.
        Filter(Selected?.DocumentId, false);
        if (Selected is null) ClearDetail();
    }

    private void Filter(Guid? id, bool selectFirst)
    {
        var search = SearchInput.Text?.Trim() ?? "";
        // The search text is matched against the fields joined with spaces. An empty search
        // matches every item, and a query can span two adjacent fields.
        var rows = catalog
            .Where(item => $"{item.FileName} {item.Number} {item.Seller} {item.Buyer} {item.Sha256}"
                .Contains(search, StringComparison.CurrentCultureIgnoreCase))
            .Select(item => new EInvoiceArchiveRow(item)).ToArray();
        filling = true;
        try
        {
            Rows.ItemsSource = rows;
            // For example, with rows A, B and C and an id equal to B, B is selected. With an id
            // matching nothing, A is selected only when selectFirst is true, and otherwise nothing
            // is.
            Rows.SelectedItem = rows.FirstOrDefault(item =>
                id is { } key && item.Info.DocumentId == key)
                ?? (selectFirst ? rows.FirstOrDefault() : null);
        }
        finally { filling = false; }
    }

    private async void SelectInvoice(object? sender, SelectionChangedEventArgs e)
    {
        // The Details check ignores selection events that arrive before the component is built.
        if (!filling && run is not null && Details is not null) await run(LoadDetailAsync);
    }

    private async Task LoadDetailAsync()
    {
        // Clearing first means an empty selection or an early return leaves no stale detail on
        // screen.
        ClearDetail();
        if (service is not { } current || company is not { } selected
            || Selected is not { } info) return;
        var result = await Task.Run(() => current.ReadAsync(selected.Id, info.DocumentId));
        detail = result;
        Details.IsVisible = true;
        SourceText.Text = $"{info.FileName} · SHA-256 {info.Sha256}";
        PreviewButton.IsVisible = Path.GetExtension(info.FileName)
            .Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        var latest = result.History.Last().Assessment;
        // Transfer is enabled only for the newest check, and only when that check passed and its
        // reading is in EUR with type code "380".
        TransferButton.IsEnabled = latest.Status == RenmeVik.Domain.EInvoices.EInvoiceStatus.Passed
            && latest.Reading is { Currency: "EUR", TypeCode: "380" };
        // Reversing the history lists the newest version first, so index 0 selects the latest
        // check.
        var choices = result.History.Reverse().Select(version => new FormChoice<EInvoiceValidationInfo>(version,
            $"Version {version.Version} · {version.TimestampUtc.ToLocalTime():dd.MM.yyyy HH:mm} · "
            + $"{RenmeVik.Domain.EInvoices.EInvoiceAssessment.Label(version.Assessment.Status)}")).ToArray();
        History.ItemsSource = choices;
        History.SelectedIndex = 0;
    }

    private void ClearDetail()
    {
        detail = null;
        Details.IsVisible = false;
        History.ItemsSource = null;
    }

    private async void OpenValidation(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            // Opens the stored report for the history version chosen in the list, not necessarily
            // the newest.
            if (Selected is not { } file || History.SelectedItem is not FormChoice<EInvoiceValidationInfo> selected
                || TopLevel.GetTopLevel(this) is not Window owner)
                return;
            await new EInvoiceInspectionWindow(file, selected.Value).ShowDialog(owner);
        });
    }

    private async void Inspect(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is not { } current || company is not { } selected) return;
            if (TopLevel.GetTopLevel(this) is not Window owner) return;
            var files = await owner.StorageProvider.OpenFilePickerAsync(new()
            {
                Title = "Lokale E-Rechnung auswählen",
                FileTypeFilter = [InvoiceFiles]
            });
            // Cancelling the picker yields no file. The picked file is disposed when the action
            // ends.
            using var file = files.FirstOrDefault();
            if (file is null) return;
            // Only files with a local path are accepted, and any other file raises a validation
            // error inside run.
            var path = file.TryGetLocalPath()
                ?? throw new RenmeVik.Domain.DomainValidationException("Bitte eine lokale XML- oder PDF-Datei auswählen.");
            var inspection = await Task.Run(() => current.InspectFileAsync(selected.Id, path));
            // A null result means the dialog was closed without archiving.
            var result = await new EInvoiceInspectionWindow(current, inspection, selected).ShowDialog<EInvoiceArchiveResult?>(owner);
            if (result is null) return;
            // The search is cleared so the newly archived document is not filtered out after the
            // reload.
            SearchInput.Text = null;
            await refreshWorkspace!();
            await ActivateAsync(result.DocumentId);
            report!(result.AlreadyExists
                ? "Original bereits archiviert. Der vorhandene Prüfstand ist ausgewählt."
                : "E-Rechnung und Prüfbericht archiviert.");
        });
    }

    private async void Revalidate(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is not { } current || company is not { } selected || Selected is not { } info) return;
            // The current version is passed along, and reselecting the document afterwards shows
            // the new check at the top of the history.
            await Task.Run(() => current.RevalidateAsync(selected.Id, info.DocumentId, info.Version));
            await ActivateAsync(info.DocumentId);
            report!("Neuer Prüfstand gespeichert.");
        });
    }

    private async void Transfer(object? sender, RoutedEventArgs e)
        => await run!(async () => { if (detail is { } current) await transfer!(current); });

    private async void PreviewOriginal(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (documents is not { } current || company is not { } selected || Selected is not { } file
                || TopLevel.GetTopLevel(this) is not Window owner) return;
            var original = await Task.Run(() => current.ReadAsync(selected.Id, file.DocumentId));
            // The preview window receives a copy of the stored content.
            await new DocumentPreviewWindow(original.FileName, original.MediaType, original.CopyContent()).ShowDialog(owner);
        });
    }

    private async void ExportOriginal(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (documents is not { } current || company is not { } selected || Selected is not { } file
                || TopLevel.GetTopLevel(this) is not Window owner) return;
            var path = await LocalExportPicker.PickAsync(owner.StorageProvider,
                "Unverschlüsselte Kopie des Originals speichern", file.FileName);
            // A null path means the user cancelled the save dialog.
            if (path is null) return;
            await Task.Run(() => current.ExportAsync(selected.Id, file.DocumentId, path));
            report!("Unverändertes Original exportiert.");
        });
    }

    /// <summary>
    /// Both lower- and upper-case extensions are listed for the picker filter.
    /// </summary>
    private static readonly FilePickerFileType InvoiceFiles = new("E-Rechnungen (XML oder PDF)")
    {
        Patterns = ["*.xml", "*.pdf", "*.XML", "*.PDF"]
    };
}
