/*
 * WPF user control code-behind; the constructor loads the XAML-defined layout via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class DocumentsView : UserControl
{
    public DocumentsView()
    {
        InitializeComponent();
    }
}
