using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Linq;
using RenmeVik.Domain.Business;
using RenmeVik.Infrastructure.Business;

namespace RenmeVik.AvaloniaPrototype
{
    public partial class BusinessFollowUpWindow : Window
    {
        public BusinessFollowUpWindow()
        {
            InitializeComponent(true);
        }

        internal BusinessFollowUpWindow(SalesDocument original) : this()
        {
            Source.Text = original.KindLabel + " " + original.Number;
            FormChoice<SalesKind>[] choices = Enum.GetValues<SalesKind>().Where(kind => kind != SalesKind.Incoming).Select(kind => new FormChoice<SalesKind>(kind, BusinessPdf.Kind(kind))).ToArray();
            // An order proposes a delivery note, a delivery note proposes an invoice, and every
            // other kind (an offer) proposes an order.
            SalesKind proposed = original.Kind == SalesKind.Order ? SalesKind.Delivery : original.Kind == SalesKind.Delivery ? SalesKind.Invoice : SalesKind.Order;
            Kind.ItemsSource = choices;
            // Single throws if the proposal is missing from the choices. The proposal is never
            // Incoming, the only kind excluded.
            Kind.SelectedItem = choices.Single(choice => choice.Value == proposed);
        }

        void Accept(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the window stays open.
            if (Kind.SelectedItem is FormChoice<SalesKind> choice) Close(choice.Value);
        }

        /// <summary>
        /// Closing without a value returns no kind to the caller.
        /// </summary>
        void Dismiss(object sender, RoutedEventArgs e) => Close();
    }
}
