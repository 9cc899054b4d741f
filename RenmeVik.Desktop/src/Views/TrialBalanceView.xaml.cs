/*
 * Code-behind for a WPF user control; its constructor loads the XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class TrialBalanceView : UserControl
{
    public TrialBalanceView()
    {
        InitializeComponent();
    }
}
