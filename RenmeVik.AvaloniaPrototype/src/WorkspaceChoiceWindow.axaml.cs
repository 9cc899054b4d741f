/*
 * Shows a list of Guid-valued choices and closes with the chosen value, or with no result when
 * dismissed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace RenmeVik.AvaloniaPrototype;

public partial class WorkspaceChoiceWindow : Window
{
    public WorkspaceChoiceWindow()
    {
        InitializeComponent();
    }

    internal WorkspaceChoiceWindow(
        string title,
        string prompt,
        string action,
        IReadOnlyList<FormChoice<Guid>> choices)
        : this()
    {
        Title = title;
        Prompt.Content = prompt;
        ContinueButton.Content = action;
        Choices.ItemsSource = choices;
        // The first choice is preselected; an empty list leaves no selection and Continue
        // disabled.
        Choices.SelectedIndex = choices.Count > 0 ? 0 : -1;
        ContinueButton.IsEnabled = choices.Count > 0;
    }

    /// <summary>
    /// The result is null when no item is selected.
    /// </summary>
    private void Accept(object sender, RoutedEventArgs args) =>
        Close((Choices.SelectedItem as FormChoice<Guid>)?.Value);

    private void Dismiss(object sender, RoutedEventArgs args) => Close();
}
