/*
 * Presents the accounting reports and related dialogs for whichever company the host has selected.
 * The host first calls SetActions to supply a work runner, a refresh callback and a status
 * reporter, then SetWorkspace to supply the database and company. Each button handler passes its
 * work to the runner, reads the period or year fields, loads data on a thread-pool task, and then
 * opens a modal window or, outside the All section, shows the table inline. The Section property
 * decides which buttons and fields are visible. The DATEV and VAT buttons only raise events, so
 * the host does that work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RenmeVik.Application.Business;
using RenmeVik.Application.Reports;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Reports;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>Which reports a ReportsView offers; All is the default.</summary>
public enum ReportSection { All, TrialBalance, Statements }

public partial class ReportsView : UserControl
{
    private LocalLedgerDatabase? database;
    private CompanyInfo? company;
    /// <summary>
    /// Every asynchronous button handler dereferences this with the null-forgiving operator, so
    /// SetActions must run before any of those buttons can be clicked.
    /// </summary>
    private Func<Func<Task>, Task>? run;
    /// <summary>
    /// Awaited only by Closing, after the closing dialog ends, so the host can reload its own
    /// views.
    /// </summary>
    private Func<Task>? refresh;
    /// <summary>
    /// Receives short success messages after saves and exports; it is not called when a handler
    /// returns early.
    /// </summary>
    private Action<string>? report;
    private ReportSection section;

    /// <summary>
    /// Raised by Datev and Vat with no work done here; the subscriber decides what to open.
    /// </summary>
    internal event Action? DatevRequested;
    internal event Action? VatRequested;

    public ReportSection Section
    {
        get => section;
        // Assigning a section sets several visibility flags at once. For TrialBalance, the period
        // section, balance button, account filter and hide-empty box are shown, while the grouped
        // reports, partner statement button and statements button are hidden. For Statements, only
        // the period section and statements button remain.
        set
        {
            section = value;
            GroupedReports.IsVisible = PartnerStatementButton.IsVisible = value == ReportSection.All;
            PeriodSection.IsVisible = value is ReportSection.All or ReportSection.TrialBalance or ReportSection.Statements;
            BalanceButton.IsVisible = AccountFilter.IsVisible = HideEmpty.IsVisible = value is ReportSection.All or ReportSection.TrialBalance;
            StatementsButton.IsVisible = value is ReportSection.All or ReportSection.Statements;
            // A single-report section restyles the period heading as a page title and shortens the
            // button captions, since the view then acts as a page of its own rather than one group
            // among many.
            if (value != ReportSection.All)
            {
                PeriodSection.Classes.Remove("report-section");
                PeriodSection.Margin = new(10, 8);
                PeriodHeading.Classes.Add("page-title");
                PeriodHeading.Classes.Remove("report-title");
                BalanceButton.Content = "Liste berechnen";
                StatementsButton.Content = "Bilanz und GuV berechnen";
            }
            PeriodHeading.Text = value switch
            {
                ReportSection.TrialBalance => "Summen- und Saldenliste",
                ReportSection.Statements => "Bilanz und GuV",
                _ => "Summen und Salden, Bilanz und GuV"
            };
        }
    }

    public ReportsView()
    {
        InitializeComponent();
    }

    internal void SetActions(Func<Func<Task>, Task> run, Func<Task> refresh, Action<string> report)
    {
        this.run = run;
        this.refresh = refresh;
        this.report = report;
    }

    internal void SetWorkspace(LocalLedgerDatabase? selectedDatabase, CompanyInfo? selectedCompany)
    {
        // Calling again with the same database instance and company id (or null twice) keeps
        // whatever the user has typed. Only a real switch resets the filters and hides any inline
        // result.
        if (ReferenceEquals(database, selectedDatabase) && company?.Id == selectedCompany?.Id) return;
        database = selectedDatabase;
        company = selectedCompany;
        NoCompany.IsVisible = company is null;
        WorkspacePane.IsVisible = company is not null;
        // The inline table belongs to the previous company, so it is cleared before the new one is
        // shown.
        InlineTable.IsVisible = false;
        InlineTable.Content = null;
        From.Text = Until.Text = AccountSearch.Text = null;
        HideEmpty.IsChecked = false;
        // The year and cutoff fields default to today. The cutoff uses the dd.MM.yyyy pattern with
        // Program.German so that LedgerOperationWindow.RequiredDate can read it back later.
        Year.Text = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);
        Cutoff.Text = DateTime.Today.ToString("dd.MM.yyyy", Program.German);
    }

    private async void TrialBalance(object? sender, RoutedEventArgs args)
    {
        await run!(async () =>
        {
            // The handler returns silently when there is no database, no company, or the control
            // is not hosted in a Window, which the dialogs need as their owner.
            if (database is not { } db || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
            (var from, var until) = ReadRange();
            var service = new TrialBalanceService(new SqliteTrialBalanceSource(db));
            // The service query runs on the thread pool so the UI thread stays responsive.
            // ReadRange runs first on the UI thread because it reads text boxes.
            var trialBalance = await Task.Run(() => service.GetAsync(selected.Id, from, until));
            string? search = AccountSearch.Text?.Trim();
            bool hide = HideEmpty.IsChecked is true;
            // A null or blank search becomes "", and Contains("") is always true, so no search
            // keeps every row. Numbers match ordinally ignoring case, names match by current
            // culture. Searching "12" keeps every account whose number or name contains 12.
            var rows = trialBalance.Rows
                .Where(row => (!hide || row.HasValues) &&
                              (row.Number.Contains(search ?? "", StringComparison.OrdinalIgnoreCase) ||
                               row.Name.Contains(search ?? "", StringComparison.CurrentCultureIgnoreCase)))
                .Select(row => (IReadOnlyList<object>)[row.Number, row.Name, row.IsActive,
                    row.Amounts.OpeningDebit, row.Amounts.OpeningCredit,
                    row.Amounts.PeriodDebit, row.Amounts.PeriodCredit,
                    row.Amounts.ClosingDebit, row.Amounts.ClosingCredit])
                .ToList();
            // The count uses the filtered rows against all rows, for example "5 von 40 Konten". It
            // is taken before the totals row is added, so that row is not counted.
            string subtitle = $"{DescribeRange(from, until)} · {rows.Count} von {trialBalance.Rows.Count} Konten · EUR · " +
                              (trialBalance.Totals.IsBalanced ? "Soll und Haben stimmen überein." : "Soll und Haben weichen ab. Journal prüfen.");
            // The totals row always shows the totals for all accounts, not just the filtered ones.
            // The null in the Aktiv column leaves that cell empty for a summary row.
            rows.Add([string.Empty, "Gesamtsummen aller Konten", null!,
                trialBalance.Totals.OpeningDebit, trialBalance.Totals.OpeningCredit,
                trialBalance.Totals.PeriodDebit, trialBalance.Totals.PeriodCredit,
                trialBalance.Totals.ClosingDebit, trialBalance.Totals.ClosingCredit]);
            // The nine headers match the order of the values in each row built above.
            var table = new ExportTable("Summen- und Saldenliste", selected.Name, subtitle,
                ["Konto", "Bezeichnung", "Aktiv", "Vortrag Soll", "Vortrag Haben", "Umsatz Soll", "Umsatz Haben", "Saldo Soll", "Saldo Haben"],
                rows);
            await ShowPeriodReportAsync(owner, table, "Summen-und-Saldenliste");
        });
    }

    private async void FinancialStatements(object? sender, RoutedEventArgs args)
    {
        await run!(async () =>
        {
            if (database is not { } db || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
            (var from, var until) = ReadRange();
            var service = new FinancialStatementsService(new SqliteTrialBalanceSource(db));
            var statements = await Task.Run(() => service.GetAsync(selected.Id, from, until));
            var rows = new List<IReadOnlyList<object>>();
            // The five groups are emitted in this fixed order, each as its account rows followed
            // by one Summe row. Every row carries its group label in the first column so the table
            // stays readable once exported.
            foreach ((string label, var section) in new (string Label, StatementSection Section)[]
            { ("Aktiva", statements.Assets), ("Passiva", statements.Liabilities), ("Eigenkapital", statements.Equity),
              ("Erträge", statements.Revenue), ("Aufwendungen", statements.Expenses) })
            {
                rows.AddRange(section.Accounts.Select(row =>
                    (IReadOnlyList<object>)[label, row.Number, row.Name, row.IsActive, row.Amount]));
                rows.Add([label, "", "Summe " + label, null!, section.Total]);
            }
            // These check rows come after all the groups, so they appear at the end of the table.
            rows.Add(["Bilanzkontrolle", "", "Ergebnis vor dem GuV-Zeitraum", null!, statements.PriorResult]);
            rows.Add(["Bilanzkontrolle", "", "Summe Passiva einschließlich Ergebnis", null!, statements.TotalPassives]);
            rows.Add(["Bilanzkontrolle", "", "Differenz Aktiva − Passiva", null!, statements.Difference]);
            rows.Add(["GuV", "", "Ergebnis im Auswertungszeitraum", null!, statements.PeriodResult]);
            // The profit and loss range comes from DescribeRange, but the balance only has an end
            // point: the Bis date, or the end of the journal when Bis is blank.
            string subtitle = $"Interne Grundauswertung · GuV {DescribeRange(from, until)} · Bilanz bis {until?.ToString("dd.MM.yyyy") ?? "Ende des Journals"} · EUR\n" +
                              $"{(statements.IsBalanced ? "Aktiva und Passiva stimmen überein." : "Bilanzdifferenz vorhanden.")}" +
                              (statements.HasNegativeAmounts ? " Negative Kontowerte bleiben in ihrer Kontogruppe." : "");
            var table = new ExportTable("Bilanz und GuV", selected.Name, subtitle,
                ["Bereich", "Konto", "Bezeichnung", "Aktiv", "Betrag"], rows);
            await ShowPeriodReportAsync(owner, table, "Bilanz-und-GuV");
        });
    }

    private Task ShowPeriodReportAsync(Window owner, ExportTable table, string fileName)
    {
        // In the All section the report opens in a modal window owned by owner. Otherwise it
        // replaces the inline content and the task completes at once.
        if (Section == ReportSection.All)
            return new ReportOutputWindow(table, fileName).ShowDialog(owner);
        InlineTable.Content = new ReportOutputView(table, fileName, inline: true);
        InlineTable.IsVisible = true;
        return Task.CompletedTask;
    }

    private async void Finance(object? sender, RoutedEventArgs args)
    {
        await run!(async () =>
        {
            if (database is not { } db || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
            int year = ReadYear();
            // The cutoff is required here, unlike the optional period fields, and is parsed with
            // the field label OP-Stichtag.
            var cutoff = LedgerOperationWindow.RequiredDate(Cutoff.Text, "OP-Stichtag");
            var data = await ReadBusinessAsync(db, selected);
            FinanceReport finance = await Task.Run(() => BusinessReports.Finance(data, year, cutoff));
            string subtitle = $"{year} · OP-Stichtag {cutoff:dd.MM.yyyy} · EUR\n" +
                              $"Forderungen {finance.Receivables:N2} · Verbindlichkeiten {finance.Payables:N2} · fällige Verbindlichkeiten {finance.DuePayables:N2}";
            // Missing bank and cash accounts do not stop the report. The window still opens, but
            // with this hint, because receipts and payments depend on those accounts.
            string? warning = data.Finance.LiquidAccounts.Count == 0
                ? "Für Ein- und Auszahlungen zuerst die betrieblichen Bank- und Kassenkonten festlegen."
                : null;
            // One row per month from finance.Months. The file name includes the year, so exports
            // from different years get distinct names.
            await new ReportOutputWindow(new("Finanzübersicht", selected.Name, subtitle,
                ["Monat", "Einzahlungen", "Auszahlungen", "Erträge", "Aufwendungen", "Ergebnis"],
                finance.Months.Select(month => (IReadOnlyList<object>)[month.Month, month.Receipts, month.Payments, month.Revenue, month.Expense, month.Result]).ToArray()),
                $"Finanzuebersicht-{year}", warning).ShowDialog(owner);
        });
    }

    private async void Euer(object? sender, RoutedEventArgs args)
    {
        await run!(async () =>
        {
            if (database is not { } db || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
            int year = ReadYear();
            var data = await ReadBusinessAsync(db, selected);
            var euer = await Task.Run(() => BusinessReports.Euer(data, year, selected.Name));
            // If any assignments are still open, only they are listed, each as a one-column row,
            // and the actual report is not shown. Both paths use the same EUER-year file name.
            if (euer.Unassigned.Count > 0)
            {
                var issues = new ExportTable("EÜR · offene Prüfpunkte", selected.Name,
                    $"{year} · {euer.Unassigned.Count} offene Zuordnungen",
                    ["Prüfpunkt"], euer.Unassigned.Select(issue => (IReadOnlyList<object>)[issue]).ToArray());
                await new ReportOutputWindow(issues, $"EUER-{year}", "Für den EÜR-Export zuerst die offenen Zuordnungen klären.")
                    .ShowDialog(owner);
                return;
            }
            await new ReportOutputWindow(euer.Table, $"EUER-{year}").ShowDialog(owner);
        });
    }

    private async void FinanceAccounts(object? sender, RoutedEventArgs args)
    {
        await run!(async () =>
        {
            if (database is not { } db || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
            var service = new BusinessService(new SqliteBusinessStore(db, "SelbenixDesk Avalonia"));
            var data = await Task.Run(() => service.LoadAsync(selected.Id));
            // The status message is sent only when the dialog returns true.
            if (await new FinanceAccountsWindow(service, data).ShowDialog<bool>(owner))
                report!.Invoke("Betriebliche Bank- und Kassenkonten gespeichert.");
        });
    }

    private async void EuerSettings(object? sender, RoutedEventArgs args)
    {
        await run!(async () =>
        {
            if (database is not { } db || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
            int year = ReadYear();
            // The allowed range is narrower than ReadYear's 1 to 9999. For example, 1999 passes
            // ReadYear but is rejected here before any data is loaded.
            if (year < 2000 || year > 9998)
                throw new DomainValidationException("Für die Zuordnung ein EÜR-Kalenderjahr von 2000 bis 9998 wählen.");
            var service = new BusinessService(new SqliteBusinessStore(db, "SelbenixDesk Avalonia"));
            var data = await Task.Run(() => service.LoadAsync(selected.Id));
            if (await new EuerSettingsWindow(service, data, year).ShowDialog<bool>(owner))
                report!.Invoke("EÜR-Angaben gespeichert.");
        });
    }

    private async void CashBook(object? sender, RoutedEventArgs args)
    {
        await run!(async () =>
        {
            if (database is not { } db || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
            var service = new BusinessService(new SqliteBusinessStore(db, "SelbenixDesk Avalonia"));
            var data = await Task.Run(() => service.LoadAsync(selected.Id));
            await new CashBookWindow(service, selected, data).ShowDialog(owner);
        });
    }

    private async void PartnerStatement(object? sender, RoutedEventArgs args)
    {
        await run!(async () =>
        {
            if (database is not { } db || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
            (var from, var until) = ReadRange();
            // Unlike the other period reports, this statement needs both ends of the range; the
            // check runs before any data is loaded.
            if (from is null || until is null)
                throw new DomainValidationException("Für den Partnerkontoauszug einen vollständigen Zeitraum angeben.");
            var data = await ReadBusinessAsync(db, selected);
            // Partners are offered sorted by name under the current culture, with the partner id
            // as the value returned by the choice window.
            var choices = data.Invoices.Partners.Partners
                .OrderBy(partner => partner.Profile.Name, StringComparer.CurrentCulture)
                .Select(partner => new FormChoice<Guid>(partner.Id, partner.Profile.Name)).ToArray();
            var partnerId = await new WorkspaceChoiceWindow("Partner für Kontoauszug auswählen",
                "Kunde oder Lieferant", "Kontoauszug anzeigen", choices).ShowDialog<Guid?>(owner);
            // A null id means the choice window closed without a selection, so nothing is built.
            if (partnerId is null) return;
            var table = await Task.Run(() => BusinessReports.PartnerStatement(data, partnerId.Value, from.Value, until.Value, selected.Name));
            await new ReportOutputWindow(table, "Partnerkontoauszug").ShowDialog(owner);
        });
    }

    private async void AuditPackage(object? sender, RoutedEventArgs args)
    {
        await run!(async () =>
        {
            if (database is not { } db || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
            // The target path is asked for before anything is loaded, so cancelling the picker
            // costs no database work.
            string? path = await LocalExportPicker.PickAsync(owner.StorageProvider,
                "Unverschlüsseltes Prüfpaket speichern", "GDesk-Pruefpaket.zip");
            if (path is null) return;
            var service = new BusinessService(new SqliteBusinessStore(db, "SelbenixDesk Avalonia"));
            // Both building the package and writing it run inside one thread-pool task. The
            // success message shows only the file name, not the full path.
            await Task.Run(async () =>
            {
                var files = new RenmeVik.Infrastructure.Documents.LocalDocumentFiles();
                await files.ExportAsync(path, await service.AuditPackageAsync(selected.Id), CancellationToken.None);
            });
            report!.Invoke("Prüfpaket gespeichert · " + Path.GetFileName(path));
        });
    }

    /// <summary>
    /// Shared by Finance, Euer and PartnerStatement. It builds a fresh service for each call and
    /// runs the load on the thread pool.
    /// </summary>
    private static Task<BusinessCatalog> ReadBusinessAsync(LocalLedgerDatabase db, CompanyInfo selected)
    {
        return Task.Run(() => new BusinessService(new SqliteBusinessStore(db, "SelbenixDesk Avalonia")).LoadAsync(selected.Id));
    }

    private void Datev(object? sender, RoutedEventArgs args) => DatevRequested?.Invoke();

    private async void Closing(object? sender, RoutedEventArgs args)
    {
        await run!(async () =>
        {
            if (database is not { } db || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
            var service = new BusinessService(new SqliteBusinessStore(db, "SelbenixDesk Avalonia"));
            var workspace = new WorkspaceService(new SqliteWorkspaceStore(db));
            (BusinessCatalog data, WorkspaceSnapshot snapshot) = await Task.Run(async () =>
                (await service.LoadAsync(selected.Id), await workspace.LoadAsync(selected.Id)));
            // The dialog's bool result is discarded: refresh runs after every close, whether or
            // not anything was saved.
            await new ClosingWindow(service, workspace, data, selected, snapshot).ShowDialog<bool>(owner);
            await refresh!();
        });
    }

    private void Vat(object? sender, RoutedEventArgs args) => VatRequested?.Invoke();

    private async void Elster(object? sender, RoutedEventArgs args)
    {
        await run!(async () =>
        {
            if (database is not { } db || company is not { } selected || TopLevel.GetTopLevel(this) is not Window owner) return;
            // One inspector instance is passed both to the store and to the service.
            var inspector = new RenmeVik.Infrastructure.Elster.LocalEricPackageInspector();
            var service = new RenmeVik.Application.Elster.ElsterService(
                new RenmeVik.Infrastructure.Elster.SqliteElsterStore(db, "SelbenixDesk Avalonia", inspector), inspector,
                new RenmeVik.Infrastructure.Elster.LocalElsterFiles());
            var workspace = await Task.Run(() => service.LoadAsync(selected.Id));
            await new ElsterWindow(service, selected, workspace).ShowDialog(owner);
        });
    }

    private (DateOnly? From, DateOnly? Until) ReadRange()
    {
        // A blank field means that end of the range is open and becomes null. A non-blank field
        // must parse, or RequiredDate reports it under the label Von or Bis.
        DateOnly? from = string.IsNullOrWhiteSpace(From.Text) ? null : LedgerOperationWindow.RequiredDate(From.Text, "Von");
        DateOnly? until = string.IsNullOrWhiteSpace(Until.Text) ? null : LedgerOperationWindow.RequiredDate(Until.Text, "Bis");
        // Equal dates are allowed. Only a Von date after the Bis date is rejected, and the check
        // is skipped when either end is open.
        if (from is not null && until is not null && from > until)
            throw new DomainValidationException("Das Von-Datum darf nicht nach dem Bis-Datum liegen.");
        return (from, until);
    }

    private int ReadYear()
    {
        // NumberStyles.None accepts digits only, so "-5", "+7" or " 12" fail to parse. "0" and
        // "10000" parse but fail the 1 to 9999 range, and both cases give the same message.
        if (!int.TryParse(Year.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int value) ||
            value < 1 || value > 9999)
            throw new DomainValidationException("Bitte ein gültiges Kalenderjahr eingeben.");
        return value;
    }

    private static string DescribeRange(DateOnly? from, DateOnly? until)
    {
        // Open ends are written out as words. With both fields blank the result is "Beginn des
        // Journals bis Ende des Journals", and with only Bis set it starts with "Beginn des
        // Journals bis".
        return (from?.ToString("dd.MM.yyyy") ?? "Beginn des Journals") + " bis " +
               (until?.ToString("dd.MM.yyyy") ?? "Ende des Journals");
    }
}
