using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DriveSpacer.Models;

/// <summary>A row whose properties change after it is bound, eg the Startup toggle.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter can call OnChanged() with
    /// no argument.
    /// </summary>
    protected void OnChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
