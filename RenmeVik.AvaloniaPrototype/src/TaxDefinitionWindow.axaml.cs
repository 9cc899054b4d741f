/*
 * Edits one of three tax definitions (a taxation-method period, a tax key, or an account-to-key
 * assignment) in a single window. The internal constructor picks the kind, fills the shared date
 * fields from an existing record or the current calendar year, and shows only that kind's pane.
 * For keys, the tax-account list is rebuilt whenever the category changes: liability accounts for
 * output VAT, asset accounts for input VAT. Accept parses the fields and builds a new record of
 * the chosen kind inside the delegate passed to SaveAndCloseAsync, throwing
 * DomainValidationException for missing choices or out-of-range input.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Configuration;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>Which tax definition a TaxDefinitionWindow edits.</summary>
internal enum TaxDefinitionKind { Policy, Key, Assignment }

public partial class TaxDefinitionWindow : LedgerOperationWindow
{
    /// <summary>
    /// Choices pair each enum value with its display label; existing records are matched back to a
    /// choice by comparing Value.
    /// </summary>
    private static readonly FormChoice<TaxationMethod>[] Methods =
    [
        new(TaxationMethod.Agreed,"Soll-Versteuerung"),
        new(TaxationMethod.Received,"Ist-Versteuerung")
    ];
    private static readonly FormChoice<TaxCategory>[] Categories =
    [
        new(TaxCategory.OutputVat,"Umsatzsteuer"),new(TaxCategory.InputVat,"Vorsteuer"),
        new(TaxCategory.Exempt,"Steuerfrei"),new(TaxCategory.OutsideScope,"Nicht steuerbar")
    ];
    /// <summary>
    /// Only the internal constructor sets this; after the parameterless constructor it stays at the
    /// enum default, Policy, and accounts stays empty.
    /// </summary>
    private TaxDefinitionKind kind;
    private IReadOnlyList<Account> accounts = [];
    public TaxDefinitionWindow() { InitializeComponent(); }
    internal TaxDefinitionWindow(TaxDefinitionKind kind, object? existing,
        IReadOnlyList<Account> accounts, IReadOnlyList<TaxKey> keys) : this()
    {
        this.kind = kind; this.accounts = accounts;
        // If existing is null or of another type, the range defaults to 1 January through 31
        // December of today's year.
        var year = DateTime.Today.Year;
        var (from, until) = existing switch
        {
            TaxPolicyPeriod p => (p.From, p.Until),
            TaxKey k => (k.From, k.Until),
            TaxAccountAssignment a => (a.From, a.Until),
            _ => (new DateOnly(year, 1, 1), new DateOnly(year, 12, 31))
        };
        From.Text = from.ToString("dd.MM.yyyy", Program.German);
        Until.Text = until.ToString("dd.MM.yyyy", Program.German);
        PolicyPane.IsVisible = kind == TaxDefinitionKind.Policy;
        KeyPane.IsVisible = kind == TaxDefinitionKind.Key;
        AssignmentPane.IsVisible = kind == TaxDefinitionKind.Assignment;
        // The evidence field is shared by the policy and key panes, so it is visible for both and
        // hidden only for assignments.
        EvidencePane.IsVisible = !AssignmentPane.IsVisible;
        if (kind == TaxDefinitionKind.Policy)
        {
            Title = "Soll-/Ist-Zeitraum"; Height = 430;
            var policy = existing as TaxPolicyPeriod;
            Method.ItemsSource = Methods;
            // With no existing policy, every comparison against a null method is false, so nothing
            // is preselected.
            Method.SelectedItem = Methods.FirstOrDefault(choice => choice.Value == policy?.Method);
            Evidence.Text = policy?.Evidence;
            EvidenceLabel.Content = "Nachweis der Versteuerungsart";
        }
        else if (kind == TaxDefinitionKind.Key)
        {
            Title = "Steuerschlüssel";
            var key = existing as TaxKey;
            Code.Text = key?.Code; LabelInput.Text = key?.Name;
            Category.ItemsSource = Categories;
            Category.SelectedItem = Categories.FirstOrDefault(choice => choice.Value == key?.Category);
            // Basis points become a percent: 1900 shows as "19" and 750 as "7,5" under the German
            // culture.
            Rate.Text = key?.RateBasisPoints is null ? null :
                (key.RateBasisPoints / 100m).ToString("0.##", Program.German);
            Evidence.Text = key?.Source;
            EvidenceLabel.Content = "Steuerquelle / Anwendungsgrund";
            // Runs after the category is selected, so the account filter uses the existing key's
            // category.
            ShowTaxAccounts(key?.TaxAccountId);
        }
        else
        {
            Title = "Steuerzuordnung für ein Konto"; Height = 430;
            var assignment = existing as TaxAccountAssignment;
            // Only active revenue and expense accounts are offered; an assignment to any other
            // account opens with no account selected.
            var postingAccounts = accounts.Where(account => account.IsActive &&
                account.Type is AccountType.Revenue or AccountType.Expense)
                .Select(account => new FormChoice<Guid>(account.Id,
                    $"{account.Number} · {account.Name}")).ToArray();
            PostingAccount.ItemsSource = postingAccounts;
            PostingAccount.SelectedItem = postingAccounts.FirstOrDefault(
                choice => choice.Value == assignment?.AccountId);
            // Codes from all keys are deduplicated with ordinal comparison and sorted, and the raw
            // code string is what Accept stores.
            var codes = keys.Select(key => key.Code).Distinct(StringComparer.Ordinal)
                .OrderBy(code => code).ToArray();
            AssignedCode.ItemsSource = codes;
            AssignedCode.SelectedItem = codes.FirstOrDefault(code => code == assignment?.Code);
        }
    }

    private void ChangeCategory(object? sender, SelectionChangedEventArgs e)
    {
        // Skips the rebuild while TaxAccount is still null; otherwise the current tax-account
        // choice is kept if the new list still offers it.
        if (TaxAccount is not null)
            ShowTaxAccounts((TaxAccount.SelectedItem as FormChoice<Guid?>)?.Value);
    }

    private void ShowTaxAccounts(Guid? selected)
    {
        var category = (Category.SelectedItem as FormChoice<TaxCategory>)?.Value;
        // Exempt, outside-scope or no category yields a null type, so only accounts whose type
        // equals null pass the filter below.
        var type = category switch
        {
            TaxCategory.OutputVat => AccountType.Liability,
            TaxCategory.InputVat => AccountType.Asset,
            _ => (AccountType?)null
        };
        var choices = accounts.Where(account => account.IsActive && account.Type == type)
            .Select(account => new FormChoice<Guid?>(account.Id,
                $"{account.Number} · {account.Name}"))
            .Prepend(new FormChoice<Guid?>(null, "Kein Steuerkonto")).ToArray();
        TaxAccount.ItemsSource = choices;
        // Falls back to the first entry, "Kein Steuerkonto", when the previous account is not
        // among the new choices.
        TaxAccount.SelectedItem = choices.FirstOrDefault(choice => choice.Value == selected)
            ?? choices[0];
    }

    private async void Accept(object? sender, RoutedEventArgs e) =>
        await SaveAndCloseAsync(Editor, Status, () =>
        {
            // Both dates are parsed before any kind-specific check, so a date error is reported
            // before a missing selection.
            var from = RequiredDate(From.Text, "Beginn");
            var until = RequiredDate(Until.Text, "Ende");
            return Task.FromResult<object>(kind switch
            {
                TaxDefinitionKind.Policy => new TaxPolicyPeriod(
                    from, until,
                    (Method.SelectedItem as FormChoice<TaxationMethod>
                        ?? throw new RenmeVik.Domain.DomainValidationException(
                            "Bitte die Versteuerungsart wählen.")).Value,
                    Evidence.Text ?? ""),
                TaxDefinitionKind.Key => CreateKey(from, until),
                _ => new TaxAccountAssignment(
                    (PostingAccount.SelectedItem as FormChoice<Guid>
                        ?? throw new RenmeVik.Domain.DomainValidationException(
                            "Bitte das Ertrags- oder Aufwandskonto wählen.")).Value,
                    AssignedCode.SelectedItem as string
                        ?? throw new RenmeVik.Domain.DomainValidationException(
                            "Bitte den Steuerschlüssel wählen."),
                    from, until)
            });
        });

    private TaxKey CreateKey(DateOnly from, DateOnly until)
    {
        var category = (Category.SelectedItem as FormChoice<TaxCategory>
            ?? throw new RenmeVik.Domain.DomainValidationException("Bitte die Steuerart wählen.")).Value;
        // The bounds 0 and 100 are inclusive; a rate of 7.5 becomes 750 basis points.
        var rate = RequiredAmount(Rate.Text);
        if (rate < 0 || rate > 100)
            throw new RenmeVik.Domain.DomainValidationException(
                "Der Steuersatz muss zwischen 0 und 100 Prozent liegen.");
        // decimal.ToInt32 truncates, so 7.555 gives 755.5 and then 755; null texts become empty
        // strings.
        return new TaxKey(Code.Text ?? "", LabelInput.Text ?? "", category,
            decimal.ToInt32(rate * 100),
            (TaxAccount.SelectedItem as FormChoice<Guid?>)?.Value,
            from, until,
            Evidence.Text ?? "");
    }

    /// <summary>
    /// Closes without saving anything.
    /// </summary>
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
