/*
 * Starts the application in one of two ways. With command-line arguments it runs the job with no
 * window and exits with the runner's code. Otherwise it loads the language and takes a named
 * system mutex to allow one instance. It then asks for the terms if they are not yet accepted,
 * loads tasks and history, and purges old data. Next it builds the main window and view models and
 * starts the background services one after another, tying their events to notifications, email
 * reports and view refreshes. The services live in fields exposed through getters, and OnExit
 * stops and disposes them and releases the mutex.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CalreZo.Helpers;
using CalreZo.Services;
using CalreZo.ViewModels;
using CalreZo.Windows;

namespace CalreZo
{
    public partial class App : Application
    {
        /// <summary>
        /// Created in InitializeServicesAsync and shared with the scheduler, health and
        /// verification services and the tasks view model, so all of them see the same task list.
        /// </summary>
        private BackupTaskManager _taskManager;
        private BackupHistoryService _historyService;
        private BackupSchedulerService _schedulerService;
        /// <summary>
        /// Created only after the main window exists, so scheduler events raised before that reach
        /// null-conditional calls and show nothing.
        /// </summary>
        private NotificationService _notificationService;
        /// <summary>
        /// Stays null in packaged builds, because update checks are started only when
        /// PackageHelper.IsPackaged is false.
        /// </summary>
        private UpdateCheckService _updateCheckService;
        private BackupHealthService _healthService;
        private BackupVerificationService _verificationService;
        private EmailReportService _emailService;
        private DiskWatcherService _diskWatcher;
        /// <summary>
        /// Static and kept for the whole process; it is set to null whenever this process does not
        /// own it, so OnExit only releases a mutex it actually holds.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// These getters hand the services to other code; each returns null until OnStartup has
        /// reached the point where that service is assigned, and the update-check service may stay
        /// null for the whole run.
        /// </summary>
        public BackupTaskManager GetTaskManager()
        {
            return _taskManager;
        }

        public BackupHistoryService GetHistoryService()
        {
            return _historyService;
        }

        public BackupSchedulerService GetSchedulerService()
        {
            return _schedulerService;
        }

        public NotificationService GetNotificationService()
        {
            return _notificationService;
        }

        public UpdateCheckService GetUpdateCheckService()
        {
            return _updateCheckService;
        }

        public BackupHealthService GetHealthService()
        {
            return _healthService;
        }

        public BackupVerificationService GetVerificationService()
        {
            return _verificationService;
        }

        public DiskWatcherService GetDiskWatcher()
        {
            return _diskWatcher;
        }

        public EmailReportService GetEmailService()
        {
            return _emailService;
        }

        /// <summary>
        /// As an async void override, this returns to WPF at the first await and the rest resumes
        /// on the dispatcher thread; failures after that point are caught by the try block below or
        /// by the dispatcher handler.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            LogMessage("=== Démarrage de CalreZo ===");

            // Commande console : on exécute sans fenêtre ni mutex d'instance
            // unique, puis on sort avec le bon code.
            if (CommandLine.IsCommandLine(e.Args))
            {
                // Loc lookups done by the command then use the saved language; this path never
                // takes the mutex, so it can run alongside a windowed instance.
                ApplyLanguage();
                // With no window ever opened, explicit shutdown mode keeps the application alive
                // while RunAsync is awaited, and Shutdown(code) turns the runner's result into the
                // process exit code.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                int code = await CommandLineRunner.RunAsync(e.Args);
                LogMessage($"Ligne de commande terminee, code {code}");
                Shutdown(code);
                return;
            }

            ApplyLanguage();

            LogMessage("Vérification du mutex: Global\\CalreZo_SingleInstance_v1.0");
            bool createdNew;
            try
            {
                // With initiallyOwned true, createdNew comes back false when another process
                // already created the mutex, so this one does not own it.
                _mutex = new Mutex(true, "Global\\CalreZo_SingleInstance_v1.0", out createdNew);
            }
            catch (Exception ex)
            {
                LogMessage($"Erreur lors de la création du mutex: {ex.Message}");
                // Any failure to create the mutex, such as a denied access to the global name, is
                // treated the same as an instance already running.
                createdNew = false;
            }
            if (!createdNew)
            {
                LogMessage("Une instance est déjà en cours d'exécution");
                MessageBox.Show(Loc.T("App_AlreadyRunning"), Loc.T("App_AlreadyRunningTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // Mutex non possédé : ne pas le libérer à la fermeture.
                _mutex?.Dispose();
                _mutex = null;
                Shutdown();
                return;
            }
            LogMessage("Mutex acquis avec succès");

            // Called only after the instance check, so the base startup logic runs only for the
            // instance that carries on.
            base.OnStartup(e);

            // These handlers are attached only on the window path; command-line runs have neither
            // of them.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            LogMessage("Gestionnaires d'exceptions configurés");

            try
            {
                // Premier lancement : le contrat s'affiche avant la fenêtre principale.
                if (!TermsService.IsAccepted(AppSettingsService.Instance.Current))
                {
                    LogMessage("Conditions d'utilisation à accepter");
                    // Under the default mode, closing the terms dialog (the only window at that
                    // moment) would end the application before MainWindow exists, so explicit mode
                    // is held for the dialog and then restored.
                    ShutdownMode previousShutdownMode = ShutdownMode;
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    bool acceptedTerms = TermsWindow.AskAcceptance();
                    ShutdownMode = previousShutdownMode;
                    if (!acceptedTerms)
                    {
                        LogMessage("Conditions d'utilisation refusées : fermeture");
                        Shutdown();
                        return;
                    }
                }

                // Initialiser les services d'abord (backend AVANT le frontend)
                await InitializeServicesAsync();
                // Services are ready before any view is built because the view models below
                // receive _taskManager, _schedulerService and _historyService in their
                // constructors.
                LogMessage("Services initialisés");

                // Purge selon la politique de conservation
                await ApplyRetentionPolicyAsync();

                LogMessage("Création de la fenêtre principale...");
                var mainWindow = new MainWindow();

                // Initialiser le service de notification avec la fenêtre principale
                LogMessage("Initialisation du service de notification...");
                _notificationService = new NotificationService();
                // The notification service is tied to the main window here, before the scheduler
                // starts raising backup events further down.
                _notificationService.Initialize(mainWindow);

                // Créer les ViewModels
                LogMessage("Création des ViewModels...");
                var dashboardViewModel = new DashboardViewModel();
                // Only the tasks and restore view models get services through their constructors;
                // the others are built with none.
                var tasksViewModel = new TasksViewModel(_taskManager, _schedulerService, _historyService);
                var scheduleViewModel = new ScheduleViewModel();
                var historyViewModel = new HistoryViewModel();
                var settingsViewModel = new SettingsViewModel();
                var restoreViewModel = new RestoreViewModel(_historyService);

                // Configurer les DataContext
                LogMessage("Configuration des DataContext...");
                mainWindow.SetViewModels(
                    dashboardViewModel,
                    tasksViewModel,
                    scheduleViewModel,
                    historyViewModel,
                    settingsViewModel,
                    restoreViewModel
                );

                // Afficher la fenêtre principale
                LogMessage("Affichage de la fenêtre principale...");
                // Lancé automatiquement au démarrage Windows ? On reste discret.
                bool launchedAtStartup = StartupService.WasLaunchedAtStartup(e.Args);
                // An automatic launch at Windows startup opens minimized and out of the taskbar,
                // and the same flag later suppresses the welcome flow.
                if (launchedAtStartup)
                {
                    LogMessage("Démarrage minimisé (lancement avec Windows)");
                    mainWindow.WindowState = WindowState.Minimized;
                    mainWindow.ShowInTaskbar = false;
                }
                mainWindow.Show();

                // Configurer l'auto-refresh après que la fenêtre soit complètement chargée
                LogMessage("Configuration du rafraîchissement automatique...");
                // History refresh is set up only after Show, once the window is loaded.
                mainWindow.SetupHistoryRefresh();

                // Attendre un peu que tout soit bien initialisé
                LogMessage("Rafraîchissement des vues...");
                // A 100 ms pause gives the freshly shown window time to settle before every view
                // is refreshed.
                await Task.Delay(100);

                // Rafraîchir les vues
                mainWindow.RefreshAllViews();

                // Démarrer le service de planification
                LogMessage("Démarrage du service de planification...");
                // The scheduler starts only after the views are populated, so backups it triggers
                // find the interface ready.
                _schedulerService.Start();

                if (PackageHelper.IsPackaged)
                {
                    // Version Microsoft Store : les mises à jour passent par le Store.
                    LogMessage("Version Microsoft Store : mises à jour gérées par le Store");
                }
                else
                {
                    // Vérifier les mises à jour de l'application
                    _updateCheckService = new UpdateCheckService(AppSettingsService.Instance, _notificationService);
                    _updateCheckService.Start();
                }

                // Vérifier en continu la santé des sauvegardes
                _healthService = new BackupHealthService(
                    _taskManager, _historyService, _notificationService, AppSettingsService.Instance);
                // Each health check refreshes the health display in the tasks view.
                _healthService.Checked += (s, ev) => tasksViewModel.RefreshHealth();
                _healthService.Start();

                // Vérifier l'intégrité des sauvegardes
                _verificationService = new BackupVerificationService(
                    _taskManager, _schedulerService, _historyService, _notificationService, AppSettingsService.Instance);
                // The tasks view gets the verification service, and the email service is attached
                // to verification before either one starts, so verification results can already
                // reach email.
                tasksViewModel.Verification = _verificationService;
                _emailService = new EmailReportService(AppSettingsService.Instance, _historyService);
                _verificationService.Email = _emailService;
                _emailService.Start();
                _verificationService.Start();

                // Brancher les notifications d'alerte sur le moteur.
                _schedulerService.Notify = (title, message) =>
                    _notificationService?.ShowNotification(title, message, System.Windows.Forms.ToolTipIcon.Info);

                // Surveiller les disques : l'arrivée ou le départ d'un disque lance
                // les tâches configurées pour, et la liste des sauvegardes à
                // distance s'actualise en même temps.
                _diskWatcher = new DiskWatcherService();
                // On every disk check the connected list is refreshed, the scheduler handles
                // arrivals and removals, and due verifications are retried only when at least one
                // disk arrived.
                _diskWatcher.DisksChecked += async (s, args) =>
                {
                    tasksViewModel.RefreshDisks(args.Connected);
                    await _schedulerService.HandleDisksAsync(args);
                    // Un disque de cible vient d'apparaître : les vérifications qui
                    // n'avaient pas pu accéder à sa cible peuvent enfin se faire.
                    if (args.Arrived.Count > 0 && _verificationService != null)
                        await _verificationService.CheckDueAsync();
                };
                // The watcher receives the main window and a two-minute span.
                _diskWatcher.Start(mainWindow, TimeSpan.FromMinutes(2));

                // État initial des disques (en tâche de fond)
                _ = RefreshDisksSoonAsync(tasksViewModel);

                // Sauvegardes programmées au démarrage, une fois l'interface stabilisée.
                _ = RunStartupBackupsSoonAsync();

                // Première ouverture : proposer de créer la première tâche, une seule fois.
                var startupSettings = AppSettingsService.Instance.Current;
                // The welcome flow is offered only on a manual launch, when it has never been
                // shown and no task exists; the flag is saved before the flow opens, so it is not
                // offered again even if the user closes it.
                if (!launchedAtStartup && !startupSettings.WelcomeShown && _taskManager.Tasks.Count == 0)
                {
                    startupSettings.WelcomeShown = true;
                    AppSettingsService.Instance.Save(startupSettings);
                    Dispatcher.BeginInvoke(new Action(() =>
                        TaskTemplateWindow.ShowNewTaskFlow(mainWindow, welcome: true)),
                        DispatcherPriority.ApplicationIdle);
                }

                LogMessage("Application démarrée avec succès");
            }
            catch (Exception ex)
            {
                // Because this type text contains "démarrage", LogException also writes a
                // timestamped error file to the desktop.
                LogException("Erreur au démarrage", ex);
                MessageBox.Show(Loc.F("App_StartupError", ex.Message),
                    Loc.T("App_StartupErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 1 marks a failed start, after the user has seen the error.
                Shutdown(1);
            }
        }

        /// <summary>
        /// Builds the backend in dependency order: the scheduler needs the task manager, backup
        /// service and history. Its events are subscribed before any data loads, then tasks and
        /// history are read in turn.
        /// </summary>
        private async Task InitializeServicesAsync()
        {
            LogMessage("Initialisation des services...");

            try
            {
                // Initialiser les services backend
                _taskManager = new BackupTaskManager();
                _historyService = new BackupHistoryService();
                var backupService = new BackupService();
                _schedulerService = new BackupSchedulerService(_taskManager, backupService, _historyService);

                // S'abonner aux événements du service de planification
                _schedulerService.BackupStarted += OnBackupStarted;
                _schedulerService.BackupCompleted += OnBackupCompleted;
                _schedulerService.BackupProgress += OnBackupProgress;

                LogMessage("Chargement des tâches...");
                // Charger les données
                await _taskManager.LoadTasksAsync();

                LogMessage("Chargement de l'historique...");
                await _historyService.LoadHistoryAsync();

                LogMessage("Services initialisés avec succès");
            }
            catch (Exception ex)
            {
                LogException("Erreur lors de l'initialisation des services", ex);
                // Rethrown so OnStartup's catch shows the error and shuts down with code 1.
                throw;
            }
        }

        /// <summary>
        /// Sauvegardes au démarrage : on laisse l'interface se stabiliser puis on confie
        /// l'exécution au planificateur.
        /// </summary>
        private async Task RunStartupBackupsSoonAsync()
        {
            try
            {
                // Waits 90 seconds so startup backups don't compete with window setup; the null
                // check guards a scheduler that was never assigned.
                await Task.Delay(TimeSpan.FromSeconds(90));
                if (_schedulerService != null)
                    await _schedulerService.RunStartupTasksAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning("[Demarrage] Sauvegardes au demarrage non lancees : " + ex.Message);
            }
        }

        /// <summary>Lit l'état des disques hors du thread d'interface.</summary>
        private static async Task RefreshDisksSoonAsync(TasksViewModel tasksViewModel)
        {
            try
            {
                // Volumes are enumerated on a pool thread, and the await resumes on the UI thread
                // (this runs from OnStartup) before the view model is updated.
                var volumes = await Task.Run(() => Helpers.Volumes.GetConnected());
                tasksViewModel.RefreshDisks(volumes);
            }
            catch (Exception ex)
            {
                Logger.Warning("[Disques] Etat initial illisible : " + ex.Message);
            }
        }

        // Gestionnaires d'événements pour les notifications
        private void OnBackupStarted(object sender, BackupStartedEventArgs e)
        {
            _notificationService?.ShowBackupStarted(e.Task);
        }

        private void OnBackupCompleted(object sender, BackupCompletedEventArgs e)
        {
            // The user sees the notification first; the email report is started without being
            // awaited, so a slow send does not hold up the event.
            _notificationService?.ShowBackupCompleted(e.Task, e.Result);
            // Rapport courriel de fin de sauvegarde, selon les réglages.
            _emailService?.ReportBackupAsync(e.Task, e.Result);
        }

        private void OnBackupProgress(object sender, BackupProgressEventArgs e)
        {
            // Progress events carry only the task id, so the name is looked up; the update is
            // skipped when the task is unknown or Progress is null.
            var task = _taskManager?.GetTask(e.TaskId);
            if (task != null && e.Progress is { } progress)
            {
                _notificationService?.ShowBackupProgress(task.Name, progress);
            }
        }

        /// <summary>
        /// Applique la politique de conservation (jours) : purge l'historique et les journaux.
        /// </summary>
        private async Task ApplyRetentionPolicyAsync()
        {
            try
            {
                int days = AppSettingsService.Instance.RetentionDays;
                // Zero or a negative value means unlimited retention, so nothing is purged.
                if (days <= 0)
                {
                    LogMessage("Retention : conservation illimitee, aucune purge.");
                    return;
                }

                // History is purged first, then log files; any error is logged and startup
                // continues with the data left as it was.
                if (_historyService != null)
                    await _historyService.CleanupOldHistoryAsync(days);

                CalreZo.Services.Logger.CleanupOldLogs(days);
                LogMessage($"Retention appliquee : {days} jour(s).");
            }
            catch (Exception ex)
            {
                LogException("Erreur lors de l'application de la retention", ex);
            }
        }

        /// <summary>
        /// Charge la langue de l'interface à partir des paramètres avant la première fenêtre.
        /// </summary>
        private void ApplyLanguage()
        {
            try
            {
                var settings = AppSettingsService.Instance.Current;
                // The stored name and index are resolved into one language code, which is applied
                // at once.
                string lang = LocalizationManager.ResolveLanguage(settings.Language, settings.LanguageIndex);
                LocalizationManager.Instance.SetLanguage(lang);

                // Normaliser les paramètres.
                if (settings.Language != lang)
                {
                    settings.Language = lang;
                    settings.LanguageIndex = null;
                    AppSettingsService.Instance.Save(settings);
                }

                // Culture de l'interface, pour les formats de date.
                FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(
                        System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

                // WPF allows this LanguageProperty metadata override only once per type, which
                // holds because the command-line path and the window path each call this method
                // once per process.
                LogMessage($"Langue : {lang} ({System.Globalization.CultureInfo.CurrentCulture.Name})");
            }
            catch (Exception ex)
            {
                LogException("Erreur lors du chargement de la langue", ex);
                // On any failure the interface falls back to "fr", and the settings are left
                // unsaved.
                LocalizationManager.Instance.SetLanguage("fr");
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LogMessage("Arrêt de l'application...");
            // The scheduler is stopped first, before the services that react to its events are
            // disposed.
            _schedulerService?.Stop();
            _schedulerService?.Dispose();
            _updateCheckService?.Dispose();
            _healthService?.Dispose();
            _verificationService?.Dispose();
            _emailService?.Dispose();
            _diskWatcher?.Dispose();
            _notificationService?.Dispose();
            // The mutex is null both when another instance owned it and on the command-line path,
            // so release happens only in the instance that acquired it.
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            LogMessage("Application arrêtée");
            base.OnExit(e);
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case null is passed and logged as
            // an unknown exception.
            LogException("Erreur non gérée", e.ExceptionObject as Exception);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogException("Erreur Dispatcher", e.Exception);
            MessageBox.Show(Loc.F("App_UnexpectedError", e.Exception.Message),
                Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the application running after the user dismisses the
            // message.
            e.Handled = true;
        }

        private void LogMessage(string message)
        {
            Logger.Info(message);
        }

        private void LogException(string type, Exception exception)
        {
            // A null exception is written with a placeholder text instead of failing.
            Logger.Error($"{type}: {exception?.ToString() ?? "Exception inconnue"}");

            // Both accented and plain spellings are checked; among the callers here only the
            // startup failure in OnStartup matches.
            if (type.Contains("démarrage", StringComparison.OrdinalIgnoreCase)
                || type.Contains("demarrage", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The desktop file is named with the date and time down to the second, and any
                    // failure to write it is ignored so logging never throws.
                    string errorFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        $"CalreZo_Erreur_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                    File.WriteAllText(errorFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {type}\n\n{exception}");
                }
                catch { }
            }
        }
    }
}
