/*
 * Records whether an outgoing or incoming invoice meets formal requirements, producing an
 * InvoiceAssurance. The constructor reads the company profile and tax state versions from the
 * catalog, shows either the outgoing panes or the incoming pane, and restores earlier answers.
 * Confirmation checkboxes come back only when the stored versions still match the current ones.
 * Accept turns the inputs into a new InvoiceAssurance and passes it to SaveAndCloseAsync, while
 * Dismiss closes the window without saving.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using RenmeVik.Application.Business;
using RenmeVik.Application.Partners;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>Prüfstand zur formalen Vollständigkeit einer Ausgangs- oder Eingangsrechnung.</summary>
public partial class InvoiceAssuranceWindow : LedgerOperationWindow
{
    private readonly bool incoming;
    /// <summary>
    /// Captured once in the constructor, with 0 meaning the data is missing. They are written into
    /// the result, so reopening the window can tell whether earlier confirmations are still valid.
    /// </summary>
    private readonly int companyVersion, taxVersion, taxCompanyVersion;

    public InvoiceAssuranceWindow()
    {
        InitializeComponent();
    }

    internal InvoiceAssuranceWindow(
        BusinessCatalog catalog,
        SalesKind kind,
        DateOnly documentDate,
        DateOnly serviceEnd,
        InvoiceAssurance? existing) : this()
    {
        incoming = kind is SalesKind.Incoming;
        OutgoingPane.IsVisible = DeferredPane.IsVisible = !incoming;
        IncomingPane.IsVisible = incoming;
        companyVersion = catalog.ProfileOn(documentDate)?.Version ?? 0;
        taxVersion = catalog.Tax?.Version ?? 0;
        // Deliveries use the profile valid on the document date. Every other kind uses the profile
        // valid at the end of the service.
        taxCompanyVersion = catalog.ProfileOn(kind is SalesKind.Delivery ? documentDate : serviceEnd)?.Version ?? 0;
        Versions.Text = $"Unternehmensstammdaten {(companyVersion == 0 ? "fehlen" : $"Fassung {companyVersion}")} · " +
                        $"Steuerstand {(taxVersion == 0 ? "fehlt" : $"Fassung {taxVersion}")}";
        // True only when an existing assurance carries all three current versions. With no
        // existing assurance the first comparison fails, so the existing! dereferences below never
        // run on null.
        var current = existing?.CompanyVersion == companyVersion && existing.TaxVersion == taxVersion &&
                      existing.TaxCompanyVersion == taxCompanyVersion;
        var outputs = new[]
        {
            new FormChoice<InvoiceOutput>(InvoiceOutput.Paper, "Papier"),
            new FormChoice<InvoiceOutput>(InvoiceOutput.Pdf, "PDF"),
            new FormChoice<InvoiceOutput>(InvoiceOutput.Zugferd, "ZUGFeRD")
        };
        Output.ItemsSource = outputs;
        Output.SelectedItem = outputs.FirstOrDefault(choice => choice.Value == existing?.Output);
        Domestic.IsChecked = existing?.DomesticB2B ?? false;
        // If any version changed, this and the other confirmations start unchecked, so the user
        // has to check them again.
        Consent.IsChecked = current && existing!.RecipientConsent;
        Exemption.IsChecked = existing?.ExemptSection4No8To29 ?? false;
        PreviousTurnover.Text = existing?.PreviousYearTurnover?.ToString("F2", Program.German);
        ReceivedOn.Text = existing?.ReceivedOn?.ToString("dd.MM.yyyy", Program.German);
        OriginalChecked.IsChecked = current && existing!.OriginalChecked;
        NonDeductible.IsChecked = existing?.NonDeductibleInputTax ?? false;
        // A default TaxDate means none was stored, so the field is left empty rather than showing
        // the minimum date.
        var @in = existing?.TaxDate ?? default;
        TaxDate.Text = @in == default ? null : @in.ToString("dd.MM.yyyy", Program.German);
        TaxEvidence.Text = existing?.TaxEvidence;
        FormatEvidence.Text = existing?.FormatEvidence;
        RecipientChecked.IsChecked = current && existing!.RecipientChecked;
        AccountsChecked.IsChecked = current && existing!.AccountsChecked;
        var personal = catalog.Invoices.Partners.PersonalAccounts.Select(link => link.AccountId).ToHashSet();
        // Only active liability accounts qualify, as InvoicePreflight requires for deferred VAT,
        // minus those linked as personal partner accounts.
        var accounts = catalog.Invoices.Accounts.Where(account => account.IsActive &&
                account.Type == AccountType.Liability && !personal.Contains(account.Id))
            .Select(account => new FormChoice<Guid?>(account.Id, $"{account.Number} · {account.Name}"))
            .Prepend(new FormChoice<Guid?>(null, "Kein separates Konto gewählt")).ToArray();
        DeferredAccount.ItemsSource = accounts;
        // If the stored account is no longer offered, for example because it was deactivated or
        // linked as a personal account, the "no separate account" entry is selected.
        DeferredAccount.SelectedItem = accounts.FirstOrDefault(choice => choice.Value == existing?.DeferredTaxAccount) ?? accounts[0];
    }

    private async void Accept(object? sender, RoutedEventArgs e) => await SaveAndCloseAsync(Editor, Status, () =>
    {
        // Incoming invoices are always stored as PDF. Outgoing ones without a selected format
        // throw a validation exception instead of saving.
        var output = incoming ? InvoiceOutput.Pdf : (Output.SelectedItem as FormChoice<InvoiceOutput>)?.Value
                         ?? throw new RenmeVik.Domain.DomainValidationException("Bitte das Ausgabeformat wählen.");
        // Each value that belongs to the other direction is forced to false or null, so hidden
        // controls cannot carry stale input into the result. An empty turnover becomes null, and a
        // missing tax date becomes default.
        return Task.FromResult(new InvoiceAssurance(
            companyVersion, taxVersion, output,
            !incoming && Consent.IsChecked == true, !incoming && Domestic.IsChecked == true,
            incoming || string.IsNullOrWhiteSpace(PreviousTurnover.Text) ? null : RequiredAmount(PreviousTurnover.Text),
            OptionalDate(TaxDate.Text, "Steuerliches Bezugsdatum") ?? default,
            TaxEvidence.Text?.Trim() ?? "",
            incoming ? null : (DeferredAccount.SelectedItem as FormChoice<Guid?>)?.Value,
            RecipientChecked.IsChecked == true, incoming && OriginalChecked.IsChecked == true,
            AccountsChecked.IsChecked == true, FormatEvidence.Text?.Trim() ?? "", null,
            !incoming && Exemption.IsChecked == true, incoming ? OptionalDate(ReceivedOn.Text, "Rechnungseingang") : null,
            taxCompanyVersion,
            incoming && NonDeductible.IsChecked == true));
    });

    /// <summary>
    /// Closes the window without saving anything.
    /// </summary>
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
