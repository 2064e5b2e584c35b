/*
 * Base for bindable objects: Changed, called from a property setter, raises PropertyChanged with
 * that property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FabricMultiChat.Launcher;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
