/*
 * Records a payment, an already booked discount or an offset against a correcting invoice for one
 * open invoice or, when opened with a revocation action, undoes an allocation or voids the
 * invoice's registration. The constructor filters the catalog once into candidate posted journals
 * and cash accounts. ChangeAction and ChangeJournal then narrow those lists through HasDirection
 * as the user picks. Save checks the choices the chosen action needs and runs the service call on
 * a background thread, wrapped in SaveAndCloseAsync, together with the catalog revision the lists
 * were built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Invoices;

namespace RenmeVik.AvaloniaPrototype;

public partial class InvoiceOperationWindow : LedgerOperationWindow
{
    private readonly InvoiceService service;
    private readonly InvoiceCatalog catalog;
    private readonly OpenItem item;
    private readonly InvoiceAction? revocation;
    private readonly Guid? eventId;
    /// <summary>
    /// Falls back to Payment while nothing is selected.
    /// </summary>
    private InvoiceAction SelectedAction => (Action.SelectedItem as FormChoice<InvoiceAction>)?.Value ?? InvoiceAction.Payment;
    /// <summary>
    /// Starts empty so the parameterless constructor leaves usable arrays; only the internal
    /// constructor fills it.
    /// </summary>
    private readonly InvoiceJournalChoice[] journals = [];
    private readonly Account[] cashAccounts = [];
    public InvoiceOperationWindow() => InitializeComponent();
    internal InvoiceOperationWindow(InvoiceService service, InvoiceCatalog catalog, OpenItem item, InvoiceAction? revocation = null, Guid? eventId = null) : this()
    {
        this.service = service; this.catalog = catalog; this.item = item; this.revocation = revocation; this.eventId = eventId;
        var invoice = item.Invoice;
        // Journal entries of invoices that no Void event cancels; they are excluded below, so a
        // live invoice registration cannot be picked as a settling booking.
        var registrations = catalog.Invoices.Where(row => !catalog.Events.Any(entry => entry.InvoiceId == row.Id && entry.Action == InvoiceAction.Void)).Select(row => row.JournalEntryId).ToHashSet();
        // A candidate must be posted, not reversed and not itself a reversal, dated on or after
        // item.LastDate, and move the personal account opposite to the invoice: for a debit
        // invoice it must credit that account.
        journals = catalog.Journal.Where(row => row.Journal is { Posted: true, Reversed: false } j && j.ReversesId is null && row.Journal.Date >= item.LastDate && !registrations.Contains(row.Journal.Id) && HasDirection(row.Journal, invoice.PersonalAccountId, !invoice.IsDebit)).ToArray();
        var personalAccounts = catalog.Partners.PersonalAccounts.Select(account => account.AccountId).ToHashSet();
        // Active asset accounts that are no partner's personal account count as bank or cash
        // accounts.
        cashAccounts = catalog.Accounts.Where(account => account.IsActive && account.Type == AccountType.Asset && !personalAccounts.Contains(account.Id)).ToArray();
        // Today, or item.LastDate if that is later, so the suggested date never precedes it.
        Date.Text = (DateOnly.FromDateTime(DateTime.Today) > item.LastDate ? DateOnly.FromDateTime(DateTime.Today) : item.LastDate).ToString("dd.MM.yyyy", Program.German);
        Heading.Text = $"{invoice.Number} · {invoice.Partner.Profile.Name}";
        // Revocation mode shows only date and note and returns before the action list is filled,
        // so ChangeAction never reconfigures the panes.
        if (revocation is not null) { Title = revocation == InvoiceAction.Undo ? "Zuordnung aufheben" : "Erfassung aufheben"; SaveButton.Content = Title; NoteLabel.Content = "Aufhebungsgrund"; AllocationPane.IsVisible = JournalPane.IsVisible = CashPane.IsVisible = false; DatePane.IsVisible = true; Height = 445; return; }
        Title = "Zahlung oder Ausgleich zuordnen"; Heading.Text += $" · aktuell offen {item.Remaining.ToString("N2", Program.German)} EUR"; Amount.Text = item.Remaining.ToString("F2", Program.German);
        // Correcting invoices of this invoice, projected with every event (DateOnly.MaxValue as
        // cutoff), kept only if not voided and still open.
        var credits = catalog.Invoices.Where(row => row.OriginalInvoiceId == invoice.Id).Select(row => InvoiceRules.Project(row, catalog.Events, DateOnly.MaxValue)).Where(row => !row.Voided && row.Remaining > 0).Select(row => new FormChoice<Guid>(row.Invoice.Id, $"{row.Invoice.Number} · Rest {row.Remaining.ToString("N2", Program.German)} EUR")).ToArray();
        Credit.ItemsSource = credits;
        var actions = new List<FormChoice<InvoiceAction>> { new(InvoiceAction.Payment, "Zahlung / Erstattung"), new(InvoiceAction.Discount, "Bereits gebuchtes Skonto") };
        // The offset is offered only when such a credit exists.
        if (credits.Length > 0) actions.Add(new(InvoiceAction.CreditOffset, "Rechnungskorrektur verrechnen"));
        Action.ItemsSource = actions;
        // Setting the index raises ChangeAction, which sets up the panes for Payment.
        Action.SelectedIndex = 0;
    }
    private void ChangeAction(object? sender, SelectionChangedEventArgs e)
    {
        // Returns while the named controls are not yet available.
        if (CreditPane is null || revocation is not null) return;
        var action = SelectedAction;
        JournalPane.IsVisible = action != InvoiceAction.CreditOffset;
        CashPane.IsVisible = action == InvoiceAction.Payment;
        TaxReviewed.IsVisible = action == InvoiceAction.Discount;
        CreditPane.IsVisible = DatePane.IsVisible = action == InvoiceAction.CreditOffset;
        // The tax confirmation is cleared on every action change so it must be given again for
        // each Discount.
        TaxReviewed.IsChecked = false;
        // For Payment a journal must also move some cash account in the invoice's direction (a
        // debit invoice needs a debited cash account); other actions keep all candidates.
        var matching = journals.Where(row => action != InvoiceAction.Payment || cashAccounts.Any(account => HasDirection(row.Journal, account.Id, item.Invoice.IsDebit))).Select(row => new FormChoice<InvoiceJournalChoice>(row, row.Label)).ToArray();
        Journal.ItemsSource = matching; Journal.SelectedIndex = -1; JournalHint.IsVisible = matching.Length == 0; UpdateCashChoices();
    }
    private void ChangeJournal(object? sender, SelectionChangedEventArgs e) { if (Cash is not null) UpdateCashChoices(); }
    private void UpdateCashChoices()
    {
        var journal = (Journal.SelectedItem as FormChoice<InvoiceJournalChoice>)?.Value.Journal;
        // A single matching cash account is preselected; with several the user must choose.
        var choices = journal is null ? [] : cashAccounts.Where(account => HasDirection(journal, account.Id, item.Invoice.IsDebit)).Select(account => new FormChoice<Guid>(account.Id, account.Number + " · " + account.Name)).ToArray();
        Cash.ItemsSource = choices; Cash.SelectedIndex = choices.Length == 1 ? 0 : -1;
    }
    /// <summary>
    /// True when some line on the account has a positive amount on the requested side and no line
    /// on it has a nonzero amount on the other side. With debit 100 on account A: (A, true) is true
    /// and (A, false) is false. An added credit line of 20 on A makes both false.
    /// </summary>
    private static bool HasDirection(InvoiceJournal journal, Guid accountId, bool debit) => journal.Lines.Any(line => line.AccountId == accountId && (debit ? line.Debit : line.Credit) > 0) && journal.Lines.All(line => line.AccountId != accountId || (debit ? line.Credit : line.Debit) == 0);
    private async void Save(object? sender, RoutedEventArgs e) => await SaveAndCloseAsync(Editor, Status, async () =>
    {
        var companyId = item.Invoice.CompanyId; var note = Note.Text ?? "";
        if (revocation == InvoiceAction.Undo && eventId is Guid id) { var date = RequiredDate(Date.Text, "Wirksamkeitsdatum"); await Task.Run(() => service.UndoAsync(companyId, catalog.Revision, id, date, note)); }
        else if (revocation == InvoiceAction.Void) { var date = RequiredDate(Date.Text, "Wirksamkeitsdatum"); await Task.Run(() => service.VoidAsync(companyId, catalog.Revision, item.Invoice.Id, date, note)); }
        else
        {
            var action = SelectedAction; var journalId = (Journal.SelectedItem as FormChoice<InvoiceJournalChoice>)?.Value.Journal.Id; var cashId = (Cash.SelectedItem as FormChoice<Guid>)?.Value; var creditId = (Credit.SelectedItem as FormChoice<Guid>)?.Value;
            // Each action requires only its own selections: a credit for CreditOffset, a journal
            // otherwise, and additionally a cash account for Payment.
            if (action == InvoiceAction.CreditOffset && creditId is null) throw new Domain.DomainValidationException("Bitte die Rechnungskorrektur wählen.");
            if (action != InvoiceAction.CreditOffset && journalId is null) throw new Domain.DomainValidationException("Bitte die festgeschriebene Buchung wählen.");
            if (action == InvoiceAction.Payment && cashId is null) throw new Domain.DomainValidationException("Bitte das Bank- oder Kassenkonto dieser Buchung wählen.");
            // Fields foreign to the action are sent as null or default. The date is read only for
            // CreditOffset. The tax flag is set only for a confirmed Discount.
            var command = new InvoiceAllocation(item.Invoice.Id, action, RequiredAmount(Amount.Text), action == InvoiceAction.CreditOffset ? null : journalId, action == InvoiceAction.Payment ? cashId : null, action == InvoiceAction.CreditOffset ? creditId : null, action == InvoiceAction.CreditOffset ? RequiredDate(Date.Text, "Wirksamkeitsdatum") : default, action == InvoiceAction.Discount && TaxReviewed.IsChecked == true, note);
            await Task.Run(() => service.AllocateAsync(companyId, catalog.Revision, command));
        }
        return true;
    });
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
