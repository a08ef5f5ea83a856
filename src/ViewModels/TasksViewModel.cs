/*
 * Keeps an observable list of per-task wrappers in step with the task manager, and turns scheduler
 * and verification events into per-task UI state such as running flags, progress, health, disk
 * status and eject offers. Commands bound from the view go through async void wrappers that catch
 * exceptions and show a message box, while the Task-returning methods do the work. A manual run
 * stores RunningTaskId and a cancellation source on the wrapper, refuses to start while another
 * manual run is recorded, and clears both in its finally block. Service events are marshalled onto
 * the dispatcher before Tasks is touched, and RefreshHealth is rerun after the list or a result
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;
using CalreZo.Windows;

namespace CalreZo.ViewModels
{
    public class TasksViewModel : INotifyPropertyChanged
    {
        private readonly BackupTaskManager _taskManager;
        private readonly BackupSchedulerService _schedulerService;
        private readonly BackupHistoryService _historyService;
        private BackupTask _selectedTask;
        private bool _isLoading;
        /// <summary>
        /// Id of the task started through RunTaskAsync, or null when none is running; it blocks a
        /// second manual run, and OnBackupCompleted uses it to leave the reset of the manual run's
        /// flags to RunTaskAsync.
        /// </summary>
        private string _runningTaskId;
        private BackupProgress _currentProgress;
        /// <summary>
        /// Null until the Verification setter is used; EjectDiskAsync and VerifyNowAsync check for
        /// null and skip the verification steps in that case.
        /// </summary>
        private BackupVerificationService _verification;

        /// <summary>
        /// Service de vérification, branché après la construction. On s'abonne à sa
        /// progression pour l'afficher sur la tâche concernée.
        /// </summary>
        public BackupVerificationService Verification
        {
            get => _verification;
            set
            {
                // The handler is detached from the previous service before the swap, so progress
                // from an old service stops reaching this list; assigning the same instance again
                // detaches and reattaches, which leaves exactly one subscription.
                if (_verification != null)
                {
                    _verification.Progress -= OnVerificationProgress;
                }

                _verification = value;

                if (_verification != null)
                {
                    _verification.Progress += OnVerificationProgress;
                }
            }
        }

        public ObservableCollection<BackupTaskViewModel> Tasks { get; }

        public BackupTask SelectedTask
        {
            get => _selectedTask;
            set
            {
                // IsTaskSelected is computed from SelectedTask, so its change is raised here as
                // well.
                _selectedTask = value;
                OnPropertyChanged(nameof(SelectedTask));
                OnPropertyChanged(nameof(IsTaskSelected));
            }
        }

        /// <summary>
        /// RelayCommand takes a plain action, so each command goes through an async void wrapper;
        /// the catch keeps a failing task from escaping to the dispatcher and turns it into a
        /// localized error box.
        /// </summary>
        private async void CreateTask()
        {
            try
            {
                await CreateTaskAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Loc.F("Tasks_CreateError", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void EditTask(BackupTask task)
        {
            try
            {
                await EditTaskAsync(task);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Loc.F("Tasks_EditError", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void DeleteTask(BackupTask task)
        {
            try
            {
                await DeleteTaskAsync(task);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Loc.F("Tasks_DeleteError", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void RunTask(BackupTaskViewModel vm)
        {
            try
            {
                await RunTaskAsync(vm);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Loc.F("Tasks_RunError", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ToggleTask(BackupTaskViewModel vm)
        {
            try
            {
                await ToggleTaskAsync(vm);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Loc.F("Tasks_ToggleError", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Commande lancee sans attente : son erreur s'affiche comme celle des autres commandes.</summary>
        private static async void ShowErrors(Task command)
        {
            try
            {
                // The task passed in has already started, because the lambda calls the async
                // method before handing its Task here; this only awaits it and shows the raw
                // exception message under a generic title.
                await command;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelTask(BackupTaskViewModel vm)
        {
            // Without a token source or a running flag there is no manual run to cancel.
            if (vm?.CancellationTokenSource == null || !vm.IsRunning)
            {
                return;
            }

            if (MessageBox.Show(Loc.F("Tasks_CancelConfirm", vm.Task.Name), Loc.T("Tasks_CancelConfirmTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // RunTaskAsync disposes the source in its finally block, so the copy can end between
            // the check above and Cancel; the ObjectDisposedException catch covers that gap.
            try
            {
                Logger.Log($"[TasksViewModel] Annulation demandee pour '{vm.Task.Name}'");
                vm.CancellationTokenSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // La copie est deja terminee : le jeton a ete libere entre-temps.
            }
        }

        private void RestoreTask(BackupTask task)
        {
            if (task == null)
            {
                return;
            }

            // Opened with Show rather than ShowDialog, so the main window stays usable; the owner
            // keeps the timeline window above it.
            var window = new Windows.TimelineWindow(task) { Owner = Application.Current.MainWindow };
            window.Show();
        }

        // Propriétés
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// These three values are computed; the CollectionChanged handler in the constructor raises
        /// HasNoTasks and TasksCountText whenever Tasks changes.
        /// </summary>
        public bool IsTaskSelected => SelectedTask != null;
        public bool HasNoTasks => Tasks.Count == 0;
        public string TasksCountText => Loc.Count(Tasks.Count, "ConfiguredTasks");

        public string RunningTaskId
        {
            get => _runningTaskId;
            set
            {
                _runningTaskId = value;
                OnPropertyChanged(nameof(RunningTaskId));
            }
        }

        public BackupProgress CurrentProgress
        {
            get => _currentProgress;
            set
            {
                _currentProgress = value;
                OnPropertyChanged(nameof(CurrentProgress));
            }
        }

        // Commandes
        public ICommand CreateTaskCommand { get; }
        public ICommand EditTaskCommand { get; }
        public ICommand DeleteTaskCommand { get; }
        public ICommand RunTaskCommand { get; }
        public ICommand RestoreTaskCommand { get; }
        public ICommand ToggleTaskCommand { get; }
        public ICommand CancelTaskCommand { get; }
        public ICommand EjectDiskCommand { get; }
        public ICommand ReviewHoldCommand { get; }
        public ICommand ReleaseHoldCommand { get; }
        public ICommand VerifyNowCommand { get; }
        
        public TasksViewModel(BackupTaskManager taskManager, BackupSchedulerService schedulerService, BackupHistoryService historyService)
        {
            Logger.Log("[TasksViewModel] Début du constructeur");

            _taskManager = taskManager ?? throw new ArgumentNullException(nameof(taskManager));
            _schedulerService = schedulerService ?? throw new ArgumentNullException(nameof(schedulerService));
            _historyService = historyService ?? throw new ArgumentNullException(nameof(historyService));

            Tasks = new ObservableCollection<BackupTaskViewModel>();
            // Any add, remove or clear of Tasks refreshes the empty-list flag and the count text,
            // whichever path made the change.
            Tasks.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(HasNoTasks));
                OnPropertyChanged(nameof(TasksCountText));
            };

            // Initialiser toutes les commandes
            CreateTaskCommand = new RelayCommand(CreateTask);
            EditTaskCommand = new RelayCommand<BackupTask>(EditTask);
            DeleteTaskCommand = new RelayCommand<BackupTask>(DeleteTask);
            RunTaskCommand = new RelayCommand<BackupTaskViewModel>(RunTask);
            RestoreTaskCommand = new RelayCommand<BackupTask>(RestoreTask);
            ToggleTaskCommand = new RelayCommand<BackupTaskViewModel>(ToggleTask);
            CancelTaskCommand = new RelayCommand<BackupTaskViewModel>(CancelTask);
            // Each lambda calls the async method first, so it runs synchronously up to its first
            // await before ShowErrors takes over its Task.
            EjectDiskCommand = new RelayCommand<BackupTaskViewModel>(vm => ShowErrors(EjectDiskAsync(vm)));
            ReviewHoldCommand = new RelayCommand<BackupTaskViewModel>(vm => ShowErrors(ReviewHoldAsync(vm)));
            ReleaseHoldCommand = new RelayCommand<BackupTaskViewModel>(vm => ShowErrors(ReleaseHoldAsync(vm)));
            VerifyNowCommand = new RelayCommand<BackupTaskViewModel>(vm => ShowErrors(VerifyNowAsync(vm)));

            // S'abonner aux événements
            _taskManager.TaskAdded += OnTaskAdded;
            _taskManager.TaskUpdated += OnTaskUpdated;
            _taskManager.TaskRemoved += OnTaskRemoved;
            // Scheduler events can be raised from the copy's thread; each handler below marshals
            // onto the dispatcher before touching Tasks.
            _schedulerService.BackupProgress += OnBackupProgress;
            _schedulerService.BackupCompleted += OnBackupCompleted;
            _schedulerService.BackupStarted += OnBackupStarted;

            // Charger les tâches existantes
            Logger.Log($"[TasksViewModel] Chargement de {_taskManager.Tasks.Count} tâches existantes");
            // Same build as LoadTasksAsync: one wrapper per managed task, with its next run time
            // asked from the scheduler.
            foreach (var task in _taskManager.Tasks)
            {
                var vm = new BackupTaskViewModel(task)
                {
                    NextExecution = _schedulerService.GetNextExecution(task)
                };
                Tasks.Add(vm);
            }
            // RefreshHealth walks Tasks, so it must run after the list is filled.
            RefreshHealth();


            Logger.Log("[TasksViewModel] Constructeur terminé");
        }

        /// <summary>
        /// Recalcule, pour chaque tâche, l'état de ses destinations disque (disque
        /// branché ou attendu) et oublie le disque éjectable s'il n'est plus connecté.
        /// Une tâche sans destination disque n'affiche aucun état ni bouton d'éjection.
        /// </summary>
        public void RefreshDisks( System.Collections.Generic.IReadOnlyList<VolumeInfo> connected )
        {
            // connected is the list of volumes currently plugged in; each task's disk text is
            // rebuilt from it on every call.
            foreach (var vm in Tasks)
            {
                // Destinations is normalized first; only enabled disk destinations are then
                // counted, and a task with none gets no status text and no eject offer.
                vm.Task.EnsureDestinations();
                var disks = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(vm.Task.Destinations, d => d.Enabled && d.IsDisk ) );

                if (disks.Count == 0)
                {
                    vm.DiskStatusText = null;
                    vm.EjectRoot = null;
                    continue;
                }

                // One fragment per disk destination, joined with a middle dot; for example a task
                // with two disk destinations, one resolved to a connected volume and one not,
                // shows the connected text, the separator, then the waiting text.
                vm.DiskStatusText = string.Join( "  ·  ", System.Linq.Enumerable.Select( disks, d =>
                {
                    var resolved = DiskBackupPolicy.Resolve( d, connected );
                    if (resolved == null)
                    {
                        // No connected volume matches this destination, so the text lists the
                        // display names of every disk it accepts.
                        return Loc.F( "Tasks_DiskWaiting",
                            Loc.QuotedOr( System.Linq.Enumerable.Select( d.Disks, x => x.DisplayName) ) );
                    }

                    return Loc.F( "Tasks_DiskConnected", resolved.Volume.DisplayName );
                } ) );

                // The eject offer is dropped when no connected volume has the same root, compared
                // case-insensitively; with root E:\ stored and e:\ connected the offer stays, and
                // with an empty connected list any offer is cleared.
                if (vm.EjectRoot != null &&
                    !System.Linq.Enumerable.Any(connected, v => System.String.Equals( v.Root, vm.EjectRoot, System.StringComparison.OrdinalIgnoreCase ) ) )
                {
                    // Le disque n'est plus là : le geste d'éjection ne doit plus s'afficher.
                    vm.EjectRoot = null;
                }
            }
        }

        /// <summary>
        /// Éjecte le support physique du disque derrière la tâche.
        ///
        /// Les vérifications en cours sont d'abord annulées : un fichier ouvert en
        /// lecture verrouille le volume, et Windows refuserait alors le retrait du support.
        /// </summary>
        private async Task EjectDiskAsync(BackupTaskViewModel vm)
        {
            if (vm?.EjectRoot == null)
            {
                return;
            }

            // The root is copied before any await, because OnBackupStarted or RefreshDisks can set
            // EjectRoot to null while this method waits.
            var root = vm.EjectRoot;

            // CancelAllAsync is awaited before the eject, so the verifications have stopped before
            // the volume is released.
            if (_verification != null)
            {
                await _verification.CancelAllAsync();
            }

            // The eject runs on the thread pool so the UI thread stays free; a null result means
            // success, any other string is the reason shown to the user.
            string refusal = await Task.Run(() => Volumes.Eject(root));

            if (refusal == null)
            {
                vm.EjectRoot = null;
                // The trailing separator is trimmed for display, so a root such as E:\ is shown as
                // E:.
                MessageBox.Show(
                    Loc.F("Tasks_EjectDone", root.TrimEnd(System.IO.Path.DirectorySeparatorChar)),
                    Loc.T("Tasks_EjectDoneTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information );
                return;
            }

            MessageBox.Show(
                Loc.F("Tasks_EjectFailed", refusal),
                Loc.T("Tasks_EjectFailedTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning );
        }

        private void OnBackupStarted(object sender, BackupStartedEventArgs e)
        {
            // Invoke is synchronous, so the scheduler's thread waits until the running flag is
            // set; this path also covers scheduled runs, not only manual ones.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Trouver la tâche correspondante
                var taskVm = Tasks.FirstOrDefault(t => t.Task.Id == e.Task.Id);
                if (taskVm != null)
                {
                    taskVm.IsRunning = true;

                    // Une nouvelle copie démarre : le disque n'est plus proposé à l'éjection.
                    taskVm.EjectRoot = null;
                }
            });
        }

        /// <summary>
        /// Recalcule la pastille « bonne santé » de chaque tâche : alerte de copie
        /// trop ancienne si l'option est active, sinon état normal.
        /// </summary>
        public void RefreshHealth()
        {
            // now is taken once, so every task is judged against the same instant in a single
            // pass.
            var settings = AppSettingsService.Instance.Current;
            var now = DateTime.Now;
            foreach (var vm in Tasks)
            {
                // With the stale-backup alert off, every task is Ok; otherwise the evaluation uses
                // the shared history and the configured number of days.
                vm.Health = settings.StaleBackupAlert
                    ? BackupHealthService.Evaluate(vm.Task, _historyService.History, settings.StaleBackupDays, now)
                    : TaskHealth.Ok;
            }
        }

        public Task LoadTasksAsync()
        {
            // The method runs synchronously and returns an already completed task; IsLoading is
            // reset in finally, so an exception cannot leave the loading flag on.
            IsLoading = true;

            try
            {
                // Clear drops all wrappers before rebuilding, so wrapper state such as EjectRoot
                // or verification text is not carried over.
                Tasks.Clear();
                foreach (var task in _taskManager.Tasks)
                {
                    var viewModel = new BackupTaskViewModel(task)
                    {
                        NextExecution = _schedulerService.GetNextExecution(task)
                    };
                    Tasks.Add(viewModel);
                }
                RefreshHealth();
            }
            finally
            {
                IsLoading = false;
            }


            return Task.CompletedTask;
        }

        private Task CreateTaskAsync()
        {
            // Catalogue de modèles → Personnalisé rejoint la même fenêtre que l'édition.
            TaskTemplateWindow.ShowNewTaskFlow(Application.Current.MainWindow);
            // Tasks is not touched here; the list grows only through OnTaskAdded or a full reload.
            return Task.CompletedTask;
        }

        private Task EditTaskAsync(BackupTask task)
        {
            if (task == null) return Task.CompletedTask;

            // Ouvrir la fenêtre d'édition de la tâche
            var window = new NewTaskWindow(task)
            {
                Owner = Application.Current.MainWindow
            };
            // ShowDialog blocks until the window closes; nothing is refreshed here afterwards, so
            // edits reach the list through OnTaskUpdated or LoadTasksAsync.
            window.ShowDialog();
            return Task.CompletedTask;
        }

        private async Task DeleteTaskAsync(BackupTask task)
        {
            if (task == null) return;

            var result = MessageBox.Show(
                Loc.F("Tasks_DeleteConfirm", task.Name),
                Loc.T("Tasks_DeleteConfirmTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The wrapper is not removed here; Tasks loses it only when OnTaskRemoved
                        // runs for this id.
                        await _taskManager.RemoveTaskAsync(task.Id);

                        // A deleted selection is cleared, so IsTaskSelected becomes false and no
                        // command acts on a removed task.
                        if (SelectedTask?.Id == task.Id)
                            SelectedTask = null;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(Loc.F("Tasks_DeleteError", ex.Message),
                        Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
        }


        // --- Quarantaine anti-ransomware : revue/libération utilisateur + vérif. à la demande ---

        private async Task ReviewHoldAsync(BackupTaskViewModel vm)
        {
            var hold = vm?.Task.ProtectionHold;
            if (hold == null) return;

            // The dialog returns true when the user confirms the activity as normal; the hold is
            // then released and the copy is started.
            if (SuspiciousActivityDialog.ShowHold(Application.Current.MainWindow, vm.Task.Name, hold))
            {
                await ReleaseAndRunAsync(vm);
            }
        }

        private async Task ReleaseHoldAsync(BackupTaskViewModel vm)
        {
            if (vm?.Task.ProtectionHold == null || vm.IsRunning) return;

            // Double confirmation : « je confirme volontairement », pas un clic réflexe.
            if (MessageBox.Show(Loc.T("Guard_ConfirmNormal"), Loc.T("Guard_Title"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            await ReleaseAndRunAsync(vm);
        }

        private async Task ReleaseAndRunAsync(BackupTaskViewModel vm)
        {
            Logger.Info($"[Protection] '{vm.Task.Name}' : activite confirmee comme normale par l'utilisateur.");
            vm.Task.ProtectionHold = null;
            // The hold is cleared and saved before the run, so the release persists even if
            // RunTaskAsync then refuses because another manual run is recorded.
            await _taskManager.SaveTasksAsync();
            // Raising Task makes bindings that read the hold through the task refresh.
            vm.RaisePropertyChanged(nameof(BackupTaskViewModel.Task));

            // Libérée : la copie est relancée sans nouveau contrôle anti-ransomware.
            await RunTaskAsync(vm, skipRansomwareCheck: true);
        }

        private async Task VerifyNowAsync(BackupTaskViewModel vm)
        {
            // Nothing happens without a verification service or when this task is already being
            // verified.
            if (vm == null || _verification == null || vm.IsVerifying)
            {
                return;
            }

            // Verification is refused while a copy runs, whether it is marked on the wrapper or
            // only known to the scheduler.
            if (vm.IsRunning || _schedulerService.IsTaskRunning(vm.Task.Id))
            {
                MessageBox.Show(Loc.T("Verify_Busy"), vm.Task.Name, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            vm.IsVerifying = true;
            // Placeholder text with zero done, shown until the first progress event arrives.
            vm.VerificationProgressText = Loc.F("Verify_InProgressFull", 0, "…");
            List<VerificationReport> reports;

            try
            {
                reports = await _verification.VerifyNowAsync(vm.Task);
            }
            finally
            {
                // Reset in finally, so a failing verification still clears the flag; the exception
                // then reaches ShowErrors.
                vm.IsVerifying = false;
                vm.RaisePropertyChanged(nameof(BackupTaskViewModel.Task));
            }
            // No box is shown when there are no reports or when every report was cancelled without
            // a fatal error.
            if (reports.Count == 0 || reports.All(r => r.Cancelled && r.FatalError == null))
            {
                return;
            }

            var lines = new List<string>();
            // Cancelled reports are skipped unless they carry a fatal error, in which case that
            // error is shown as their line.
            foreach (var report in reports.Where(r => !r.Cancelled || r.FatalError != null))
            {
                if (report.FatalError != null)
                {
                    lines.Add(report.FatalError);
                }
                else if (report.IsHealthy)
                {
                    lines.Add(Loc.F("Verify_ResultOk", Loc.Number(report.Checked)));
                }
                else
                {
                    lines.Add(Loc.F("Verify_ResultProblems", Loc.Count(report.Damaged + report.Missing, "DamagedCopies"), Loc.Number(report.Checked)));
                    // At most five problems are listed per report, each prefixed with a bullet.
                    lines.AddRange(report.Problems.Take(5).Select(p => "• " + p));
                }

                if (report.WithoutFingerprint > 0)
                {
                    lines.Add(Loc.F("Verify_WithoutFingerprint", Loc.Number(report.WithoutFingerprint)));
                }
            }

            // The information icon is used only when no report has a fatal error and each one is
            // cancelled or healthy; one healthy and one plainly cancelled report still count as
            // healthy.
            bool healthy = reports.All(r => r.FatalError == null && (r.Cancelled || r.IsHealthy));

            MessageBox.Show(
                string.Join(Environment.NewLine + Environment.NewLine, lines),
                Loc.F("Verify_ResultTitle", vm.Task.Name),
                MessageBoxButton.OK,
                healthy ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void OnVerificationProgress(object sender, VerificationProgressEventArgs e)
        {
            // InvokeAsync does not block the verifier's thread; the null check on
            // Application.Current keeps a late event from throwing when no application object is
            // available.
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                var taskVm = Tasks.FirstOrDefault(t => t.Task.Id == e.TaskId);
                if (taskVm == null) return;

                // The finished event clears the flag even for verifications not started from
                // VerifyNowAsync.
                if (e.Finished)
                {
                    taskVm.IsVerifying = false;
                    taskVm.RaisePropertyChanged(nameof(BackupTaskViewModel.Task));
                    return;
                }

                taskVm.IsVerifying = true;
                // The text key depends on whether the check is full or quick, with done and total
                // counts filled in.
                taskVm.VerificationProgressText = Loc.F(
                    e.Full ? "Verify_InProgressFull" : "Verify_InProgressQuick",
                    e.Done, e.Total);
            });
        }

        private async Task RunTaskAsync(BackupTaskViewModel taskVm, bool skipRansomwareCheck = false)
        {
            if (taskVm == null) return;

            // The guard allows one manual run at a time; if the recorded id is no longer in the
            // list, a generic task name is shown instead.
            if (!string.IsNullOrEmpty(RunningTaskId))
            {
                var running = Tasks.FirstOrDefault(t => t.Task.Id == RunningTaskId);
                MessageBox.Show(
                    Loc.F("Tasks_AnotherRunning", running?.Task.Name ?? Loc.T("Tasks_UnknownTask")),
                    Loc.T("Tasks_AnotherRunningTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Créer un token d'annulation
            var cancellationTokenSource = new CancellationTokenSource();
            
            
            // The running state is set before the try, so the finally block always undoes it,
            // including on an early cancellation.
            RunningTaskId = taskVm.Task.Id;
            taskVm.IsRunning = true;
            taskVm.CancellationTokenSource = cancellationTokenSource;
    
            try
            {
                try
                {
                    // Activité suspecte : l'utilisateur est consulté avant que la copie ne se poursuive.
                    var owner = Application.Current.MainWindow;
                    // The main window is read on the UI thread before the copy starts; the
                    // callback may then be invoked from another thread and marshals the dialog
                    // back, returning its Task of bool for the copy to await.
                    Func<SuspicionReport, Task<bool>> askUser = report =>
                    {
                        // La copie tourne hors du thread de l'interface : la boîte s'ouvre
                        // sur le thread de l'interface, et la copie attend la réponse.
                        return Application.Current.Dispatcher.InvokeAsync(() =>
                            SuspiciousActivityDialog.AskBeforeBackup(owner, taskVm.Task.Name, report)).Task;
                    };

                    // The run is tagged as manual and receives the user's token; the ransomware
                    // check is skipped only when called after a hold release.
                    BackupResult result = await _schedulerService.ExecuteTaskAsync(
                        taskVm.Task, cancellationTokenSource.Token, BackupTrigger.Manual, confirmSuspicious: askUser, skipRansomwareCheck: skipRansomwareCheck);

                    // Mettre à jour le résultat
                    taskVm.LastResult = result;
                    taskVm.RaisePropertyChanged(nameof(BackupTaskViewModel.Task));

                    // A missing disk shows the result's first error, and an already running task
                    // shows a fixed message; neither case is reported as a cancellation.
                    if (result.DiskNotConnected || result.AlreadyRunning )
                    {
                        MessageBox.Show(
                            result.DiskNotConnected
                                ? result.Errors.FirstOrDefault()
                                : Loc.T("Tasks_AlreadyRunning"),
                            taskVm.Task.Name,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else if (result.Status == BackupStatus.Cancelled)
                    {
                        MessageBox.Show(
                            Loc.F("Tasks_Cancelled", taskVm.Task.Name),
                            Loc.T("Tasks_CancelledTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Copie annulée : rien à afficher, le nettoyage se fait ci-dessous.
                    return;
                }
            }
            finally
            {
                // Nettoyage
                RunningTaskId = null;
                // Any exception other than a cancellation still passes through here before
                // reaching the RunTask wrapper.
                taskVm.IsRunning = false;
                taskVm.Progress = null;
                taskVm.CancellationTokenSource = null;
                // The reference is cleared before Dispose; a CancelTask call that races with this
                // is absorbed by its ObjectDisposedException catch.
                cancellationTokenSource.Dispose();
            }
        }

        private async Task ToggleTaskAsync(BackupTaskViewModel taskVm)
        {
            if (taskVm == null) return;

            try
            {
                // The new state is the inverse of the task's current flag; the wrapper itself is
                // not changed here.
                bool newState = !taskVm.Task.IsActive;
                await _taskManager.SetTaskActiveAsync(taskVm.Task.Id, newState);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Loc.F("Tasks_ToggleError", ex.Message),
                    Loc.T("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        // Event handlers
        private void OnTaskAdded(object sender, BackupTask task)
        {
            // Health is recomputed for the whole list, not only for the added task.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var vm = new BackupTaskViewModel(task)
                {
                    NextExecution = _schedulerService.GetNextExecution(task)
                };
                Tasks.Add(vm);
                RefreshHealth();
            });
        }

        private void OnTaskUpdated(object sender, BackupTask task)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Logger.Log($"[TasksViewModel] Tâche mise à jour: '{task.Name}' - Type: {task.ScheduleType}, Active: {task.IsActive}");

                var vm = Tasks.FirstOrDefault(t => t.Task.Id == task.Id);
                if (vm != null)
                {
                    // The wrapper takes the updated task object and its next run time is
                    // recomputed; an unknown id adds nothing, but health is still refreshed.
                    vm.Task = task;
                    vm.NextExecution = _schedulerService.GetNextExecution(task);

                    Logger.Log($"[TasksViewModel] Prochaine exécution calculée: {vm.NextExecution}");
                }

                RefreshHealth();
            });
        }

        private void OnTaskRemoved(object sender, string taskId)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Removing the wrapper also raises HasNoTasks and TasksCountText through
                // CollectionChanged.
                var vm = Tasks.FirstOrDefault(t => t.Task.Id == taskId);
                if (vm != null)
                    Tasks.Remove(vm);
            });
        }

        private void OnBackupProgress(object sender, BackupProgressEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var taskVm = Tasks.FirstOrDefault(vm => vm.Task.Id == e.TaskId);
                if (taskVm != null)
                {
                    // Every task's progress is stored on its wrapper; CurrentProgress follows only
                    // the manual run.
                    taskVm.Progress = e.Progress;
                }
                
                // Mettre à jour la progression globale si c'est la tâche en cours
                if (e.TaskId == RunningTaskId)
                {
                    CurrentProgress = e.Progress;
                }
            });
        }

        private void OnBackupCompleted(object sender, BackupCompletedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var taskVm = Tasks.FirstOrDefault(vm => vm.Task.Id == e.Task.Id);
                
                if (taskVm != null)
                {
                    // Si ce n'est pas la tâche actuellement en cours, désactiver IsRunning
                    if (e.Task.Id != RunningTaskId)
                    {
                        // For the manual run, RunTaskAsync's finally resets these two values; here
                        // they are reset only for other runs, such as scheduled ones.
                        taskVm.IsRunning = false;
                        taskVm.Progress = null;
                    }

                    // Copie réussie sur un disque : ce disque devient éjectable depuis la tâche.
                    if (e.Result.Status == BackupStatus.Success && e.Result.DiskRoot != null)
                    {
                        // Only a successful copy that reports a disk root makes that disk
                        // ejectable from the task.
                        taskVm.EjectRoot = e.Result.DiskRoot;
                    }

                    taskVm.LastResult = e.Result;
                    // LastRun is set on the wrapper's task object from the result's end time,
                    // before the next run time is recomputed from the event's task.
                    taskVm.Task.LastRun = e.Result.EndTime;
                    taskVm.NextExecution = _schedulerService.GetNextExecution(e.Task);

                    // Forcer la mise à jour de l'interface
                    taskVm.RaisePropertyChanged(nameof(BackupTaskViewModel.Task));

                }

                RefreshHealth();
            });
        }


        // INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // Every caller here passes nameof explicitly, so CallerMemberName never fills in the
            // name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
