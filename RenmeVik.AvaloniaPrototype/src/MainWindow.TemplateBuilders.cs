/*
 * Builds Avalonia template content in code: an account label that joins number and name, and a
 * five-column journal row. Each call creates new controls whose text binds by property name to the
 * item the template is applied to.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Media;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain.Accounts;
using System;

namespace RenmeVik.AvaloniaPrototype;

public partial class MainWindow : Window
{
    private static class TemplateBuilders
    {
        public static object BuildAccountLabel(IServiceProvider services)
        {
            // Ellipsis trimming keeps long account names on one line in narrow lists.
            var textBlock = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            var numberRun = new Run();
            numberRun.Bind(Run.TextProperty, new Binding(nameof(Account.Number)));
            textBlock.Inlines!.Add(numberRun);

            // A fixed separator, so number 1200 and name Bank show as "1200 · Bank".
            textBlock.Inlines.Add(new Run { Text = " · " });

            var nameRun = new Run();
            nameRun.Bind(Run.TextProperty, new Binding(nameof(Account.Name)));
            textBlock.Inlines.Add(nameRun);

            return textBlock;
        }

        public static object BuildJournalRow(IServiceProvider services)
        {
            // Widths 100, 145, 110 and 95 are fixed, and the star column gives the description all
            // remaining width. Child column indexes 0 to 4 follow this order.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("100,145,*,110,95"),
                ColumnSpacing = 8.0
            };

            // With no column set, this text stays in column 0.
            var dateText = new TextBlock();
            // The format gives two-digit day and month and a four-digit year, separated by dots.
            dateText.Bind(TextBlock.TextProperty, new Binding(nameof(JournalInfo.BookingDate)) { StringFormat = "{0:dd.MM.yyyy}" });
            grid.Children.Add(dateText);

            var documentText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(documentText, 1);
            documentText.Bind(TextBlock.TextProperty, new Binding(nameof(JournalInfo.DocumentNumber)));
            grid.Children.Add(documentText);

            var descriptionText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(descriptionText, 2);
            descriptionText.Bind(TextBlock.TextProperty, new Binding(nameof(JournalInfo.Description)));
            grid.Children.Add(descriptionText);

            var amountText = new TextBlock
            {
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(amountText, 3);
            // N2 adds group separators and two decimals; under an en-US culture, 1234.5 shows as
            // "1,234.50".
            amountText.Bind(TextBlock.TextProperty, new Binding(nameof(JournalInfo.Total)) { StringFormat = "{0:N2}" });
            grid.Children.Add(amountText);

            var statusText = new TextBlock();
            Grid.SetColumn(statusText, 4);
            statusText.Bind(TextBlock.TextProperty, new Binding(nameof(JournalInfo.Status)));
            grid.Children.Add(statusText);

            return grid;
        }
    }
}
