/*
 * Base for bindable objects: setters raise PropertyChanged only when the stored value changes, and
 * the caller's property name is supplied automatically.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AdProvisioningTool.Core.Mvvm;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value,
        [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false and raise no event.
        if (Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
