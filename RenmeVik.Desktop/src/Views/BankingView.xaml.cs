/*
 * User control code-behind; all content and behaviour come from the paired XAML.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class BankingView : UserControl
{
    public BankingView()
    {
        InitializeComponent();
    }
}
