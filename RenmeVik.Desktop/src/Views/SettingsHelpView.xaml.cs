using System.Windows;
using System.Windows.Controls;
using RenmeVik.Desktop.ViewModels;
namespace RenmeVik.Desktop.Views;
public partial class SettingsHelpView:UserControl
{
 /// <summary>
 /// Loads the XAML content. The password box cannot be bound, so its two handlers hand the
 /// password to the view model.
 /// </summary>
 public SettingsHelpView()
 {
  InitializeComponent();
 }
 private void UpdatePasswordChanged(object sender,RoutedEventArgs e)
 {
  if(DataContext is SettingsHelpViewModel settings)settings.SetPasswordInputAvailable(UpdatePassword.Password.Length>0);
 }
 /// <summary>
 /// The password is cleared after every attempt, so it does not stay in the box.
 /// </summary>
 private async void SaveUpdateAccess(object sender,RoutedEventArgs e)
 {
  if(DataContext is not SettingsHelpViewModel settings)return;
  await settings.SaveUpdateAccessAsync(UpdatePassword.Password);
  UpdatePassword.Clear();
 }
}
