/*
 * Edits one calendar year's EÜR records of four kinds: account mappings, adjusting events,
 * payment-timing decisions and payment reviews. The constructor fills the combo boxes from the
 * catalog. Each selection handler loads the record that `Latest` returns for the chosen item into
 * the editors. `Save` picks the record kind from the selected tab, builds the record from the
 * editors, and passes it to `BusinessService.SaveAsync` under the id of a matching stored event or
 * a fresh id. The parameterless constructor leaves `service` and `catalog` unset, so the handlers
 * and `Save` return early in that case.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Business;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain.Business;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>Bounded year-scoped EÜR evidence and adjusting-event editor.</summary>
public partial class EuerSettingsWindow : LedgerOperationWindow
{
    /// <summary>
    /// Unset when the parameterless constructor is used; every handler checks this or `catalog` for
    /// null before doing anything.
    /// </summary>
    private BusinessService service;
    private BusinessCatalog catalog;
    private int year;

    public EuerSettingsWindow()
    {
        InitializeComponent();
    }

    internal EuerSettingsWindow(BusinessService service, BusinessCatalog catalog, int year)
        : this()
    {
        this.service = service;
        this.catalog = catalog;
        this.year = year;
        YearLabel.Text = $"Kalenderjahr {year}";
        var treatments = new[]
        {
            new FormChoice<EuerTreatment>(EuerTreatment.Receipt, "Betriebseinnahme"),
            new FormChoice<EuerTreatment>(EuerTreatment.Expense, "Betriebsausgabe"),
            new FormChoice<EuerTreatment>(EuerTreatment.Neutral, "Ergebnisneutral")
        };
        Treatment.ItemsSource = treatments;
        // Adjusting events offer only receipt and expense, so an adjustment can never be recorded
        // as result-neutral.
        AdjustmentTreatment.ItemsSource = treatments.Take(2).ToArray();
        // Account numbers are sorted ordinally, not numerically, so "10" comes before "9".
        Account.ItemsSource = catalog.Invoices.Accounts.OrderBy(account => account.Number, StringComparer.Ordinal)
            .Select(account => new FormChoice<Guid>(account.Id, account.Number + " · " + account.Name)).ToArray();
        // Collects the journal entry ids that are linked to invoice payment events; only these
        // journals appear on the payment-review tab.
        var payments = catalog.Invoices.Events.Where(entry => entry.Action == Domain.Invoices.InvoiceAction.Payment && entry.JournalEntryId is not null)
            .Select(entry => entry.JournalEntryId!.Value).ToHashSet();
        var liquid = catalog.Finance.LiquidAccounts.ToHashSet();
        // Only posted journals are offered, newest first; both journal lists keep this order.
        var journals = catalog.Invoices.Journal.Where(row => row.Journal.Posted)
            .OrderByDescending(row => row.Journal.Date).ToArray();
        // A journal is offered for timing if any of its lines touches a liquid account.
        TimingJournal.ItemsSource = journals.Where(row => row.Journal.Lines.Any(line => liquid.Contains(line.AccountId)))
            .Select(JournalChoice).ToArray();
        PaymentJournal.ItemsSource = journals.Where(row => payments.Contains(row.Journal.Id))
            .Select(JournalChoice).ToArray();
        PaymentBasis.ItemsSource = new[]
        {
            new FormChoice<bool>(true, "Zuordnung zum Jahresende beibehalten"),
            new FormChoice<bool>(false, "Aktuell berichtigte Zuordnung verwenden")
        };
    }

    private void SelectAccount(object? sender, SelectionChangedEventArgs args)
    {
        var data = catalog;
        // Also returns when the editor control is still null, so selection events raised before
        // the controls exist do nothing.
        if (data is null || MappingPosition is null) return;
        var id = (Account.SelectedItem as FormChoice<Guid>)?.Value;
        // Expects at most one mapping per account and year; `SingleOrDefault` throws if there are
        // two.
        var mapping = data.Latest<EuerMapping>("euer-mapping").SingleOrDefault(row => row.AccountId == id && row.Year == year);
        MappingPosition.Text = mapping?.Position;
        Description.Text = mapping?.Description;
        // When no mapping exists, `mapping?.Treatment` is null and matches no option, so the
        // treatment selection is cleared.
        Treatment.SelectedItem = Treatment.ItemsSource?.OfType<FormChoice<EuerTreatment>>()
            .SingleOrDefault(option => option.Value == mapping?.Treatment);
    }

    private void SelectTiming(object? sender, SelectionChangedEventArgs args)
    {
        var data = catalog;
        if (data is null || TimingDue is null) return;
        var id = (TimingJournal.SelectedItem as FormChoice<Guid>)?.Value;
        // Timing is looked up by journal only, not by year, so a decision saved for another year
        // is loaded and reported in `Status`.
        var timing = data.Latest<EuerTiming>("euer-timing").SingleOrDefault(row => row.JournalId == id);
        // A default `DueDate` means no due date and is shown as an empty field; `Save` writes
        // default back when the field is left empty.
        TimingDue.Text = timing is null || timing.DueDate == default ? null : timing.DueDate.ToString("dd.MM.yyyy", Program.German);
        Regular.IsChecked = timing?.Recurring == true;
        // With no saved record, the active box starts checked.
        TimingActive.IsChecked = timing?.Active != false;
        TimingNote.Text = timing?.Evidence;
        Status.Text = timing is not null && timing.TargetYear != year ? $"Gespeicherte Zuordnung bisher für {timing.TargetYear}." : "";
        Status.IsVisible = !string.IsNullOrEmpty(Status.Text);
    }

    private void SelectPayment(object? sender, SelectionChangedEventArgs args)
    {
        var data = catalog;
        if (data is null || PaymentNote is null) return;
        var id = (PaymentJournal.SelectedItem as FormChoice<Guid>)?.Value;
        var saved = data.Latest<EuerPaymentReview>("euer-payment-review")
            .SingleOrDefault(row => row.JournalId == id && row.Year == year);
        PaymentBasis.SelectedItem = PaymentBasis.ItemsSource?.OfType<FormChoice<bool>>()
            .SingleOrDefault(option => option.Value == saved?.KeepYearEnd);
        PaymentNote.Text = saved?.Evidence;
        // If the stored fingerprint no longer matches the current history, the saved choice is
        // cleared so the user must decide again; `Save` stores a fresh fingerprint.
        if (id is not null && saved is not null && saved.Fingerprint != EuerHistory.Fingerprint(data, id.Value))
        {
            PaymentBasis.SelectedIndex = -1;
            Status.Text = "Die OP-Historie hat sich seit der Entscheidung geändert.";
            Status.IsVisible = true;
            return;
        }
        Status.IsVisible = false;
    }

    private async void Save(object? sender, RoutedEventArgs args)
    {
        var current = service;
        var data = catalog;
        if (current is null || data is null) return;
        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            // The selected tab decides which record is built; on any other tab nothing is saved,
            // but the lambda still returns true.
            if (Pages.SelectedItem == MappingTab)
            {
                var account = Selected<Guid>(Account, "Konto");
                var mapping = new EuerMapping(account, year, Input(MappingPosition), Input(Description),
                    Selected<EuerTreatment>(Treatment, "EÜR-Behandlung"));
                // Reusing the id of an existing mapping for the same account and year makes this
                // save replace it instead of adding a second one.
                var mappingId = Existing<EuerMapping>(data, "euer-mapping", row => row.AccountId == account && row.Year == year);
                await Task.Run(() => current.SaveAsync(data, mappingId, "euer-mapping", mapping));
            }
            else if (Pages.SelectedItem == AdjustmentTab)
            {
                // Adjustments always get a new id, so each save adds another adjustment and never
                // edits an earlier one.
                var id = Guid.NewGuid();
                var adjustment = new EuerAdjustment(id, year, Input(AdjustmentPosition), Input(AdjustmentDescription),
                    Selected<EuerTreatment>(AdjustmentTreatment, "EÜR-Behandlung"), RequiredAmount(AdjustmentAmount.Text), Input(AdjustmentNote));
                await Task.Run(() => current.SaveAsync(data, id, "euer-adjustment", adjustment));
            }
            else if (Pages.SelectedItem == TimingTab)
            {
                var journal = Selected<Guid>(TimingJournal, "Zahlungsbuchung");
                var timing = new EuerTiming(journal, year, OptionalDate(TimingDue.Text, "Fälligkeit") ?? default,
                    Regular.IsChecked == true, Input(TimingNote), TimingActive.IsChecked == true);
                // Matched by journal alone, so saving a timing decision for a journal moves its
                // one record to this year.
                var id = Existing<EuerTiming>(data, "euer-timing", row => row.JournalId == journal);
                await Task.Run(() => current.SaveAsync(data, id, "euer-timing", timing));
            }
            else if (Pages.SelectedItem == PaymentTab)
            {
                var journal = Selected<Guid>(PaymentJournal, "Zahlungsbuchung");
                var review = new EuerPaymentReview(journal, year, Selected<bool>(PaymentBasis, "Auswertungsgrundlage"),
                    EuerHistory.Fingerprint(data, journal), Input(PaymentNote));
                var id = Existing<EuerPaymentReview>(data, "euer-payment-review", row => row.JournalId == journal && row.Year == year);
                await Task.Run(() => current.SaveAsync(data, id, "euer-payment-review", review));
            }
            return true;
        });
    }

    private static Guid Existing<T>(BusinessCatalog data, string kind, Func<T, bool> match)
    {
        // Deserializes every event of the given kind and takes the entity id of the last match;
        // with no match a new Guid is returned, which creates a new entity.
        return data.Events.LastOrDefault(entry => entry.Kind == kind &&
            System.Text.Json.JsonSerializer.Deserialize<T>(entry.Json) is { } value && match(value))?.EntityId ?? Guid.NewGuid();
    }

    /// <summary>
    /// Null text becomes an empty string, and surrounding whitespace is dropped.
    /// </summary>
    private static string Input(TextBox editor) => editor.Text?.Trim() ?? "";

    /// <summary>
    /// When nothing is selected, this throws a validation error whose message starts with the given
    /// field name.
    /// </summary>
    private static T Selected<T>(ComboBox editor, string field)
    {
        return editor.SelectedItem is FormChoice<T> selected
            ? selected.Value
            : throw new Domain.DomainValidationException(field + " auswählen.");
    }

    internal static FormChoice<Guid> JournalChoice(InvoiceJournalChoice row) => new(row.Journal.Id, row.Label);

    private void Dismiss(object? sender, RoutedEventArgs args) => Close();
}
