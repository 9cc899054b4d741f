/*
 * User control code-behind; its constructor builds the view from XAML via InitializeComponent.
 */
using System.Windows.Controls;

namespace RenmeVik.Desktop.Views;

public partial class ElsterView : UserControl
{
    public ElsterView()
    {
        InitializeComponent();
    }
}
