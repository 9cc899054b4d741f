/*
 * Dialog that creates or edits one invoice line. The constructor builds the tax-category choices
 * for the invoice direction and, for an existing line, pre-fills the fields in German number
 * format. Accept validates the inputs and gives the base class's SaveAndCloseAsync a factory for
 * the new InvoiceLine.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Domain;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Invoices;

namespace RenmeVik.AvaloniaPrototype;

public partial class InvoiceLineWindow : LedgerOperationWindow
{
    public InvoiceLineWindow() : this(InvoiceKind.Outgoing, null) { }

    internal InvoiceLineWindow(InvoiceKind kind, InvoiceLine? line)
    {
        InitializeComponent();
        // Only the first choice depends on kind: output VAT for outgoing invoices, otherwise input
        // VAT.
        var categories = new[]
        {
            kind == InvoiceKind.Outgoing
                ? new FormChoice<TaxCategory>(TaxCategory.OutputVat, "Umsatzsteuer")
                : new FormChoice<TaxCategory>(TaxCategory.InputVat, "Vorsteuer"),
            new FormChoice<TaxCategory>(TaxCategory.Exempt, "Steuerfrei"),
            new FormChoice<TaxCategory>(TaxCategory.OutsideScope, "Nicht steuerbar")
        };
        Category.ItemsSource = categories;
        if (line is null) return;
        // Single throws if the line's category is not among these choices, for example an
        // input-VAT line opened with Outgoing kind.
        Category.SelectedItem = categories.Single(choice => choice.Value == line.Category);
        DescriptionInput.Text = line.Description;
        Net.Text = line.Net.ToString("F2", Program.German);
        Tax.Text = line.Tax.ToString("F2", Program.German);
        // The rate is stored in basis points, so 1900 shows as 19 and 750 as 7,5.
        Rate.Text = (line.RateBasisPoints / 100m).ToString("0.##", Program.German);
        Source.Text = line.TaxNote;
    }

    private async void Accept(object? sender, RoutedEventArgs e)
    {
        await SaveAndCloseAsync(Editor, Status, () =>
        {
            var category = (Category.SelectedItem as FormChoice<TaxCategory>
                ?? throw new DomainValidationException("Bitte die Steuerart laut Original wählen.")).Value;
            var rate = RequiredAmount(Rate.Text);
            if (rate < 0m || rate > 100m) throw new DomainValidationException("Der Steuersatz muss zwischen 0 und 100 Prozent liegen.");
            // The cast truncates, so a rate of 7.555 percent is stored as 755 basis points.
            return Task.FromResult(new InvoiceLine(
                DescriptionInput.Text ?? "", RequiredAmount(Net.Text), RequiredAmount(Tax.Text), category,
                (int)(rate * 100m), Source.Text ?? ""));
        });
    }

    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
