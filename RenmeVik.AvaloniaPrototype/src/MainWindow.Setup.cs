/*
 * Handles attaching archived original documents to bookings, builds the settings pages, persists
 * workspace preferences and opens the template, legal-text and update dialogs. Journal assignment
 * picks or imports a document, rejects duplicates, saves the link off the UI thread and then
 * reloads the archive. Settings share the preferencesReady flag: InitializeSettings fills the
 * controls with it cleared and sets it last, so selection handlers save nothing until setup is
 * complete. The visibilityChoices map ties each tab to its checkbox and is the source for the
 * startup choices and for the saved list of hidden tabs.
 */
using Avalonia.Controls;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Workspace;
using RenmeVik.Infrastructure.Persistence;
using RenmeVik.Infrastructure.Software;
namespace RenmeVik.AvaloniaPrototype;

/// <summary>
/// Defines the Avalonia workspace, explicit import review and accessible settings.
/// </summary>
public partial class MainWindow : Window
{
    void SetBookingOriginal(Guid? id, string? name = null)
    {
        bookingOriginalId = id;
        var original = FindBookingOriginal();
        BookingOriginal.IsVisible = id is not null;
        // The label name falls back from the archived file name to the given name, then to a
        // generic text; with an id but no match and no name it ends in "Importierter Beleg".
        BookingOriginal.Text = id is null ? null : "Originalbeleg beim Speichern zuordnen · " + (original?.FileName ?? name ?? "Importierter Beleg");
        PreviewDraftOriginal.IsVisible = DocumentPreviewRenderer.Supports(original?.MediaType);
        // While a batch draft is active, the original can be neither removed nor replaced.
        RemoveDraftOriginal.IsVisible = id is not null && activeBatchDraft is null;
        ImportDraftOriginal.IsEnabled = ChooseDraftOriginal.IsEnabled = activeBatchDraft is null;
    }
    /// <summary>
    /// Links an archived document to the selected booking without altering its journal data.
    /// </summary>
    async void AssignOriginalToJournal(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Because of short-circuiting, the picker opens only when a journal entry is selected; a
        // cancelled dialog yields null and ends here.
        if (Journal.SelectedItem is not JournalInfo entry || await ChooseArchivedOriginalAsync("Zuordnen") is not Guid id)
            return;
        await AssignOriginalAsync(entry, id);
    });
    /// <summary>
    /// Imports a source document directly as an additional original of the selected booking.
    /// </summary>
    async void ImportOriginalForJournal(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (Journal.SelectedItem is not JournalInfo entry || await DocumentArchive.ImportFromPickerAsync() is not { } result)
            return;
        // The import has already archived the document, so a storage failure here leaves it
        // archived but unassigned, which the status text reports; other exceptions go to RunAsync.
        try { await AssignOriginalAsync(entry, result.DocumentId); }
        catch (Exception exception) when (LocalStorageErrors.IsExpected(exception))
        {
            SetStatus("Der Beleg liegt im Archiv. Die Zuordnung konnte nicht gespeichert werden. " + LocalStorageErrors.Describe(exception));
        }
    });
    async Task<Guid?> ChooseArchivedOriginalAsync(string action)
    {
        // Refreshing first keeps the choices in step with the current archive.
        await DocumentArchive.RefreshAsync();
        var choices = DocumentArchive.AvailableOriginals
            .Select(document => new FormChoice<Guid>(document.Id, document.FileName + " · " + document.CreatedAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm")))
            .ToArray();
        // With nothing archived, no dialog is shown and null is returned.
        if (choices.Length == 0) { SetStatus("In diesem Mandanten ist noch kein Beleg archiviert."); return null; }
        return await new WorkspaceChoiceWindow("Archivbeleg auswählen", "Originalbeleg", action, choices).ShowDialog<Guid?>(this);
    }
    async Task AssignOriginalAsync(JournalInfo entry, Guid original)
    {
        // Without a selected company or a loaded document store, nothing happens and no status is
        // set.
        if (Company.SelectedItem is not CompanyInfo company || DocumentArchive.Documents is not { } documents) return;
        // An original already linked to this entry is not assigned a second time.
        if (DocumentArchive.LinkedOriginals(entry.Id).Any(document => document.Id == original))
        {
            SetStatus("Dieser Beleg ist der Buchung bereits zugeordnet.");
            return;
        }
        // Runs the store call on a worker thread; a failure propagates to the caller.
        await Task.Run(() => documents.SetAssignmentAsync(company.Id, original, entry.Id, true));
        // The link is already stored, so a failed reload only changes the message.
        try { await DocumentArchive.RefreshAsync(); SetStatus("Belegzuordnung gespeichert."); }
        catch (Exception exception) when (LocalStorageErrors.IsExpected(exception))
        {
            SetStatus("Belegzuordnung gespeichert. Das Archiv konnte nicht neu geladen werden.");
        }
    }
    /// <summary>
    /// Null when "Automatisch" is chosen, because that choice carries a null value.
    /// </summary>
    TabItem? StartupTab => (StartTabChoice.SelectedItem as FormChoice<TabItem>)?.Value;
    TabItem DefaultTab => OverviewTab.IsVisible ? OverviewTab : FileTab;
    /// <summary>
    /// Populates the settings shell before it becomes visible.
    /// </summary>
    void InitializeSettings()
    {
        // The order must match the items of SettingsSections, because SelectSettingsSection
        // compares positions.
        settingsPages = [AppearanceSettings, NavigationSettings, TemplateSettings, UpdateSettings, HelpSettings, SecuritySettings];
        SettingsSections.SelectedIndex = 0;
        AppearanceChoice.ItemsSource = Appearances;
        // A stored appearance that matches no choice falls back to the first one.
        AppearanceChoice.SelectedItem = Appearances.FirstOrDefault(choice => choice.Value == preferences.Appearance) ?? Appearances[0];
        ApplyAppearance();
        // Only tabs visible at this point get a checkbox.
        foreach (var tab in LedgerTabs.Items.OfType<TabItem>().Where(tab => tab.IsVisible))
        {
            // FileTab always stays visible; when HiddenTabs is null the comparison yields null,
            // which is not true, so the tab is shown.
            tab.IsVisible = tab == FileTab || preferences.HiddenTabs?.Contains(tab.Name) != true;
            var toggle = new CheckBox { Content = tab.Header, IsChecked = tab.IsVisible, IsEnabled = tab != FileTab, Width = 232 };
            visibilityChoices.Add(tab, toggle);
            TabVisibilityChoices.Children.Add(toggle);
            // Attached after IsChecked is set, so the initial value does not raise it.
            toggle.IsCheckedChanged += (_, _) => UpdateTabVisibility(tab, toggle.IsChecked == true);
        }
        RefreshStartupChoices(preferences.StartTab);
        ProgramInformation.Text = $"GDesk · {System.Runtime.InteropServices.RuntimeInformation.OSDescription} · {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}";
        UpdateSettings.IsEnabled = OperatingSystem.IsLinux();
        // The updates button is shown only on Linux outside Flatpak.
        OpenUpdatesButton.IsVisible = OperatingSystem.IsLinux() && !FlatpakEnvironment.IsActive;
        if (FlatpakEnvironment.IsActive)
        {
            PackageUpdatesButton.IsVisible = false;
            PackageUpdatesDescription.Text = "GDesk wird über die Softwareverwaltung oder mit flatpak update aktualisiert.";
        }
        // Set last so handlers fired by the setup above do not save.
        preferencesReady = true;
    }
    /// <summary>
    /// Displays exactly one settings category at a time.
    /// </summary>
    void SelectSettingsSection(object? sender, SelectionChangedEventArgs e)
    {
        for (var index = 0; index < settingsPages.Length; index++)
            settingsPages[index].IsVisible = index == SettingsSections.SelectedIndex;
    }
    void SelectAppearance(object? sender, SelectionChangedEventArgs e)
    {
        // Skips the selection change raised while the settings are being filled.
        if (!preferencesReady) return;
        ApplyAppearance();
        SavePreferences();
    }
    /// <summary>
    /// Any unknown or missing value selects the default theme variant.
    /// </summary>
    void ApplyAppearance() => Avalonia.Application.Current?.RequestedThemeVariant = (AppearanceChoice.SelectedItem as FormChoice<string>)?.Value switch
    {
        "light" => Avalonia.Styling.ThemeVariant.Light,
        "dark" => Avalonia.Styling.ThemeVariant.Dark,
        "classic" => PrototypeApp.ClassicTheme,
        _ => Avalonia.Styling.ThemeVariant.Default
    };
    void RefreshStartupChoices(string? preferred)
    {
        // The automatic entry uses a null value, which StartupTab and SavePreferences turn into a
        // null StartTab.
        var automatic = new FormChoice<TabItem>(null!, "Automatisch");
        var tabs = visibilityChoices.Keys.Where(tab => tab.IsVisible).Select(tab => new FormChoice<TabItem>(tab, (string)tab.Header!)).Prepend(automatic).ToArray();
        // The flag is cleared so that replacing ItemsSource and SelectedItem does not save; it is
        // restored to its earlier value, so it stays false during initialization.
        var previous = preferencesReady;
        preferencesReady = false;
        StartTabChoice.ItemsSource = tabs;
        // A preferred tab that is now hidden has no entry, so the choice falls back to automatic.
        StartTabChoice.SelectedItem = tabs.FirstOrDefault(choice => choice.Value?.Name == preferred) ?? automatic;
        preferencesReady = previous;
    }
    void SelectStartupTab(object? sender, SelectionChangedEventArgs e) { if (preferencesReady) SavePreferences(); }
    void UpdateTabVisibility(TabItem tab, bool visible)
    {
        if (!preferencesReady) return;
        // Read before the choices are rebuilt, since rebuilding replaces the selected item.
        var startup = StartupTab?.Name;
        // Hiding the open tab moves the selection to FileTab first.
        if (!visible && LedgerTabs.SelectedItem == tab) LedgerTabs.SelectedItem = FileTab;
        tab.IsVisible = visible;
        RefreshStartupChoices(startup);
        SavePreferences();
    }
    /// <summary>
    /// Shows a tab again before selecting it, so menu commands cannot appear broken.
    /// </summary>
    void SelectWorkspaceTab(TabItem tab)
    {
        // Checking the box raises UpdateTabVisibility, which shows the tab and saves the
        // preferences.
        if (!tab.IsVisible && visibilityChoices.TryGetValue(tab, out var toggle)) toggle.IsChecked = true;
        LedgerTabs.SelectedItem = tab;
    }
    /// <summary>
    /// Reads the current Avalonia controls into the persisted preference model.
    /// </summary>
    void SavePreferences() => SavePreferences(preferences with
    {
        Appearance = (AppearanceChoice.SelectedItem as FormChoice<string>)?.Value,
        StartTab = StartupTab?.Name,
        HiddenTabs = visibilityChoices.Keys.Where(tab => !tab.IsVisible).Select(tab => tab.Name!).ToArray()
    });
    /// <summary>
    /// The in-memory preferences are replaced only after a successful save; on an I/O or access
    /// error the old record stays and only the status reports it.
    /// </summary>
    void SavePreferences(WorkspacePreferences updated)
    {
        try { updated.Save(); preferences = updated; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetStatus("Einstellungen konnten nicht gespeichert werden. " + LocalStorageErrors.Describe(exception));
        }
    }
    async void OpenInvoiceTemplates(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await ShowOfficeTemplatesAsync(DocumentTemplatePurpose.Invoice);
    async void OpenDunningTemplates(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await ShowOfficeTemplatesAsync(DocumentTemplatePurpose.Dunning);
    /// <summary>
    /// The template list for the purpose is passed together with the purpose itself.
    /// </summary>
    Task ShowOfficeTemplatesAsync(DocumentTemplatePurpose purpose) => RunAsync(async () =>
        await new OfficeTemplatesWindow(OfficeTemplatesWindow.For(purpose), purpose).ShowDialog(this));
    async void OpenTerms(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await ShowLegalAsync("nutzungsbedingungen.txt", "Nutzungsbedingungen");
    async void OpenPrivacy(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await ShowLegalAsync("datenschutz.txt", "Datenschutz");
    /// <summary>
    /// Reads the text from the Legal folder next to the application; a read failure reaches
    /// RunAsync.
    /// </summary>
    Task ShowLegalAsync(string file, string title) => RunAsync(async () =>
        await new TextOutputWindow(title, await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Legal", file)), "", null).ShowDialog(this));
    /// <summary>
    /// The window is told whether there is no current session.
    /// </summary>
    async void OpenUpdates(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await RunAsync(() => new LinuxUpdatesWindow(session is null).ShowDialog(this));
}
