/*
 * Edits one company's master data (accounts, fiscal years and booking periods) through a workspace
 * service, using a snapshot for display. The host must call SetActions before any button is used,
 * because every handler calls run, createCompany, reload and report without null checks.
 * SetWorkspace pushes in the service, company id and snapshot, then rebuilds each choice list,
 * keeping the previous selection where its id still exists. Each action runs inside run, calls the
 * service on a thread-pool task, then reloads and reports a German status message. Selected
 * entities are looked up by id in the current snapshot, so button states follow the latest data.
 */
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Periods;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>Which part of the master data a MasterDataView shows.</summary>
public enum MasterDataSection { Periods, Accounts }

public partial class MasterDataView : UserControl
{
    Application.Workspace.WorkspaceService? workspace;
    Application.Workspace.WorkspaceSnapshot? snapshot;
    Guid companyId;
    /// <summary>
    /// Every handler passes its work to run, so exceptions thrown inside, such as ReadDate's
    /// DomainValidationException, reach whatever handling run provides.
    /// </summary>
    Func<Func<Task>, Task>? run;
    Func<string, Task>? createCompany;
    Func<Task>? reload;
    Action<string>? report;
    MasterDataSection section;
    public MasterDataSection Section
    {
        get => section;
        set
        {
            section = value;
            var accounts = value == MasterDataSection.Accounts;
            // The period view shows company creation, fiscal years and periods; the account view
            // shows only the account section.
            CompanyCreation.IsVisible = YearsSection.IsVisible = PeriodsSection.IsVisible = !accounts;
            AccountSection.IsVisible = accounts;
            // The no-company hint for accounts appears only when no snapshot is loaded.
            AccountsWithoutCompany.IsVisible = accounts && snapshot is null;
            CompanyData.SelectedItem = accounts ? AccountSection : YearsSection;
        }
    }

    public MasterDataView()
    {
        InitializeComponent();
        TypeChoice.ItemsSource = new[]
        {
            new MasterAccountType(AccountType.Asset, "Aktiva"), new MasterAccountType(AccountType.Liability, "Passiva"),
            new MasterAccountType(AccountType.Equity, "Eigenkapital"), new MasterAccountType(AccountType.Revenue, "Ertrag"),
            new MasterAccountType(AccountType.Expense, "Aufwand")
        };
        // Index 0 makes Asset the default account type.
        TypeChoice.SelectedIndex = 0;
        var today = DateOnly.FromDateTime(DateTime.Today);
        YearStart.Text = Format(new(today.Year, 1, 1)); YearEnd.Text = Format(new(today.Year, 12, 31));
        // Adding one month to the first of the month and subtracting a day gives the month's last
        // day, for example the 29th for February in a leap year.
        var monthStart = new DateOnly(today.Year, today.Month, 1); PeriodStart.Text = Format(monthStart); PeriodEnd.Text = Format(monthStart.AddMonths(1).AddDays(-1));
    }

    internal void SetActions(Func<Func<Task>, Task> run, Func<string, Task> createCompany, Func<Task> reload, Action<string> report)
    { this.run = run; this.createCompany = createCompany; this.reload = reload; this.report = report; }

    internal void SetWorkspace(Application.Workspace.WorkspaceService? service, Guid id = default, Application.Workspace.WorkspaceSnapshot? data = null)
    {
        // unchanged is computed before companyId is overwritten, so it compares the previous
        // company with the new one.
        var unchanged = companyId == id; companyId = id; workspace = service; snapshot = data;
        AddCompanyButton.IsEnabled = service is not null; CompanyData.IsVisible = data is not null; NoCompany.IsVisible = data is null;
        AccountsWithoutCompany.IsVisible = data is null && Section == MasterDataSection.Accounts;
        // When the company changes or the service is gone, inputs and selections are cleared; the
        // -1 indexes make SetChoices fall back to each list's first entry instead of keeping an
        // old id.
        if (!unchanged || service is null) { NewCompany.Text = AccountNumber.Text = AccountName.Text = null; Accounts.SelectedIndex = Years.SelectedIndex = PeriodYear.SelectedIndex = Periods.SelectedIndex = -1; }
        SetChoices(Accounts, data?.Accounts.Select(account => { var id = account.Id; return new MasterChoice(id, $"{account.Number} · {account.Name} · {(account.IsActive ? "Aktiv" : "Inaktiv")}"); }).ToArray() ?? []);
        var years = data?.Years.Select(year => new MasterChoice(year.Id, $"{Range(year.StartsOn, year.EndsOn)} · {(year.IsClosed ? "Gesperrt" : "Offen")}")).ToArray() ?? [];
        // Years feeds both the year list and the period-year picker, and ShowPeriods runs only
        // after the picker has its selection.
        SetChoices(Years, years); SetChoices(PeriodYear, years); ShowPeriods();
    }

    async void AddCompany(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await run!(async () => { await createCompany!(NewCompany.Text ?? ""); NewCompany.Text = null; });

    async void AddAccount(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (workspace is null || TypeChoice.SelectedItem is not MasterAccountType kind) return;
            // Texts and companyId are copied into locals so the thread-pool lambda reads no UI
            // controls or fields.
            var number = AccountNumber.Text ?? ""; var name = AccountName.Text ?? ""; var id = companyId;
            await Task.Run(() => workspace.AddAccountAsync(id, number, name, kind.Type));
            AccountNumber.Text = AccountName.Text = null; await RefreshAsync("Konto angelegt.");
        });
    }

    async void AddYear(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await run!(async () => { if (workspace is null) return; var start = ReadDate(YearStart); var end = ReadDate(YearEnd); var id = companyId; await Task.Run(() => workspace.AddFiscalYearAsync(id, start, end)); await RefreshAsync("Geschäftsjahr angelegt."); });

    async void AddPeriod(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await run!(async () =>
        {
            // Periods attach to the year chosen in the period-year picker, which is passed as the
            // FiscalYear object rather than a company id.
            if (workspace is null || SelectedPeriodYear is not { } year) return;
            var start = ReadDate(PeriodStart); var end = ReadDate(PeriodEnd);
            await Task.Run(() => workspace.AddPeriodAsync(year, start, end)); await RefreshAsync("Buchungsperiode angelegt.");
        });
    }

    async void ToggleAccount(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (workspace is null || SelectedAccount is not { } account) return;
            var id = companyId;
            await Task.Run(() => workspace.SetAccountActiveAsync(id, account.Id, !account.IsActive));
            // account is the record from before the toggle, so IsActive true means it has just
            // been deactivated.
            await RefreshAsync(account.IsActive ? "Konto deaktiviert." : "Konto aktiviert.");
        });
    }

    async void ToggleYear(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (workspace is null || SelectedYear is not { } year) return;
            var id = companyId;
            await Task.Run(() => workspace.SetYearClosedAsync(id, year.Id, !year.IsClosed));
            await RefreshAsync(year.IsClosed ? "Geschäftsjahr geöffnet." : "Geschäftsjahr gesperrt.");
        });
    }

    async void TogglePeriod(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await run!(async () =>
        {
            // Periods of a closed fiscal year are skipped, matching the disabled toggle button.
            if (workspace is null || SelectedPeriod is not { YearClosed: false } period) return;
            var id = companyId;
            await Task.Run(() => workspace.SetPeriodClosedAsync(id, period.Id, !period.IsClosed));
            await RefreshAsync(period.IsClosed ? "Buchungsperiode geöffnet." : "Buchungsperiode gesperrt.");
        });
    }

    async Task RefreshAsync(string message) { await reload!(); report!(message); }
    void SelectPeriodYear(object? sender, SelectionChangedEventArgs e) => ShowPeriods();
    void SelectionChanged(object? sender, SelectionChangedEventArgs e) => RefreshButtons();

    void ShowPeriods()
    {
        // Named controls can be null if selection events fire while InitializeComponent is loading
        // the markup.
        if (Periods is null) return;
        var year = SelectedPeriodYear;
        // With no year selected, year?.Id is null and no period matches, so the list is empty.
        SetChoices(Periods, snapshot?.Periods.Where(period => period.FiscalYearId == year?.Id).Select(period => new MasterChoice(period.Id, $"{Range(period.StartsOn, period.EndsOn)} · {(period.YearClosed ? "Geschäftsjahr gesperrt" : period.IsClosed ? "Gesperrt" : "Offen")}")).ToArray() ?? []);
        RefreshButtons();
    }

    void RefreshButtons()
    {
        if (ToggleAccountButton is null || ToggleYearButton is null || TogglePeriodButton is null || AddPeriodButton is null) return;
        var account = SelectedAccount; var year = SelectedYear; var period = SelectedPeriod;
        ToggleAccountButton.IsEnabled = account is not null; ToggleAccountButton.Content = account is { IsActive: false } ? "Konto aktivieren" : "Konto deaktivieren";
        ToggleYearButton.IsEnabled = year is not null; ToggleYearButton.Content = year is { IsClosed: true } ? "Geschäftsjahr öffnen" : "Geschäftsjahr sperren";
        // A period under a closed year cannot be toggled, whatever its own state.
        TogglePeriodButton.IsEnabled = period is not null && !period.YearClosed; TogglePeriodButton.Content = period is { IsClosed: true } ? "Buchungsperiode öffnen" : "Buchungsperiode sperren";
        AddPeriodButton.IsEnabled = SelectedPeriodYear is { IsClosed: false };
    }

    /// <summary>
    /// These lookups read from the current snapshot by the selected id, so they return null when no
    /// snapshot is loaded or the id has vanished.
    /// </summary>
    Account? SelectedAccount => snapshot?.Accounts.FirstOrDefault(account => account.Id == Id(Accounts));
    FiscalYear? SelectedYear => snapshot?.Years.FirstOrDefault(year => year.Id == Id(Years));
    FiscalYear? SelectedPeriodYear => snapshot?.Years.FirstOrDefault(year => year.Id == Id(PeriodYear));
    PeriodInfo? SelectedPeriod => snapshot?.Periods.FirstOrDefault(period => period.Id == Id(Periods));
    static Guid? Id(SelectingItemsControl control) => (control.SelectedItem as MasterChoice)?.Id;

    static void SetChoices(SelectingItemsControl control, MasterChoice[] choices)
    {
        var selected = Id(control);
        control.ItemsSource = choices;
        // Keeps the previous selection if its id is still present, otherwise picks the first
        // choice, or null for an empty list.
        control.SelectedItem = choices.FirstOrDefault(choice => choice.Id == selected) ?? choices.FirstOrDefault();
    }

    static DateOnly ReadDate(TextBox control)
    {
        // The text is trimmed and must match dd.MM.yyyy in the German culture; null or unparsable
        // text throws a validation error that run handles.
        if (!DateOnly.TryParseExact(control.Text?.Trim(), "dd.MM.yyyy", Program.German, System.Globalization.DateTimeStyles.None, out var date))
            throw new DomainValidationException("Bitte ein gültiges Datum im Format TT.MM.JJJJ eingeben.");
        return date;
    }
    static string Format(DateOnly date) => date.ToString("dd.MM.yyyy", Program.German);
    static string Range(DateOnly start, DateOnly end) => $"{Format(start)} – {Format(end)}";
}
