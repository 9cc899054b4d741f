using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenmeVik.Desktop.ViewModels;

/// <summary>
/// Base of every view model. Set stores and announces only a real change; Changed may be
/// overridden to refresh commands or dependent values.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }

    /// <summary>
    /// An empty name tells bindings that every property may have changed.
    /// </summary>
    protected virtual void Changed(string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
