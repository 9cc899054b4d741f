/*
 * Shows a journal-document marker only when the bound invoice id has a count above zero in the
 * bound dictionary. Any other input shape, a missing id or a zero count collapses it. For example,
 * values (id, {id: 2}) give Visible, and (id, {}) give Collapsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenmeVik.Desktop.Services;

public sealed class JournalDocumentVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => values.Length == 2 && values[0] is Guid invoiceId
           && values[1] is IReadOnlyDictionary<Guid, int> counts
           && counts.TryGetValue(invoiceId, out var count) && count > 0
            ? Visibility.Visible : Visibility.Collapsed;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
