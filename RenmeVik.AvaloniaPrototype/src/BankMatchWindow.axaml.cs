/*
 * Shows a dialog that either links a bank movement to a posted journal entry, optionally with a
 * new or an existing open-item payment, or undoes an active match. The constructor that takes the
 * services fills the heading. With an undo match it shows only the undo pane and a default
 * effective date; otherwise it lists journal candidates dated on the booking day that touch the
 * bank account on the side matching the movement's sign. ChangeJournal derives eligible open
 * invoices and unlinked payments from the chosen journal and rebuilds the mode list. ChangeMode
 * and ChangePayment switch panes and the amount field, and Save sends an undo or a match command
 * to the bank service with both catalog revisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using RenmeVik.Application.Banking;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Invoices;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>Matches a bank movement to a posted journal entry, optionally with an open-item payment, or undoes an active match.</summary>
public partial class BankMatchWindow : LedgerOperationWindow
{
    /// <summary>
    /// Journal only matches the journal entry, NewPayment also assigns an open invoice, and
    /// ExistingPayment links a payment already booked by that journal.
    /// </summary>
    private enum MatchMode { Journal, NewPayment, ExistingPayment }
    private readonly BankService? service;
    private readonly BankCatalog? catalog;
    private readonly BankEntry? entry;
    private readonly Guid companyId;
    /// <summary>
    /// When set, the window works in undo mode and the constructor returns before any match lists
    /// are built.
    /// </summary>
    private readonly BankMatch? undo;
    /// <summary>
    /// Amount of the movement still unmatched; it is the default amount and the upper bound for
    /// listable existing payments.
    /// </summary>
    private readonly decimal remaining;

    /// <summary>
    /// Falls back to Journal whenever Mode has no selection, for example before its items are
    /// assigned.
    /// </summary>
    private MatchMode SelectedMode => (Mode.SelectedItem as FormChoice<MatchMode>)?.Value ?? MatchMode.Journal;

    /// <summary>Initializes the window from its layout.</summary>
    public BankMatchWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so InitializeComponent has created the named controls before they are
    /// filled.
    /// </summary>
    internal BankMatchWindow(BankService service, BankCatalog catalog, Guid companyId, BankEntry entry, decimal remaining, BankMatch? undo = null) : this()
    {
        this.service = service;
        this.catalog = catalog;
        this.companyId = companyId;
        this.entry = entry;
        this.undo = undo;
        this.remaining = remaining;
        var movement = entry.Movement;
        Heading.Text = $"{movement.Reference} · {movement.BookingDate:dd.MM.yyyy} · {Currency(movement.Amount)}";
        if (undo is not null)
        {
            Title = "Bankabgleich aufheben";
            SaveButton.Content = "Abgleich aufheben";
            MatchPane.IsVisible = false;
            UndoPane.IsVisible = true;
            Height = 445;
            NoteLabel.Content = "Aufhebungsgrund";
            // The default effective date is the latest of today and every match date recorded for
            // this movement, e.g. history dates 03.05 and 07.05 with today 05.05 give 07.05.
            var minimum = catalog.History.Where(match => match.MovementId == entry.Id)
                .Select(match => match.Date).Append(DateOnly.FromDateTime(DateTime.Today)).Max();
            EffectiveDate.Text = minimum.ToString("dd.MM.yyyy", Program.German);
            UndoHint.Text = undo.CreatedPayment
                ? "Die beim Bankabgleich erzeugte OP-Zahlungszuordnung wird ebenfalls aufgehoben."
                : undo.PaymentId.HasValue ? "Die bereits vor dem Bankabgleich vorhandene OP-Zahlung bleibt erhalten." : "Bankquelle und Journalbuchung bleiben erhalten.";
            return;
        }
        Title = "Bankumsatz zuordnen";
        Heading.Text += $" · noch zuzuordnen {Currency(remaining)}";
        Amount.Text = remaining.ToString("F2", Program.German);
        // Keeps posted, unreversed, non-reversal journals on the booking date; a positive amount
        // requires the bank account on the debit side, otherwise on the credit side.
        var choices = catalog.Invoices.Journal
            .Where(row => row.Journal is { Posted: true, Reversed: false }
                && row.Journal.ReversesId is null && row.Journal.Date == movement.BookingDate
                && HasDirection(row.Journal, entry.AccountId, movement.Amount > 0))
            .Select(row => new FormChoice<InvoiceJournalChoice>(row, row.Label)).ToArray();
        Journal.ItemsSource = choices;
        JournalHint.IsVisible = choices.Length == 0;
        // Without any candidate journal there is nothing to match, so saving is blocked.
        SaveButton.IsEnabled = choices.Length != 0;
        // Called directly to build the invoice, payment and mode lists for the initial selection;
        // the event arguments are not read.
        ChangeJournal(this, null!);
    }

    private void ChangeJournal(object sender, SelectionChangedEventArgs e)
    {
        // Selection events can arrive during InitializeComponent, before the fields or the Mode
        // control exist.
        if (catalog is null || entry is null || Mode is null) return;
        var journal = (Journal.SelectedItem as FormChoice<InvoiceJournalChoice>)?.Value.Journal;
        var invoices = Array.Empty<FormChoice<Guid>>();
        var payments = Array.Empty<FormChoice<InvoiceEvent>>();
        if (journal is not null)
        {
            var debit = entry.Movement.Amount > 0;
            // Invoices must share the movement's debit flag and have their personal account on the
            // opposite side of the journal; each is projected over all events and kept only if not
            // voided, still open and last touched no later than the journal date.
            invoices = catalog.Invoices.Invoices
                .Where(invoice => invoice.IsDebit == debit && HasDirection(journal, invoice.PersonalAccountId, !debit))
                .Select(invoice => InvoiceRules.Project(invoice, catalog.Invoices.Events, DateOnly.MaxValue))
                .Where(item => !item.Voided && item.Remaining > 0 && item.LastDate <= journal.Date)
                .Select(item => new FormChoice<Guid>(item.Invoice.Id,
                    $"{item.Invoice.Number} · {item.Invoice.Partner.Profile.Name} · offen {Currency(item.Remaining)}")).ToArray();
            // Payments already tied to an active bank match are excluded so one payment is never
            // offered twice.
            var linked = BankRules.Active(catalog.History).Select(row => row.PaymentId).ToHashSet();
            var invoiceById = catalog.Invoices.Invoices.ToDictionary(row => row.Id);
            // Offers active payment events booked by this journal on the movement's account whose
            // amount fits within the remaining sum.
            payments = InvoiceRules.Active(catalog.Invoices.Events, DateOnly.MaxValue)
                .Where(row => row is { Action: InvoiceAction.Payment, JournalEntryId: { } payedJournal } && payedJournal == journal.Id
                    && row.CashAccountId == entry.AccountId && row.Amount <= remaining && !linked.Contains(row.Id))
                .Select(row => new FormChoice<InvoiceEvent>(row, $"{invoiceById[row.InvoiceId].Number} · {Currency(row.Amount)}")).ToArray();
        }
        Invoice.ItemsSource = invoices;
        Payment.ItemsSource = payments;
        // Journal-only matching is always offered; the other modes appear only when their lists
        // are non-empty.
        var modes = new List<FormChoice<MatchMode>> { new(MatchMode.Journal, "Nur Journalabgleich") };
        if (invoices.Length != 0) modes.Add(new(MatchMode.NewPayment, "Neue OP-Zahlung zuordnen"));
        if (payments.Length != 0) modes.Add(new(MatchMode.ExistingPayment, "Vorhandene OP-Zahlung abgleichen"));
        Mode.ItemsSource = modes;
        Mode.SelectedIndex = 0;
    }

    private void ChangeMode(object sender, SelectionChangedEventArgs e)
    {
        // PaymentPane is still null while the layout loads.
        if (PaymentPane is null) return;
        var mode = SelectedMode;
        InvoicePane.IsVisible = mode == MatchMode.NewPayment;
        PaymentPane.IsVisible = mode == MatchMode.ExistingPayment;
        // With an existing payment the amount is fixed to that payment's amount, so editing is
        // disabled.
        Amount.IsReadOnly = PaymentPane.IsVisible;
        Amount.Text = remaining.ToString("F2", Program.German);
        if (PaymentPane.IsVisible) ChangePayment(this, e);
    }

    private void ChangePayment(object sender, SelectionChangedEventArgs e)
    {
        // Clears the amount when no payment is selected.
        if (Amount is not null && SelectedMode == MatchMode.ExistingPayment)
            Amount.Text = (Payment.SelectedItem as FormChoice<InvoiceEvent>)?.Value.Amount.ToString("F2", Program.German) ?? "";
    }

    private async void Save(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The parameterless constructor leaves these fields null, and then saving does nothing.
        if (service is null || catalog is null || entry is null) return;
        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            var note = Note.Text?.Trim() ?? "";
            if (undo is { } active)
            {
                var effective = RequiredDate(EffectiveDate.Text, "Wirksamkeitsdatum");
                await Task.Run(() => service.UndoAsync(companyId, catalog.Revision, catalog.Invoices.Revision,
                    active.Id, effective, note));
                return true;
            }
            var journal = (Journal.SelectedItem as FormChoice<InvoiceJournalChoice>)?.Value
                ?? throw new DomainValidationException("Bitte die festgeschriebene Journalbuchung wählen.");
            var mode = SelectedMode;
            var invoice = (Invoice.SelectedItem as FormChoice<Guid>)?.Value;
            var payment = (Payment.SelectedItem as FormChoice<InvoiceEvent>)?.Value;
            if (mode == MatchMode.NewPayment && invoice is null) throw new DomainValidationException("Bitte den offenen Posten wählen.");
            if (mode == MatchMode.ExistingPayment && payment is null) throw new DomainValidationException("Bitte die vorhandene OP-Zahlung wählen.");
            // The invoice id is passed only in NewPayment and the payment id only in
            // ExistingPayment, so selections left in hidden panes are ignored.
            var match = new BankMatchCommand(entry.Id, journal.Journal.Id, RequiredAmount(Amount.Text),
                mode == MatchMode.NewPayment ? invoice : null, mode == MatchMode.ExistingPayment ? payment?.Id : null, note);
            await Task.Run(() => service.MatchAsync(companyId, catalog.Revision, catalog.Invoices.Revision, match));
            return true;
        });
    }

    /// <summary>
    /// True when some line on the account carries a positive amount on the requested side and no
    /// line on that account has a nonzero amount on the other side; debit 100 plus credit 5 on the
    /// account fails.
    /// </summary>
    private static bool HasDirection(InvoiceJournal journal, Guid accountId, bool debit) =>
        journal.Lines.Any(line => line.AccountId == accountId && (debit ? line.Debit : line.Credit) > 0)
        && journal.Lines.All(line => line.AccountId != accountId || (debit ? line.Credit : line.Debit) == 0);
    /// <summary>
    /// Formats with two decimals and group separators in Program.German, followed by EUR.
    /// </summary>
    private static string Currency(decimal amount) => $"{amount.ToString("N2", Program.German)} EUR";
    private void Dismiss(object sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
