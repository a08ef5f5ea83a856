using Newtonsoft.Json;
using CalreZo.Helpers;
using CalreZo.Models;

namespace CalreZo.Services
{
    /// <summary>
    /// Owns the in-memory task list and persists it to backup-tasks.json under
    /// LocalApplicationData\CalreZo. Every change is saved before its event is raised, so a save
    /// failure throws and the event does not fire.
    /// </summary>
    public class BackupTaskManager
    {
        private readonly string _tasksFilePath;
        private List<BackupTask> _tasks;
        /// <summary>
        /// This wraps the list instance current at the time of the call. LoadTasksAsync replaces
        /// that instance, so a view taken before loading keeps showing the old list.
        /// </summary>
        public IReadOnlyList<BackupTask> Tasks => _tasks.AsReadOnly();

        // Événements pour notifier les changements
        public event EventHandler<BackupTask>? TaskAdded;
        public event EventHandler<BackupTask>? TaskUpdated;
        public event EventHandler<string>? TaskRemoved;

        // Verrou pour éviter les écritures concurrentes dans backup-tasks.json.
        private readonly SemaphoreSlim _saveLock = new SemaphoreSlim(1, 1);

        public BackupTaskManager()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalreZo");
            Directory.CreateDirectory(folder);
            _tasksFilePath = Path.Combine(folder, "backup-tasks.json");
            _tasks = new List<BackupTask>();
        }

        public async Task LoadTasksAsync()
        {
            try
            {
                // The 5-second limit covers only the file read. Running out of time lands in the
                // OperationCanceledException branch.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

                // SafeFile, pas un acces fichier brut : protege du fichier verrouille et
                // fait repli automatiquement sur le .bak si le principal est corrompu.
                var json = await SafeFile.ReadAllTextWithFallbackAsync(_tasksFilePath, cts.Token);

                // An empty or whitespace-only file keeps the current list instead of clearing it.
                if (!string.IsNullOrWhiteSpace(json))
                {
                    // A file whose JSON is the literal null produces an empty list, not a null
                    // field.
                    _tasks = JsonConvert.DeserializeObject<List<BackupTask>>(json) ?? new List<BackupTask>();
                    foreach (var task in _tasks) task.EnsureDestinations(); // migration des taches à destination unique
                    Logger.Log($"[TaskManager] {_tasks.Count} tache(s) chargee(s)");
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Log("Timeout lors du chargement des taches");
                throw; // une liste vide serait enregistree par-dessus les taches
            }
            catch (Exception ex)
            {
                Logger.Log($"Erreur lors du chargement des taches : {ex.Message}");
                // A parse error is rethrown before _tasks is assigned, so the list held before the
                // call remains in place.
                throw;
            }
        }

        public async Task SaveTasksAsync()
        {
            // Sérialiser les écritures : sans ça, deux appels simultanés (ex : le timer d'une
            // tâche auto-désactivée + l'exécution d'une autre tâche déclenchent "LastRun") se
            // marchent dessus et le fichier peut être tronqué/corrompu. Le verrou implique que
            // deux SaveTasksAsync ne tournent jamais en même temps.
            await _saveLock.WaitAsync();
            try
            {
                // Serializing inside the lock means each write reflects the list as it is once
                // this save gets its turn.
                var json = JsonConvert.SerializeObject(_tasks, Formatting.Indented);

                // Écriture atomique + sauvegarde .bak avant remplacement : une coupure de
                // courant en plein milieu ne peut plus laisser un backup-tasks.json tronqué
                // (SafeFile garde aussi l'ancienne version sous .bak pour récupération auto).
                await SafeFile.WriteAllTextAtomicAsync(_tasksFilePath, json);
            }
            catch (Exception ex)
            {
                Logger.Log($"Erreur lors de la sauvegarde des taches : {ex.Message}");
                throw;
            }
            finally
            {
                // Releasing in finally keeps a failed write from blocking every later save.
                _saveLock.Release();
            }
        }

        public async Task<BackupTask> AddTaskAsync(BackupTask task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            if (string.IsNullOrWhiteSpace(task.Name)) throw new ArgumentException(Loc.T("Engine_TaskNameRequired"));
            if (task.SourceFolders == null || task.SourceFolders.Count == 0) throw new ArgumentException(Loc.T("Engine_SourceRequired"));
            // This must run before the count check, because older tasks may hold their destination
            // only in the legacy fields.
            task.EnsureDestinations(); // cohérence destinations <-> anciens champs
            if (task.Destinations.Count == 0) throw new ArgumentException(Loc.T("Engine_DestinationRequired"));
            // Names are unique regardless of case: "Daily" and "daily" conflict.
            if (_tasks.Any(t => t.Name.Equals(task.Name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException(Loc.F("Engine_TaskNameExists", Loc.Quote(task.Name)));

            // The task is added before saving. If the save throws, it stays in memory and
            // TaskAdded is not raised.
            _tasks.Add(task);
            await SaveTasksAsync();
            TaskAdded?.Invoke(this, task);
            return task;
        }

        public async Task UpdateTaskAsync(BackupTask task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            var existing = _tasks.FirstOrDefault(t => t.Id == task.Id);
            // An unknown Id throws here, whereas RemoveTaskAsync silently ignores one.
            if (existing == null) throw new InvalidOperationException(Loc.F("Engine_TaskNotFound", task.Id));
            // The task's own Id is excluded, so changing only the case of its own name is allowed.
            if (_tasks.Any(t => t.Id != task.Id && t.Name.Equals(task.Name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException(Loc.F("Engine_OtherTaskNameExists", Loc.Quote(task.Name)));

            // Log de débogage avant mise à jour
            Logger.Log($"[UpdateTaskAsync] Mise à jour de '{task.Name}' (ID: {task.Id})");
            Logger.Log($"[UpdateTaskAsync] Ancien: Type={existing.ScheduleType}, Heure={existing.ScheduleTime}, Active={existing.IsActive}");
            Logger.Log($"[UpdateTaskAsync] Nouveau: Type={task.ScheduleType}, Heure={task.ScheduleTime}, Active={task.IsActive}");

            var index = _tasks.IndexOf(existing);
            // The stored object is replaced, not updated field by field. References to the
            // previous instance no longer match the list.
            _tasks[index] = task;
            await SaveTasksAsync();
            TaskUpdated?.Invoke(this, task);
        }

        public async Task RemoveTaskAsync(string taskId)
        {
            var task = _tasks.FirstOrDefault(t => t.Id == taskId);
            // An unknown Id is a no-op: no save and no TaskRemoved.
            if (task == null) return;

            _tasks.Remove(task);
            await SaveTasksAsync();
            TaskRemoved?.Invoke(this, taskId);
        }

        public BackupTask? GetTask(string taskId)
        {
            return _tasks.FirstOrDefault(t => t.Id == taskId);
        }

        public List<BackupTask> GetScheduledTasks()
        {
            // "manual" is compared case-sensitively, so "Manual" counts as scheduled.
            return _tasks.Where(t => t.IsActive && t.ScheduleType != "manual").ToList();
        }

        public List<BackupTask> GetTasksToRunNow()
        {
            // On accepte une heure "programmée" passée JUSQU'À 2 minutes : le timer d'application
            // peut tomber quelques secondes après la minute exacte (ou l'app démarrer juste à ce
            // moment-là) et un match strict à la minute ratait alors la tâche → "ne se lance pas du
            // tout à l'heure prévue". Le garde-fou LastRun empêche toute double exécution.
            var now = DateTime.Now;
            var tasksToRun = new List<BackupTask>();

            Logger.Debug($"[GetTasksToRunNow] Vérification à {now:HH:mm:ss}");

            var scheduledTasks = GetScheduledTasks();
            Logger.Debug($"[GetTasksToRunNow] {scheduledTasks.Count} tâche(s) planifiée(s) trouvée(s)");

            foreach (var task in scheduledTasks)
            {
                Logger.Debug($"[GetTasksToRunNow] Vérification de '{task.Name}' - Type: {task.ScheduleType}, Heure: {task.ScheduleTime}");
                if (ShouldRunTask(task, now))
                {
                    Logger.Debug($"[GetTasksToRunNow] -> Tâche '{task.Name}' doit être exécutée");
                    tasksToRun.Add(task);
                }
                else
                {
                    Logger.Debug($"[GetTasksToRunNow] -> Tâche '{task.Name}' ne doit pas être exécutée maintenant");
                }
            }

            return tasksToRun;
        }

        /// <summary>
        /// The checks run in order: no occurrence, occurrence before creation, already run since
        /// the occurrence, run in the last 5 minutes. Example: an hourly task last run at 12:00 is
        /// checked at 13:01. The occurrence is 13:00 and LastRun is below it, so the task runs.
        /// After that run LastRun is 13:01 ≥ 13:00, so it is skipped until 14:00.
        /// </summary>
        private bool ShouldRunTask(BackupTask task, DateTime now)
        {
            var due = ScheduleCalculator.LastOccurrence(task, now);
            if (!due.HasValue) return false; // tache inactive ou jamais programmee

            // Une tache creee apres son occurrence ne la rattrape PAS : sinon une tache "Horaire"
            // creee a 14 h executerait aussitot le creneau de 13 h deja passe.
            if (due.Value < task.Created)
            {
                Logger.Debug($"[ShouldRunTask] {task.Name} : occurrence {due:g} anterieure a la creation.");
                return false;
            }

            // Deja executee depuis cette occurrence : rien a faire. C'est le cas normal hors
            // periode due, et la garantie d'anti-rattrapage quand l'application tourne longtemps.
            if (task.LastRun != default && task.LastRun >= due.Value)
                return false;

            // Filet contre le rebond ponctuel de l'horloge (changement d'heure, DST) qui ferait
            // recalculer la meme occurrence.
            if (task.LastRun != default && (now - task.LastRun).TotalMinutes < 5)
            {
                Logger.Debug($"[ShouldRunTask] {task.Name} : executee il y a moins de 5 minutes, ignoree.");
                return false;
            }

            // The 2-minute threshold only picks the log message; any positive lag still returns
            // true. Example: occurrence 09:00, now 11:30 gives a catch-up with a lag of 2.5 h.
            var lag = now - due.Value;
            if (lag.TotalMinutes > 2)
                Logger.Debug($"[ShouldRunTask] {task.Name} : RATTRAPAGE de l'occurrence du {due:dd/MM/yyyy HH:mm} (retard de {lag.TotalHours:F1} h).");
            else
                Logger.Debug($"[ShouldRunTask] {task.Name} : occurrence {due:dd/MM/yyyy HH:mm} a executer.");

            return true;
        }

        /// <summary>
        /// LastRun takes the time of this call, not the run's start. With succeeded false,
        /// LastSuccessfulRun keeps its previous value. No TaskUpdated is raised here.
        /// </summary>
        public async Task UpdateLastRunAsync(string taskId, bool succeeded = false)
        {
            var task = GetTask(taskId);
            if (task != null)
            {
                task.LastRun = DateTime.Now;
                // Horodatage separe de la derniere reussite : une execution en echec ne doit pas
                // masquer un retard sur les sauvegardes encore utilisables.
                if (succeeded)
                    task.LastSuccessfulRun = task.LastRun;
                await SaveTasksAsync();
            }
        }

        /// <summary>
        /// An unknown Id is ignored without saving or raising an event.
        /// </summary>
        public async Task SetTaskActiveAsync(string taskId, bool isActive)
        {
            var task = GetTask(taskId);
            if (task != null)
            {
                task.IsActive = isActive;
                await SaveTasksAsync();
                TaskUpdated?.Invoke(this, task);
            }
        }
    }
}
