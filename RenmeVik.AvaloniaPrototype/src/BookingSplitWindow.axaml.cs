/*
 * Dialog for splitting a booking across several lines, each with an account and a debit or credit
 * amount typed as text. The constructor turns the active accounts into labelled choices and wraps
 * each current draft line in a row, and every row change refreshes the debit, credit and
 * difference totals. Apply closes the window with the rows as a new draft-line array, and Cancel
 * closes it with no result. BuildLines and ReadAmount are static, so other code can turn a draft
 * into journal lines using the same amount rules.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Bookings;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Bookings;

namespace RenmeVik.AvaloniaPrototype;

public partial class BookingSplitWindow : Window
{
    private readonly ObservableCollection<SplitBookingRow> rows = [];
    private IReadOnlyList<SplitAccountChoice> accounts = [];
    public BookingSplitWindow() => InitializeComponent();

    internal BookingSplitWindow(IReadOnlyList<Account> activeAccounts,
        IReadOnlyList<OcrBookingDraftLine> current)
        : this()
    {
        // Labels join account number and name, such as "4400 · Erlöse".
        accounts = activeAccounts.Select(account =>
            new SplitAccountChoice(account.Id, account.Number + " · " + account.Name)).ToArray();
        foreach (var line in current) AddRow(line);
        Lines.ItemsSource = rows;
        UpdateTotals();
    }

    internal static IReadOnlyList<JournalLine> BuildLines(
        IReadOnlyList<OcrBookingDraftLine> draft)
    {
        var lines = new List<JournalLine>(draft.Count);
        for (var i = 0; i < draft.Count; i++)
        {
            var line = draft[i];
            try
            {
                // A line without an account is passed on with Guid.Empty for the JournalLine to
                // judge. A validation failure is rethrown with the 1-based line number, such as
                // "Zeile 3 · …".
                lines.Add(new JournalLine(line.AccountId ?? Guid.Empty,
                    ReadAmount(line.Debit), ReadAmount(line.Credit)));
            }
            catch (DomainValidationException exception)
            {
                throw new DomainValidationException($"Zeile {i + 1} · {exception.Message}");
            }
        }
        return lines;
    }

    internal static decimal ReadAmount(string? text)
    {
        // Blank amounts count as zero, so a row may leave one side empty.
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        // AllowDecimalPoint with Program.German accepts "12,50" as 12.50, but rejects a sign or
        // thousands separator, so "-5" and "1.000,00" throw.
        if (decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint,
            Program.German, out var amount)) return amount;
        throw new DomainValidationException(
            "Bitte Eurobeträge mit Dezimalkomma eingeben.");
    }

    private void AddRow(OcrBookingDraftLine fields)
    {
        // If no choice matches the draft's account id, the row starts with no account selected.
        var row = new SplitBookingRow(accounts,
            accounts.FirstOrDefault(account => account.Id == fields.AccountId),
            fields.Debit, fields.Credit);
        row.PropertyChanged += RowChanged;
        rows.Add(row);
    }
    private void RowChanged(object? sender, PropertyChangedEventArgs e) => UpdateTotals();
    private void AddLine(object? sender, RoutedEventArgs e)
    {
        if (rows.Count >= OcrBookingDraft.MaximumSplitLines) return;
        AddRow(new OcrBookingDraftLine(null, null, null));
        // Adding a row raises no PropertyChanged, so the totals and button state are refreshed
        // here.
        UpdateTotals();
    }
    private void RemoveLine(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: SplitBookingRow row }) return;
        if (rows.Count <= 2)
        {
            Totals.Text = "Eine Buchung benötigt mindestens zwei Zeilen.";
            return;
        }
        // Unsubscribing first keeps a removed row from updating the totals later.
        row.PropertyChanged -= RowChanged;
        rows.Remove(row);
        UpdateTotals();
    }
    private void Apply(object? sender, RoutedEventArgs e) => Close(rows.Select(row =>
        new OcrBookingDraftLine(row.Account?.Id, row.Debit, row.Credit)).ToArray());
    private void Cancel(object? sender, RoutedEventArgs e) => Close();
    private void UpdateTotals()
    {
        AddButton.IsEnabled = rows.Count < OcrBookingDraft.MaximumSplitLines;
        try
        {
            var debit = rows.Sum(row => ReadAmount(row.Debit));
            var credit = rows.Sum(row => ReadAmount(row.Credit));
            Totals.Text = $"Soll {debit:N2} € · Haben {credit:N2} € · Differenz {(debit - credit):N2} €";
        }
        catch (DomainValidationException exception)
        { Totals.Text = exception.Message; }
        catch (OverflowException) { Totals.Text = "Die Summe der Beträge ist zu groß."; }
    }
}
