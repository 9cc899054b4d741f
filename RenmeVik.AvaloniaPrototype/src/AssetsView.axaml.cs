/*
 * Shows one company's fixed-asset register in an Avalonia control and opens dialogs to register,
 * change, undo, void and export assets. SetWorkspace binds a database and company and builds the
 * AssetService, and ActivateAsync then loads the list for the as-of date. Selecting a row fills
 * the details, monthly plan and history from the shared view and current fields, and selecting a
 * history entry decides whether undo is allowed. SetActions must be called before any button is
 * used, since every handler calls the stored callbacks without a null check.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Assets;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain.Assets;
using RenmeVik.Infrastructure.Assets;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class AssetsView : UserControl
{
    private LocalLedgerDatabase? database;
    private CompanyInfo? company;
    private AssetService? service;
    private AssetView? view;
    private DocumentInfo? document;
    /// <summary>
    /// Catalog entry of the selected row, set by SelectAsset and read by SelectHistory, Edit and
    /// ShowOperationAsync.
    /// </summary>
    private RegisteredAsset? current;
    /// <summary>
    /// Each button handler passes its work through this callback instead of awaiting it directly.
    /// </summary>
    private Func<Func<Task>, Task>? run;
    private Func<AssetProposal, Task<bool>>? transfer;
    private Func<Window, DocumentInfo, Task>? preview;
    private Action<string>? report;

    /// <summary>
    /// Null when nothing is selected or the list control does not exist yet.
    /// </summary>
    private AssetProjection? Selected => (Rows?.SelectedItem as AssetListRow)?.Item;

    public AssetsView() => InitializeComponent();

    internal void SetActions(Func<Func<Task>, Task> run, Func<AssetProposal, Task<bool>> transfer,
        Func<Window, DocumentInfo, Task> preview, Action<string> report)
    {
        this.run = run;
        this.transfer = transfer;
        this.preview = preview;
        this.report = report;
    }

    internal void SetWorkspace(LocalLedgerDatabase? selectedDatabase, CompanyInfo? selectedCompany)
    {
        // Same database instance and same company id means nothing changed; two nulls also count
        // as equal.
        if (ReferenceEquals(database, selectedDatabase) && company?.Id == selectedCompany?.Id)
            return;
        database = selectedDatabase;
        company = selectedCompany;
        // A new service is built even when only the company changes within the same database.
        service = database is null
            ? null
            : new AssetService(new SqliteAssetStore(database, "SelbenixDesk Avalonia"), new LocalAssetFiles());
        // Drops the previous company's data without loading new rows; ActivateAsync does the
        // loading.
        view = null;
        Rows.ItemsSource = null;
        Balance.Text = null;
        // The as-of date defaults to 31 December of the current year, written as dd.MM.yyyy.
        AsOf.Text = new DateOnly(DateTime.Today.Year, 12, 31).ToString("dd.MM.yyyy", Program.German);
        NoCompany.IsVisible = company is null;
        WorkspacePane.IsVisible = company is not null;
    }

    /// <summary>
    /// Passes the selected asset's id so the same asset stays selected after the reload.
    /// </summary>
    internal Task ActivateAsync() => LoadViewAsync(Selected?.Asset.Id);

    private async Task LoadViewAsync(Guid? select)
    {
        // Does nothing until both a service and a company are set.
        if (service is not { } currentService || company is not { } selected)
            return;
        var date = LedgerOperationWindow.RequiredDate(AsOf.Text, "Anlagenstichtag");
        // The store is queried on a worker thread, and the result is applied to the controls after
        // the await.
        view = await Task.Run(() => currentService.LoadViewAsync(selected.Id, date));
        var rows = view.Projections.Select(item => new AssetListRow(item)).ToArray();
        Rows.ItemsSource = rows;
        // A null or unknown id matches no row, so the first row is selected; an empty list leaves
        // nothing selected.
        Rows.SelectedItem = rows.FirstOrDefault(row => row.Item.Asset.Id == select) ?? rows.FirstOrDefault();
        Balance.Text = $"{rows.Length} Anlagen · Jahres-AfA bis {date:dd.MM.yyyy} · "
            + $"geplant {view.YearPlan:N2} EUR · zugeordnet {view.YearAssigned:N2} EUR";
    }

    private void SelectAsset(object? sender, SelectionChangedEventArgs e)
    {
        // Guards against the event firing before the named controls exist.
        if (Details is null)
            return;
        // Resets first, so an empty selection leaves the panel hidden and no stale asset or
        // document behind.
        document = null;
        current = null;
        Details.IsVisible = false;
        if (Selected is not { } item || view?.Catalog is not { } data)
            return;

        Details.IsVisible = true;
        // Single requires exactly one catalog entry with the projection's id.
        var row = current = data.Assets.Single(asset => asset.Definition.Id == item.Asset.Id);
        var definition = row.Definition;
        var voided = AssetRules.Voided(row.Changes);
        var retired = AssetRules.Retirement(row.Changes) != null;
        // Voided or retired assets cannot be edited or operated on; voiding also needs zero active
        // depreciations.
        OperateButton.IsEnabled = EditButton.IsEnabled = !voided && !retired;
        VoidButton.IsEnabled = !voided && !retired && AssetRules.ActiveDepreciations(row.Changes).Count == 0;
        Heading.Text = $"{definition.Number} · {item.Profile.Name}\n{item.Status} am {item.AsOf:dd.MM.yyyy}";
        // The document may be absent, and the preview button is shown only if the renderer
        // supports its media type.
        document = data.Documents.FirstOrDefault(row => row.Id == definition.DocumentId);
        OriginalButton.IsVisible = DocumentPreviewRenderer.Supports(document?.MediaType);
        var acquisition = data.Journals.Single(row => row.Id == definition.AcquisitionJournalId);
        // Blank or missing values such as an empty location or review note are left out of the
        // text.
        AssetDetails.Text = string.Join('\n', new[]
        {
            $"Anschaffung {definition.Acquired:dd.MM.yyyy} · Nutzungsbeginn {definition.InUse:dd.MM.yyyy}",
            $"Kosten {definition.Cost:N2} EUR · Restwert {definition.Residual:N2} EUR · {definition.LifeMonths} Monate",
            $"Geplante AfA {item.PlannedDepreciation:N2} EUR · zugeordnet {item.AssignedDepreciation:N2} EUR",
            $"Planbuchwert {item.PlannedBookValue:N2} EUR · Wert nach Zuordnungen {item.AssignedBookValue:N2} EUR",
            "Anlagenkonto " + Account(definition.AssetAccountId) + " · AfA-Aufwand " + Account(definition.ExpenseAccountId),
            $"Quelle {acquisition.Date:dd.MM.yyyy} · {acquisition.Number} · Position {definition.SourcePosition + 1}",
            document?.FileName, item.Profile.Location, item.Profile.Serial, definition.ReviewNote
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Lets each month matched to a journal show that journal's number through a direct lookup.
        var journals = data.Journals.ToDictionary(row => row.Id);
        Months.ItemsSource = item.Months.Select(month => $"{month.Date:dd.MM.yyyy} · {month.Amount:N2} EUR · "
            + $"Planbuchwert {month.PlannedBookValue:N2} EUR" +
            (month.MatchedJournalId is { } id ? " · " + journals[id].Number : ""))
            .ToArray();
        // Shows the newest history entry first; selecting index 0 runs SelectHistory for it.
        History.ItemsSource = row.History.Reverse().Select(item =>
            new FormChoice<AssetHistory>(item, $"v{item.Change.Version} · {item.Change.Date:dd.MM.yyyy} · "
                + ActionLabel(item.Change.Action))).ToArray();
        History.SelectedIndex = 0;

        // Falls back to the raw id text when no account with that id is in the catalog.
        string Account(Guid id) => data.Accounts.FirstOrDefault(row => row.Id == id)?.Number ?? id.ToString();
    }

    private void SelectHistory(object? sender, SelectionChangedEventArgs e)
    {
        if (HistoryInfo is null || UndoButton is null)
            return;
        UndoButton.IsEnabled = false;
        HistoryInfo.Text = null;
        if (History.SelectedItem is not FormChoice<AssetHistory> choice
            || current is not { } asset)
            return;
        var row = choice.Value.Change;
        var retirement = AssetRules.Retirement(asset.Changes);
        // Undo is allowed only for the retirement, or, when there is none, for the latest-dated
        // active depreciation, so changes are undone in reverse order.
        UndoButton.IsEnabled = !AssetRules.Voided(asset.Changes)
            && (retirement?.Id == row.Id
            || retirement is null && AssetRules.ActiveDepreciations(asset.Changes)
                .OrderBy(change => change.Date)
                .LastOrDefault()?.Id == row.Id);
        // The stored UTC timestamp is shown in local time.
        HistoryInfo.Text = $"{choice.Value.TimestampUtc.ToLocalTime():dd.MM.yyyy HH:mm} · {choice.Value.Actor}\n{row.Note}";
    }

    private async void Reload(object? sender, RoutedEventArgs e) => await run!(() => ActivateAsync());

    private async void Register(object? sender, RoutedEventArgs e) => await run!(() => ShowRegistrationAsync(null));

    private async void Edit(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (current is { } asset)
            await ShowRegistrationAsync(asset);
    });

    /// <summary>
    /// A null asset opens a new registration; the dialog returns the saved asset's id, or null if
    /// cancelled.
    /// </summary>
    private async Task ShowRegistrationAsync(RegisteredAsset? asset)
    {
        if (service is null || company is null || view?.Catalog is not { } catalog
            || TopLevel.GetTopLevel(this) is not Window owner)
            return;
        var selected = await new AssetRegistrationWindow(service, company.Id, catalog, asset).ShowDialog<Guid?>(owner);
        if (selected is null)
            return;
        // Reloads with the returned id so the saved asset is selected.
        await LoadViewAsync(selected);
        report!(asset is null ? "Anlage erfasst." : "Anlagenstammdaten gespeichert.");
    }

    private async void Operate(object? sender, RoutedEventArgs e) => await run!(() => ShowOperationAsync());

    private async void Void(object? sender, RoutedEventArgs e) => await run!(() => ShowOperationAsync(voiding: true));

    private async void Undo(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (History.SelectedItem is FormChoice<AssetHistory> choice)
            await ShowOperationAsync(choice.Value.Change);
    });

    /// <summary>
    /// The undo argument is the history change to reverse, and voiding opens the dialog in void
    /// mode.
    /// </summary>
    private async Task ShowOperationAsync(AssetChange? undo = null, bool voiding = false)
    {
        if (service is null || current is not { } asset || view?.Catalog is not { } catalog
            || TopLevel.GetTopLevel(this) is not Window owner)
            return;
        var result = await new AssetOperationWindow(service, catalog, asset, undo,
            voiding).ShowDialog<AssetOperationResult?>(owner);
        if (result is null)
            return;
        // A transfer proposal goes to the callback, and success is reported only when it returns
        // true; the list is not reloaded on this path.
        if (result.Transfer is { } proposal)
        {
            if (await transfer!(proposal))
                report!("Anlagenvorschlag als Journalentwurf übernommen.");
        }
        else
        {
            // Other results change the register, so the view is reloaded with the same asset kept
            // selected.
            await LoadViewAsync(asset.Definition.Id);
            report!("Anlagenereignis gespeichert.");
        }
    }

    private async void ShowDocument(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (document is not null && TopLevel.GetTopLevel(this) is Window owner)
            await preview!(owner, document);
    });

    private async void Export(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        if (service is not { } currentService || company is not { } selected || Selected is not { } asset
            || TopLevel.GetTopLevel(this) is not Window owner)
            return;
        // Uses the date in the text box at export time, which can differ from the date the list
        // was loaded with.
        var day = LedgerOperationWindow.RequiredDate(AsOf.Text, "Anlagenstichtag");
        // Any character other than an ASCII letter, digit, '-' or '_' becomes '_', so "A/12 3"
        // gives "A_12_3".
        var safeName = string.Concat(asset.Asset.Number.Select(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '_' ? character : '_'));
        var path = await LocalExportPicker.PickAsync(owner.StorageProvider,
            "Anlagennachweis unverschlüsselt speichern", "Anlage-" + safeName + ".txt");
        // A null path means the picker was cancelled.
        if (path is null)
            return;
        await Task.Run(() => currentService.ExportAsync(selected.Id, asset.Asset.Id, day, path));
        report!("Anlagennachweis exportiert.");
    });

    /// <summary>
    /// Any action not listed, including future values, gets the label for a voided registration.
    /// </summary>
    private static string ActionLabel(AssetAction action) => action switch
    {
        AssetAction.Created => "Erfasst",
        AssetAction.Metadata => "Stammdaten geändert",
        AssetAction.Depreciation => "AfA zugeordnet",
        AssetAction.UndoDepreciation => "AfA-Zuordnung aufgehoben",
        AssetAction.Retired => "Abgang erfasst",
        AssetAction.UndoRetirement => "Abgang aufgehoben",
        _ => "Erfassung aufgehoben"
    };
}
