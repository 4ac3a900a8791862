using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Eldatix.Mitedor.BrameNia.ClientBackend;

/// <summary>
/// Base of the classes whose properties a view shows: raises <see cref="PropertyChanged"/> when a property changes and
/// posts work to the synchronization context it was made on.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    protected ViewModelBase(SynchronizationContext? synchronizationContext)
    {
        SynchronizationContext = synchronizationContext ?? SynchronizationContext.Current ?? new SynchronizationContext();
    }

    protected SynchronizationContext SynchronizationContext { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
