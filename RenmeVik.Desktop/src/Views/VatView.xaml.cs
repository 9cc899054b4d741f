/*
 * Code-behind for a WPF user control whose constructor only loads its XAML markup via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class VatView : UserControl
{
    public VatView()
    {
        InitializeComponent();
    }
}
