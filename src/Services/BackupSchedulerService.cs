using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CalreZo.Helpers;
using CalreZo.Models;
using Timer = System.Timers.Timer;

namespace CalreZo.Services
{
    public class BackupSchedulerService : IDisposable
    {
        private readonly BackupTaskManager _taskManager;
        private readonly BackupService _backupService;
        private readonly BackupHistoryService _historyService;
        private readonly Timer _checkTimer;
        private readonly SemaphoreSlim _executionSemaphore;
        /// <summary>
        /// This is only read or written while _executionSemaphore is held.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastExecutions;
        /// <summary>
        /// These ids belong to this process only. Other processes are covered by the named
        /// semaphore.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _runningTaskIds = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// These are tasks picked for a disk-connect run but not yet finished, so a second
        /// detection does not queue them again.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _queuedDiskTaskIds = new ConcurrentDictionary<string, byte>();
        private bool _isRunning;

        /// <summary>
        /// This maps a task id to the last postponement reason logged for it. It is only used
        /// inside the semaphore.
        /// </summary>
        private readonly Dictionary<string, string> _postponeLogged = new Dictionary<string, string>();

        /// <summary>
        /// Dernier avertissement de sante par lecteur et etat :
        /// pas plus d un avertissement systeme toutes les 24 heures.
        /// </summary>
        private readonly Dictionary<string, DateTime> _diskWarned = new Dictionary<string, DateTime>();

        /// <summary>
        /// Notification systeme (vers le Tray), pour les evenements qui arrivent hors programmation : disque branche.
        /// </summary>
        public Action<string, string> Notify { get; set; }

        public event EventHandler<BackupStartedEventArgs> BackupStarted;
        public event EventHandler<BackupCompletedEventArgs> BackupCompleted;
        public event EventHandler<BackupProgressEventArgs> BackupProgress;

        public BackupSchedulerService(
            BackupTaskManager taskManager,
            BackupService backupService,
            BackupHistoryService historyService)
        {
            _taskManager = taskManager ?? throw new ArgumentNullException(nameof(taskManager));
            _backupService = backupService ?? throw new ArgumentNullException(nameof(backupService));
            _historyService = historyService ?? throw new ArgumentNullException(nameof(historyService));

            _executionSemaphore = new SemaphoreSlim(1, 1);
            _lastExecutions = new Dictionary<string, DateTime>();

            // Timer pour vérifier les tâches planifiées toutes les minutes
            _checkTimer = new Timer(60000); // 60 secondes = 1 minute
            _checkTimer.Elapsed += CheckScheduledTasks;
            _checkTimer.AutoReset = true;

            // S'abonner aux événements de mise à jour des tâches
            _taskManager.TaskAdded += OnTaskAdded;
            _taskManager.TaskUpdated += OnTaskUpdated;
            
            Logger.Log($"[Scheduler] Service créé, timer configuré pour 60 secondes");
        }

        public void Start()
        {
            // Start is idempotent; a second call does not start a second check.
            if (_isRunning) return;

            _isRunning = true;
            _checkTimer.Start();
            Logger.Log($"[Scheduler] Service de planification démarré - Vérification toutes les {_checkTimer.Interval/1000} secondes");
            Logger.Log($"[Scheduler] Timer démarré: {_checkTimer.Enabled}");
            
            // Premiere verification au demarrage, hors du thread de l interface
            // (le calcul des tâches à exécuter doit se faire sur un fond)
            Logger.Log("[Scheduler] Vérification immédiate des tâches...");
            // This first check runs right away instead of waiting a full minute.
            Task.Run(() => CheckScheduledTasks(null, null));
        }

        public void Stop()
        {
            if (!_isRunning) return;

            _isRunning = false;
            _checkTimer.Stop();
        }

        /// <summary>Vérifie toutes les minutes si des tâches sont à exécuter</summary>
        private async void CheckScheduledTasks(object? sender, ElapsedEventArgs e)
        {
            // The timer or a queued Task.Run can still call in after Stop, so this check is
            // needed.
            if (!_isRunning)
            {
                return;
            }
            
            Logger.Debug($"[Scheduler] Vérification des tâches à {DateTime.Now:HH:mm:ss}");

            // Eviter les executions simultanées
            if (!await _executionSemaphore.WaitAsync(0))
            {
                Logger.Log($"[Scheduler] Vérification déjà en cours, ignorée");
                return;
            }

            try
            {
                // Deleguer la detection des taches dues au gestionnaire.
                // Une seule logique de decision, partagee avec l ecran de gestion.
                var tasksToRun = _taskManager.GetTasksToRunNow();
                Logger.Log($"[Scheduler] {tasksToRun.Count} tâche(s) à exécuter");

                foreach (var task in tasksToRun)
                {
                    // Suspendue pour cause de chiffrement suspect : aucun lancement automatique.
                    if (task.ProtectionHold != null)
                    {
                        Logger.Info($"[Scheduler] '{task.Name}' suspendue (activite suspecte du {task.ProtectionHold.Date:g}) : sauvegarde planifiee ignoree.");
                        continue;
                    }

                    // Heures silencieuses / sur batterie : on repousse la sauvegarde automatique
                    // au lieu du lancement manuel (lui n'est jamais repousse). Le motif est journalise
                    // une seule fois par periode de report, pas a chaque verification de la minute.
                    var postponed = RunConditions.PostponeReason(task);
                    if (postponed != null)
                    {
                        // Signale le report seulement s il n etait pas deja signale avec le meme motif.
                        if (!_postponeLogged.TryGetValue(task.Id, out var previous) || previous != postponed)
                        {
                            _postponeLogged[task.Id] = postponed;
                            Logger.Info($"[Scheduler] '{task.Name}' reportee : {postponed}");
                        }
                        continue;
                    }
                    // Clearing the entry here means a later postponement is logged again, even
                    // with the same reason.
                    _postponeLogged.Remove(task.Id);

                    // Éviter les exécutions trop rapprochées (protection supplémentaire)
                    if (_lastExecutions.TryGetValue(task.Id, out var lastExecution))
                    {
                        var timeSinceLastRun = (DateTime.Now - lastExecution).TotalMinutes;
                        if (timeSinceLastRun < 5)
                        {
                            Logger.Log($"[Scheduler] Tâche '{task.Name}' déjà exécutée il y a {timeSinceLastRun:F1} minutes");
                            continue;
                        }
                    }

                    // Exécuter la tâche
                    Logger.Log($"[Scheduler] Exécution de la tâche '{task.Name}'...");
                    
                    using var taskCts = new CancellationTokenSource();
                    // Les garde-fous s appliquent aussi aux sauvegardes planifiees.
                    await ExecuteTaskAsync(task, taskCts.Token, BackupTrigger.Scheduled);
                    // The time is recorded after the run whatever its outcome, including an
                    // already-running result.
                    _lastExecutions[task.Id] = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[Scheduler] Erreur lors de la vérification : {ex.Message}");
            }
            finally
            {
                _executionSemaphore.Release();
            }
        }

        /// <summary>Exécute une tâche de sauvegarde</summary>
        public async Task<BackupResult> ExecuteTaskAsync(
            BackupTask task,
            CancellationToken cancellationToken = default,
            BackupTrigger trigger = BackupTrigger.Manual,
            Func<BackupDestination, bool>? onlyDestination = null,
            Func<SuspicionReport, Task<bool>>? confirmSuspicious = null,
            bool skipRansomwareCheck = false)
        {
            // Sauvegarde suspendue pour cause de chiffrement : seule l execution manuelle explicite est admise.
            if (task.ProtectionHold != null && trigger != BackupTrigger.Manual)
            {
                // Anglais pour les sauvegardes automatiques : le Tray peut les traduire a l affichage.
                return new BackupResult
                {
                    TaskName = task.Name,
                    Status = BackupStatus.Error,
                    StartTime = DateTime.Now,
                    EndTime = DateTime.Now,
                    OnHold = true,
                    Errors = { Loc.T("Guard_TaskOnHold") }
                };
            }

            // Deux sauvegardes de la meme tache sur les memes fichiers se gêneraient (copies, journaux, retention).
            if (!_runningTaskIds.TryAdd(task.Id, 0))
            {
                Logger.Info($"[Scheduler] '{task.Name}' deja en cours, execution ignoree ({trigger}).");
                return AlreadyRunningResult(task);
            }
            // Sous MSIX chaque processus a son propre ConcurrentDictionary : l'interface et l'agent ne se voient pas.
            // Le verrou nomme couvre aussi le cas ou l'interface et l'agent lancent la meme tache en meme temps.
            var crossProcess = OpenTaskLock(task);
            // Attente nulle : si un autre processus tient deja le verrou, on abandonne.
            if (crossProcess != null && !crossProcess.WaitOne(TimeSpan.Zero))
            {
                Logger.Info($"[Scheduler] '{task.Name}' deja en cours dans un autre processus.");
                crossProcess.Dispose();
                // The in-process mark is removed here because the finally below never runs on this
                // path. Without it, the task would stay marked as running in this process.
                _runningTaskIds.TryRemove(task.Id, out _);
                return AlreadyRunningResult(task);
            }
            var result = new BackupResult
            {
                TaskName = task.Name,
                BackupType = BackupTypeHelper.Parse(task.BackupType),
                StartTime = DateTime.Now
            };
            var started = false;
            // Le scan antirançongiciel ne sert qu'a la premiere sauvegarde : celles qui suivent dans cette meme execution n'en
            // gardent aucun interet, et repousseraient l'evenement OnBackupStarted (donc le demarrage
            // affiche a l'interface) sous le nombre de destinations.
            var guardConfirmed = skipRansomwareCheck;
            var stoppedBySuspicion = false;

            try
            {
                task.EnsureDestinations();
                var destinations = task.Destinations
                    .Where(d => d.Enabled && (onlyDestination == null || onlyDestination(d)))
                    .ToList();
                // This returns without a history entry and without updating the last run. The
                // finally block still sets EndTime and raises BackupCompleted.
                if (destinations.Count == 0)
                {
                    result.Status = BackupStatus.Error;
                    result.Errors.Add(Loc.T("Engine_NoActiveDestination"));
                    return result;
                }

                // Quota horaire en réseau limité : en automatique seulement, une sauvegarde manuelle va de toute façon jusqu'au bout.
                var skipRemote = trigger != BackupTrigger.Manual
                                 && destinations.Any(d => d.IsRemote)
                                 && RunConditions.SkipRemoteNow(task);

                // Le pre-traitement prepare la source : rien d'utile a sauver, on s'arrete avant le premier octet.
                var commandDestination = DestinationVariable(destinations);
                var hasCommands = !string.IsNullOrWhiteSpace(task.PreCommand) || !string.IsNullOrWhiteSpace(task.PostCommand);
                var (proceed, preFailed) = await RunPreCommandAsync(task, result, commandDestination, cancellationToken);
                // A blocked pre command still runs the post command and writes history.
                // UpdateLastRunAsync is not called, so the task's last run is left unchanged.
                if (!proceed)
                {
                    result.Status = BackupStatus.Error;
                    result.EndTime = DateTime.Now;
                    // Le post-traitement libere les ressources preparees par le pre-traitement.
                    await RunPostCommandAsync(task, result, commandDestination);
                    await _historyService.AddHistoryItemAsync(result, task.Id);
                    return result;
                }

                // Le préfixe distingue les copies quand plusieurs destinations sont actives
                var multiple = task.Destinations.Count(d => d.Enabled) > 1;

                // Volumes branches, lus une seule fois pour toutes les destinations sur disque.
                var connected = destinations.Any(d => d.IsDisk)
                    ? await Task.Run(Volumes.GetConnected, cancellationToken)
                    : new List<VolumeInfo>();

                for (var index = 0; index < destinations.Count; index++)
                {
                    var destination = destinations[index];
                    var label = destination.ShortName;
                    var prefix = multiple ? $"[{label}] " : string.Empty;

                    ResolvedDisk? disk = null;
                    BackupResult part;

                    // Disque absent (ou autre disque que celui designe) : on saute cette
                    // copie sans arreter les autres, et on note les sauvegardes manquees.
                    if (destination.IsDisk)
                    {
                        disk = DiskBackupPolicy.Resolve(destination, connected);
                        if (disk == null)
                        {
                            // En planifie, la destination attend le branchement de son disque.
                            if (trigger == BackupTrigger.Scheduled)
                            {
                                // This is cleared again at the point below where the disk is found
                                // and the copy starts.
                                destination.WaitingForDisk = true;
                            }

                            // Au branchement : une sauvegarde planifiee est ratee (rattrapage
                            // si la tache s'y prete), un disque jamais ete sur place est un
                            // simple rappel des la premiere tentative.
                            var catchUpOnConnect = destination.RunOnDiskConnect
                                                   || trigger == BackupTrigger.Scheduled;
                            part = new BackupResult
                            {
                                Status = BackupStatus.Error,
                                DiskNotConnected = true,
                                Errors = { Loc.F(catchUpOnConnect ? "Engine_DiskMissingCatchUp"
                                                                  : "Engine_DiskMissingRetry", label) }
                            };
                            // LastRun is not updated for a missing disk, because continue skips
                            // the bookkeeping below.
                            destination.LastError = part.Errors[0];
                            MergeDestinationResult(result, part, prefix);
                            continue;
                        }
                    }

                    // Réseau limité : cette destination attend la prochaine connexion
                    if (destination.IsRemote && skipRemote)
                    {
                        part = new BackupResult
                        {
                            Status = BackupStatus.Warning,
                            Warnings = { Loc.F("Engine_MeteredSkipped", label) }
                        };
                        Logger.Info($"[Scheduler] '{task.Name}' : {label} reporte, connexion limitee.");
                        MergeDestinationResult(result, part, prefix);
                        continue;
                    }

                    // BackupStarted fires at most once, and only when a destination actually
                    // starts copying. If every destination is skipped, only BackupCompleted is
                    // raised.
                    if (!started)
                    {
                        BackupStarted?.Invoke(this, new BackupStartedEventArgs { Task = task });
                        started = true;
                    }

                    // Copie de l'indice : un rapport en retard (Progress poste sur le contexte) garde sa destination.
                    var position = index;
                    // Integer division keeps the combined figure between 0 and 100. With 3
                    // destinations and the second at 50%, (1 * 100 + 50) / 3 = 50. Destinations
                    // that were skipped still count in the divisor.
                    var progress = new Progress<BackupProgress>(p =>
                    {
                        // L'agrégation reste bornée à cent pour cent quel que soit le nombre de destinations
                        BackupProgress?.Invoke(this, new BackupProgressEventArgs
                        {
                            TaskId = task.Id,
                            Progress = new BackupProgress
                            {
                                Percentage = (position * 100 + p.Percentage) / destinations.Count,
                                Status = prefix + p.Status
                            }
                        });
                    });

                    // Une erreur sur une destination ne bloque pas les autres : on la note
                    // et on passe a la suivante.
                    try
                    {
                        if (destination.IsRemote)
                        {
                            part = await ExecuteRemoteBackupAsync(
                                task,
                                destination,
                                progress,
                                cancellationToken,
                                trigger == BackupTrigger.Manual ? confirmSuspicious : null,
                                guardConfirmed);
                        }
                        else
                        {
                            // When a disk is found, its resolved path replaces the configured one
                            // and is written back to the destination.
                            var path = disk?.DestinationPath ?? destination.Path;
                            if (disk != null)
                            {
                                // Chemin effectif sur le lecteur trouve
                                destination.Path = path;
                                destination.WaitingForDisk = false;
                                disk.Disk.LastRoot = disk.Volume.Root;
                                disk.Disk.Label = disk.Volume.Label;
                                Logger.Info($"[Scheduler] '{task.Name}' : disque {disk.Volume.DisplayName} -> {path}");
                            }
                            var engine = new BackupService(progress)
                            {
                                // Garde-fous partages par les destinations d une meme sauvegarde
                                ConfirmSuspicious = trigger == BackupTrigger.Manual ? confirmSuspicious : null,
                                SkipRansomwareCheck = guardConfirmed,
                                ForceRecopy = destination.PendingRecopy.Count > 0
                                                    ? destination.PendingRecopy.ToList() : null
                            };
                            // Disque en mauvaise sante : la sauvegarde passe quand meme.
                            await WarnIfDiskUnhealthyAsync(result, path, label, cancellationToken);
                            part = await engine.PerformBackupAsync(task, path, cancellationToken);
                            // Depot best-effort : un disque absent ou en lecture seule ne casse pas la sauvegarde.
                            await RecoveryKeyService.DepositLocalAsync(task, destination, path);
                            if (disk != null)
                            {
                                // Le composant en charge des notifications affiche le vrai nom du lecteur
                                result.DiskRoot = disk.Volume.Root;
                                result.DiskLabel = disk.Volume.DisplayName;
                                if (part.Status == BackupStatus.Success)
                                {
                                    disk.Disk.LastSuccessfulRun = DateTime.Now;
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        part = new BackupResult { Status = BackupStatus.Cancelled };
                    }
                    catch (Exception ex)
                    {
                        part = new BackupResult
                        {
                            Status = BackupStatus.Error,
                            Errors = { Loc.F("Engine_FatalError", ex.Message) }
                        };
                    }

                    destination.LastRun = DateTime.Now;
                    if (part.Status == BackupStatus.Success)
                    {
                        destination.LastSuccessfulRun = destination.LastRun;
                    }
                    // Motif du dernier passage anormal : la fiche de la destination l'affiche.
                    // Vide apres un succes ou une annulation.
                    destination.LastError = part.Status is not (BackupStatus.Success or BackupStatus.Cancelled)
                        ? part.Errors.FirstOrDefault() ?? part.Warnings.FirstOrDefault()
                        : null;
                    MergeDestinationResult(result, part, prefix);

                    // The remaining destinations are neither tried nor added to
                    // DestinationOutcomes.
                    if (part.Status == BackupStatus.Cancelled)
                    {
                        break;
                    }

                    // Copie reussie : les fichiers a recopier l'ont ete, la liste est videe.
                    if (part.Status == BackupStatus.Success && destination.PendingRecopy.Count > 0)
                    {
                        destination.PendingRecopy.Clear();
                        destination.VerificationProblem = null;
                    }

                    // Chiffrement suspect pendant cette copie : on retient le rapport et on arrete
                    // toute la sauvegarde. Si l utilisateur a confirme, le garde-fou est leve pour
                    // les copies suivantes du meme run (plusieurs destinations actives).
                    if (part.Suspicion != null)
                    {
                        result.Suspicion = part.Suspicion;
                        // A suspicion that still ends in Error means it was not confirmed. The
                        // task is put on hold and the remaining destinations are not tried. A
                        // suspicion without an error means it was confirmed, so later copies skip
                        // the check.
                        if (part.Status == BackupStatus.Error)
                        {
                            task.ProtectionHold = new ProtectionHold
                            {
                                Date = DateTime.Now,
                                DestinationName = label,
                                Reasons = part.Suspicion.Reasons.ToList(),
                                Examples = part.Suspicion.Examples.ToList()
                            };
                            Logger.Warning($"[Protection] '{task.Name}' suspendue ({trigger}).");
                            stoppedBySuspicion = true;
                            break;
                        }
                        guardConfirmed = true;
                    }
                }

                result.Status = AggregateStatus(result);

                // Une commande d'avant sauvegarde en echec (non bloquant) a rendu la sauvegarde incomplete : aucun succes.
                if (preFailed && result.Status == BackupStatus.Success)
                {
                    result.Status = BackupStatus.Warning;
                }
                // The post command runs after the status is final and uses CancellationToken.None,
                // so it still runs after a cancelled copy.
                if (hasCommands)
                {
                    await RunPostCommandAsync(task, result, commandDestination);
                }

                // Une execution manuelle qui aboutit leve la suspension pour chiffrement suspect :
                // les sauvegardes planifiees reprennent. Chiffrement encore detecte : la suspension reste.
                if (trigger == BackupTrigger.Manual
                    && task.ProtectionHold != null
                    && !stoppedBySuspicion
                    && result.Status is BackupStatus.Success or BackupStatus.Warning)
                {
                    task.ProtectionHold = null;
                }

                // Toutes les destinations sur disque avaient leur disque absent :
                // l'absence attendue doit se distinguer d'une vraie erreur de copie.
                result.DiskNotConnected = result.DestinationOutcomes.Count > 0
                                          && result.DestinationOutcomes.All(o => o.DiskNotConnected);
                // La source concernee par le resultat du centre de notifications : seulement
                // si une copie a reussi, et pas si une erreur ferait croire qu'elle est sauvegardee.
                if (result.Status != BackupStatus.Success)
                {
                    // DiskRoot is kept on a non-success result only if at least one destination
                    // succeeded.
                    result.DiskRoot = result.DestinationOutcomes.Any(o => o.Status == BackupStatus.Success)
                        ? result.DiskRoot : null;
                }
                result.EndTime = DateTime.Now;

                await _taskManager.UpdateLastRunAsync(task.Id, result.Status == BackupStatus.Success);
                await _historyService.AddHistoryItemAsync(result, task.Id);
            }
            catch (Exception ex)
            {
                result.Status = BackupStatus.Error;
                result.Errors.Add(Loc.F("Engine_FatalError", ex.Message));
            }
            finally
            {
                // The early returns inside the try, such as no active destination, leave EndTime
                // unset. The result is a reference, so setting it here still reaches the caller.
                if (result.EndTime == default)
                {
                    result.EndTime = DateTime.Now;
                }

                // The mark is cleared before BackupCompleted so that handlers calling
                // IsTaskRunning already see the task as finished.
                _runningTaskIds.TryRemove(task.Id, out _);
                if (crossProcess != null)
                {
                    // Release can throw, for example if the token was never taken. That must not
                    // stop the Dispose or the completion event that follow.
                    try
                    {
                        crossProcess.Release();
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("[Scheduler] Verrou : " + ex.Message);
                    }
                    crossProcess.Dispose();
                }
                // This event is raised on every path once the locks are taken, including errors
                // and early returns. It is not raised for the on-hold or already-running returns
                // above.
                BackupCompleted?.Invoke(this, new BackupCompletedEventArgs { Task = task, Result = result });
            }

            return result;
        }

        private static BackupResult AlreadyRunningResult(BackupTask task) => new()
        {
            TaskName = task.Name,
            Status = BackupStatus.Warning,
            StartTime = DateTime.Now,
            EndTime = DateTime.Now,
            AlreadyRunning = true,
            Warnings = { Loc.T("Tasks_AlreadyRunning") }
        };

        /// <summary>Verrou nomme visible de tous les processus : semaphore d'un seul jeton.</summary>
        private static Semaphore? OpenTaskLock(BackupTask task)
        {
            try
            {
                // Un verrou par tache, dans la session courante.
                return new Semaphore(1, 1, @"Local\CalreZo-Tache-" + task.Id, out _);
            }
            catch (Exception ex)
            {
                Logger.Debug("[Scheduler] Verrou inter-processus indisponible : " + ex.Message);
                return null;
            }
        }

        private static void MergeDestinationResult(BackupResult total, BackupResult part, string prefix)
        {
            // Every destination copies the same source, so file counts and sizes take the maximum
            // rather than the sum. Two copies of 100 files report 100. Failed files add up, so 2
            // and 3 failures report 5.
            total.DestinationOutcomes.Add(new DestinationOutcome(part.Status, part.DiskNotConnected));
            total.Errors.AddRange(part.Errors.Select(e => prefix + e));
            total.Warnings.AddRange(part.Warnings.Select(w => prefix + w));
            total.TotalFiles = Math.Max(total.TotalFiles, part.TotalFiles);
            total.ProcessedFiles = Math.Max(total.ProcessedFiles, part.ProcessedFiles);
            total.ProcessedSize = Math.Max(total.ProcessedSize, part.ProcessedSize);
            total.FailedFiles += part.FailedFiles;
        }

        /// <summary>La sauvegarde ne vaut que si toutes les copies ont abouti : la moindre erreur
        /// l'emporte pour ne jamais afficher un « tout va bien » trompeur.</summary>
        private static BackupStatus AggregateStatus(BackupResult result)
        {
            // Cancelled beats every other status, and any Error or Warning blocks Success. Success
            // plus Error gives Warning; Error plus Error gives Error. An empty list would count as
            // Success, but every path through the loop adds an outcome before this is called.
            var outcomes = result.DestinationOutcomes;
            if (outcomes.Any(o => o.Status == BackupStatus.Cancelled))
            {
                return BackupStatus.Cancelled;
            }
            if (outcomes.All(o => o.Status == BackupStatus.Success))
            {
                return BackupStatus.Success;
            }
            return outcomes.Any(o => o.Status is BackupStatus.Success or BackupStatus.Warning)
                ? BackupStatus.Warning
                : BackupStatus.Error;
        }

        /// <summary>True si la tache tourne deja dans ce processus.</summary>
        public bool IsTaskRunning(string taskId)
        {
            return _runningTaskIds.ContainsKey(taskId);
        }

        /// <summary>
        /// Commande d'avant sauvegarde. Retourne (true, false) quand la sauvegarde peut demarrer,
        /// (false, false) quand elle doit s'arreter, (true, true) quand une commande en echec non bloquante a rendu la sauvegarde incomplete.
        /// </summary>
        private async Task<(bool Proceed, bool PreFailed)> RunPreCommandAsync(
            BackupTask task, BackupResult result, string destination, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(task.PreCommand))
            {
                return (true, false);
            }

            Logger.Info($"[Commande] '{task.Name}' : commande d'avant sauvegarde.");
            BackupProgress?.Invoke(this, new BackupProgressEventArgs
            {
                TaskId = task.Id,
                Progress = new BackupProgress { Percentage = 0, Status = Loc.T("Command_RunningPre") }
            });

            var command = await TaskCommandRunner.RunAsync(
                task.PreCommand,
                TaskCommandRunner.Variables(task, destination),
                TaskCommandRunner.Timeout(task.CommandTimeoutMinutes),
                cancellationToken);

            if (command.Succeeded)
            {
                Logger.Info($"[Commande] Avant sauvegarde : {command.Summary}");
                return (true, false);
            }

            var message = Loc.F("Command_PreProblem", command.Summary);
            Logger.Warning($"[Commande] {message}");
            if (!string.IsNullOrWhiteSpace(command.Output))
            {
                Logger.Info($"[Commande] Sortie : {command.Output}");
            }

            // With this flag set, the failure becomes an error and the backup stops. Without it, a
            // warning is added and PreFailed makes sure the run is not reported as Success.
            if (task.StopOnPreCommandFailure)
            {
                result.Errors.Add(message);
                return (false, false);
            }

            // Sauvegarde tout de meme, mais le resultat signale que quelque chose a cloche
            result.Warnings.Add(message);
            return (true, true);
        }

        private async Task RunPostCommandAsync(BackupTask task, BackupResult result, string destination)
        {
            if (string.IsNullOrWhiteSpace(task.PostCommand))
            {
                return;
            }

            Logger.Info($"[Commande] '{task.Name}' : commande d'après sauvegarde.");
            var command = await TaskCommandRunner.RunAsync(
                task.PostCommand,
                TaskCommandRunner.Variables(task, destination, result.Status, result.ProcessedFiles),
                TaskCommandRunner.Timeout(task.CommandTimeoutMinutes),
                CancellationToken.None);

            if (command.Succeeded)
            {
                Logger.Info($"[Commande] Après sauvegarde : {command.Summary}");
                return;
            }

            var message = Loc.F("Command_PostProblem", command.Summary);
            Logger.Warning($"[Commande] {message}");
            if (!string.IsNullOrWhiteSpace(command.Output))
            {
                Logger.Info($"[Commande] Sortie : {command.Output}");
            }

            // La sauvegarde a deja eu lieu : on signale sans changer une erreur en succes
            result.Warnings.Add(message);
            // Only Success is downgraded; an Error or a Cancelled status is left as it is.
            if (result.Status == BackupStatus.Success)
            {
                result.Status = BackupStatus.Warning;
            }
        }

        private static string DestinationVariable(List<BackupDestination> destinations)
        {
            if (destinations.Count == 0)
            {
                return "";
            }
            if (destinations.Count > 1)
            {
                // Several destinations are joined with ";", using the short name for remote ones
                // and the path otherwise. A remote destination named X plus a local path P gives
                // "X;P".
                return string.Join(";", destinations.Select(d => d.IsRemote ? d.ShortName : d.Path));
            }
            return destinations[0].IsRemote ? destinations[0].ShortName : destinations[0].Path;
        }

        /// <summary>
        /// Lit l'etat SMART du disque avant une copie locale.
        /// Ne bloque jamais : disque a surveiller, avertissement dans le resultat et le journal,
        /// plus un avertissement systeme dedoublonne par lecteur et etat sur 24 heures.
        /// </summary>
        private async Task WarnIfDiskUnhealthyAsync(BackupResult result, string path, string label, CancellationToken cancellationToken)
        {
            try
            {
                var health = await Task.Run(() => DiskHealth.ForPath(path), cancellationToken);
                // A null health reading means nothing could be read, and no warning is given.
                if (health == null || !health.NeedsAttention)
                {
                    return;
                }

                var disk = string.IsNullOrWhiteSpace(health.Model) ? label : health.Model;
                result.Warnings.Add(Loc.F("Disk_HealthBackupWarning", disk, health.Summary));
                Logger.Warning($"[Disques] {path} : {health.Summary}");

                // The key combines drive and state, so a change of state warns again at once.
                var key = DiskHealth.DriveLetter(path) + "|" + health.State;
                lock (_diskWarned)
                {
                    // A warning at 10:00 suppresses the system notification until 10:00 the next
                    // day. The result warning and the log line are still added on every run.
                    if (_diskWarned.TryGetValue(key, out var last) && (DateTime.Now - last).TotalHours < 24)
                    {
                        return;
                    }
                    _diskWarned[key] = DateTime.Now;
                }
                Notify?.Invoke(Loc.T("Disk_HealthTitle"), Loc.F("Disk_HealthNotification", disk));
            }
            catch (Exception ex)
            {
                // Lecture impossible (souvent lecteur reseau) : on n'en fait pas une alerte.
                Logger.Debug($"[Disques] Sante non verifiee pour {path} : {ex.Message}");
            }
        }

        /// <summary>
        /// Lance les taches "au demarrage".
        /// Regle anti-rafale : pas de lancement si la derniere sauvegarde est plus recente
        /// que la periode minimale de la tache.
        /// </summary>
        public async Task RunStartupTasksAsync(CancellationToken cancellationToken = default)
        {
            var now = DateTime.Now;
            var tasks = _taskManager.Tasks
                .Where(t => t.IsActive && t.RunAtStartup && t.ProtectionHold == null)
                .ToList();
            if (tasks.Count == 0)
            {
                return;
            }

            Logger.Info($"[Demarrage] {tasks.Count} tache(s) a lancer au demarrage.");

            foreach (var task in tasks)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var minimum = ScheduleCalculator.MinimumPeriod(task);
                // Le redemarrage interrompt souvent la tache au milieu : dans ce cas
                // LastRun ne dit pas que la sauvegarde etait faite, d'ou LastStartupRun.
                var lastEffective = task.LastStartupRun > task.LastRun ? task.LastStartupRun : task.LastRun;
                var lastRun = lastEffective ?? default;
                // With a 24 h minimum and a last backup 20 h ago, the task is skipped.
                if (lastRun != default && now - lastRun < minimum)
                {
                    Logger.Info($"[Demarrage] '{task.Name}' ignoree : derniere sauvegarde il y a moins de {minimum.TotalHours:F0} h.");
                    continue;
                }

                // Conditions de report (heures silencieuses, batterie) : la tache n'est pas lancee
                // maintenant et l'heure de demarrage n'est pas memorisee.
                var postponedBy = RunConditions.PostponeReason(task);
                if (postponedBy != null)
                {
                    Logger.Info($"[Demarrage] '{task.Name}' reportee : {postponedBy}");
                    continue;
                }

                // This is saved before the run, so a restart partway through still counts as a
                // recent startup run.
                task.LastStartupRun = now;
                await _taskManager.SaveTasksAsync();

                // Unlike the minute check, this waits for the semaphore instead of giving up.
                await _executionSemaphore.WaitAsync(cancellationToken);
                try
                {
                    Logger.Info($"[Demarrage] Lancement de '{task.Name}'.");
                    await ExecuteTaskAsync(task, cancellationToken, BackupTrigger.Scheduled);
                    _lastExecutions[task.Id] = DateTime.Now;
                }
                finally
                {
                    _executionSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Des disques viennent d'etre detectes : lance, pour chaque tache, celles de ses
        /// destinations sur disque que la politique de branchement designe.
        /// </summary>
        public async Task HandleDisksAsync(DisksCheckedEventArgs e)
        {
            if (!_isRunning || e.Connected.Count == 0)
            {
                return;
            }

            var now = DateTime.Now;
            var toLaunch = new List<(BackupTask Task, List<string> DestinationIds, string Volume, string Reason)>();

            // Copie: l'interface peut modifier la liste pendant le branchement
            foreach (var task in _taskManager.Tasks.ToList())
            {
                task.EnsureDestinations();
                // Pas de seconde execution par-dessus une activite suspecte (ransomware)
                if (task.ProtectionHold != null || _runningTaskIds.ContainsKey(task.Id)
                    || _queuedDiskTaskIds.ContainsKey(task.Id))
                {
                    continue;
                }

                var destinationIds = new List<string>();
                var volumeName = string.Empty;
                var reason = string.Empty;
                foreach (var destination in task.Destinations.Where(d => d.IsDisk))
                {
                    var present = DiskBackupPolicy.Resolve(destination, e.Connected);
                    if (present == null)
                    {
                        continue;
                    }

                    var arrived = e.Arrived.Any(
                        a => string.Equals(a.VolumeGuidPath, present.Volume.VolumeGuidPath, StringComparison.OrdinalIgnoreCase));
                    if (DiskBackupPolicy.ShouldRunOnDiskPresence(task, destination, arrived, now, out var why))
                    {
                        destinationIds.Add(destination.Id);
                        // When several disk destinations match, the volume name and reason of the
                        // last one are kept.
                        volumeName = present.Volume.DisplayName;
                        reason = why;
                    }
                }

                // TryAdd also stops a concurrent call from queueing the same task. The entry is
                // removed in the finally block below.
                if (destinationIds.Count == 0 || !_queuedDiskTaskIds.TryAdd(task.Id, 0))
                {
                    continue;
                }

                toLaunch.Add((task, destinationIds, volumeName, reason));
            }

            foreach (var launch in toLaunch)
            {
                var (task, destinationIds, volumeName, reason) = launch;
                try
                {
                    Logger.Info($"[Disques] Lancement de '{task.Name}' ({reason}) sur {volumeName}");
                    Notify?.Invoke(Loc.F("Engine_DiskDetectedTitle", volumeName),
                                   Loc.F("Engine_DiskBackupStarted", Loc.Quote(task.Name), reason));

                    // There is no cancellation here: a queued disk run waits for any run in
                    // progress, however long it takes.
                    await _executionSemaphore.WaitAsync();
                    try
                    {
                        await ExecuteTaskAsync(task, CancellationToken.None, BackupTrigger.DiskConnected,
                            d => destinationIds.Contains(d.Id));
                        _lastExecutions[task.Id] = DateTime.Now;
                    }
                    finally
                    {
                        _executionSemaphore.Release();
                    }
                }
                finally
                {
                    _queuedDiskTaskIds.TryRemove(task.Id, out _);
                }
            }
        }

        /// <summary>Exécute une sauvegarde vers un stockage distant (FTP/SFTP)</summary>
        private async Task<BackupResult> ExecuteRemoteBackupAsync(
            BackupTask task,
            BackupDestination destination,
            IProgress<BackupProgress> progress,
            CancellationToken cancellationToken,
            Func<SuspicionReport, Task<bool>>? confirmSuspicious = null,
            bool skipRansomwareCheck = false)
        {
            var result = new BackupResult { TaskName = task.Name, StartTime = DateTime.Now, BackupType = BackupTypeHelper.Parse(task.BackupType) };

            var auth = destination.Ftp;
            if (auth == null || string.IsNullOrWhiteSpace(auth.Host))
            {
                result.Status = BackupStatus.Error;
                result.Errors.Add(Loc.T("Engine_RemoteNotConfigured"));
                return result;
            }

            // L'empreinte peut etre memorisee et le dossier choisi cree pendant la sauvegarde : on sauvegardera.
            var fingerprintBefore = auth.TrustedFingerprint;
            var folderBefore = destination.RemoteFolder;

            var remote = new RemoteBackupService(progress)
            {
                ConfirmSuspicious = confirmSuspicious,
                SkipRansomwareCheck = skipRansomwareCheck,
                ForceRecopy = destination.PendingRecopy.Count > 0
                                    ? destination.PendingRecopy.ToList() : null
            };
            result = await remote.PerformBackupAsync(
                task,
                destination,
                ct => RemoteTransferService.OpenStorageAsync(auth, ct),
                cancellationToken);

            // The fingerprint or folder may have been updated during the transfer. The tasks are
            // saved only when one of them changed.
            if (fingerprintBefore != auth.TrustedFingerprint || folderBefore != destination.RemoteFolder)
            {
                await _taskManager.SaveTasksAsync();
            }

            return result;
        }

        private void ReportProgress(string taskId, int percentage, string status)
        {
            BackupProgress?.Invoke(this, new BackupProgressEventArgs
            {
                TaskId = taskId,
                Progress = new BackupProgress
                {
                    Percentage = percentage,
                    Status = status
                }
            });
        }

        /// <summary>Force une vérification immédiate des tâches planifiées</summary>
        public void ForceImmediateCheck()
        {
            Logger.Log($"[Scheduler] Vérification immédiate forcée");
            Task.Run(() => CheckScheduledTasks(null, null));
        }

        /// <summary>Événement déclenché quand une nouvelle tâche est ajoutée</summary>
        private void OnTaskAdded(object? sender, BackupTask task)
        {
            // Tasks with a "manual" schedule never trigger a check.
            if (task.IsActive && task.ScheduleType != "manual")
            {
                Logger.Log($"[Scheduler] Nouvelle tâche '{task.Name}' ajoutée, vérification immédiate");
                ForceImmediateCheck();
            }
        }

        /// <summary>Événement déclenché quand une tâche est mise à jour</summary>
        private void OnTaskUpdated(object? sender, BackupTask task)
        {
            if (task.IsActive && task.ScheduleType != "manual")
            {
                Logger.Log($"[Scheduler] Tâche '{task.Name}' mise à jour, vérification immédiate");
                ForceImmediateCheck();
            }
        }

        /// <summary>Calcule la prochaine exécution d'une tâche</summary>
        public DateTime? GetNextExecution(BackupTask task)
        {
            return ScheduleCalculator.NextOccurrence(task, DateTime.Now);
        }

        public void Dispose()
        {
            // The timer is stopped before it and the semaphore are disposed. The handlers are
            // unsubscribed so the task manager stops calling this instance.
            Stop();
            _checkTimer?.Dispose();
            _executionSemaphore?.Dispose();
            
            if (_taskManager != null)
            {
                _taskManager.TaskAdded -= OnTaskAdded;
                _taskManager.TaskUpdated -= OnTaskUpdated;
            }
        }
    }
}
