/*
 * Code-behind that loads the XAML layout for the key catalog view.
 */
using System.Windows.Controls;
namespace RenmeVik.Desktop.Views;
public partial class KeyCatalogView:UserControl
{
 public KeyCatalogView()=>InitializeComponent();
}
