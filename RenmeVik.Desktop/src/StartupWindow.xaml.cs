/*
 * Startup window that cancels every close attempt while its StartupViewModel data context reports
 * IsBusy.
 */
using System.ComponentModel;
using System.Windows;
using RenmeVik.Desktop.ViewModels;

namespace RenmeVik.Desktop;

public partial class StartupWindow : Window
{
    public StartupWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A null or different data context, or IsBusy false, lets the close proceed.
        if (DataContext is StartupViewModel { IsBusy: true })
        {
            e.Cancel = true;
        }

        base.OnClosing(e);
    }
}
