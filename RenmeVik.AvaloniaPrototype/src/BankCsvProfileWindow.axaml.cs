/*
 * Lets the user create or edit a CSV import profile. The constructor that takes a service and
 * catalog fills the text boxes and combo boxes from an existing profile, or leaves them blank for
 * a new one. Save reads the trimmed fields and selected choices into a CsvProfile under the
 * window's fixed id, then stores it through SaveAndCloseAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Business;
using RenmeVik.Domain.Business;

namespace RenmeVik.AvaloniaPrototype;

public partial class BankCsvProfileWindow : LedgerOperationWindow
{
    /// <summary>
    /// These stay null when the parameterless constructor is used, and Save then returns without
    /// doing anything.
    /// </summary>
    private BusinessService? service;
    private BusinessCatalog? catalog;
    private readonly Guid id;

    public BankCsvProfileWindow()
    {
        InitializeComponent();
    }

    internal BankCsvProfileWindow(
        BusinessService service,
        BusinessCatalog catalog,
        CsvProfile? profile) : this()
    {
        this.service = service;
        this.catalog = catalog;
        // Editing keeps the existing profile's id, so saving replaces that profile. A new profile
        // gets a fresh Guid once, so repeated saves in one window reuse it.
        id = profile?.Id ?? Guid.NewGuid();
        Title = profile is null
            ? "CSV-Importprofil anlegen"
            : "CSV-Importprofil bearbeiten";

        ProfileName.Text = profile?.Name;
        AccountReference.Text = profile?.Account;
        DateColumn.Text = profile?.DateColumn;
        ValueDateColumn.Text = profile?.ValueDateColumn;
        AmountColumn.Text = profile?.AmountColumn;
        DebitColumn.Text = profile?.DebitColumn;
        CreditColumn.Text = profile?.CreditColumn;
        CounterpartyColumn.Text = profile?.NameColumn;
        CounterAccountColumn.Text = profile?.CounterAccountColumn;
        PurposeColumn.Text = profile?.PurposeColumn;
        ReferenceColumn.Text = profile?.ReferenceColumn;
        CurrencyColumn.Text = profile?.CurrencyColumn;
        SetChoices(Encoding, profile?.Encoding,
            new("utf-8", "UTF-8"),
            new("windows-1252", "Windows-1252"));
        SetChoices(Delimiter, profile?.Delimiter,
            new(";", "Semikolon"),
            new(",", "Komma"),
            new("\t", "Tabulator"));
        SetChoices(DateFormat, profile?.DateFormat,
            new[] { "dd.MM.yyyy", "dd.MM.yy", "yyyy-MM-dd", "MM/dd/yyyy", "dd/MM/yyyy" }
                .Select(value => new FormChoice<string>(value, value))
                .ToArray());
        SetChoices(DecimalSeparator, profile?.DecimalSeparator,
            new(",", "Komma"),
            new(".", "Punkt"));
    }

    private static void SetChoices(
        ComboBox box,
        string? selected,
        params FormChoice<string>[] choices)
    {
        box.ItemsSource = choices;
        // If the stored value is null or not among the choices, the first choice is selected. For
        // example, a delimiter of "|" shows Semikolon. Callers must therefore pass at least one
        // choice.
        box.SelectedItem =
            Array.Find(choices, choice => choice.Value == selected) ?? choices[0];
    }

    private async void Save(object? sender, RoutedEventArgs e)
    {
        if (service is null || catalog is null) return;
        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            // All values are read from the controls here, before the background save starts.
            var profile = new CsvProfile(
                id,
                Field(ProfileName),
                Value(Delimiter),
                Value(DateFormat),
                Value(DecimalSeparator),
                Field(AccountReference),
                Field(DateColumn),
                Field(ValueDateColumn),
                Field(AmountColumn),
                Field(DebitColumn),
                Field(CreditColumn),
                Field(CounterpartyColumn),
                Field(CounterAccountColumn),
                Field(PurposeColumn),
                Field(ReferenceColumn),
                Field(CurrencyColumn),
                Value(Encoding));
            // The service call runs on the thread pool with the already built profile, so it
            // touches no controls.
            await Task.Run(() => service.SaveAsync(
                catalog, profile.Id, "csv-profile", profile));
            return (Guid?)profile.Id;
        });
    }

    /// <summary>
    /// Missing text becomes "" and surrounding spaces are removed, so an unused column is saved as
    /// "".
    /// </summary>
    private static string Field(TextBox box) => box.Text?.Trim() ?? "";

    /// <summary>
    /// Without a selected FormChoice the value is "".
    /// </summary>
    private static string Value(ComboBox box) =>
        (box.SelectedItem as FormChoice<string>)?.Value ?? "";

    private void Dismiss(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
