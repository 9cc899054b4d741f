/*
 * Code-behind that loads the XAML layout for the financial statements view.
 */
using System.Windows.Controls;
namespace RenmeVik.Desktop.Views;
public partial class FinancialStatementsView:UserControl
{
 public FinancialStatementsView()
 {
  InitializeComponent();
 }
}
