using System.Runtime.CompilerServices;

namespace PelvaVan.ViewModels;

/// <summary>
/// Minimal INotifyPropertyChanged base for the view models.
/// </summary>
public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// With no name given, the calling member's name is used, so a property setter needs no string.
    /// </summary>
    protected void Raise([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    /// <summary>Notifies that every property has changed. Use after a bulk reset so the
    /// grid repaints every cell at once rather than one property at a time.</summary>
    protected void RaiseAll()
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
    /// <summary>
    /// Returns whether the value changed. An equal value is neither stored nor notified.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
