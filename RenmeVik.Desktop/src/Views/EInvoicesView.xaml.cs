/*
 * WPF user control code-behind whose layout is defined in its paired XAML.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class EInvoicesView : UserControl
{
    public EInvoicesView()
    {
        InitializeComponent();
    }
}
