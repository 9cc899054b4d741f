/*
 * A user control for previewing, applying, saving, exporting and deleting account chart templates
 * for the selected company. The host calls SetActions to supply its callbacks, then SetWorkspace
 * to supply the database and company. SetWorkspace rebuilds the ConfigurationService only when the
 * database object changes, and ActivateAsync loads the library and history lists. Each button
 * handler wraps its work in the host's run callback and returns early when the service, company or
 * owner window is missing. Every preview passes through SetPreview, the single writer of the
 * pending plan and of the preview list, summary and buttons.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RenmeVik.Application.Configuration;
using RenmeVik.Application.Workspace;
using RenmeVik.Infrastructure.Configuration;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class ChartConfigurationView : UserControl
{
    /// <summary>
    /// Filter used by PreviewJson so the file picker offers only .json files.
    /// </summary>
    private static readonly FilePickerFileType JsonFiles = new("Kontenplan-JSON")
    {
        Patterns = ["*.json"]
    };

    /// <summary>
    /// Stays null until SetWorkspace receives a non-null database, and every handler checks it
    /// before doing any work.
    /// </summary>
    private ConfigurationService? service;
    private LocalLedgerDatabase? database;
    private CompanyInfo? company;
    /// <summary>
    /// The pending import plan. Only SetPreview writes it; ApplyPreview, SaveFramework and
    /// ExportPreview read it.
    /// </summary>
    private ChartImportPreview? preview;
    /// <summary>
    /// Host wrapper that each handler hands its work to. The handlers dereference it with !, so
    /// SetActions must run before any button is used.
    /// </summary>
    private Func<Func<Task>, Task>? run;
    private Func<Task>? reloadAccounts;
    private Action<string>? report;

    public ChartConfigurationView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Stores the host callbacks: run executes async work, reloadAccounts refreshes the host's
    /// accounts after a chart is applied, and report shows a status message.
    /// </summary>
    internal void SetActions(Func<Func<Task>, Task> run, Func<Task> reloadAccounts, Action<string> report)
    {
        this.run = run;
        this.reloadAccounts = reloadAccounts;
        this.report = report;
    }

    /// <summary>
    /// Passing the same database object again keeps the existing service. Passing a null database
    /// leaves service null.
    /// </summary>
    internal void SetWorkspace(LocalLedgerDatabase? db, CompanyInfo? selection)
    {
        if (!ReferenceEquals(database, db))
        {
            database = db;
            // The chart library and the SKR03 and SKR04 file sources live in subfolders of an
            // application folder under local application data. DoNotVerify returns the path even
            // when the folder does not exist yet.
            var data = global::System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "MelteVio");
            // One engine instance is shared by both standard chart file sources.
            var engine = new Infrastructure.EInvoices.LocalEInvoiceEngine();
            service = db is null ? null : new(
                new SqliteConfigurationStore(db, "MelteVio Avalonia"),
                new LocalConfigurationFiles(),
                new LocalChartLibrary(Path.Combine(data, "Kontenrahmen")),
                new LocalSkr03Files(Path.Combine(data, "SKR03"), engine, "SKR03"),
                new LocalSkr03Files(Path.Combine(data, "SKR04"), engine, "SKR04"));
        }
        // Compares ids rather than references, so a new CompanyInfo object for the same company
        // keeps the current preview. When both old and new are null, selectionChanged is false,
        // but the null check below still clears the preview.
        var selectionChanged = company?.Id != selection?.Id;
        if (selectionChanged || selection is null)
        {
            SetPreview(null);
        }

        company = selection;
        // The source and result panels show only when a company is selected; otherwise the
        // placeholder shows and both lists are emptied. The lists are not reloaded here;
        // ActivateAsync does that.
        Sources.IsVisible = Results.IsVisible = company is not null;
        NoCompany.IsVisible = company is null;
        if (company is null)
        {
            Library.ItemsSource = null;
            History.ItemsSource = null;
        }
    }

    /// <summary>
    /// Returns without doing anything when there is no service or company. Otherwise it loads the
    /// library first, then the selected company's history.
    /// </summary>
    internal async Task ActivateAsync()
    {
        if (service is null || company is not { } selected)
        {
            return;
        }

        await RefreshLibraryAsync(service);
        await RefreshHistoryAsync(service, selected.Id);
    }

    /// <summary>
    /// Keeps the selection across a reload. When no id is passed, the id of the currently selected
    /// SavedChart is used. If that id is no longer in the list, for example after a deletion, the
    /// first entry is selected, or nothing when the list is empty.
    /// </summary>
    private async Task RefreshLibraryAsync(ConfigurationService current, Guid? selectedId = null)
    {
        selectedId ??= (Library.SelectedItem as SavedChart)?.Id;
        // Task.Run moves the load off the UI thread. The assignments after the await run on the
        // captured UI context.
        var frameworks = await Task.Run(() => current.LoadLibraryAsync());
        Library.ItemsSource = frameworks;
        Library.SelectedItem = frameworks
            .FirstOrDefault(framework => framework.Id == selectedId)
            ?? frameworks.FirstOrDefault();
    }

    private async Task RefreshHistoryAsync(ConfigurationService current, Guid id)
    {
        var catalog = await Task.Run(() => current.LoadAsync(id));
        // Reverse puts the last stored chart first, and ToArray materializes the sequence for
        // binding.
        History.ItemsSource = catalog.Charts.Reverse().ToArray();
    }

    /// <summary>
    /// Checking and exporting need any selected template. Deleting also requires that the template
    /// is not built-in, which matches the guard in RemoveFramework.
    /// </summary>
    private void SelectFramework(object? sender, SelectionChangedEventArgs e)
    {
        CheckLibrary.IsEnabled = ExportLibrary.IsEnabled = Library.SelectedItem is SavedChart;
        DeleteLibrary.IsEnabled = Library.SelectedItem is SavedChart selected && !selected.BuiltIn;
    }

    private async void PreviewJson(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is not { } current || company is not { } selected || TopLevel.GetTopLevel(this) as Window is not { } owner)
            {
                return;
            }

            var files = await owner.StorageProvider.OpenFilePickerAsync(new()
            {
                Title = "Kontenplan auswählen",
                FileTypeFilter = [JsonFiles]
            });
            // Only the first picked file is used, and using disposes it once the handler finishes.
            // A cancelled picker yields an empty list, so file is null.
            using var file = files.FirstOrDefault();
            if (file is null)
            {
                return;
            }

            var path = LocalPath(file);
            // Clearing before the load means a load that throws leaves no stale preview on screen.
            SetPreview(null);
            SetPreview(await Task.Run(() => current.PreviewFileAsync(selected.Id, path)));
        });
    }

    private async void EditTaxes(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is not { } current || company is not { } selected || TopLevel.GetTopLevel(this) as Window is not { } owner)
            {
                return;
            }
            var catalog = await Task.Run(() => current.LoadAsync(selected.Id));
            // The tax dialog receives the freshly loaded catalog, and report runs only when the
            // dialog returns true.
            if (await new TaxConfigurationWindow(current, selected.Id, catalog).ShowDialog<bool>(owner))
            {
                report!("Neue Steuerfassung gespeichert.");
            }
        });
    }

    private async void PreviewOwn(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is not { } current || company is not { } selected || TopLevel.GetTopLevel(this) as Window is not { } owner)
            {
                return;
            }

            var dialog = new ChartDefinitionWindow(selected.Name);
            var fields = await dialog.ShowDialog<ChartDefinitionFields?>(owner);
            if (fields is null)
            {
                return;
            }

            SetPreview(null);
            // A cancelled definition dialog returns null and leaves the current preview untouched.
            // Otherwise the entered fields go to the service as they are.
            SetPreview(await Task.Run(() => current.PreviewOwnAsync(selected.Id, fields.Name, fields.Edition, fields.Source, fields.UsageNote)));
        });
    }

    private async void PreviewStandard(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is null || company is not { } selected || TopLevel.GetTopLevel(this) as Window is not { } owner)
            {
                return;
            }

            // StandardChartWindow builds its preview through the service itself. The current
            // preview is replaced only when the dialog returns one.
            var dialog = new StandardChartWindow(service, selected.Id);
            var selectedPreview = await dialog.ShowDialog<ChartImportPreview?>(owner);
            if (selectedPreview is not null)
            {
                SetPreview(selectedPreview);
            }
        });
    }

    private async void PreviewLibrary(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is not { } current || company is not { } selected || Library.SelectedItem is not SavedChart framework)
            {
                return;
            }

            SetPreview(null);
            SetPreview(await Task.Run(() => current.PreviewFrameworkAsync(selected.Id, framework.Id)));
        });
    }

    private async void ApplyPreview(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            // Only a plan with CanApply true is applied; SetPreview enables ApplyButton on the
            // same condition.
            if (service is not { } current || company is not { } selected || preview is not { CanApply: true } plan)
            {
                return;
            }

            await Task.Run(() => current.ApplyChartAsync(selected.Id, plan));
            // SetPreview resets the results tab to index 0. Setting index 1 below must therefore
            // come after it, so the refreshed history tab ends up visible.
            SetPreview(null);
            await reloadAccounts!();
            await RefreshHistoryAsync(current, selected.Id);
            Results.SelectedIndex = 1;
            report!($"Kontenplan für {selected.Name} übernommen.");
        });
    }

    private async void SaveFramework(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is not { } current || preview is not { } plan)
            {
                return;
            }
            // The saved entry's id is passed on so the reloaded library selects the new template.
            var saved = await Task.Run(() => current.SaveFrameworkAsync(plan));
            await RefreshLibraryAsync(current, saved.Id);
            report!($"Vorlage gespeichert · {saved.Label}");
        });
    }

    private async void ExportFramework(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is not { } current || Library.SelectedItem is not SavedChart framework)
            {
                return;
            }
            if (await ChooseExportAsync() is not { } path)
            {
                return;
            }
            await Task.Run(() => current.ExportFrameworkAsync(framework.Id, path));
            report!("Kontenrahmen als JSON exportiert.");
        });
    }

    private async void ExportPreview(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is not { } current || preview is not { } plan)
            {
                return;
            }
            if (await ChooseExportAsync() is not { } path)
            {
                return;
            }
            // Exports only the previewed definition, not the row statuses.
            await Task.Run(() => current.ExportChartAsync(path, plan.Document.Definition));
            report!("Kontenplan als JSON exportiert.");
        });
    }

    private async void RemoveFramework(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is not { } current
                || Library.SelectedItem is not SavedChart { BuiltIn: false } framework
                || TopLevel.GetTopLevel(this) as Window is not { } owner)
            {
                return;
            }
            // Deletion happens only on confirmation. The refresh passes no id, so once the deleted
            // entry is gone the first remaining entry is selected.
            var confirmed = await new ConfirmActionWindow(
                "Kontenrahmen entfernen",
                $"Vorlage „{framework.Label}“ aus der lokalen Bibliothek entfernen? Bereits übernommene Mandantenkonten bleiben erhalten.",
                "Vorlage entfernen").ShowDialog<bool>(owner);
            if (!confirmed)
            {
                return;
            }
            await Task.Run(() => current.DeleteFrameworkAsync(framework));
            await RefreshLibraryAsync(current);
            report!("Vorlage aus der Bibliothek entfernt.");
        });
    }

    /// <summary>
    /// Returns null when the control has no owning window; otherwise it returns what
    /// LocalExportPicker returns. Both export handlers treat null as "do nothing".
    /// </summary>
    private async Task<string?> ChooseExportAsync()
    {
        if (TopLevel.GetTopLevel(this) as Window is not { } owner)
        {
            return null;
        }
        return await LocalExportPicker.PickAsync(owner.StorageProvider, "Kontenplan exportieren", "AlvaVan-Kontenplan.json");
    }

    /// <summary>
    /// TryGetLocalPath gives null for items without a local file system path, and that case throws
    /// here.
    /// </summary>
    private static string LocalPath(global::Avalonia.Platform.Storage.IStorageItem file)
        => file.TryGetLocalPath()
            ?? throw new ArgumentException("Bitte eine lokale Datei auswählen.");

    private void ClearPreview(object? sender, RoutedEventArgs e)
    {
        SetPreview(null);
    }

    /// <summary>
    /// Every call resets the results tab to index 0. Example: rows with statuses New, New and
    /// Conflict produce a summary counting 2 new, 0 existing and 1 conflict after the name and
    /// edition.
    /// </summary>
    private void SetPreview(ChartImportPreview? plan)
    {
        preview = plan;
        PreviewActions.IsVisible = plan is not null;
        ApplyButton.IsEnabled = plan?.CanApply ?? false;
        PreviewRows.ItemsSource = plan?.Rows.Select(row => new ChartPreviewItem(
            row.Account.Number,
            row.Account.Name,
            AccountTypeChoice.LabelFor(row.Account.Type),
            row.Message)).ToArray();
        PreviewName.Text = plan is null
            ? "Wähle einen Kontenplan für die Vorschau."
            : $"{plan.Document.Definition.Name} · {plan.Document.Definition.Edition} · {plan.Rows.Count(row => row.Status == ChartRowStatus.New)} neu · {plan.Rows.Count(row => row.Status == ChartRowStatus.Existing)} bereits vorhanden · {plan.Rows.Count(row => row.Status == ChartRowStatus.Conflict)} Konflikte";
        Results.SelectedIndex = 0;
    }
}

/// <summary>
/// Flat row bound to PreviewRows, with the account type already turned into a display label by
/// AccountTypeChoice.
/// </summary>
internal sealed class ChartPreviewItem(string number, string name, string type, string message)
{
    public string Number { get; } = number;
    public string Name { get; } = name;
    public string Type { get; } = type;
    public string Message { get; } = message;
}
