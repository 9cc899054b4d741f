/*
 * Lets the user manage the Office templates (.dotx/.ott) for one purpose: list them, import,
 * export, mark a default, remove user-added ones and change the storage folder. Every handler runs
 * through RunAsync, which sets the busy flag, disables the editor and blocks closing until the
 * action ends. Library calls run on the thread pool, and ReloadAsync then rebuilds the list on the
 * UI thread, keeping the selection by id. With the parameterless constructor, templates stays
 * null, so every handler returns at once.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RenmeVik.Application.Documents;
using RenmeVik.Domain;
using RenmeVik.Infrastructure.Documents;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class OfficeTemplatesWindow : Window {
    /// <summary>
    /// Lists both lower- and upper-case patterns so the filter matches either spelling.
    /// </summary>
    private static readonly FilePickerFileType OfficeTemplates = new("Office-Vorlagen") {
        Patterns = ["*.dotx", "*.ott", "*.DOTX", "*.OTT"],
    };
    private IDocumentTemplates? templates;
    private bool busy;

    /// <summary>
    /// Null when nothing is selected or the list control is not yet built.
    /// </summary>
    private DocumentTemplate? Selected => (Rows?.SelectedItem as FormChoice<DocumentTemplate>)?.Value;
    public OfficeTemplatesWindow() {
        InitializeComponent();
        // Closing is cancelled while an action runs, so the window cannot close halfway through
        // one.
        Closing += (_, args) => args.Cancel = busy;
    }
    internal OfficeTemplatesWindow(IDocumentTemplates templates, DocumentTemplatePurpose purpose) : this() {
        this.templates = templates;
        Title = purpose == DocumentTemplatePurpose.Invoice ? "Office-Vorlagen für Rechnungen" : "Office-Vorlagen für Mahnungen";
        // Loading goes through RunAsync so that storage errors appear in Status instead of
        // escaping the event.
        Opened += async (_, _) => await RunAsync(() => ReloadAsync());
    }
    /// <summary>
    /// Combines a per-user folder under local application data with the DocumentTemplates folder
    /// beside the executable; DoNotVerify returns the path even if the folder does not exist yet.
    /// </summary>
    internal static IDocumentTemplates For(DocumentTemplatePurpose purpose) =>
        new LocalDocumentTemplates(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "MelteVio"), Path.Combine(AppContext.BaseDirectory, "DocumentTemplates"), purpose);
    private async Task ReloadAsync(string? id = null) {
        if (templates is not { } library) return;
        // Without an explicit id, the current selection is kept across the refresh.
        id ??= Selected?.Id;
        var (directory, items, defaults) = await Task.Run(() => {
            var all = library.List();
            // Collects one default per extension: with .dotx and .ott templates present, it holds
            // the two ids that Selected returns for them.
            var defaults = new HashSet<string>(StringComparer.Ordinal);
            foreach (var extension in all.Select(item => item.Extension).Distinct())
                defaults.Add(library.Selected(extension).Id);
            return (library.StorageDirectory, all, defaults);
        });
        Folder.Text = directory;
        var rows = items.Select(template => new FormChoice<DocumentTemplate>(template, $"{template.Name} · {template.Extension}{(defaults.Contains(template.Id) ? " · Standard" : "")}")).ToArray();
        Rows.ItemsSource = rows;
        // Falls back to the first row when the id is gone, for example after a removal; an empty
        // list selects nothing.
        Rows.SelectedItem = rows.FirstOrDefault(row => row.Value.Id == id) ?? rows.FirstOrDefault();
    }
    private void SelectTemplate(object? sender, SelectionChangedEventArgs e) {
        // The selection event can fire before the named buttons are assigned.
        if (ExportButton is null) return;
        ExportButton.IsEnabled = DefaultButton.IsEnabled = Selected is not null;
        // Built-in templates can be exported or made default but never removed.
        RemoveButton.IsEnabled = Selected is { BuiltIn: false };
    }
    private async void Import(object? sender, RoutedEventArgs e) => await RunAsync(async () => {
        if (templates is not { } library) return;
        var file = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions {
            Title = "DOTX- oder OTT-Vorlage auswählen",
            FileTypeFilter = [OfficeTemplates],
        })).FirstOrDefault();
        if (file is null) return;
        using (file) {
            string path = LocalPath(file);
            // The returned template's id is used to select the new entry after the reload.
            var saved = await Task.Run(() => library.Import(path));
            await ReloadAsync(saved.Id);
            Status.Text = "Vorlage gespeichert.";
        }
    });
    private async void Export(object? sender, RoutedEventArgs e) => await RunAsync(async () => {
        if (templates is not { } library || Selected is not { } template) return;
        string? path = await LocalExportPicker.PickAsync(StorageProvider, "Kopie der Office-Vorlage speichern", template.Name + template.Extension);
        if (path is null) return;
        await Task.Run(() => library.Export(template.Id, path));
        Status.Text = "Vorlage exportiert.";
    });
    private async void MakeDefault(object? sender, RoutedEventArgs e) => await RunAsync(async () => {
        if (templates is not { } library || Selected is not { } template) return;
        await Task.Run(() => library.Select(template.Id));
        await ReloadAsync(template.Id);
    }, "Standardvorlage ausgewählt.");
    private async void Remove(object? sender, RoutedEventArgs e) => await RunAsync(async () => {
        if (templates is not { } library || Selected is not { BuiltIn: false } template) return;
        // Cancelling the confirmation leaves the library unchanged.
        if (!await new ConfirmActionWindow("Vorlage aus Liste entfernen", template.Name, "Entfernen").ShowDialog<bool>(this)) return;
        await Task.Run(() => library.Remove(template.Id));
        // No id is passed because the removed entry is gone, so the first row gets selected.
        await ReloadAsync();
        Status.Text = "Vorlage aus der Auswahl entfernt.";
    });
    private async void ChooseFolder(object? sender, RoutedEventArgs e) => await RunAsync(async () => {
        if (templates is not { } library) return;
        var folder = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Lokalen Vorlagenordner auswählen" })).FirstOrDefault();
        if (folder is null) return;
        using (folder) {
            string path = LocalPath(folder);
            await Task.Run(() => library.SetStorageDirectory(path));
            await ReloadAsync();
            Status.Text = "Vorlagenordner gespeichert.";
        }
    });
    private async Task RunAsync(Func<Task> action, string? success = null) {
        // A call made while another action is running is dropped silently.
        if (busy) return;
        busy = true;
        Editor.IsEnabled = false;
        Status.Text = null;
        try {
            await action();
            if (success is not null) Status.Text = success;
        } catch (Exception error) when (LocalStorageErrors.IsExpected(error)) {
            Status.Text = LocalStorageErrors.Describe(error);
        } finally {
            Editor.IsEnabled = true;
            busy = false;
        }
    }
    /// <summary>
    /// Storage items without a local file path are refused with a validation error.
    /// </summary>
    private static string LocalPath(IStorageItem item) => item.TryGetLocalPath() ?? throw new DomainValidationException("Bitte einen lokalen Pfad wählen.");
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
