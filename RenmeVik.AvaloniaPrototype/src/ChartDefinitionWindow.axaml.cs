/*
 * A dialog gathers four trimmed text fields for a chart of accounts and closes with them as its
 * result. The edition defaults to the current year, and the name may be prefilled. A record pairs
 * each account type with a German label.
 */
using System.Linq;

namespace RenmeVik.AvaloniaPrototype;

internal sealed record AccountTypeChoice(RenmeVik.Domain.Accounts.AccountType Value, string Label)
{
    internal static string LabelFor(RenmeVik.Domain.Accounts.AccountType value) => value switch
    {
        RenmeVik.Domain.Accounts.AccountType.Asset => "Aktiva",
        RenmeVik.Domain.Accounts.AccountType.Liability => "Passiva",
        RenmeVik.Domain.Accounts.AccountType.Equity => "Eigenkapital",
        RenmeVik.Domain.Accounts.AccountType.Revenue => "Ertrag",
        RenmeVik.Domain.Accounts.AccountType.Expense => "Aufwand",
        _ => throw new System.ArgumentOutOfRangeException(nameof(value))
    };

    /// <summary>
    /// Built once from every enum value; a value without a LabelFor case makes this initializer
    /// throw.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<AccountTypeChoice> All { get; } = [.. System.Enum.GetValues<
        RenmeVik.Domain.Accounts.AccountType>().Select(value => new AccountTypeChoice(value, LabelFor(value)))];
}

public partial class ChartDefinitionWindow : Avalonia.Controls.Window
{
    public ChartDefinitionWindow()
    {
        InitializeComponent();
        // Invariant culture keeps the year as plain digits in any locale.
        Edition.Text = System.DateTime.Today.Year.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        Opened += (_, _) => ChartName.Focus();
    }

    /// <summary>
    /// Runs the parameterless constructor first, so the controls exist before the name is set.
    /// </summary>
    internal ChartDefinitionWindow(string companyName) : this() => ChartName.Text = companyName;

    private void Accept(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var fields = new ChartDefinitionFields(
            ChartName.Text?.Trim() ?? string.Empty,
            Edition.Text?.Trim() ?? string.Empty,
            Source.Text?.Trim() ?? string.Empty,
            Usage.Text?.Trim() ?? string.Empty);

        // Trimming first makes whitespace-only input count as empty, so "  " fails here.
        if (new[] { fields.Name, fields.Edition, fields.Source, fields.UsageNote }.Any(
            value => value.Length == 0 || value.Any(char.IsControl)))
        {
            Validation.Text = "Bitte alle vier Angaben als Text ohne Steuerzeichen ausfüllen.";
            Validation.IsVisible = true;
            return;
        }

        // The fields become the dialog result; Cancel closes without one.
        Close(fields);
    }

    private void Cancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
