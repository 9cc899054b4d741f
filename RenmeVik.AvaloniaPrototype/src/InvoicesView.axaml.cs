/*
 * Shows a company's invoices and open items as of a cut-off date typed by the user, with search, a
 * status filter, a detail pane and the event history of the selected invoice. SetWorkspace binds
 * the view to a database and company and builds the invoice service. ActivateAsync loads the
 * catalog off the UI thread, and ApplyFilter projects each invoice onto the cut-off date to fill
 * the list. Selecting a row runs SelectInvoice and then ShowHistory, which fill the detail pane
 * and decide which buttons are enabled. Every button handler sends its work through the run
 * delegate from SetActions, which is called without a null check, so SetActions must come first.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RenmeVik.Application.Business;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Reports;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Invoices;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Documents;
using RenmeVik.Infrastructure.Invoices;
using RenmeVik.Infrastructure.EInvoices;
using RenmeVik.Infrastructure.Persistence;
using RenmeVik.Application.Workspace;

namespace RenmeVik.AvaloniaPrototype;

public partial class InvoicesView : UserControl
{
    private LocalLedgerDatabase database;
    private CompanyInfo company;
    private InvoiceService service;
    /// <summary>
    /// Null until ActivateAsync finishes and again after a workspace switch; while it is null,
    /// ApplyFilter and most handlers do nothing.
    /// </summary>
    private InvoiceCatalog catalog;
    private DocumentInfo selectedDocument;
    /// <summary>
    /// Set by SelectInvoice to the selected invoice projected to DateOnly.MaxValue, meaning its
    /// present state regardless of the cut-off date; the allocate, void and undo dialogs work on
    /// this item.
    /// </summary>
    private OpenItem currentItem;
    /// <summary>
    /// Wraps the body of every button action; the view passes it the async work to run.
    /// </summary>
    private Func<Func<Task>, Task> run;
    private Func<Task> refreshWorkspace;
    private Action<string> report;
    private Func<Window, DocumentInfo, Task> preview;
    /// <summary>
    /// Events still in effect across all dates; used to decide whether Void and Undo are allowed.
    /// </summary>
    private IReadOnlyList<InvoiceEvent> activeEvents = [];

    public InvoicesView()
    {
        InitializeComponent();
        // ApplyFilter matches these labels against InvoiceListRow status text; the first entry
        // matches everything, and the second also takes in any item with an amount still
        // remaining.
        Filter.ItemsSource = new[] { "Alle", "Offen", "Überfällig", "Ausgeglichen", "Erfassung aufgehoben" };
        // Setting these controls can fire the filter handlers, but ApplyFilter returns at once
        // because no catalog is loaded yet.
        ResetFilter();
    }

    private InvoiceListRow Selected => Rows?.SelectedItem as InvoiceListRow;

    internal void SetActions(
        Func<Func<Task>, Task> run,
        Func<Task> refreshWorkspace,
        Action<string> report,
        Func<Window, DocumentInfo, Task> preview)
    {
        this.run = run;
        this.refreshWorkspace = refreshWorkspace;
        this.report = report;
        this.preview = preview;
    }

    /// <summary>
    /// Returns early when the same database instance and the same company Id are passed again, so
    /// the loaded list, filter and selection survive; two null companies also count as equal.
    /// </summary>
    internal void SetWorkspace(LocalLedgerDatabase selectedDatabase, CompanyInfo selectedCompany)
    {
        if (ReferenceEquals(database, selectedDatabase)
            && company?.Id == selectedCompany?.Id)
        {
            return;
        }

        database = selectedDatabase;
        company = selectedCompany;
        // A new invoice service is built for each new database, and none is built when there is no
        // database.
        service = database is null
            ? null
            : new(new SqliteInvoiceStore(database, "MelteVio Avalonia"));
        // The old catalog is cleared before ResetFilter, so the filter change events it triggers
        // cannot redraw rows from the previous company.
        catalog = null;
        activeEvents = [];
        Rows.ItemsSource = null;
        ResetFilter();
        NoCompany.IsVisible = company is null;
        WorkspacePane.IsVisible = company is not null;
    }

    internal async Task ActivateAsync()
    {
        // Service and company are read once so the load and its guard use the same pair.
        var current = service;
        var selected = company;
        if (current is null || selected is null)
        {
            return;
        }

        // The selected invoice Id is kept before reloading so ApplyFilter can select the same
        // invoice again afterwards.
        var id = Selected?.Item.Invoice.Id;
        catalog = await Task.Run(() => current.LoadAsync(selected.Id));
        // DateOnly.MaxValue takes every event into account, whatever its date.
        activeEvents = InvoiceRules.Active(catalog.Events, DateOnly.MaxValue);
        ApplyFilter(id);
    }

    private void ResetFilter()
    {
        SearchInput.Text = null;
        Filter.SelectedIndex = 0;
        // Today's date in the dd.MM.yyyy pattern, the same pattern the list export and summary
        // print.
        AsOf.Text = DateTime.Today.ToString("dd.MM.yyyy", Program.German);
    }

    private async void Reload(object sender, RoutedEventArgs e) => await run(ActivateAsync);

    private async void Register(object sender, RoutedEventArgs e)
    {
        await run(async () =>
        {
            // Needs a loaded catalog and a Window as top level; otherwise the click is ignored.
            var current = service;
            var selected = company;
            var data = catalog;
            if (current is null || selected is null || data is null
                || TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }

            // The dialog returns the Id of the saved invoice, or null when it is cancelled.
            var saved = await new InvoiceRegistrationWindow(
                current,
                selected.Id,
                data).ShowDialog<Guid?>(owner);
            if (saved is null)
            {
                return;
            }

            await refreshWorkspace();
            // The filter is cleared so the new invoice cannot be hidden by an old search, then it
            // is selected by its Id.
            ResetFilter();
            ApplyFilter(saved);
            report("Rechnung und OP-Historie gespeichert.");
        });
    }

    private async void Allocate(object sender, RoutedEventArgs e) =>
        await OperateAsync(null);

    private async void Void(object sender, RoutedEventArgs e) =>
        await OperateAsync(InvoiceAction.Void);

    private async void Undo(object sender, RoutedEventArgs e)
    {
        // Undo acts only on the history entry currently selected, passing its event Id to the
        // dialog.
        if (History.SelectedItem is FormChoice<InvoiceEvent> choice)
        {
            await OperateAsync(InvoiceAction.Undo, choice.Value.Id);
        }
    }

    /// <summary>
    /// Opens the operation dialog for currentItem; if the dialog returns true, the catalog is
    /// reloaded and the selection is restored by ActivateAsync before the message is shown.
    /// </summary>
    private Task OperateAsync(InvoiceAction? action, Guid? eventId = null) =>
        run(async () =>
        {
            var current = service;
            var data = catalog;
            var item = currentItem;
            if (current is null || data is null || item is null
                || TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }

            if (!await new InvoiceOperationWindow(
                    current,
                    data,
                    item,
                    action,
                    eventId).ShowDialog<bool>(owner))
            {
                return;
            }

            await ActivateAsync();
            report(action switch
            {
                InvoiceAction.Undo => "Zuordnung aufgehoben.",
                InvoiceAction.Void => "Rechnungserfassung aufgehoben.",
                _ => "OP-Zuordnung gespeichert.",
            });
        });

    private async void PreviewOriginal(object sender, RoutedEventArgs e)
    {
        await run(async () =>
        {
            var document = selectedDocument;
            // selectedDocument is set by SelectInvoice only when the catalog holds the invoice's
            // document.
            if (document is not null
                && TopLevel.GetTopLevel(this) is Window owner)
            {
                await preview(owner, document);
            }
        });
    }

    private async void ExportOffice(object sender, RoutedEventArgs e)
    {
        await run(async () =>
        {
            var current = service;
            var selected = company;
            var db = database;
            var item = currentItem;
            // The same conditions that make the export buttons visible in SelectInvoice are
            // checked again here: the invoice is outgoing and its registration is not voided.
            if (current is null || selected is null || db is null || item is null
                || item.Voided || item.Invoice?.Kind != InvoiceKind.Outgoing
                || TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }

            var business = new BusinessService(new SqliteBusinessStore(db, "MelteVio Avalonia"));
            var data = await Task.Run(() => business.LoadAsync(selected.Id));
            // The company profile in force on the invoice date is used, not today's profile.
            var profile = data.ProfileOn(item.Invoice.InvoiceDate);
            // The sender identity is read off the UI thread, as is the business data above.
            var identity = await Task.Run(() => CreateIdentityService(db).ReadAsync(selected.Id));
            var isSaved = await new InvoiceOfficeWindow(
                    new InvoiceDocumentService(
                        current,
                        new OfficeDocumentFiles()),
                    item.Invoice,
                    profile,
                    identity,
                    selected.Name)
                .ShowDialog<bool>(owner);
            if (isSaved)
            {
                report("Office-Kopie der Rechnung gespeichert.");
            }
        });
    }

    private async void ExportZugferd(object sender, RoutedEventArgs args)
    {
        await run(async () =>
        {
            var current = service;
            var selected = company;
            var db = database;
            var item = currentItem;
            // The guards match ExportOffice; this dialog reports nothing back, so no message
            // follows.
            if (current is null || selected is null || db is null || item is null
                || item.Voided || item.Invoice?.Kind != InvoiceKind.Outgoing
                || TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }

            var business = new BusinessService(
                new SqliteBusinessStore(db, "MelteVio Avalonia"));
            var data = await Task.Run(() => business.LoadAsync(selected.Id));
            var profile = data.ProfileOn(item.Invoice.InvoiceDate);
            var identity = await Task.Run(() => CreateIdentityService(db).ReadAsync(selected.Id));
            await new InvoiceZugferdWindow(
                    new ZugferdInvoiceService(
                        current,
                        new LocalZugferdInvoiceFiles()),
                    item.Invoice,
                    profile,
                    identity,
                    selected.Name)
                .ShowDialog(owner);
        });
    }

    private async void EditSender(object sender, RoutedEventArgs args)
    {
        await run(async () =>
        {
            var selected = company;
            var db = database;
            if (selected is null || db is null
                || TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }

            // The same identity service reads the stored sender data now and is passed to the
            // dialog for saving.
            var identity = CreateIdentityService(db);
            var saved = await new InvoiceSenderWindow(
                    identity,
                    selected,
                    await Task.Run(() => identity.ReadAsync(selected.Id)))
                .ShowDialog<bool>(owner);
            if (saved)
            {
                report("Absenderangabe gespeichert.");
            }
        });
    }

    private static InvoiceSenderIdentityService CreateIdentityService(LocalLedgerDatabase db) =>
        new(new SqliteInvoiceSenderIdentityStore(db, "MelteVio Avalonia"));

    private async void ExportList(object sender, RoutedEventArgs args)
    {
        await run(async () =>
        {
            var selected = company;
            // The list exports exactly the rows on screen; when the cut-off date is invalid,
            // ApplyFilter clears ItemsSource and this guard stops the export.
            if (selected is null || Rows.ItemsSource is not IReadOnlyList<InvoiceListRow> lines
                || !MainWindow.TryReadDate(AsOf.Text, out var date)
                || TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }

            var table = new ExportTable(
                "Rechnungen und offene Posten",
                selected.Name,
                $"Stand {date:dd.MM.yyyy} · Filter {Filter.SelectedItem} · Suche {SearchInput.Text?.Trim()} · EUR",
                ["Rechnungs-ID", "Nummer", "Partner", "Richtung", "Belegdatum", "Fälligkeit", "Brutto", "Gezahlt", "Skonto", "Verrechnet", "Offen", "Status"],
                lines.Select<InvoiceListRow, IReadOnlyList<object>>(row => [
                    row.Item.Invoice.Id.ToString(),
                    row.Item.Invoice.Number,
                    row.Item.Invoice.Partner.Profile.Name,
                    row.Item.Invoice.IsDebit ? "Forderung" : "Verbindlichkeit",
                    row.Item.Invoice.InvoiceDate,
                    row.Item.Invoice.DueDate,
                    row.Item.Invoice.Gross,
                    row.Item.Paid,
                    row.Item.Discount,
                    row.Item.Offset,
                    row.Item.Remaining,
                    row.Item.Status,
                ]).ToArray());
            // The suggested file name puts the date in year-month-day order.
            await new ReportOutputWindow(table, $"Offene-Posten-{date:yyyy-MM-dd}").ShowDialog(owner);
        });
    }

    /// <summary>
    /// Each change re-filters while keeping the current invoice selected if it is still listed.
    /// </summary>
    private void FilterText(object sender, TextChangedEventArgs e) => ApplyFilter(Selected?.Item.Invoice.Id);
    private void FilterDate(object sender, TextChangedEventArgs e) => ApplyFilter(Selected?.Item.Invoice.Id);
    private void FilterStatus(object sender, SelectionChangedEventArgs e) => ApplyFilter(Selected?.Item.Invoice.Id);

    private void ApplyFilter(Guid? select)
    {
        var data = catalog;
        // The Summary check guards calls made before that control exists.
        if (data is null || Summary is null)
        {
            return;
        }

        // A date that cannot be read, or the default date, empties the list and turns off export
        // instead of showing stale rows.
        if (!MainWindow.TryReadDate(AsOf.Text, out var date) || date == default)
        {
            Rows.ItemsSource = null;
            ListExportButton.IsEnabled = false;
            Summary.Text = "Bitte einen OP-Stichtag im Format TT.MM.JJJJ eingeben.";
            return;
        }

        // Each invoice is projected onto the cut-off date, and invoices not yet booked by then are
        // left out.
        var open = data.Invoices
            .Select(invoice => InvoiceRules.Project(invoice, data.Events, date))
            .Where(item => !item.NotYetBooked)
            .ToArray();
        var search = SearchInput.Text?.Trim() ?? "";
        var filter = Filter.SelectedItem as string ?? "Alle";
        // The search is a case-insensitive substring test on number and partner name, and an empty
        // search matches every row. For example, an item with a status other than "Offen" but 50
        // still remaining is shown under both its own status and "Offen".
        var lines = open
            .Where(item => $"{item.Invoice.Number} {item.Invoice.Partner.Profile.Name}"
                .Contains(search, StringComparison.CurrentCultureIgnoreCase)
                && (filter == "Alle" || item.Status == filter
                    || (filter == "Offen" && item.Remaining > 0)))
            .OrderBy(item => item.Invoice.DueDate)
            .ThenBy(item => item.Invoice.Number)
            .Select(item => new InvoiceListRow(item))
            .ToArray();

        Rows.ItemsSource = lines;
        ListExportButton.IsEnabled = true;
        // Selects the remembered invoice, or the first row when it is gone, or nothing when the
        // list is empty.
        Rows.SelectedItem = lines.FirstOrDefault(row => row.Item.Invoice.Id == select) ?? lines.FirstOrDefault();
        // The totals come from all booked items, not from the filtered lines, so with 3 of 10
        // items shown the sums still cover all 10 while the count says 3.
        var debit = open.Where(item => item.Invoice.IsDebit).Sum(item => item.Remaining);
        var credit = open.Where(item => !item.Invoice.IsDebit).Sum(item => item.Remaining);
        Summary.Text = $"{lines.Length} Einträge · Forderungen {Money(debit)} · Verbindlichkeiten {Money(credit)} am {date:dd.MM.yyyy}";
    }

    private void SelectInvoice(object sender, SelectionChangedEventArgs e)
    {
        if (Details is null)
        {
            return;
        }

        // State is cleared first, so an empty selection leaves no stale item, document or visible
        // details.
        currentItem = null;
        selectedDocument = null;
        Details.IsVisible = false;
        if (Selected?.Item is not { } open || catalog is not { } data)
        {
            return;
        }

        Details.IsVisible = true;
        var invoice = open.Invoice;
        // Two projections are used: open holds the balances at the cut-off date for display, and
        // item holds the present state that drives the buttons and operations.
        var item = currentItem = InvoiceRules.Project(invoice, data.Events, DateOnly.MaxValue);
        Heading.Text = $"{invoice.Number} · {invoice.Partner.Profile.Name}";
        Balances.Text = $"{open.Status} am Stichtag · Offen {Money(open.Remaining)}\n" +
                        $"Zahlungen {Money(open.Paid)} · Skonto {Money(open.Discount)} · Verrechnet {Money(open.Offset)}";
        // When the present state differs from the state at the cut-off date, a line with the
        // present remainder or voided status is added.
        if (open.Remaining != item.Remaining || open.Voided != item.Voided)
        {
            Balances.Text += item.Voided
                ? "\nAktuell aufgehoben."
                : "\nAktuell offen " + Money(item.Remaining);
        }
        selectedDocument = data.Documents.FirstOrDefault(document => document.Id == invoice.DocumentId);
        OriginalButton.IsVisible = DocumentPreviewRenderer.Supports(selectedDocument?.MediaType);
        OfficeButton.IsVisible = ZugferdButton.IsVisible =
            !item.Voided && invoice.Kind == InvoiceKind.Outgoing;
        AllocateButton.IsEnabled = !item.Voided && item.Remaining > 0;
        // Void is allowed only while nothing active refers to the invoice as target or as credit,
        // and while every correction invoice naming it as the original has been voided itself.
        VoidButton.IsEnabled = !item.Voided && !activeEvents.Any(entry =>
            entry.InvoiceId == invoice.Id || entry.CreditInvoiceId == invoice.Id)
            && !data.Invoices.Any(row => row.OriginalInvoiceId == invoice.Id
                && !data.Events.Any(entry => entry.InvoiceId == row.Id
                    && entry.Action == InvoiceAction.Void));
        InvoiceDetails.Text = Describe(invoice, data, selectedDocument);

        // Ids of events in which this invoice was used as a credit, so the history also shows
        // those events and any events that reverse them.
        var credits = data.Events
            .Where(entry => entry.CreditInvoiceId == invoice.Id)
            .Select(entry => entry.Id)
            .ToHashSet();
        // Newest first, by the event sequence.
        var history = data.Events
            .Where(entry => entry.InvoiceId == invoice.Id
                || credits.Contains(entry.Id)
                || (entry.ReversesEventId is { } id && credits.Contains(id)))
            .OrderByDescending(entry => entry.Sequence)
            .Select(entry => new FormChoice<InvoiceEvent>(
                entry,
                $"{entry.Date:dd.MM.yyyy} · {ActionLabel(entry.Action)}{EventAmount(entry)}"))
            .ToArray();
        History.ItemsSource = history;
        // With no history, index -1 makes ShowHistory clear the details and turn off Undo.
        History.SelectedIndex = history.Length == 0 ? -1 : 0;
        ShowHistory();
        // Scrolls the detail pane back to the top for each new invoice.
        DetailScroll.Offset = default;
    }

    private void SelectHistory(object sender, SelectionChangedEventArgs e) => ShowHistory();

    private void ShowHistory()
    {
        if (HistoryDetails is null || UndoButton is null)
        {
            return;
        }

        UndoButton.IsEnabled = false;
        HistoryDetails.Text = null;
        if (History.SelectedItem is not FormChoice<InvoiceEvent> choice
            || catalog is not { } data)
        {
            return;
        }

        var entry = choice.Value;
        // Undo is offered only for events recorded against this invoice itself, not for events
        // where it served as a credit, and only while the event is still active.
        UndoButton.IsEnabled = currentItem?.Invoice.Id == entry.InvoiceId
            && activeEvents.Any(row => row.Id == entry.Id);
        var journal = data.Journal.FirstOrDefault(row => row.Journal.Id == entry.JournalEntryId)?.Label;
        var credit = data.Invoices.FirstOrDefault(row => row.Id == entry.CreditInvoiceId)?.Number;
        var undone = data.Events.FirstOrDefault(row => row.Id == entry.ReversesEventId);
        // Missing lookups and empty notes give null or blank parts, which the Where below drops
        // before joining.
        HistoryDetails.Text = string.Join("\n", new[]
        {
            entry.Note,
            journal,
            credit is null ? null : "Rechnungskorrektur " + credit,
            undone is null ? null : $"{ActionLabel(undone.Action)} vom {undone.Date:dd.MM.yyyy}",
            $"{entry.Timestamp.ToLocalTime():dd.MM.yyyy HH:mm} · {entry.Actor}",
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Builds the multi-line description; blank parts are dropped, and all invoice lines are joined
    /// into one block at the end.
    /// </summary>
    private static string Describe(Invoice invoice, InvoiceCatalog data, DocumentInfo document)
    {
        var kind = invoice.Kind == InvoiceKind.Outgoing ? "Ausgang" : "Eingang";
        var nature = invoice.Nature == InvoiceNature.Credit
            ? "Rechnungskorrektur" : "Rechnung";
        var journal = data.Journal.FirstOrDefault(row =>
            row.Journal.Id == invoice.JournalEntryId)?.Label;
        var source = data.Invoices.FirstOrDefault(row =>
            row.Id == invoice.OriginalInvoiceId)?.Number;
        var replaces = data.Invoices.FirstOrDefault(row =>
            row.Id == invoice.ReplacesInvoiceId)?.Number;
        var profile = invoice.Partner.Profile;
        return string.Join("\n", new[]
        {
            $"{kind} · {nature} · Fassung {invoice.RecordVersion}",
            $"{profile.Name} · {invoice.Partner.Number} · Stammdatenfassung {invoice.Partner.Version}",
            profile.Contact,
            profile.Street,
            $"{profile.PostalCode} {profile.City}".Trim(),
            profile.Country,
            $"Rechnung {invoice.InvoiceDate:dd.MM.yyyy} · Buchung {invoice.BookingDate:dd.MM.yyyy} · fällig {invoice.DueDate:dd.MM.yyyy}",
            $"Netto {Money(invoice.Net)} · Steuer {Money(invoice.Tax)} · Brutto {Money(invoice.Gross)}",
            invoice.ServiceDescription,
            invoice.ReviewNote,
            journal,
            document is null ? null : "Originalbeleg · " + document.FileName,
            source is null ? null : "Korrigierte Rechnung · " + source,
            replaces is null ? null : "Vorherige Erfassung · " + replaces,
            string.Join("\n", invoice.Lines.Select(line =>
                $"{line.Description} · Netto {Money(line.Net)} · " +
                $"Steuer {Money(line.Tax)} ({((decimal)line.RateBasisPoints / 100).ToString("0.##", Program.German)} %) · {line.TaxNote}")),
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Events with a zero amount show no amount part.
    /// </summary>
    private static string EventAmount(InvoiceEvent entry) =>
        entry.Amount == 0 ? "" : " · " + Money(entry.Amount);

    /// <summary>
    /// Two decimals with group separators, formatted with Program.German and followed by the
    /// currency code.
    /// </summary>
    private static string Money(decimal amount) =>
        amount.ToString("N2", Program.German) + " EUR";

    private static string ActionLabel(InvoiceAction action) => action switch
    {
        InvoiceAction.Registered => "Erfasst",
        InvoiceAction.Payment => "Zahlung / Erstattung",
        InvoiceAction.Discount => "Skonto",
        InvoiceAction.CreditOffset => "Korrekturverrechnung",
        InvoiceAction.Undo => "Zuordnung aufgehoben",
        InvoiceAction.Void => "Erfassung aufgehoben",
        _ => action.ToString(),
    };
}
