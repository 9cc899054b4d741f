/*
 * Lets the user pick an expired, still-open posting period or business year, enter closing
 * balances for liquid accounts, tick the checklist and compute a closing check through the
 * business service. The checked request is stored with its report, so completing uses exactly what
 * was checked, and any edit drops that pair. Completing asks for confirmation, closes with the
 * report's fingerprint, reloads catalog and workspace, and selects the new receipt in the history.
 * Every action runs through RunAsync, which disables the controls, blocks closing the window and
 * turns exceptions into status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Business;
using RenmeVik.Application.Reports;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Periods;
using RenmeVik.Infrastructure.Persistence;
namespace RenmeVik.AvaloniaPrototype;
public partial class ClosingWindow : Window
{
    /// <summary>
    /// These stay null when the parameterless constructor is used, and then every action handler
    /// returns without doing anything.
    /// </summary>
    BusinessService? service; WorkspaceService? workspace; BusinessCatalog? catalog; CompanyInfo? company;
    ClosingBalanceInput[] balances = [];
    (ClosingRequest Request, ClosingReport Report)? prepared;
    /// <summary>
    /// The window cannot close while busy is set, and changed becomes the dialog result.
    /// </summary>
    bool busy, changed;
    /// <summary>
    /// The |= keeps a cancel already set by another handler.
    /// </summary>
    public ClosingWindow() { InitializeComponent(); Closing += (_, args) => args.Cancel |= busy; }
    internal ClosingWindow(BusinessService service, WorkspaceService workspace, BusinessCatalog catalog, CompanyInfo company, WorkspaceSnapshot snapshot) : this()
    {
        this.service = service; this.workspace = workspace; this.catalog = catalog; this.company = company;
        // The indexer below throws if a liquid account id has no matching invoice account.
        var accounts = catalog.Invoices.Accounts.ToDictionary(account => account.Id);
        // Rows are sorted ordinally by account number, and each row is handed Invalidate as a
        // callback.
        balances = catalog.Finance.LiquidAccounts.Select(id => accounts[id]).OrderBy(account => account.Number, StringComparer.Ordinal).Select(account => new ClosingBalanceInput(account.Id, $"{account.Number} · {account.Name}", Invalidate)).ToArray();
        Balances.ItemsSource = balances; Fill(snapshot);
    }
    private void Fill(WorkspaceSnapshot snapshot)
    {
        // Only ranges ending on or before today's local date are offered, and periods inside an
        // already closed year are left out; the newest end date comes first.
        var today = DateOnly.FromDateTime(DateTime.Today);
        Ranges.ItemsSource = snapshot.Periods.Where(period => !period.IsClosed && !period.YearClosed && period.EndsOn <= today)
            .Select(period => new Range(period.StartsOn, period.EndsOn, false))
            .Concat(snapshot.Years.Where(year => !year.IsClosed && year.EndsOn <= today).Select(year => new Range(year.StartsOn, year.EndsOn, true)))
            .OrderByDescending(range => range.Until).Select(range => new FormChoice<Range>(range, $"{(range.WholeYear ? "Geschäftsjahr" : "Buchungsperiode")} · {range.From:dd.MM.yyyy} bis {range.Until:dd.MM.yyyy}")).ToArray();
        // Receipts are listed newest first and the newest is preselected; with no catalog the list
        // stays empty.
        History.ItemsSource = catalog?.Latest<ClosingReceipt>("closing").OrderByDescending(receipt => receipt.Timestamp).Select(receipt => new FormChoice<ClosingReceipt>(receipt, $"{receipt.Request.From:dd.MM.yyyy} bis {receipt.Request.Until:dd.MM.yyyy} · {receipt.Timestamp.ToLocalTime():dd.MM.yyyy HH:mm} · {receipt.Actor}")).ToArray();
        History.SelectedIndex = 0;
    }
    private void Change(object? sender, RoutedEventArgs args) => Invalidate();
    /// <summary>
    /// The controls are checked for null so that an early call clears only prepared.
    /// </summary>
    private void Invalidate()
    { prepared = null; if (Summary is null || Findings is null || ClosePeriodButton is null || FindingsButton is null) return; Summary.Text = "Abschlussprüfung berechnen."; Findings.ItemsSource = null; ClosePeriodButton.IsEnabled = FindingsButton.IsEnabled = false; }
    private async void Prepare(object? sender, RoutedEventArgs args) => await RunAsync(async () =>
    {
        if (service is null || company is null) return;
        // Invalidating first means a failed check leaves no earlier result visible or usable.
        Invalidate(); if (Ranges.SelectedItem is not FormChoice<Range> choice) throw new DomainValidationException("Eine abgelaufene, noch offene Buchungsperiode oder ein Geschäftsjahr auswählen.");
        // Only rows with an amount or evidence become balances; evidence is trimmed and null
        // becomes empty, and an unset checkbox counts as false.
        var request = new ClosingRequest(choice.Value.From, choice.Value.Until, choice.Value.WholeYear, balances.Where(row => !string.IsNullOrWhiteSpace(row.Amount) || !string.IsNullOrWhiteSpace(row.Evidence)).Select(row => new ClosingBalance(row.AccountId, LedgerOperationWindow.RequiredAmount(row.Amount), row.Evidence?.Trim() ?? "")).ToArray(), Completeness.IsChecked == true, Tax.IsChecked == true, Profit.IsChecked == true, Assets.IsChecked == true, Backup.IsChecked == true, Note.Text?.Trim() ?? "");
        // The service call runs off the UI thread; only blocking findings count as issues.
        var result = await Task.Run(() => service.PreviewClosingAsync(company.Id, request)); prepared = (request, result); var issues = result.Findings.Count(finding => finding.Blocking);
        Summary.Text = issues == 0 ? "Abschlussprüfung bestanden." : $"{issues} sperrende Prüfpunkte.";
        // Book balances are listed before the findings.
        Findings.ItemsSource = result.Balances.Select(row => $"{row.Name} · Buchbestand {row.Balance:N2} EUR").Concat(result.Findings.Select(row => $"{(row.Blocking ? "Sperre" : "Hinweis")} · {row.Area} · {row.Message}")).ToArray();
        Editor.SelectedItem = ResultsTab;
    });
    private async void Complete(object? sender, RoutedEventArgs args) => await RunAsync(async () =>
    {
        // Only a check whose report allows closing can be completed.
        if (service is null || workspace is null || company is null || catalog is null || prepared is not { Report.CanClose: true } check) return;
        if (!await new ConfirmActionWindow("Geprüften Zeitraum abschließen", $"Zeitraum {check.Request.From:dd.MM.yyyy} bis {check.Request.Until:dd.MM.yyyy} sperren und Abschlussnachweis speichern?", "Abschließen").ShowDialog<bool>(this)) return;
        // Clearing prepared before the call keeps the same check from being submitted twice.
        Invalidate(); var receipt = await Task.Run(() => service.CompleteClosingAsync(catalog, check.Request, check.Report.Fingerprint));
        // changed is set right after success, so Dismiss still reports the close if the reloads
        // fail.
        changed = true; catalog = await Task.Run(() => service.LoadAsync(company.Id)); Fill(await Task.Run(() => workspace.LoadAsync(company.Id)));
        // The new receipt is found by id; if it is missing, nothing is selected.
        History.SelectedItem = History.ItemsSource?.OfType<FormChoice<ClosingReceipt>>().FirstOrDefault(item => item.Value.Id == receipt.Id); Editor.SelectedItem = HistoryTab;
        Status.Text = "Zeitraum abgeschlossen und Nachweis gespeichert.";
    });
    private async void ExportFindings(object? sender, RoutedEventArgs args) => await RunAsync(async () =>
    {
        if (company is null || prepared is not { } check) return;
        // The subtitle reuses Summary.Text, which still describes the prepared check.
        var table = new ExportTable("Abschlussprüfung", company.Name, $"{check.Request.From:dd.MM.yyyy} bis {check.Request.Until:dd.MM.yyyy} · {Summary.Text}", ["Bereich", "Prüfpunkt", "Sperre"], check.Report.Findings.Select(row => (IReadOnlyList<object?>)[row.Area, row.Message, row.Blocking]).ToArray());
        await new ReportOutputWindow(table, "Abschlusspruefung").ShowDialog(this);
    });
    private async void Receipt(object? sender, RoutedEventArgs args) => await RunAsync(async () =>
    {
        if (company is null || catalog is null || History.SelectedItem is not FormChoice<ClosingReceipt> choice) return;
        await new ReportOutputWindow(BusinessReports.ClosingReceiptTable(catalog, choice.Value, company.Name), "Abschlussnachweis").ShowDialog(this);
    });
    async Task RunAsync(Func<Task> action)
    {
        // The finally block re-enables the controls even after an error; ledger file errors show
        // their own message.
        busy = true; SetBusy(Editor, Status, DoneButton, CheckButton, ClosePeriodButton); try { await action(); }
        catch (OperationCanceledException) { Status.Text = "Vorgang abgebrochen."; }
        catch (RenmeVik.Infrastructure.DataFiles.LedgerFileException error) { Status.Text = error.Message; }
        catch (Exception error) { Status.Text = LocalStorageErrors.Describe(error); }
        finally { busy = false; SetBusy(Editor, Status, DoneButton, CheckButton, ClosePeriodButton); }
    }
    /// <summary>
    /// While busy the editor and the buttons are disabled and the status is cleared. Afterwards
    /// closing needs a check whose report allows it, and exporting the findings needs a check.
    /// </summary>
    void SetBusy(Control editor, TextBlock status, params Button[] buttons)
    {
        editor.IsEnabled = !busy; if (busy) status.Text = ""; foreach (var button in buttons) button.IsEnabled = !busy;
        // ClosePeriodButton is also in the buttons list, so this line must come after the loop to
        // override it.
        ClosePeriodButton.IsEnabled = !busy && prepared is { Report.CanClose: true }; FindingsButton.IsEnabled = !busy && prepared is not null;
    }
    /// <summary>
    /// Passes changed as the dialog result, telling the caller whether a range was closed.
    /// </summary>
    private void Dismiss(object? sender, RoutedEventArgs args) => Close(changed);
    /// <summary>
    /// WholeYear marks a business year rather than a posting period.
    /// </summary>
    private sealed record Range(DateOnly From, DateOnly Until, bool WholeYear);
}
