/*
 * Creates or edits a business article in a dialog. The constructor fills the supplier list and
 * form fields from an existing article. The sales part (description, price, unit, tax rate,
 * accounts) is held as one SalesLine and edited in a separate line dialog. Save joins that line
 * with the form fields into an Article and passes it to the business service. With the
 * parameterless constructor, service and catalog stay null, so EditLine and Save do nothing.
 */
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Partners;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RenmeVik.AvaloniaPrototype;

public partial class BusinessArticleWindow : LedgerOperationWindow
{
    private Application.Business.BusinessService? service;
    private Application.Business.BusinessCatalog? catalog;
    /// <summary>
    /// The article being edited. On save its Id and Active flag are reused; when it is null, a new
    /// Guid is created and the article is saved as active.
    /// </summary>
    private Article? original;
    private SalesLine? line;
    public BusinessArticleWindow()
    {
        InitializeComponent();
    }
    internal BusinessArticleWindow(Application.Business.BusinessService service,
        Application.Business.BusinessCatalog catalog, Article? article) : this()
    {
        this.service = service;
        this.catalog = catalog;
        original = article;
        // Only active suppliers are listed, except that the article's current supplier stays in
        // the list even when inactive. A "Kein Lieferant" entry with a null value goes first.
        var suppliers = catalog.Invoices.Partners.Partners.Where(row => row.Role == PartnerRole.Supplier
            && (row.IsActive || row.Id == article?.SupplierId))
            .Select(row => new FormChoice<Guid?>(row.Id, row.Number + " · " + row.Profile.Name))
            .Prepend(new(null, "Kein Lieferant")).ToArray();
        Supplier.ItemsSource = suppliers;
        // New articles, or articles with no matching supplier, fall back to that first null entry.
        Supplier.SelectedItem = suppliers.FirstOrDefault(choice => choice.Value == article?.SupplierId)
            ?? suppliers[0];
        if (article is not null)
        {
            Number.Text = article.Number;
            Code.Text = article.Code;
            SupplierNumber.Text = article.SupplierArticleNumber;
            PurchasePrice.Text = article.PurchasePrice?.ToString("0.######", Program.German);
            // The article's sales fields become a line with quantity 1 so the line dialog can edit
            // them.
            line = new SalesLine(article.Description, 1M, article.Unit, article.Price,
                article.RateBasisPoints, article.Category, article.TaxNote, article.AccountId,
                article.TaxAccountId, null, null, null);
        }
        UpdateLineText();
    }
    private async void EditLine(object? sender, RoutedEventArgs e)
    {
        if (catalog is null)
            return;
        var result = await new BusinessLineWindow(catalog, SalesKind.Invoice, false, line, true)
            .ShowDialog<SalesLine?>(this);
        // A null result leaves the previous line unchanged.
        if (result is null)
            return;
        line = result;
        UpdateLineText();
    }
    /// <summary>
    /// The rate is shown in percent, so 1900 basis points gives "19 %".
    /// </summary>
    private void UpdateLineText() => LineText.Text = line is null
        ? "Bezeichnung, Verkaufspreis und Kontierung fehlen."
        : $"{line.Description} · {line.Price:0.######} EUR netto je {line.Unit} · " +
            $"{line.RateBasisPoints / 100M:0.##} %";
    private async void Save(object? sender, RoutedEventArgs e)
    {
        var current = service;
        var data = catalog;
        if (current is null || data is null)
            return;
        await SaveAndCloseAsync<Guid?>(Editor, Status, async () =>
        {
            // Saving without a line raises a validation exception.
            var value = line ?? throw new Domain.DomainValidationException(
                "Bitte Bezeichnung, Preis und Kontierung erfassen.");
            var id = original?.Id ?? Guid.NewGuid();
            var article = new Article(id, Number.Text?.Trim() ?? "", value.Description,
                value.Unit, value.Price, value.RateBasisPoints, value.Category, value.TaxNote,
                value.AccountId, value.TaxAccountId,
                (Supplier.SelectedItem as FormChoice<Guid?>)?.Value,
                string.IsNullOrWhiteSpace(PurchasePrice.Text)
                    ? null : BusinessLineWindow.ParseDecimal(PurchasePrice.Text, "Einkaufspreis"),
                original?.Active ?? true, Code.Text?.Trim() ?? "",
                SupplierNumber.Text?.Trim() ?? "");
            await Task.Run(() => current.SaveAsync(data, id, "article", article));
            return id;
        });
    }
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
