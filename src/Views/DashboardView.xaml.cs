using System;
using System.Linq;
using System.Windows;
using CalreZo.Services;
using CalreZo.ViewModels;
using CalreZo.Windows;

namespace CalreZo.Views
{
    /// <summary>
    /// Vue du tableau de bord — statistiques, action rapide, sauvegardes récentes.
    /// </summary>
    public partial class DashboardView : System.Windows.Controls.UserControl
    {
        /// <summary>Période des statistiques du tableau de bord.</summary>
        private static readonly TimeSpan StatisticsPeriod = TimeSpan.FromDays(30);

        /// <summary>Nombre maximum de sauvegardes récentes affichées.</summary>
        private const int RecentCount = 8;

        /// <summary>Rafraîchit périodiquement les durées relatives.</summary>
        private readonly System.Windows.Threading.DispatcherTimer _clock = new()
        { Interval = TimeSpan.FromMinutes(1) };

        /// <summary>
        /// Initialise la vue.
        /// </summary>
        public DashboardView()
        {
            InitializeComponent();
            this.DataContextChanged += OnDataContextChanged;
            // Every minute the recent entries recompute their relative times.
            _clock.Tick += (_, _) =>
            {
                if (this.DataContext is DashboardViewModel vm)
                    foreach (var r in vm.RecentBackups) r.RefreshTime();
            };
            // The timer runs only while the view is visible.
            this.IsVisibleChanged += (_, _) => { if (this.IsVisible) _clock.Start(); else _clock.Stop(); };
        }

        /// <summary>
        /// Rafraîchit les données lorsque le contexte change.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Context changes that happen before the view is loaded do not trigger a refresh.
            if (this.IsLoaded && this.DataContext != null)
                RefreshData();
        }

        /// <summary>
        /// Rafraîchit les statistiques et les sauvegardes récentes depuis le journal.
        /// </summary>
        public void RefreshData()
        {
            if (this.DataContext is not DashboardViewModel vm)
                return;

            try
            {
                var app = System.Windows.Application.Current as App;
                var taskManager = app?.GetTaskManager();
                var historyService = app?.GetHistoryService();
                // Without the task manager or the history, the view is left as it is.
                if (taskManager == null || historyService == null)
                    return;

                var since = DateTime.Now - StatisticsPeriod;
                // Statistics cover the last 30 days and leave out restore and verification
                // entries.
                var periodHistory = historyService.History
                    .Where(h => h.TaskId != "RESTORE"
                             && h.TaskId != "VERIFY"
                             && h.StartTime >= since)
                    .ToList();

                int successCount = periodHistory.Count(h => h.Status == Models.BackupStatus.Success);
                // Cancelled runs count as warnings; failures and any other status count in neither
                // figure.
                int warningCount = periodHistory.Count(h =>
                    h.Status == Models.BackupStatus.Cancelled || h.Status == Models.BackupStatus.Warning);

                vm.UpdateStatistics(
                    taskManager.Tasks.Count(t => t.IsActive),
                    successCount,
                    warningCount);

                // The recent list is not filtered: it takes the 8 newest entries of any kind and
                // any age.
                vm.UpdateRecentBackups(historyService.History
                    .OrderByDescending(h => h.StartTime)
                    .Take(RecentCount));
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown.
                Logger.Warning($"[DashboardView] Tableau de bord non rafraîchi : {ex.Message}");
            }
        }

        /// <summary>
        /// Gestionnaire de clic sur le bouton Nouvelle tâche.
        /// </summary>
        private void NewTask_Click(object sender, RoutedEventArgs e)
        {
            TaskTemplateWindow.ShowNewTaskFlow(System.Windows.Application.Current.MainWindow);
        }

        /// <summary>
        /// Affiche l'historique en naviguant via le MainWindow.
        /// </summary>
        private void ShowHistory_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.ShowHistory();
            }
        }
    }
}
