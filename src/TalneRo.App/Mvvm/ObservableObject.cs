using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalneRo.App.Mvvm;

/// <summary>
/// Base of the view models: raises PropertyChanged when a property set through SetProperty
/// takes a different value.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
