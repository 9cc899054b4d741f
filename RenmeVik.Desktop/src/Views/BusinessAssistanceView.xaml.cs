/*
 * User control code-behind that only loads its XAML layout through InitializeComponent.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class BusinessAssistanceView : UserControl
{
    public BusinessAssistanceView()
    {
        InitializeComponent();
    }
}
