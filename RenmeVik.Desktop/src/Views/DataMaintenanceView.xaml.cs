/*
 * User control code-behind; InitializeComponent builds this view from its XAML markup.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class DataMaintenanceView : UserControl
{
    public DataMaintenanceView()
    {
        InitializeComponent();
    }
}
