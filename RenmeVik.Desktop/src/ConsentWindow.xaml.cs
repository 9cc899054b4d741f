/*
 * Code-behind for a WPF window whose content and layout come from its XAML.
 */
using System.Windows;

namespace RenmeVik.Desktop;

public partial class ConsentWindow : Window
{
    public ConsentWindow()
    {
        InitializeComponent();
    }
}
