/*
 * User control code-behind whose constructor loads the XAML-defined view via InitializeComponent.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class BusinessTermsView : UserControl
{
    public BusinessTermsView()
    {
        InitializeComponent();
    }
}
