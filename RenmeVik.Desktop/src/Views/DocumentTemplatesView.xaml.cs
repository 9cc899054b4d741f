/*
 * User control code-behind whose layout and controls come from its paired XAML.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class DocumentTemplatesView : UserControl
{
    public DocumentTemplatesView()
    {
        InitializeComponent();
    }
}
