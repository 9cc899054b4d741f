/*
 * Manages which main tabs are shown, which tab opens at program start and whether updates are
 * checked at startup, persisting all three through an optional preferences store. TabChoice
 * objects pass visibility changes to the owning TabNavigationViewModel. The owner first writes the
 * resulting preferences and applies the change only if saving succeeded, otherwise restoring the
 * tab's displayed state. VisibleTabs is rebuilt from Tabs after each accepted change. The host
 * supplies delegates to read and set the selected tab index and to report readiness, and changes
 * are refused while it is not ready.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using RenmeVik.Desktop.Services;

namespace RenmeVik.Desktop.ViewModels;

public sealed class TabChoice : ObservableObject
{
    private readonly TabNavigationViewModel owner;
    private bool visible = true;
    public TabChoice(TabNavigationViewModel owner, int index, string id, string title)
    {
        this.owner = owner; Index = index; Id = id; Title = title;
        // Hiding is offered only for hideable, currently visible tabs while the host is ready.
        HideCommand = new(() => { IsVisible = false; return Task.CompletedTask; },
            () => CanHide && owner.IsReady && IsVisible);
    }
    public int Index { get; }
    public string Id { get; }
    public string Title { get; }
    /// <summary>
    /// The settings tab can never be hidden, so it always stays reachable.
    /// </summary>
    public bool CanHide => Id != "settings";
    public string HideLabel => Title + " ausblenden";
    public UiCommand HideCommand { get; }
    public bool IsVisible
    {
        get => visible;
        // The value is not stored here; the owner decides and calls ApplyVisible back, possibly
        // with the unchanged value to revert the bound control.
        set { if (value != visible) owner.SetVisible(this, value); }
    }
    internal void ApplyVisible(bool value) { visible = value; Changed(nameof(IsVisible)); HideCommand.Refresh(); }
}

public sealed class TabNavigationViewModel : ObservableObject
{
    private readonly IWorkspacePreferences? store;
    private readonly Func<int> selected;
    private readonly Action<int> select;
    private readonly Func<bool> ready;
    private TabChoice startup;
    private bool checkUpdates;
    private string status = "Ausgeblendete Reiter behalten ihre Eingaben. Einstellungen & Hilfe bleibt immer sichtbar. Änderungen werden sofort lokal gespeichert.";
    public ObservableCollection<TabChoice> VisibleTabs { get; } = [];

    public TabNavigationViewModel(IWorkspacePreferences? store, Func<int> selected,
        Action<int> select, Func<bool> ready)
    {
        this.store = store; this.selected = selected; this.select = select; this.ready = ready;
        // Index is the host's tab position, not the list position: 7 and 16 are absent and
        // settings (19) is placed after 20, so Tabs[^1] is always the settings tab.
        Tabs = [new(this, 0, "overview", "Übersicht"), new(this, 1, "companies", "Mandanten & Perioden"),
            new(this, 2, "accounts", "Konten"), new(this, 3, "booking", "Buchen"),
            new(this, 4, "journal", "Journal"), new(this, 5, "balances", "Summen & Salden"), new(this, 6, "statements", "Bilanz & GuV"),
            new(this, 8, "documents", "Belege"), new(this, 9, "partners", "Kunden/Lieferanten"), new(this, 10, "configuration", "Kontenplan & Steuern"),
            new(this, 11, "invoices", "Rechnungen & OP"), new(this, 12, "datev", "DATEV-Datei"),
            new(this, 13, "einvoices", "E-Rechnungen"), new(this, 14, "banking", "Bankdaten"), new(this, 15, "vat", "UStVA"), new(this, 17, "assets", "Anlagen"), new(this, 18, "dunning", "Mahnwesen"),
            new(this, 20, "business", "Faktura & Auswertungen"),
            new(this, 19, "settings", "Einstellungen & Hilfe")];
        WorkspacePreferences saved = store?.Read() ?? WorkspacePreferences.Default;
        // A saved startup tab of "files" makes the program start on the settings tab.
        StartsInSecurity = saved.StartupTab == "files";
        foreach (TabChoice tab in Tabs)
            tab.ApplyVisible(!tab.CanHide || !saved.HiddenTabs.Contains(tab.Id, StringComparer.Ordinal));
        // An unknown or hidden saved startup tab falls back to the first tab; if that one is
        // hidden too, the check below switches to the settings tab.
        startup = StartsInSecurity ? Tabs[^1]
            : Tabs.FirstOrDefault(t => t.Id == saved.StartupTab && t.IsVisible) ?? Tabs[0];
        if (!startup.IsVisible) startup = Tabs[^1];
        checkUpdates = saved.CheckUpdatesOnStartup;
        RefreshVisible();
    }
    public IReadOnlyList<TabChoice> Tabs { get; }
    public bool StartsInSecurity { get; }
    public bool IsReady => ready();
    public string Status { get => status; private set => Set(ref status, value); }
    public TabChoice StartupTab
    {
        get => startup;
        set
        {
            // Rejects null, foreign, hidden or unchanged choices and any change while not ready;
            // after a failed save the notification pushes the old startup tab back into the bound
            // control.
            if (value is null || !Tabs.Contains(value) || !value.IsVisible || value == startup || !IsReady) return;
            if (!Save(value, checkUpdates)) { Changed(nameof(StartupTab)); return; }
            startup = value; Changed(nameof(StartupTab));
        }
    }
    public bool CheckUpdatesOnStartup
    {
        get => checkUpdates;
        set
        {
            if (value == checkUpdates || !IsReady) return;
            // The flag changes only if saved, but the notification is always raised so the bound
            // checkbox reverts on failure.
            if (Save(startup, value)) checkUpdates = value;
            Changed(nameof(CheckUpdatesOnStartup));
        }
    }
    internal void SetVisible(TabChoice tab, bool value)
    {
        // Refusal paths call ApplyVisible with the current value to re-sync the bound control.
        if (!IsReady || (!value && !tab.CanHide)) { tab.ApplyVisible(tab.IsVisible); return; }
        // Hiding the current startup tab moves the startup to the settings tab; any other change
        // keeps it. Example: hiding "journal" while it is the startup tab saves "settings" as the
        // startup.
        TabChoice candidate = value || startup != tab ? startup : Tabs[^1];
        if (!Save(candidate, checkUpdates, tab, value)) { tab.ApplyVisible(tab.IsVisible); return; }
        // If the tab being hidden is the selected one, the host switches to the settings tab,
        // index 19.
        if (!value && selected() == tab.Index) select(19);
        tab.ApplyVisible(value);
        startup = candidate;
        RefreshVisible();
        Changed(nameof(StartupTab));
    }
    public void ShowSettings() { if (IsReady) select(19); }

    public bool EnsureVisible(int index)
    {
        TabChoice? tab = Tabs.FirstOrDefault(t => t.Index == index);
        if (tab is null) return false;
        // Showing goes through SetVisible, which may refuse, so the result reports the state
        // afterwards; unknown indices return false.
        if (!tab.IsVisible) tab.IsVisible = true;
        return tab.IsVisible;
    }

    private bool Save(TabChoice start, bool check, TabChoice? changing = null, bool visible = true)
    {
        try
        {
            // Stores the ids of hideable tabs that would be hidden, using the pending value for
            // the changing tab and the current state for the others. Without a store nothing is
            // written and the call still reports success.
            store?.Write(new WorkspacePreferences(Tabs.Where(t => t.CanHide &&
                !((t == changing) ? visible : t.IsVisible)).Select(t => t.Id).ToArray(), start.Id, check));
            Status = "Einstellungen lokal gespeichert. Der Startreiter gilt beim nächsten Programmstart.";
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a status message and a false result; other
            // exceptions propagate.
            Status = "Einstellungen konnten nicht gespeichert werden: " + exception.Message;
            return false;
        }
    }
    private void RefreshVisible()
    {
        VisibleTabs.Clear();
        foreach (TabChoice tab in Tabs.Where(t => t.IsVisible)) VisibleTabs.Add(tab);
    }
    /// <summary>
    /// Lets the host announce a change of readiness and refresh each hide command.
    /// </summary>
    public void RefreshCommands() { Changed(nameof(IsReady)); foreach (TabChoice tab in Tabs) tab.HideCommand.Refresh(); }
}
