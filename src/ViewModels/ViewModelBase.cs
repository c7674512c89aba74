/*
 * Supplies the change notification that bound views listen to. RaisePropertyChanged uses the
 * caller's member name when none is passed and does nothing without subscribers.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GarteRo.ViewModels
{
    // Basic base class that implements INotifyPropertyChanged without external dependencies.
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
