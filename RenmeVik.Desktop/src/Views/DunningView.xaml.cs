/*
 * User control code-behind; InitializeComponent loads this view's content from its XAML.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class DunningView : UserControl
{
    public DunningView()
    {
        InitializeComponent();
    }
}
