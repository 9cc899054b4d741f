/*
 * WPF user control code-behind whose constructor loads its XAML layout via InitializeComponent.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class ConfigurationView : UserControl
{
    public ConfigurationView()
    {
        InitializeComponent();
    }
}
