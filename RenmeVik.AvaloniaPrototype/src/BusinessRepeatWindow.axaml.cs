/*
 * Creates a repeating schedule from either an invoice or a given booking. Without a booking, the
 * window lists invoices that are not cancelled and saves a RecurringInvoice tied to the chosen
 * one. With a booking, it shows the booking's summary, prefills the name and saves a
 * BookingTemplate that copies the booking's lines. Both paths check the start date and the month
 * interval, then call the service on a worker thread inside SaveAndCloseAsync.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
namespace RenmeVik.AvaloniaPrototype;

public partial class BusinessRepeatWindow : LedgerOperationWindow
{
    private BusinessService service = null!;
    private BusinessCatalog catalog = null!;
    private CreateBookingCommand? booking;
    public BusinessRepeatWindow() => InitializeComponent();
    /// <summary>
    /// A null booking selects invoice mode and any other value selects booking-template mode. It
    /// chains to the parameterless constructor so the controls exist before they are set.
    /// </summary>
    internal BusinessRepeatWindow(BusinessService service, BusinessCatalog catalog, CreateBookingCommand? booking = null) : this()
    {
        this.service = service;
        this.catalog = catalog;
        this.booking = booking;
        Title = booking is null ? "Wiederkehrende Rechnung anlegen" : "Buchungsvorlage anlegen";
        DocumentPane.IsVisible = booking is null;
        BookingSource.IsVisible = booking is not null;
        if (booking is not null)
        {
            BookingSource.Text = $"{booking.DocumentNumber} · {booking.Description}\n{booking.Lines.Count} Buchungszeilen";
            // Long descriptions are cut to their first 200 characters, so a 250-character
            // description keeps only its first 200.
            RepeatName.Text = booking.Description.Length <= 200 ? booking.Description : booking.Description[..200];
        }
        else Document.ItemsSource = catalog.Documents.Where(row => row.Kind is SalesKind.Invoice
            && row.State != DocumentState.Cancelled).Select(row => new FormChoice<System.Guid>(row.Id,
            $"{row.Date:dd.MM.yyyy} · {(row.Number.Length > 0 ? row.Number : "Entwurf")} · {row.Description}")).ToArray();
        // The start date is the booking date, or today when there is no booking, written as
        // dd.MM.yyyy.
        NextDate.Text = (booking?.BookingDate ?? DateOnly.FromDateTime(System.DateTime.Today)).ToString("dd.MM.yyyy", Program.German);
        Months.Text = "1";
    }
    private async void Save(object? sender, RoutedEventArgs e)
    {
        // Returns early when the window came from the parameterless constructor, where service and
        // catalog were never assigned.
        if (service is null || catalog is null) return;
        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            DateOnly next = RequiredDate(NextDate.Text, "Ausführungstermin");
            // NumberStyles.None allows only plain digits, so "0", "121", "-1" or " 3" all throw.
            if (!int.TryParse(Months.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var months)
                || months is < 1 or > 120) throw new DomainValidationException("Bitte einen Abstand von 1 bis 120 Monaten eingeben.");
            string name = RepeatName.Text?.Trim() ?? "";
            var id = System.Guid.NewGuid();
            if (booking is not null)
            {
                // The start date's day of month is passed along too, so a start of 31.01 gives 31.
                var template = new BookingTemplate(id, name, next, months, booking.DocumentNumber, booking.Description, booking.Lines, true,
                    null, next.Day);
                await Task.Run(() => service.SaveAsync(catalog, id, "booking-template", template));
            }
            else
            {
                // Having no invoice selected throws a validation error instead of saving.
                System.Guid document = (Document.SelectedItem as FormChoice<System.Guid>
                    ?? throw new DomainValidationException("Bitte eine Rechnung als Vorlage wählen.")).Value;
                var template = new RecurringInvoice(id, name, document, next, months, true, null, next.Day);
                await Task.Run(() => service.SaveAsync(catalog, id, "recurring", template));
            }
            return true;
        });
    }
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
