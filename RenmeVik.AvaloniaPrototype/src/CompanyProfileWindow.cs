/*
 * Edits the company's master data as a new version. The constructor prefills the form from the
 * last entry in the catalog's company history, and Save builds a CompanyProfile from the form and
 * passes it to BusinessService.SaveAsync. The service and catalog are set only by the internal
 * constructor. With the parameterless constructor they stay null, so Save returns without doing
 * anything. The version number computed at construction is the one saved.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Partners;
using System.Linq;
namespace RenmeVik.AvaloniaPrototype;
public partial class CompanyProfileWindow : LedgerOperationWindow
{
    private BusinessService? service;
    private BusinessCatalog? catalog;
    /// <summary>
    /// One above the last history entry's version, or 1 when the history is empty. For example, a
    /// last version of 3 gives 4.
    /// </summary>
    private int version;
    public CompanyProfileWindow() { InitializeComponent(); }
    internal CompanyProfileWindow(BusinessService service, BusinessCatalog catalog,
        string companyName) : this()
    {
        this.service = service; this.catalog = catalog;
        var current = catalog.CompanyHistory.LastOrDefault(); version = (current?.Version ?? 0) + 1;
        VersionText.Text = current is null ? "Erste Stammdatenfassung"
            : $"Neue Fassung {version} · bisher gültig ab {current.ValidFrom:dd.MM.yyyy}";
        LegalName.Text = current?.LegalName ?? companyName;
        var oldestAllowed = DateOnly.FromDateTime(DateTime.Today);
        // The start date defaults to today. If the current version starts later than today, its
        // start date is kept instead: a current start of 01.07 with today 15.03 gives 01.07.
        var plannedFrom = current is not null && current.ValidFrom > oldestAllowed
            ? current.ValidFrom : oldestAllowed;
        ValidFrom.Text = plannedFrom.ToString("dd.MM.yyyy", Program.German);
        Street.Text = current?.Street; PostalCode.Text = current?.PostalCode;
        // Country falls back to "DE" when there is no earlier version.
        City.Text = current?.City; Country.Text = current?.Country ?? "DE";
        Seat.Text = current?.Seat; RegisterCourt.Text = current?.RegisterCourt;
        RegisterNumber.Text = current?.RegisterNumber; Representatives.Text = current?.Representatives;
        TaxNumber.Text = current?.TaxNumber; VatId.Text = current?.VatId;
        Contact.Text = current?.Contact; Iban.Text = current?.Iban; AccountHolder.Text = current?.AccountHolder;
        PaymentTerms.Text = current?.PaymentTerms;
        SetChoices(LegalForm, current?.LegalForm, (CompanyLegalForm.SoleTrader, "Einzelunternehmen"),
            (CompanyLegalForm.GbR, "GbR"), (CompanyLegalForm.GmbH, "GmbH"),
            (CompanyLegalForm.UG, "UG (haftungsbeschränkt)"), (CompanyLegalForm.Other, "Sonstige Rechtsform"));
        SetChoices(VatStatus, current?.VatStatus, (CompanyVatStatus.Regular, "Regelbesteuerung"), (CompanyVatStatus.SmallBusiness, "Kleinunternehmer"));
        SetChoices(ProfitMode, current?.ProfitMethod, (ProfitMethod.Euer, "EÜR"), (ProfitMethod.Balance, "Bilanzierung"));
    }
    /// <summary>
    /// Fills the box with value/label pairs and selects the entry whose value equals current. A
    /// null current, or one with no matching entry, leaves nothing selected, which Choice rejects
    /// on save.
    /// </summary>
    private static void SetChoices<T>(ComboBox box, T? current, params (T Value, string Label)[] values) where T : struct, System.Enum
    {
        box.ItemsSource = values.Select(value => new FormChoice<T>(value.Value, value.Label)).ToArray();
        box.SelectedItem = current is null ? null : box.ItemsSource.Cast<FormChoice<T>>().FirstOrDefault(choice => choice.Value.Equals(current.Value));
    }
    private async void Save(object? sender, RoutedEventArgs e)
    {
        if (this.service is not { } service || this.catalog is not { } data) return;
        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            // Saving requires the review checkbox to be ticked. The exception is thrown before any
            // profile is built.
            if (Reviewed.IsChecked != true) throw new DomainValidationException(
                "Bitte Unternehmensangaben und steuerliche Einordnung ausdrücklich bestätigen.");
            var profile = new CompanyProfile(version, RequiredDate(ValidFrom.Text,"Gültigkeitsdatum"),
                Text(LegalName), Text(Street), Text(PostalCode), Text(City),
                AssuranceRules.Country(Text(Country)), Choice<CompanyLegalForm>(LegalForm, "Rechtsform"),
                Text(Seat), Text(RegisterCourt), Text(RegisterNumber), Text(Representatives), Text(TaxNumber),
                VatIdentity.Normalize(VatId.Text), Text(Contact), Text(Iban).Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant(),
                Text(AccountHolder), Text(PaymentTerms),
                Choice<CompanyVatStatus>(VatStatus, "Umsatzsteuerstatus"),
                Choice<ProfitMethod>(ProfitMode, "Gewinnermittlung"), Text(Evidence));
            // The save runs on a thread-pool thread. All form values are read into profile before
            // this point.
            await Task.Run(() => service.SaveAsync(data, data.CompanyId, "company-profile", profile));
            return true;
        });
    }
    /// <summary>
    /// Trimmed box text, or an empty string when the text is null.
    /// </summary>
    private static string Text(TextBox box) => box.Text?.Trim() ?? "";
    /// <summary>
    /// Throws DomainValidationException naming the field when no entry is selected.
    /// </summary>
    private static T Choice<T>(ComboBox box, string field) where T : struct, System.Enum =>
        box.SelectedItem is FormChoice<T> item ? item.Value : throw new DomainValidationException($"Bitte {field} auswählen.");
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
