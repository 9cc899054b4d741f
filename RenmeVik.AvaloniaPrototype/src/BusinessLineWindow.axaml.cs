/*
 * Edits one sales line in a window. The constructor fills the account, tax-account, category and
 * article choices from the catalog, based on whether the line is incoming, an advance or outgoing.
 * It then shows the existing line or selects the null tax-account entry. ShowLine copies a
 * SalesLine into the inputs, both for an existing line and when an article is applied. Accept
 * reads the inputs back, parses German-formatted numbers, builds and validates a SalesLine and
 * passes it to SaveAndCloseAsync. The flags set in the constructor are read again at save time.
 */
using System;
using System.Threading.Tasks;
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Linq;

namespace RenmeVik.AvaloniaPrototype;

public partial class BusinessLineWindow : LedgerOperationWindow
{
    /// <summary>
    /// Set once from the kind. It decides the account filters, whether the original-amount pane is
    /// shown and whether original amounts are read on save.
    /// </summary>
    private readonly bool incoming;
    private readonly bool nonDeductible;

    public BusinessLineWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so that InitializeComponent has created the named
    /// controls before they are filled.
    /// </summary>
    internal BusinessLineWindow(
        BusinessCatalog catalog,
        SalesKind kind,
        bool nonDeductible,
        SalesLine? existing,
        bool asArticle = false)
        : this()
    {
        incoming = kind == SalesKind.Incoming;
        this.nonDeductible = nonDeductible;
        OriginalPane.IsVisible = incoming;
        // Accounts linked to partners as personal accounts are left out of both account lists.
        var personal = catalog.Invoices.Partners.PersonalAccounts
            .Select(link => link.AccountId)
            .ToHashSet();
        var accounts = catalog.Invoices.Accounts
            .Where(row => row.IsActive && !personal.Contains(row.Id))
            .ToArray();
        // Advance lines offer liability accounts, incoming lines offer expense or asset accounts,
        // and the rest offer revenue accounts.
        PostingAccount.ItemsSource = accounts
            .Where(row => kind == SalesKind.Advance
                ? row.Type == Domain.Accounts.AccountType.Liability
                : incoming
                    ? row.Type is Domain.Accounts.AccountType.Expense or Domain.Accounts.AccountType.Asset
                    : row.Type == Domain.Accounts.AccountType.Revenue)
            .Select(row => new FormChoice<Guid?>(row.Id, row.Number + " · " + row.Name))
            .ToArray();
        // The tax account is an asset for incoming lines and a liability otherwise. The leading
        // null entry allows a line without a tax account.
        TaxAccount.ItemsSource = accounts
            .Where(row => row.Type == (incoming ? Domain.Accounts.AccountType.Asset : Domain.Accounts.AccountType.Liability))
            .Select(row => new FormChoice<Guid?>(row.Id, row.Number + " · " + row.Name))
            .Prepend(new FormChoice<Guid?>(null, "Kein Steuerkonto"))
            .ToArray();
        Category.ItemsSource = new[]
        {
            incoming
                ? new FormChoice<TaxCategory>(TaxCategory.InputVat, "Vorsteuer")
                : new FormChoice<TaxCategory>(TaxCategory.OutputVat, "Umsatzsteuer"),
            new FormChoice<TaxCategory>(TaxCategory.Exempt, "Steuerfrei"),
            new FormChoice<TaxCategory>(TaxCategory.OutsideScope, "Nicht steuerbar")
        };
        // Active articles are offered only for outgoing, non-advance lines. The existing line's
        // article is always kept, even if inactive, so its selection can be restored.
        var articles = catalog.Articles
            .Where(row => (row.Active && !incoming && kind != SalesKind.Advance)
                || row.Id == existing?.ArticleId)
            .Select(row => new FormChoice<Article?>(row, row.Number + " · " + row.Description))
            .Prepend(new FormChoice<Article?>(null, "Freie Position"))
            .ToArray();
        Article.ItemsSource = articles;
        // Falls back to the free-position entry at index 0 when no article matches.
        Article.SelectedItem = articles.FirstOrDefault(row => row.Value?.Id == existing?.ArticleId)
            ?? articles[0];
        // Hidden when only the free-position entry exists.
        ArticlePane.IsVisible = !asArticle && articles.Length > 1;
        QuantityPane.IsVisible = !asArticle;
        Quantity.Text = "1";
        Unit.Text = "Stück";
        if (existing is not null)
            ShowLine(existing);
        else
            TaxAccount.SelectedIndex = 0;
    }

    private void ShowLine(SalesLine line)
    {
        DescriptionInput.Text = line.Description;
        Quantity.Text = Format(line.Quantity);
        Unit.Text = line.Unit;
        Price.Text = Format(line.Price);
        // Basis points become percent, for example 1900 becomes 19.
        Rate.Text = Format(line.RateBasisPoints / 100m);
        TaxNote.Text = line.TaxNote;
        // FirstOrDefault leaves the selection empty when the stored value is no longer listed, for
        // example an account that is now inactive.
        Category.SelectedItem = Enumerable.Cast<FormChoice<TaxCategory>>(Category.ItemsSource!)
            .FirstOrDefault(choice => choice.Value == line.Category);
        PostingAccount.SelectedItem = Enumerable.Cast<FormChoice<Guid?>>(PostingAccount.ItemsSource!)
            .FirstOrDefault(choice => choice.Value == line.AccountId);
        TaxAccount.SelectedItem = Enumerable.Cast<FormChoice<Guid?>>(TaxAccount.ItemsSource!)
            .FirstOrDefault(choice => choice.Value == line.TaxAccountId);
        OriginalNet.Text = line.OriginalNet is null ? null : Format(line.OriginalNet.Value);
        OriginalTax.Text = line.OriginalTax is null ? null : Format(line.OriginalTax.Value);
    }

    private void ApplyArticle(object? sender, RoutedEventArgs e)
    {
        var article = (Article.SelectedItem as FormChoice<Article?>)?.Value;
        if (article is null) return;
        // Quantity resets to 1, and the original amounts are cleared.
        ShowLine(new SalesLine(article.Description, 1m, article.Unit, article.Price,
            article.RateBasisPoints, article.Category, article.TaxNote, article.AccountId,
            article.TaxAccountId, article.Id, null, null));
    }

    private async void Accept(object? sender, RoutedEventArgs e)
    {
        await SaveAndCloseAsync(Editor, Status, () =>
        {
            // Validation errors are thrown inside the delegate passed to SaveAndCloseAsync.
            var category = (Category.SelectedItem as FormChoice<TaxCategory> ?? throw new DomainValidationException("Bitte die Steuerart auswählen.")).Value;
            var account = (PostingAccount.SelectedItem as FormChoice<Guid?>)?.Value
                ?? throw new DomainValidationException("Bitte das Positionskonto auswählen.");
            // A percent value is turned into basis points by truncation, so 19.555 gives 1955.
            var rate = RequiredAmount(Rate.Text);
            if (rate < 0 || rate > 100)
                throw new DomainValidationException("Der Steuersatz muss zwischen 0 und 100 Prozent liegen.");
            var line = new SalesLine(
                DescriptionInput.Text?.Trim() ?? "",
                ParseDecimal(Quantity.Text, "Menge"),
                Unit.Text?.Trim() ?? "",
                ParseDecimal(Price.Text, "Einzelpreis"),
                (int)(rate * 100),
                category,
                TaxNote.Text?.Trim() ?? "",
                account,
                (TaxAccount.SelectedItem as FormChoice<Guid?>)?.Value,
                (Article.SelectedItem as FormChoice<Article?>)?.Value?.Id,
                incoming && !string.IsNullOrWhiteSpace(OriginalNet.Text)
                    ? RequiredAmount(OriginalNet.Text) : null,
                incoming && !string.IsNullOrWhiteSpace(OriginalTax.Text)
                    ? RequiredAmount(OriginalTax.Text) : null);
            BusinessRules.ValidateLine(line, incoming, nonDeductible);
            return Task.FromResult(line);
        });
    }

    internal static decimal ParseDecimal(string? text, string field)
    {
        // Only a leading sign and the decimal separator of Program.German are accepted. Thousands
        // separators fail to parse, and so does null or blank text.
        if (!decimal.TryParse(text?.Trim(), System.Globalization.NumberStyles.AllowLeadingSign |
            System.Globalization.NumberStyles.AllowDecimalPoint, Program.German, out var result))
            throw new DomainValidationException("Bitte " + field + " mit Dezimalkomma eingeben.");
        return result;
    }

    /// <summary>
    /// Shows up to six decimals and drops trailing zeros, so 19.00 shows as "19".
    /// </summary>
    private static string Format(decimal amount) => amount.ToString("0.######", Program.German);
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
