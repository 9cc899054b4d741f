/*
 * WPF user control code-behind; its content is loaded from XAML by InitializeComponent.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class DatevView : UserControl
{
    public DatevView()
    {
        InitializeComponent();
    }
}
