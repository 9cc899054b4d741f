/*
 * Computes a balance sheet and profit-and-loss evaluation for the selected company over an
 * optional date range, shows its summary lines, and turns the current figures into an export
 * table. Changing the company or either date field calls Invalidate, which drops the shown result
 * and advances a generation counter. LoadAsync parses the dates, runs the service off the UI
 * thread and keeps the outcome only if no invalidation happened while it was running. CreateExport
 * and the summary collections always reflect the latest accepted result.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using RenmeVik.Application.Reports;
using RenmeVik.Domain;
using RenmeVik.Domain.Reports;

namespace RenmeVik.Desktop.ViewModels;
public sealed record StatementSummaryLine(string Label, decimal Amount);
public sealed class FinancialStatementsViewModel : ObservableObject
{
    private readonly FinancialStatementsService service;
    private Application.Workspace.CompanyInfo? company;
    private FinancialStatementsResult? result;
    private string from = "", until = "";
    /// <summary>
    /// Advanced by every Invalidate. LoadAsync records it before awaiting and drops its result if
    /// the value has changed since, so a slow load cannot overwrite figures after an edit or a
    /// company switch.
    /// </summary>
    private int generation;
    public ObservableCollection<StatementSummaryLine> BalanceTotals { get; } = [];
    public ObservableCollection<StatementSummaryLine> ProfitTotals { get; } = [];
    /// <summary>
    /// The command passes LoadAsync and a success message to the injected run delegate; ready is an
    /// extra enable condition on top of a selected company.
    /// </summary>
    public FinancialStatementsViewModel(FinancialStatementsService service, Func<Func<Task>, string, Task> run,
        Func<bool> ready) { this.service = service; GenerateCommand = new(() => run(LoadAsync, "Bilanz und GuV berechnet."), () => HasCompany && ready()); }
    public UiCommand GenerateCommand { get; }
    public ReportExportViewModel? Export { get; set; }

    public ExportTable CreateExport()
    {
        // Exporting is only possible once LoadAsync has stored a result.
        if (result is null) throw new InvalidOperationException("Bilanz und GuV zuerst berechnen.");
        List<IReadOnlyList<object?>> rows = [];
        // Sections are written in a fixed order: assets, liabilities, equity, revenue, expenses.
        // Each gives one row per account and then a total row with an empty account number and a
        // null active flag, so every row fills the five header columns.
        foreach ((string section, StatementSection data) in new (string Name, StatementSection Data)[]
            {("Aktiva", result.Assets), ("Passiva", result.Liabilities), ("Eigenkapital", result.Equity),
             ("Erträge", result.Revenue), ("Aufwendungen", result.Expenses)})
        {
            foreach (StatementAccount account in data.Accounts)
                rows.Add([section, account.Number, account.Name, account.IsActive, account.Amount]);
            rows.Add([section, "", "Summe " + section, null, data.Total]);
        }
        // The summary rows come from the collections LoadAsync filled, so they belong to the same
        // result as the section rows.
        foreach (StatementSummaryLine line in BalanceTotals) rows.Add(["Bilanzkontrolle", "", line.Label, null, line.Amount]);
        foreach (StatementSummaryLine line in ProfitTotals) rows.Add(["GuV-Ergebnis", "", line.Label, null, line.Amount]);
        return new("Bilanz und GuV", CompanyName, BalanceCaption + "; " + ProfitCaption +
                   ". Interne Grundauswertung ohne gesetzliche Gliederung. " + Status,
            ["Bereich", "Konto", "Bezeichnung", "Aktiv", "Betrag EUR"], rows);
    }
    public bool HasCompany => company is not null;
    public bool HasResult => Result is not null;
    public string CompanyName => company?.Name ?? "Bitte einen Mandanten auswählen.";
    /// <summary>
    /// Only when Set reports a real change are the current figures discarded, so the shown result
    /// never belongs to an older period.
    /// </summary>
    public string From { get => from; set { if (Set(ref from, value)) Invalidate(); } }
    public string Until { get => until; set { if (Set(ref until, value)) Invalidate(); } }
    public FinancialStatementsResult? Result => result;
    public string BalanceCaption => result is null ? "" :
        $"Bilanz bis einschließlich {result.Until?.ToString("dd.MM.yyyy") ?? "Ende des gespeicherten Journals"} · EUR";
    public string ProfitCaption => result is null ? "" :
        $"GuV: {result.From?.ToString("dd.MM.yyyy") ?? "Beginn des Journals"} bis {result.Until?.ToString("dd.MM.yyyy") ?? "Ende des Journals"}, einschließlich · EUR";
    public string Status => result is null
        ? "Zeitraum optional eingeben und Auswertung berechnen. Leere Datumsfelder berücksichtigen das gesamte gespeicherte Journal."
        : result.IsBalanced
            ? "Bilanzkontrolle: Aktiva und Passiva einschließlich rechnerischer Ergebnisse stimmen überein."
            : "Bilanzdifferenz vorhanden. Journal und Kontenzuordnung prüfen.";
    public string NegativeStatus => result?.HasNegativeAmounts == true
        ? "Negative Kontowerte vorhanden, z.B. durch Stornos oder Gegenbuchungen. Die Werte bleiben mit Vorzeichen in ihrer Kontotyp-Gruppe; Zuordnung prüfen." : "";
    public void RefreshCommands() { GenerateCommand.Refresh(); Export?.Refresh(); }
    public void SetCompany(Application.Workspace.CompanyInfo? value)
    {
        // A different company id, including a change to or from null, clears both dates. The
        // backing fields are written directly and notifications raised by hand, so Invalidate is
        // not triggered once per field. Re-selecting the same company keeps the dates but still
        // invalidates.
        if (company?.Id != value?.Id) { from = until = ""; Changed(nameof(From)); Changed(nameof(Until)); }
        company = value; Invalidate(); Changed(nameof(HasCompany)); Changed(nameof(CompanyName)); RefreshCommands();
    }
    public async Task LoadAsync()
    {
        // Invalidating first clears old figures and advances the generation, so the value captured
        // below is the newest one.
        Invalidate();
        if (company is null) throw new DomainValidationException("Bitte einen Mandanten auswählen.");
        // The company id and dates are copied before awaiting, so the background call uses the
        // request-time values. An invalid date throws here, before the service is called.
        Guid companyId = company.Id; DateOnly? start = ParseDate(From), end = ParseDate(Until);
        int current = generation;
        FinancialStatementsResult loaded = await Task.Run(() => service.GetAsync(companyId, start, end));
        // Example: a load starts at generation 5, then the user edits From and it becomes 6; on
        // return 5 differs from 6, so the result is discarded and the collections stay empty.
        if (current != generation) return;
        result = loaded;
        BalanceTotals.Add(new("Summe Aktiva", result.Assets.Total));
        BalanceTotals.Add(new("Eigenkapital aus Kontensalden", result.Equity.Total));
        BalanceTotals.Add(new("Passivkonten ohne Eigenkapital", result.Liabilities.Total));
        BalanceTotals.Add(new("Ergebnis vor GuV-Zeitraum (rechnerisch)", result.PriorResult));
        BalanceTotals.Add(new("Ergebnis im GuV-Zeitraum (rechnerisch)", result.PeriodResult));
        BalanceTotals.Add(new("Summe Passiva einschließlich Ergebnisse", result.TotalPassives));
        BalanceTotals.Add(new("Bilanzdifferenz (Aktiva − Passiva)", result.Difference));
        ProfitTotals.Add(new("Summe Erträge", result.Revenue.Total));
        ProfitTotals.Add(new("Summe Aufwendungen", result.Expenses.Total));
        ProfitTotals.Add(new("Ergebnis (positiv = Gewinn, negativ = Verlust)", result.PeriodResult));
        NotifyResult();
    }
    private static DateOnly? ParseDate(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // An exact day.month.four-digit-year pattern is required, so a single-digit day or month
        // fails and raises the validation error.
        if (DateOnly.TryParseExact(text.Trim(), "dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out DateOnly value)) return value;
        throw new DomainValidationException("Bitte Bilanz-/GuV-Daten im Format TT.MM.JJJJ eingeben.");
    }
    private void Invalidate() { result = null; generation++; BalanceTotals.Clear(); ProfitTotals.Clear(); NotifyResult(); }
    private void NotifyResult() { Changed(nameof(Result)); Changed(nameof(HasResult)); Changed(nameof(BalanceCaption)); Changed(nameof(ProfitCaption));
        Changed(nameof(Status)); Changed(nameof(NegativeStatus)); Export?.Refresh(); }
}
