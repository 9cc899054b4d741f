/*
 * WPF user control code-behind; InitializeComponent loads all of its content from XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class BusinessView : UserControl
{
    public BusinessView()
    {
        InitializeComponent();
    }

}
