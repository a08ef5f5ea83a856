using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;
using CalreZo.ViewModels;
using CalreZo.Views;

namespace CalreZo;

public partial class MainWindow
{
    // Vues Singleton - créées une seule fois pour éviter de perdre l'état (filtres, etc.)
    private DashboardView? _dashboardView;
    private TasksView? _tasksView;
    private ScheduleView? _scheduleView;
    private HistoryView? _historyView;
    private SettingsView? _settingsView;
    private RestoreView? _restoreView;
    private AppSettings? _settings;

    /// <summary>
    /// Any failure here is logged and shown to the user, then rethrown, so a half-built window is
    /// never returned.
    /// </summary>
    public MainWindow()
    {
        try
        {
            Logger.Log("[MainWindow] Début du constructeur");
            InitializeComponent();
            
            // Initialiser l'EasterEgg Manager avec cette fenêtre
            EasterEggManager.Initialize(this);
            EasterEggManager.CheckSpecialDates(this);
            
            Logger.Log("[MainWindow] InitializeComponent terminé");
            
            // PRE-CREATE all views to maintain Singleton state throughout application lifetime
            Logger.Log("[MainWindow] Création des vues...");
            // Every view is built before the first navigation, because the frame shows these
            // fields directly and would otherwise show nothing.
            _dashboardView = new DashboardView();
            _tasksView = new TasksView();
            _scheduleView = new ScheduleView();
            _historyView = new HistoryView();
            _settingsView = new SettingsView();
            _restoreView = new RestoreView();
            Logger.Log("[MainWindow] Vues créées");
            
            // Initialize with Dashboard view
            NavigateToDashboard();
            Logger.Log("[MainWindow] Navigation initiale terminée");
            
            // Settings load after the first navigation. Until then _settings is null, which the
            // tray checks treat as MinimizeToTray off.
            LoadSettings();
        }
        catch (Exception ex)
        {
            Logger.Log($"[MainWindow] Erreur dans le constructeur: {ex}");
            MessageBox.Show(Loc.F("MainWindow_InitError", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            throw;
        }
    }

    /// <summary>
    /// Call this only after construction. The constructor either assigns every view field or
    /// throws, so the null-forgiving accesses hold.
    /// </summary>
    public void SetViewModels(
        DashboardViewModel dashboardViewModel,
        TasksViewModel tasksViewModel,
        ScheduleViewModel scheduleViewModel,
        HistoryViewModel historyViewModel,
        SettingsViewModel settingsViewModel,
        RestoreViewModel restoreViewModel)
    {
        Logger.Log("[MainWindow] Configuration des ViewModels...");
        
        // Set DataContext for pre-created views (Singleton pattern - created once, reused throughout app lifetime)
        // CRITICAL: This must be done AFTER views are created to ensure proper data binding
        _dashboardView!.DataContext = dashboardViewModel;
        _tasksView!.DataContext = tasksViewModel;
        _scheduleView!.DataContext = scheduleViewModel;
        _historyView!.DataContext = historyViewModel;
        _settingsView!.DataContext = settingsViewModel;
        _restoreView!.DataContext = restoreViewModel;
        
        Logger.Log("[MainWindow] ViewModels configurés");
    }

    private void NavigationButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb)
        {
            // Dispatch is by control name. A button whose name matches no case does nothing and is
            // not tracked.
            switch (rb.Name)
            {
                case "NavDashboard":
                    NavigateToDashboard();
                    EasterEggManager.TrackNavigation("NavDashboard");
                    break;
                case "NavTasks":
                    NavigateToTasks();
                    EasterEggManager.TrackNavigation("NavTasks");
                    break;
                case "NavSchedule":
                    NavigateToSchedule();
                    EasterEggManager.TrackNavigation("NavSchedule");
                    break;
                case "NavHistory":
                    NavigateToHistory();
                    EasterEggManager.TrackNavigation("NavHistory");
                    break;
                case "NavRestore":
                    NavigateToRestore();
                    EasterEggManager.TrackNavigation("NavRestore");
                    break;
                case "NavSettings":
                    NavigateToSettings();
                    EasterEggManager.TrackNavigation("NavSettings");
                    break;
            }
        }
    }

    private void NavigateToDashboard()
    {
        // Dashboard utilise déjà la vue pré-créée - pas de nouvelle création
        MainFrame.Content = _dashboardView;
    }

    private void NavigateToTasks()
    {
        // Tasks utilise déjà la vue pré-créée - pas de nouvelle création
        MainFrame.Content = _tasksView;
    }

    private void NavigateToSchedule()
    {
        // Schedule utilise déjà la vue pré-créée - pas de nouvelle création
        MainFrame.Content = _scheduleView;
    }

    public void ShowHistory()
    {
        // Checking the radio button in code does not raise its Click handler, so the view is
        // switched explicitly as well.
        NavHistory.IsChecked = true;
        NavigateToHistory();
    }
    
    public void ShowRestore()
    {
        // Ensure window is visible and focused
        if (WindowState == WindowState.Minimized)
        {
            // The window may be minimized or hidden in the tray, so it is restored before Show and
            // Activate bring it forward.
            WindowState = WindowState.Normal;
        }
        Show();
        Activate();
        
        NavRestore.IsChecked = true;
        NavigateToRestore();
    }

    private void NavigateToHistory()
    {
        // History utilise déjà la vue pré-créée - pas de nouvelle création
        MainFrame.Content = _historyView;
    }

    private void NavigateToSettings()
    {
        // Settings utilise déjà la vue pré-créée - pas de nouvelle création
        MainFrame.Content = _settingsView;
    }

    private void NavigateToRestore()
    {
        // Restore utilise déjà la vue pré-créée - pas de nouvelle création
        MainFrame.Content = _restoreView;
    }

    private void LoadSettings()
    {
        // The handler keeps _settings current so the tray checks in OnStateChanged and OnClosing
        // use the latest MinimizeToTray value.
        _settings = AppSettingsService.Instance.Current;
        // Recharge les settings si ils changent dynamiquement (ex: depuis la vue settings)
        AppSettingsService.Instance.SettingsChanged += (_, _) => { _settings = AppSettingsService.Instance.Current; };
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized)
        {
            // Hide only when the option is on. With null settings the window stays minimized in
            // the taskbar.
            if (_settings?.MinimizeToTray == true)
                Hide();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_settings?.MinimizeToTray == true)
        {
            // With the tray option on, closing never ends the window. It minimizes instead, and
            // OnStateChanged then hides it.
            e.Cancel = true;
            WindowState = WindowState.Minimized;
        }
        base.OnClosing(e);
    }
    
    public void RefreshAllViews()
    {
        // Rafraîchir le Dashboard
        _dashboardView?.RefreshData();
    }
    
    public void SetupHistoryRefresh()
    {
        // Configurer le rafraîchissement automatique du Dashboard
        var app = System.Windows.Application.Current as App;
        if (app != null)
        {
            var historyService = app.GetHistoryService();
            if (historyService != null)
            {
                // If the service is missing, the Dashboard is not refreshed automatically when
                // history items are added.
                historyService.HistoryItemAdded += OnHistoryItemAdded;
            }
        }
    }
    
    private void OnHistoryItemAdded(object? sender, BackupHistoryItem e)
    {
        // Rafraîchir le Dashboard
        Dispatcher.Invoke(() =>
        {
            _dashboardView?.RefreshData();
        });
    }
}
