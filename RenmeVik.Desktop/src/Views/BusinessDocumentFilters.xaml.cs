/*
 * WPF user control code-behind; its filter layout is defined in the paired XAML.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class BusinessDocumentFilters : UserControl
{
    public BusinessDocumentFilters()
    {
        InitializeComponent();
    }
}
