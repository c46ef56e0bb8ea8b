/*
 * Base class for bindable objects: OnPropertyChanged raises PropertyChanged and, by default, names
 * the calling member through CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Core.Mvvm;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
