/*
 * Dialog whose Close result is true from the confirm handler and false from cancel; the internal
 * constructor sets title, message and confirm-button text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RenmeVik.AvaloniaPrototype;

public partial class ConfirmActionWindow : Window
{
    public ConfirmActionWindow()
    {
        InitializeComponent();
    }

    internal ConfirmActionWindow(string title, string message, string action) : this()
    {
        Title = title;
        Message.Text = message;
        ConfirmButton.Content = action;
        // Initial focus goes to cancel once the window has opened, not to the confirm action.
        Opened += delegate
        {
            CancelButton.Focus();
        };
    }

    void Confirm(object? sender, RoutedEventArgs e)
    {
        Close(true);
    }

    void Cancel(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
