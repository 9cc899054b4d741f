/*
 * Main window that lets its MainWindowViewModel data context veto closing, unless
 * AllowSessionClose has been set beforehand.
 */
using System.ComponentModel;
using System.Windows;
using RenmeVik.Desktop.ViewModels;

namespace RenmeVik.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// When true, OnClosing skips TryClose, so the window closes without consulting the view model.
    /// </summary>
    internal bool AllowSessionClose { get; set; }

    protected override void OnClosing(CancelEventArgs e)
    {
        // TryClose runs only if the flag is false and the data context is that view model; any
        // other data context lets the close proceed.
        if (!AllowSessionClose && DataContext is MainWindowViewModel workspace && !workspace.TryClose())
        {
            e.Cancel = true;
        }

        base.OnClosing(e);
    }
}
