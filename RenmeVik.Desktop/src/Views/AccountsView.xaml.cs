/*
 * WPF user control code-behind; InitializeComponent loads the layout from its XAML.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class AccountsView : UserControl
{
    public AccountsView()
    {
        InitializeComponent();
    }
}
