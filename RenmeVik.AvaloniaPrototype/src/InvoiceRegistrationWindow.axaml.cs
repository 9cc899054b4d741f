/*
 * Registers an invoice against a journal entry that is already posted and not yet tied to another
 * invoice or event. The constructor projects all invoices and events with no date limit, then
 * keeps only posted, unreversed, non-reversing entries that are still free. Choosing the kind
 * rebuilds the partner list, and choosing a partner or nature narrows the journal entries and
 * originals to match. Lines are edited in a dialog and the totals are recomputed after each
 * change, and Save validates the form before handing a draft to the invoice service.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Partners;
using RenmeVik.Domain.Invoices;

namespace RenmeVik.AvaloniaPrototype;

public partial class InvoiceRegistrationWindow : LedgerOperationWindow
{
    private readonly RenmeVik.Application.Invoices.InvoiceService service;
    private readonly Guid companyId;
    private readonly InvoiceCatalog catalog;
    /// <summary>
    /// Every invoice projected to its current state, used both to find taken journal entries and to
    /// offer originals for credits.
    /// </summary>
    private readonly OpenItem[] current = [];
    /// <summary>
    /// Free journal entries, computed once in the constructor and filtered per partner in
    /// UpdateSources.
    /// </summary>
    private readonly InvoiceJournalChoice[] journals = [];
    private readonly ObservableCollection<FormChoice<InvoiceLine>> lines = [];
    public InvoiceRegistrationWindow() => InitializeComponent();

    internal InvoiceRegistrationWindow(
        RenmeVik.Application.Invoices.InvoiceService service, Guid companyId, InvoiceCatalog catalog) : this()
    {
        this.service = service;
        this.companyId = companyId;
        this.catalog = catalog;
        // DateOnly.MaxValue as the cut-off means every event counts, whatever its date.
        current = [.. catalog.Invoices
            .Select(invoice => InvoiceRules.Project(
                invoice, catalog.Events, DateOnly.MaxValue))];
        // Typed as Guid? so the event IDs and the cast invoice IDs share one set; voided invoices
        // release their journal entry again.
        HashSet<Guid?> used = [.. InvoiceRules.Active(catalog.Events, DateOnly.MaxValue)
            .Select(entry => entry.JournalEntryId)
            .Concat(current.Where(item => !item.Voided)
                .Select(item => (Guid?)item.Invoice.JournalEntryId))];
        // An entry qualifies only if it is posted, has not been reversed, is not itself a
        // reversal, and is not used by an active event or a live invoice.
        journals = [.. catalog.Journal.Where(row => row.Journal is
        {
            Posted: true,
            Reversed: false,
            ReversesId: null
        } && !used.Contains(row.Journal.Id))];

        Kind.ItemsSource = new FormChoice<InvoiceKind>[]
        {
            new(InvoiceKind.Outgoing, "Ausgang"),
            new(InvoiceKind.Incoming, "Eingang")
        };
        Nature.ItemsSource = new FormChoice<InvoiceNature>[]
        {
            new(InvoiceNature.Invoice, "Rechnung"),
            new(InvoiceNature.Credit, "Rechnungskorrektur")
        };
        Lines.ItemsSource = lines;
        // Both dates start as today in dd.MM.yyyy, and the same format is what the user edits.
        InvoiceDate.Text = DueDate.Text = DateTime.Today.ToString(
            "dd.MM.yyyy", Program.German);
        // A null choice is put first, so index 0 means no source document.
        Document.ItemsSource = catalog.Documents
            .Select(item => new FormChoice<Guid?>(item.Id, item.FileName))
            .Prepend(new(null, "Kein Originalbeleg ausgewählt")).ToArray();
        Document.SelectedIndex = 0;
        Nature.SelectedIndex = 0;
        Kind.SelectedIndex = 0;
        // No lines exist yet, so this shows zero totals and leaves Kind enabled.
        UpdateTotals();
    }

    /// <summary>
    /// Falls back to Outgoing while nothing is selected.
    /// </summary>
    private InvoiceKind Direction =>
        (Kind.SelectedItem as FormChoice<InvoiceKind>)?.Value
            ?? InvoiceKind.Outgoing;

    private InvoiceNature InvoiceType =>
        (Nature.SelectedItem as FormChoice<InvoiceNature>)?.Value
            ?? InvoiceNature.Invoice;

    private void ChangeKind(object? sender, SelectionChangedEventArgs e)
    {
        // Returns if the handler runs before Partner has been assigned.
        if (Partner is null) return;

        Partner.ItemsSource = ListedPartners()
            .Select(listed => new FormChoice<RenmeVik.Domain.Partners.BusinessPartner>(
                listed.Partner, $"{listed.Partner.Number} · {listed.Partner.Profile.Name} · Konto {listed.Account.Number}"))
            .ToArray();
        UpdateSources();
    }

    /// <summary>
    /// Partners without an active personal account drop out of the join. A partner with two
    /// active accounts is listed twice, once with each account.
    /// </summary>
    private IEnumerable<(RenmeVik.Domain.Partners.BusinessPartner Partner, PersonalAccountInfo Account)> ListedPartners()
    {
        // Outgoing invoices list customers and incoming ones list suppliers.
        RenmeVik.Domain.Partners.PartnerRole role = Direction == InvoiceKind.Outgoing
            ? RenmeVik.Domain.Partners.PartnerRole.Customer
            : RenmeVik.Domain.Partners.PartnerRole.Supplier;
        return catalog.Partners.Partners
            .Where(partner => partner.IsActive && partner.Role == role)
            .Join(catalog.Partners.PersonalAccounts.Where(account => account.IsActive),
                partner => partner.Id, account => account.PartnerId,
                (partner, account) => (partner, account));
    }

    private void ChangeSource(object? sender, SelectionChangedEventArgs e)
        => UpdateSources();

    private void UpdateSources()
    {
        // Returns if the handler runs before the named controls are assigned.
        if (SourceStatus is null) return;
        RenmeVik.Domain.Partners.BusinessPartner? partner =
            (Partner.SelectedItem as FormChoice<RenmeVik.Domain.Partners.BusinessPartner>)?.Value;
        // The account comes from the same join that built the partner list, so each listing maps
        // to its own active account.
        var personalAccount = ListedPartners().ElementAtOrDefault(Partner.SelectedIndex).Account;
        // Expected side on the personal account: an outgoing invoice debits the customer (true XOR
        // false = debit), an outgoing credit credits it, an incoming invoice credits the supplier,
        // and an incoming credit debits it.
        bool debit = (Direction == InvoiceKind.Outgoing)
            ^ (InvoiceType == InvoiceNature.Credit);
        // An entry is a candidate only if it has a line on this account on the expected side and
        // no line on this account on the opposite side.
        FormChoice<Guid>[] candidates = personalAccount is null ? []
            : journals.Where(row => row.Journal.Lines.Any(line =>
                    line.AccountId == personalAccount.AccountId &&
                    (debit ? line.Debit : line.Credit) > 0m) &&
                row.Journal.Lines.All(line =>
                    line.AccountId != personalAccount.AccountId ||
                    (debit ? line.Credit : line.Debit) == 0m))
                .Select(row => new FormChoice<Guid>(row.Journal.Id, row.Label))
                .ToArray();
        Guid?   journalId = (Journal.SelectedItem as FormChoice<Guid>)?.Value;
        Journal.ItemsSource = candidates;
        // Keeps the previous journal choice if it is still a candidate, and clears it otherwise.
        Journal.SelectedItem = candidates.FirstOrDefault(choice => choice.Value == journalId);
        OriginalPane.IsVisible = InvoiceType == InvoiceNature.Credit;
        var selectedOriginal = (Original.SelectedItem as FormChoice<Guid>)?.Value;
        // Only unvoided plain invoices with the same direction and partner can be corrected.
        FormChoice<Guid>[] originals =
            [.. current.Where(row => !row.Voided &&
                row.Invoice.Nature == InvoiceNature.Invoice &&
                row.Invoice.Kind == Direction &&
                row.Invoice.Partner.PartnerId == partner?.Id)
            .Select(row => new FormChoice<Guid>(
                row.Invoice.Id,
                $"{row.Invoice.Number} · {row.Invoice.BookingDate:dd.MM.yyyy}"))];
        Original.ItemsSource = originals;
        Original.SelectedItem = originals.FirstOrDefault(
            choice => choice.Value == selectedOriginal);
        // The status clears once a partner is chosen and at least one matching entry exists.
        SourceStatus.Text = partner is null
            ? "Bitte zuerst einen Kunden oder Lieferanten auswählen."
            : candidates.Length == 0
                ? "Für dieses Personenkonto liegt keine passende freie Rechnungsbuchung vor."
                : null;
    }

    private async void AddLine(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await OpenLineAsync(-1);

    private async void EditLine(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Lines.SelectedIndex >= 0)
            await OpenLineAsync(Lines.SelectedIndex);
    }

    /// <summary>
    /// An index of -1 adds a new line, and any other index replaces the line at that position. A
    /// null dialog result means the dialog was cancelled, so nothing changes.
    /// </summary>
    private async Task OpenLineAsync(int index)
    {
        var window = new InvoiceLineWindow(
            Direction, index < 0 ? null : lines[index].Value);
        InvoiceLine? line = await window.ShowDialog<InvoiceLine?>(this);
        if (line is null) return;
        FormChoice<InvoiceLine> choice = new(
            line, line.Description + " · " + line.Gross.ToString(
                "N2", Program.German) + " EUR brutto");
        if (index < 0)
        {
            // The index is taken before Add, so it points at the new item.
            index = lines.Count;
            lines.Add(choice);
        }
        else lines[index] = choice;
        Lines.SelectedIndex = index;
        UpdateTotals();
    }

    private void RemoveLine(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Lines.SelectedIndex < 0) return;
        lines.RemoveAt(Lines.SelectedIndex);
        UpdateTotals();
    }

    private void SelectLine(object? sender, SelectionChangedEventArgs e)
    {
        // Returns early if the handler runs before the buttons exist; both buttons depend on
        // whether a line is selected.
        if (EditButton is not null)
            EditButton.IsEnabled = RemoveButton.IsEnabled =
                Lines.SelectedItem is not null;
    }

    private void UpdateTotals()
    {
        // Kind stays locked while lines exist because each line was entered in the dialog under
        // the current direction.
        Kind.IsEnabled = lines.Count == 0;
        // Each total is a plain sum over the lines formatted with two decimals in Program.German,
        // so net 100 and tax 19 show gross as 119,00.
        string net = lines.Sum(line => line.Value.Net).ToString("N2", Program.German);
        string tax = lines.Sum(line => line.Value.Tax).ToString("N2", Program.German);
        string gross = lines.Sum(line => line.Value.Gross).ToString("N2", Program.German);
        Totals.Text = $"Netto {net} EUR · Steuer {tax} EUR · Brutto {gross} EUR";
    }

    private async void Save(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // All checks throw inside the delegate so that SaveAndCloseAsync receives validation
        // failures the same way as service failures.
        await SaveAndCloseAsync<Guid?>(this.Editor, Status, async () =>
        {
            var partner =
                (Partner.SelectedItem as FormChoice<RenmeVik.Domain.Partners.BusinessPartner>)?.Value
                ?? throw new RenmeVik.Domain.DomainValidationException(
                    "Bitte einen Kunden oder Lieferanten mit aktivem Personenkonto wählen.");
            Guid journalId = (Journal.SelectedItem as FormChoice<Guid>)?.Value
                ?? throw new RenmeVik.Domain.DomainValidationException(
                    "Bitte die festgeschriebene Rechnungsbuchung wählen.");
            Guid? source = (Original.SelectedItem as FormChoice<Guid>)?.Value;
            // Only a credit needs an original invoice.
            if (InvoiceType == InvoiceNature.Credit && source is null)
                throw new RenmeVik.Domain.DomainValidationException(
                    "Bitte die korrigierte Rechnung wählen.");
            if (lines.Count is 0)
                throw new RenmeVik.Domain.DomainValidationException(
                    "Bitte mindestens eine Rechnungsposition hinzufügen.");
            // The source is passed only for credits, because Original may still hold a selection
            // after switching back to a plain invoice.
            InvoiceDraft draft = new(
                partner.Id, partner.Version, Direction, InvoiceType,
                Number.Text ?? "",
                RequiredDate(InvoiceDate.Text, "Rechnungsdatum"),
                RequiredDate(DueDate.Text, "Fälligkeit"),
                ServiceDescription.Text ?? "", ReviewNote.Text ?? "",
                journalId,
                (Document.SelectedItem as FormChoice<Guid?>)?.Value,
                InvoiceType == InvoiceNature.Credit ? source : null,
                [.. lines.Select(choice => choice.Value)]);
            // Registration runs on the thread pool and carries the catalog revision the window was
            // built from.
            return await Task.Run(() => service.RegisterAsync(
                companyId, catalog.Revision, draft));
        });
    }

    /// <summary>
    /// Closes without saving.
    /// </summary>
    private void Dismiss(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
