/*
 * WPF user control code-behind; InitializeComponent builds the view from its XAML markup.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class BookingView : UserControl
{
    public BookingView()
    {
        InitializeComponent();
    }

}
