/*
 * Window that lists a company's articles, recurring invoices and booking templates, and lets the
 * user create, edit, toggle and run them. Every button routes its work through RunAsync. RunAsync
 * uses the busy flag to refuse overlapping actions and disables the workspace while it runs. When
 * an action reports success, it reloads the catalog for the same company and calls Fill again, so
 * each list keeps its previous selection by Id. Expected storage errors appear in the status text,
 * and Changed tells the opener that something was saved.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Business;
using RenmeVik.Application.Bookings;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class BusinessTemplatesWindow : Window
{
    private BusinessService? service;
    private BusinessCatalog? catalog;
    private Func<CreateBookingCommand?>? readBooking;
    /// <summary>
    /// Set only for the duration of RunAsync; while it is true, further actions are ignored and the
    /// window refuses to close.
    /// </summary>
    private bool busy;

    public BusinessTemplatesWindow()
    {
        InitializeComponent();
        // Cancelling the close while busy keeps the window open until background work has finished
        // updating its controls.
        Closing += (_, args) => args.Cancel = busy;
    }

    /// <summary>
    /// Chains to the parameterless constructor so the controls exist before Fill uses them;
    /// readBooking may return null when the journal has no usable draft.
    /// </summary>
    internal BusinessTemplatesWindow(
        BusinessService service,
        BusinessCatalog catalog,
        Func<CreateBookingCommand?> readBooking) : this()
    {
        this.service = service;
        this.catalog = catalog;
        this.readBooking = readBooking;
        Fill();
    }

    /// <summary>
    /// Becomes true after the first action that reports success and never resets, so the caller can
    /// tell whether to refresh its own data.
    /// </summary>
    internal bool Changed { get; private set; }

    /// <summary>
    /// Captures each selected Id before replacing ItemsSource, then reselects the row with that Id,
    /// falls back to the first row if it has gone, and leaves the selection null when the list is
    /// empty.
    /// </summary>
    private void Fill()
    {
        if (catalog is null) return;
        // Articles go through the filter so that the current search text still applies after a
        // reload.
        ApplyArticleFilter();
        var recurringId = SelectedRepeat?.Id;
        var repeats = catalog.Recurring.Select(row => new FormChoice<RecurringInvoice>(
            row,
            $"{row.Name} · nächster Termin {row.NextDate:dd.MM.yyyy} · {State(row.Active)} · alle {row.IntervalMonths} Monate")).ToArray();
        Repeats.ItemsSource = repeats;
        Repeats.SelectedItem = repeats.FirstOrDefault(row => row.Value.Id == recurringId) ?? repeats.FirstOrDefault();

        var bookingId = SelectedBooking?.Id;
        var bookings = catalog.BookingTemplates.Select(row => new FormChoice<BookingTemplate>(
            row,
            $"{row.Name} · {row.DocumentPrefix} · nächster Termin {row.NextDate:dd.MM.yyyy} · {State(row.Active)}")).ToArray();
        BookingTemplates.ItemsSource = bookings;
        BookingTemplates.SelectedItem = bookings.FirstOrDefault(row => row.Value.Id == bookingId) ?? bookings.FirstOrDefault();
    }

    private void FilterArticles(object? sender, TextChangedEventArgs e) => ApplyArticleFilter();

    /// <summary>
    /// Joins number, code, description and supplier number with spaces and searches that string
    /// case-insensitively. An empty search matches every row, because any string contains the empty
    /// string.
    /// </summary>
    private void ApplyArticleFilter()
    {
        if (catalog is null) return;
        var selected = SelectedArticle?.Id;
        // Null text is treated as an empty search.
        var search = ArticleSearch.Text?.Trim() ?? "";
        var rows = catalog.Articles
            .Where(row => $"{row.Number} {row.Code} {row.Description} {row.SupplierArticleNumber}".Contains(search, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(row => row.Number)
            .Select(row => new FormChoice<Article>(
                row,
                $"{row.Number} · {row.Description} · {row.Price:0.######} EUR netto · {State(row.Active)}"))
            .ToArray();
        Articles.ItemsSource = rows;
        Articles.SelectedItem = rows.FirstOrDefault(row => row.Value.Id == selected) ?? rows.FirstOrDefault();
    }

    private Article? SelectedArticle => (Articles.SelectedItem as FormChoice<Article>)?.Value;
    private RecurringInvoice? SelectedRepeat => (Repeats.SelectedItem as FormChoice<RecurringInvoice>)?.Value;
    private BookingTemplate? SelectedBooking => (BookingTemplates.SelectedItem as FormChoice<BookingTemplate>)?.Value;

    private async void CreateArticle(object? sender, RoutedEventArgs e) => await ChangeArticleAsync(null);
    private async void EditArticle(object? sender, RoutedEventArgs e)
    {
        if (SelectedArticle is { } article) await ChangeArticleAsync(article);
    }

    /// <summary>
    /// The article dialog yields a Guid only when something was saved; a null result maps to false,
    /// so RunAsync skips the reload.
    /// </summary>
    private Task ChangeArticleAsync(Article? article) => RunAsync(async (current, data) =>
        (await new BusinessArticleWindow(current, data, article).ShowDialog<Guid?>(this)).HasValue,
        "Artikel gespeichert.");

    private async void CreateRepeat(object? sender, RoutedEventArgs e) => await RunAsync(
        (current, data) => new BusinessRepeatWindow(current, data).ShowDialog<bool>(this),
        "Rechnungsvorlage gespeichert.");

    private async void GenerateDraft(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless an active recurring invoice is selected.
        if (SelectedRepeat is not { Active: true } selected) return;
        await RunAsync(async (current, data) =>
        {
            // The service call runs off the UI thread, with the template's NextDate passed as the
            // date to generate for.
            await Task.Run(() => current.GenerateRecurringAsync(data, selected.Id, selected.NextDate));
            return true;
        }, "Fälliger Rechnungsentwurf gespeichert.");
    }

    private async void CreateBookingTemplate(object? sender, RoutedEventArgs e) => await RunAsync(
        (current, data) =>
        {
            // The exception is thrown inside the action, so it reaches RunAsync's catch filter
            // rather than the event handler.
            var booking = readBooking?.Invoke() ?? throw new DomainValidationException(
                "Bereite im Journal zuerst einen ausgeglichenen Entwurf vor.");
            return new BusinessRepeatWindow(current, data, booking).ShowDialog<bool>(this);
        },
        "Buchungsvorlage gespeichert.");

    private async void RunBookingTemplate(object? sender, RoutedEventArgs e)
    {
        if (SelectedBooking is not { Active: true } selected) return;
        await RunAsync(async (current, data) =>
        {
            // Account Ids are mapped to accounts so that the confirmation text can show account
            // numbers instead of Ids.
            var accounts = data.Invoices.Accounts.ToDictionary(row => row.Id);
            var lines = string.Join("\n", selected.Lines.Select(line =>
                $"{accounts[line.AccountId].Number} · Soll {line.Debit:N2} EUR · Haben {line.Credit:N2} EUR"));
            var confirm = await new ConfirmActionWindow(
                "Fällige Buchung festschreiben",
                $"{selected.Name} · {selected.NextDate:dd.MM.yyyy}\n{selected.Description}\n{lines}",
                "Geprüft buchen").ShowDialog<bool>(this);
            // Declining returns false, so Changed stays as it was and no reload happens.
            if (!confirm) return false;
            await Task.Run(() => current.RunBookingAsync(data, selected.Id, selected.NextDate, true));
            return true;
        }, "Buchung festgeschrieben und nächster Termin gespeichert.");
    }

    private async void ToggleArticle(object? sender, RoutedEventArgs e)
    {
        if (SelectedArticle is { } selected) await ToggleAsync("article", selected.Id, !selected.Active);
    }
    private async void ToggleRepeat(object? sender, RoutedEventArgs e)
    {
        if (SelectedRepeat is { } selected) await ToggleAsync("recurring", selected.Id, !selected.Active);
    }
    private async void ToggleBookingTemplate(object? sender, RoutedEventArgs e)
    {
        if (SelectedBooking is { } selected) await ToggleAsync("booking-template", selected.Id, !selected.Active);
    }
    /// <summary>
    /// The kind string tells SetActiveAsync which record type the Id belongs to, and the message
    /// follows the new state.
    /// </summary>
    private Task ToggleAsync(string kind, Guid id, bool active) => RunAsync(async (current, data) =>
    {
        await Task.Run(() => current.SetActiveAsync(data, id, kind, active));
        return true;
    }, active ? "Datensatz aktiviert." : "Datensatz deaktiviert.");

    private async Task RunAsync(Func<BusinessService, BusinessCatalog, Task<bool>> action, string success)
    {
        // Also returns silently when the window was built with the parameterless constructor,
        // because service and catalog are then null.
        if (busy || service is not { } current || catalog is not { } data) return;
        busy = true;
        Workspace.IsEnabled = false;
        // Clears the status left by the previous action before this one starts.
        Status.Text = null;
        try
        {
            // A false result counts as cancelled; returning here still passes through finally,
            // which re-enables the window.
            if (!await action(current, data)) return;
            Changed = true;
            Status.Text = success;
            // Replacing the catalog field means later actions and Fill work on the freshly loaded
            // data.
            catalog = await Task.Run(() => current.LoadAsync(data.CompanyId));
            Fill();
        }
        catch (Exception e) when (LocalStorageErrors.IsExpected(e))
        {
            Status.Text = LocalStorageErrors.Describe(e);
        }
        finally
        {
            // Runs on success, cancellation and caught errors alike, so the workspace never stays
            // disabled after those paths.
            Workspace.IsEnabled = true;
            busy = false;
        }
    }

    private static string State(bool active) => active ? "Aktiv" : "Inaktiv";
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
