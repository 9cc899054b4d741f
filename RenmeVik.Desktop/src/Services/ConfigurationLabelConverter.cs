/*
 * Provides two WPF binding converters that turn configuration values into German display text.
 * ConfigurationLabelConverter maps tax and account enum members to fixed labels and integer basis
 * points to a percentage, and passes any other value through unchanged.
 * ConfigurationAccountConverter takes an account id and the loaded account choices and returns the
 * matching label. Neither converter converts back.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using RenmeVik.Domain.Accounts;
using TaxConfig = RenmeVik.Domain.Configuration;

namespace RenmeVik.Desktop.Services;

public sealed class ConfigurationLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => value switch
        {
            TaxConfig.TaxationMethod.Agreed => "Soll",
            TaxConfig.TaxationMethod.Received => "Ist",
            TaxConfig.TaxCategory.OutputVat => "Umsatzsteuer",
            TaxConfig.TaxCategory.InputVat => "Vorsteuer",
            TaxConfig.TaxCategory.Exempt => "Steuerfrei",
            TaxConfig.TaxCategory.OutsideScope => "Nicht steuerbar",
            AccountType.Asset => "Aktiv",
            AccountType.Liability => "Passiv",
            AccountType.Equity => "Eigenkapital",
            AccountType.Revenue => "Ertrag",
            AccountType.Expense => "Aufwand",
            int basisPoints => (basisPoints / 100m).ToString("N2", culture) + " %",
            _ => value
        };

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => DependencyProperty.UnsetValue;
}

public sealed class ConfigurationAccountConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Expects exactly two bound values, a Guid and the account list. If either is missing or
        // has another type, the placeholder text is shown.
        if (values.Length != 2 || values[0] is not Guid id ||
            values[1] is not IEnumerable<ViewModels.AccountChoice> accounts)
            return "Kein Steuerkonto";
        return accounts.FirstOrDefault(x => x.Account.Id == id)?.Label
            ?? "Konto nicht im geladenen Mandantenstand";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
