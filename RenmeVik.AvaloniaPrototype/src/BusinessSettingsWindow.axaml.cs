/*
 * The window edits one of three business settings, chosen by the selected tab in Areas: payment
 * terms for the company or for one customer, payment QR settings, and a number series per document
 * kind and year. The internal constructor fills the choice lists and fields from the catalog. The
 * selection and text handlers then reload the dependent fields from the catalog's saved records.
 * Save builds a record from the active area only and passes it to the service on a thread-pool
 * task inside SaveAndCloseAsync. With the parameterless constructor, service and catalog stay null
 * and loading and saving do nothing.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Business;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>Editor für Zahlungsvorgaben, QR-Zahlungsdaten und Nummernkreise.</summary>
public partial class BusinessSettingsWindow : LedgerOperationWindow
{
    private readonly BusinessService? service;
    private readonly BusinessCatalog? catalog;

    public BusinessSettingsWindow()
    {
        InitializeComponent();
    }

    internal BusinessSettingsWindow(BusinessService service, BusinessCatalog catalog) : this()
    {
        this.service = service;
        this.catalog = catalog;
        // The first entry has a null id and stands for the company-wide terms. Only active
        // customers follow it.
        TermsCustomer.ItemsSource = catalog.Invoices.Partners.Partners
            .Where(row => row.IsActive && row.Role is PartnerRole.Customer)
            .Select(row => new FormChoice<Guid?>(row.Id,
                row.Number + " · " + row.Profile.Name))
            .Prepend(new FormChoice<Guid?>(null, "Mandant"))
            .ToArray();
        TermsCustomer.SelectedIndex = 0;
        EnableQr.IsChecked = catalog.PaymentQr.Enabled;
        QrBic.Text = catalog.PaymentQr.Bic;
        var profile = catalog.ProfileOn(DateOnly.FromDateTime(DateTime.Today));
        // Only the account holder is shown here. The IBAN itself is edited elsewhere and only
        // decides which message appears.
        QrAccount.Text = profile?.Iban is { Length: > 0 } iban
            ? "Bankverbindung aus den Unternehmensstammdaten · " + profile.AccountHolder
            : "Die Bankverbindung für den QR-Code wird in den Unternehmensstammdaten erfasst.";
        // Incoming invoices get no number series of their own here.
        var kinds = Enum.GetValues<SalesKind>()
            .Where(kind => kind != SalesKind.Incoming)
            .Select(kind => new FormChoice<SalesKind>(kind, BusinessPdf.Kind(kind)))
            .ToArray();
        SeriesKind.ItemsSource = kinds;
        SeriesKind.SelectedItem = kinds.First(choice => choice.Value == SalesKind.Invoice);
        SeriesYear.Text = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);
    }

    private Guid? TermsPartner => (TermsCustomer.SelectedItem as FormChoice<Guid?>)?.Value;
    private SalesKind SeriesDocument => (SeriesKind.SelectedItem as FormChoice<SalesKind>)?.Value ?? SalesKind.Invoice;

    private void ChangeCustomer(object? sender, SelectionChangedEventArgs e)
    {
        // Returns while the catalog or the controls are not yet available.
        if (catalog is null || DueDays is null) return;
        var id = TermsPartner;
        var existing = catalog.Latest<PaymentTerms>("payment-terms")
            .FirstOrDefault(term => term.CustomerId == id);
        // For example, a customer with no saved terms shows the company terms with the box ticked.
        // A customer saved with own terms shows those terms. The company row never uses the box
        // and shows its saved terms, or TermsFor(null) if none exist.
        var useCompany = id is not null && (existing is null || existing.UseCompany);
        var value = useCompany ? catalog.TermsFor(null) : existing ?? catalog.TermsFor(id);
        UseCompanyTerms.IsVisible = id is not null;
        UseCompanyTerms.IsChecked = useCompany;
        DueDays.Text = value.DueDays.ToString(CultureInfo.InvariantCulture);
        TermsText.Text = value.Template;
    }

    private void UseDefaultText(object? sender, RoutedEventArgs e)
    {
        TermsText.Text = "Bitte zahlen Sie {betrag} bis zum {faellig_am} unter Angabe der Rechnungsnummer {rechnungsnummer}.";
    }

    private void ChangeSeries(object? sender, SelectionChangedEventArgs e) => FillSeries();
    private void ChangeSeriesYear(object? sender, TextChangedEventArgs e) => FillSeries();

    private void FillSeries()
    {
        // A year that does not parse leaves the prefix and next number unchanged.
        if (catalog is null || SeriesPrefix is null || !int.TryParse(SeriesYear.Text, out var year)) return;
        var series = LocateSeries(year).series;
        SeriesPrefix.Text = series?.Prefix ?? "";
        NextNumber.Text = (series?.Next ?? 1).ToString(CultureInfo.InvariantCulture);
    }

    private (Guid? id, NumberSeries? series) LocateSeries(int year)
    {
        if (catalog is null) return (null, null);
        // The events are walked from last to first, so the last stored record matching both the
        // year and the selected kind wins.
        foreach (var row in catalog.Events.Where(row => row.Kind == "series").Reverse())
        {
            var value = JsonSerializer.Deserialize<NumberSeries>(row.Json)!;
            if (value.Year == year && value.Kind == SeriesDocument) return (row.EntityId, value);
        }

        // (null, null) means no series exists yet. FillSeries then shows an empty prefix and 1,
        // and Save gives the series a new id.
        return default;
    }

    private async void Save(object? sender, RoutedEventArgs e)
    {
        if (service is null || catalog is null) return;
        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            switch (Areas.SelectedIndex)
            {
                case 0:
                    var id = TermsPartner;
                    // UseCompany can only be true for a customer. Company terms always store
                    // false.
                    var terms = new PaymentTerms(id, Integer(DueDays.Text, "Zahlungsziel"),
                        TermsText.Text?.Trim() ?? "", id is not null && UseCompanyTerms.IsChecked == true);
                    // Company terms are stored under CompanyId, and customer terms under the
                    // customer's id.
                    await Task.Run(() => service.SaveAsync(catalog, id ?? catalog.CompanyId, "payment-terms", terms));
                    break;
                case 1:
                    var qr = new PaymentQrSettings(EnableQr.IsChecked == true, QrBic.Text?.Trim().ToUpperInvariant() ?? "");
                    await Task.Run(() => service.SaveAsync(catalog, catalog.CompanyId, "payment-qr", qr));
                    break;
                default:
                    var year = Integer(SeriesYear.Text, "Jahr");
                    var series = new NumberSeries(SeriesDocument, SeriesPrefix.Text?.Trim() ?? "",
                        year, Integer(NextNumber.Text, "nächste Nummer"));
                    // The id of an existing series for this kind and year is reused, so saving
                    // updates that series instead of adding a second one.
                    var seriesId = LocateSeries(year).id ?? Guid.NewGuid();
                    await Task.Run(() => service.SaveAsync(catalog, seriesId, "series", series));
                    break;
            }
            return true;
        });
    }

    private static int Integer(string? text, string label)
    {
        // NumberStyles.None rejects signs and separators, so "14" gives 14, while "-3", "1,000"
        // and values above int.MaxValue raise the validation message.
        if (!int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            throw new DomainValidationException("Bitte " + label + " als ganze Zahl eingeben.");
        return number;
    }

    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
