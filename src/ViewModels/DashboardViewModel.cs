/*
 * Holds the dashboard's three counters and its list of recent operations, and raises
 * PropertyChanged on every set so bound views refresh. UpdateStatistics assigns all three counters
 * in one call. UpdateRecentBackups rebuilds the list from history entries, wrapping each one in a
 * RecentBackupItem, and every change to the list also re-announces HasRecentBackups.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CalreZo.Services;

namespace CalreZo.ViewModels;

public class DashboardViewModel : INotifyPropertyChanged
{
    private int _activeTasks;
    private int _successfulBackups;
    private int _warnings;

    /// <summary>Tâches planifiées actives.</summary>
    public int ActiveTasks { get => _activeTasks; set { _activeTasks = value; OnPropertyChanged(); } }

    /// <summary>Sauvegardes réussies affichées sur le tableau de bord.</summary>
    public int SuccessfulBackups { get => _successfulBackups; set { _successfulBackups = value; OnPropertyChanged(); } }

    /// <summary>Sauvegardes terminées avec avertissement affichées sur le tableau de bord.</summary>
    public int Warnings { get => _warnings; set { _warnings = value; OnPropertyChanged(); } }

    /// <summary>Opérations récentes affichées sur le tableau de bord.</summary>
    public ObservableCollection<RecentBackupItem> RecentBackups { get; } = new();

    /// <summary>
    /// This value is computed rather than stored, so bindings see it change only because the
    /// constructor's CollectionChanged handler raises a notification for it.
    /// </summary>
    public bool HasRecentBackups => RecentBackups.Count > 0;

    public DashboardViewModel()
    {
        ActiveTasks = 0;
        SuccessfulBackups = 0;
        Warnings = 0;
        // Clear and each Add fire this handler. Without it, views bound to HasRecentBackups would
        // not notice the list becoming empty or non-empty.
        RecentBackups.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasRecentBackups));
    }

    public void UpdateRecentBackups(IEnumerable<BackupHistoryItem> entries)
    {
        // The list is replaced, not merged: afterwards it holds exactly the given entries in
        // enumeration order, and an empty sequence leaves it empty.
        RecentBackups.Clear();
        foreach (var entry in entries)
            RecentBackups.Add(new RecentBackupItem(entry));
    }

    public void UpdateStatistics(int activeTasks, int successfulBackups, int warnings)
    {
        ActiveTasks = activeTasks;
        SuccessfulBackups = successfulBackups;
        Warnings = warnings;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
