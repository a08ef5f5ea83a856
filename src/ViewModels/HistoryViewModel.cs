/*
 * This view model has no state yet. It only implements INotifyPropertyChanged, and
 * OnPropertyChanged defaults the property name to the calling member's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalreZo.ViewModels;

public class HistoryViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
