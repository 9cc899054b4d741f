using System.Windows.Input;

namespace RenmeVik.Desktop.ViewModels;

/// <summary>
/// Command for buttons. While its action runs it reports itself disabled, so a second click cannot
/// start it twice. Refresh re-asks the predicate.
/// </summary>
public sealed class UiCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool running;
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !running && (canExecute?.Invoke() ?? true);
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        running = true; Refresh();
        try { await execute(); }
        finally { running = false; Refresh(); }
    }
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
