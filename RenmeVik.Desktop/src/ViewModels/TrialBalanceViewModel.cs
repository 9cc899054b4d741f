/*
 * Computes and shows account totals for the selected company over an optional date range.
 * GenerateCommand passes LoadAsync and a success message to a host-supplied runner. LoadAsync
 * parses the dates, fetches the result on a worker thread and stores it. Changing the company or
 * the dates discards the result through Invalidate, while Search and HideEmpty only refilter the
 * stored rows. A generation counter drops the result of a load that finishes after a newer
 * invalidation, and CreateExport turns the shown rows plus the all-account totals into an export
 * table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using RenmeVik.Application.Reports;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Reports;

namespace RenmeVik.Desktop.ViewModels;

/// <summary>Period-based account totals and closing balances.</summary>
public sealed class TrialBalanceViewModel : ObservableObject
{
    private readonly TrialBalanceService service;
    private CompanyInfo? company;
    private TrialBalanceResult? result;
    private bool hideEmpty;
    /// <summary>
    /// Incremented by every Invalidate; a load keeps its result only if the counter is unchanged
    /// when it completes.
    /// </summary>
    private int generation;
    private string from = "", until = "", search = "";

    public TrialBalanceViewModel(TrialBalanceService service,
        Func<Func<Task>, string, Task> run, Func<bool> ready)
    {
        this.service = service;
        // Enabled only with a company selected and the host ready.
        GenerateCommand = new(() => run(LoadAsync, "Summen- und Saldenliste berechnet."),
            () => HasCompany && ready());
    }

    public ObservableCollection<TrialBalanceRow> Rows { get; } = [];
    public ObservableCollection<TrialBalanceAmounts> Totals { get; } = [];
    public UiCommand GenerateCommand { get; }
    public ReportExportViewModel? Export { get; set; }

    public ExportTable CreateExport()
    {
        if (result is null) throw new InvalidOperationException("Saldenliste zuerst berechnen.");
        // Exports only the rows currently shown, so the search and empty-row filter apply to the
        // export.
        List<IReadOnlyList<object?>> rows = [.. Rows.Select(x => Row(x.Number, x.Name, x.IsActive, x.Amounts))];
        // The totals come from the full result rather than the filtered rows, so hidden accounts
        // are included.
        rows.Add(Row("", "Gesamtsummen aller Konten (auch ausgeblendete)", null, result.Totals));
        return new("Summen- und Saldenliste", CompanyName,
            $"{PeriodCaption} Suche: {Search}; leere Konten ausblenden: {HideEmpty}. {Status}",
            ["Konto", "Bezeichnung", "Aktiv", "Vortrag Soll EUR", "Vortrag Haben EUR", "Umsatz Soll EUR",
                "Umsatz Haben EUR", "Saldo Soll EUR", "Saldo Haben EUR"], rows);
    }
    public bool HasCompany => company is not null;
    public bool HasResult => result is not null;
    public string CompanyName => company?.Name ?? "Bitte einen Mandanten auswählen.";
    public string From { get => from; set { if (Set(ref from, value)) Invalidate(); } }
    public string Until { get => until; set { if (Set(ref until, value)) Invalidate(); } }
    public string Search { get => search; set { if (Set(ref search, value)) Filter(); } }
    public bool HideEmpty { get => hideEmpty; set { if (Set(ref hideEmpty, value)) Filter(); } }
    public string Status => result is null
        ? "Zeitraum optional eingeben und Liste berechnen. Leere Datumsfelder berücksichtigen alle gespeicherten Buchungen."
        : $"{Rows.Count} von {result.Rows.Count} Konten angezeigt · Summenzeile umfasst alle Konten · EUR";
    public string BalanceStatus => result is null ? ""
        : result.Totals.IsBalanced ? "Kontrollsummen: Soll und Haben stimmen überein."
        : "Kontrollsummen weichen ab. Bitte Journal und Datenbestand prüfen.";
    public string PeriodCaption => result is null ? ""
        : $"Umsätze: {result.From?.ToString("dd.MM.yyyy") ?? "Beginn des Journals"} bis {result.Until?.ToString("dd.MM.yyyy") ?? "Ende des Journals"}, einschließlich beider Grenzen.";

    public void RefreshCommands() { GenerateCommand.Refresh(); Export?.Refresh(); }
    public void SetCompany(CompanyInfo? value)
    {
        // Comparing ids means setting the same company again keeps the dates and filters; a
        // different or cleared company resets them by writing the fields directly and announcing
        // each. The result is discarded either way.
        bool changed = company?.Id != value?.Id;
        company = value;
        if (changed) { from = until = search = ""; hideEmpty = false; Changed(nameof(From)); Changed(nameof(Until)); Changed(nameof(Search)); Changed(nameof(HideEmpty)); }
        Invalidate();
        Changed(nameof(HasCompany)); Changed(nameof(CompanyName));
        RefreshCommands();
    }

    public async Task LoadAsync()
    {
        // Invalidating first bumps the generation, so any earlier load still running will discard
        // its result.
        Invalidate();
        if (company is null) throw new DomainValidationException("Bitte einen Mandanten auswählen.");
        Guid companyId = company.Id;
        // Dates are parsed before the fetch, so a malformed date throws a
        // DomainValidationException without querying.
        DateOnly? start = ParseOptionalDate(From), end = ParseOptionalDate(Until);
        int current = generation;
        TrialBalanceResult loaded = await Task.Run(() => service.GetAsync(companyId, start, end));
        // A newer Invalidate happened meanwhile, from a company or date change or another load, so
        // this result is stale.
        if (current != generation) return;
        result = loaded;
        // Totals holds exactly one entry after a successful load and none otherwise.
        Totals.Add(result.Totals);
        Filter();
        Changed(nameof(HasResult)); Changed(nameof(PeriodCaption)); Changed(nameof(BalanceStatus));
        Export?.Refresh();
    }
    /// <summary>
    /// Blank text means an open bound; other text must be a two-digit day and month and a
    /// four-digit year separated by dots, so a day without a leading zero throws.
    /// </summary>
    private static DateOnly? ParseOptionalDate(string text) => string.IsNullOrWhiteSpace(text) ? null
        : DateOnly.TryParseExact(text.Trim(), "dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"),
            DateTimeStyles.None, out DateOnly value) ? value
        : throw new DomainValidationException("Bitte Auswertungsdaten im Format TT.MM.JJJJ eingeben.");
    private void Invalidate()
    {
        // Clears the stored result and both collections and makes any load in flight stale.
        result = null; generation++; Rows.Clear(); Totals.Clear();
        Changed(nameof(HasResult)); Changed(nameof(Status)); Changed(nameof(PeriodCaption)); Changed(nameof(BalanceStatus)); Export?.Refresh();
    }
    private void Filter()
    {
        Rows.Clear();
        if (result is not null)
            foreach (TrialBalanceRow row in result.Rows.Where(x => (!HideEmpty || x.HasValues)
                && (x.Number.Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase)
                    || x.Name.Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase))))
                Rows.Add(row);
        Changed(nameof(Status));
    }
    /// <summary>
    /// Column order must match the headers in CreateExport: number, name, active flag, then
    /// opening, period and closing debit and credit.
    /// </summary>
    internal static IReadOnlyList<object?> Row(string number, string name, bool? active, TrialBalanceAmounts a)
        => [number, name, active, a.OpeningDebit, a.OpeningCredit, a.PeriodDebit, a.PeriodCredit,
            a.ClosingDebit, a.ClosingCredit];
}
