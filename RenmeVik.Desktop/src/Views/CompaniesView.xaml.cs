/*
 * User control code-behind; the view's layout is defined in its paired XAML.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class CompaniesView : UserControl
{
    public CompaniesView()
    {
        InitializeComponent();
    }
}
