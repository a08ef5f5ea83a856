/*
 * Keeps the history of backups, restores and verifications as an in-memory list, read once from
 * disk by LoadHistoryAsync and rewritten whole on every change. Each Add method turns a result,
 * restore or verification report into a BackupHistoryItem and passes it to AddAsync. AddAsync
 * appends the item, saves, then raises HistoryItemAdded. Two locks work together: _lock guards the
 * list, and _saveLock allows only one file write at a time. Readers get snapshot copies through
 * History. LoadHistoryAsync replaces the list outright, so entries added before it runs are
 * dropped from memory.
 */
using Newtonsoft.Json;
using CalreZo.Helpers;
using CalreZo.Models;

namespace CalreZo.Services
{
    /// <summary>
    /// Historique des sauvegardes, restaurations et vérifications, enregistré dans
    /// history.json du dossier de données.
    /// </summary>
    public class BackupHistoryService
    {
        private readonly string _historyFilePath;
        /// <summary>
        /// Guards _items only and is held just for short in-memory steps, never across an await.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Lets one save write at a time, so concurrent additions never write the file in parallel.
        /// </summary>
        private readonly SemaphoreSlim _saveLock = new(1, 1);
        private List<BackupHistoryItem> _items = new();

        /// <summary>Une entrée vient d'être ajoutée (le tableau de bord se rafraîchit).</summary>
        public event EventHandler<BackupHistoryItem>? HistoryItemAdded;

        public BackupHistoryService()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalreZo");
            // Creates the folder if needed, so the first save has somewhere to write.
            Directory.CreateDirectory(folder);
            _historyFilePath = Path.Combine(folder, "history.json");
        }

        /// <summary>Copie de l'historique : les minuteries la parcourent pendant que des entrées arrivent.</summary>
        public IReadOnlyList<BackupHistoryItem> History
        {
            // ToList under the lock returns a new list, so callers can enumerate without locking.
            // The items themselves are still the shared objects.
            get { lock (_lock) return _items.ToList(); }
        }

        public async Task LoadHistoryAsync()
        {
            try
            {
                // A read that takes longer than 5 seconds is cancelled, and the exception goes
                // through the catch below.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var json = await SafeFile.ReadAllTextWithFallbackAsync(_historyFilePath, cts.Token);
                // A blank file, or JSON that deserializes to null, gives an empty history.
                var items = string.IsNullOrWhiteSpace(json)
                    ? new List<BackupHistoryItem>()
                    : JsonConvert.DeserializeObject<List<BackupHistoryItem>>(json) ?? new List<BackupHistoryItem>();
                lock (_lock) _items = items;
                Logger.Debug($"[Historique] {items.Count} entree(s) chargee(s)");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[Historique] Chargement impossible : {ex.Message}");
                throw; // un historique vide serait enregistre par-dessus
            }
        }

        /// <summary>Retire les entrées de plus de <paramref name="days"/> jours.</summary>
        public async Task CleanupOldHistoryAsync(int days)
        {
            // Entries that started more than days before now are removed, so days = 0 removes
            // every entry started before this moment.
            var limit = DateTime.Now.AddDays(-days);
            int removed;
            lock (_lock) removed = _items.RemoveAll(i => i.StartTime < limit);
            // The file is rewritten only when something was removed.
            if (removed > 0)
            {
                Logger.Info($"[Historique] {removed} entree(s) de plus de {days} jour(s) retiree(s).");
                await SaveAsync();
            }
        }

        /// <summary>
        /// A positive Duration is kept. Otherwise end minus start is used, unless the end is before
        /// the start. For example, Duration zero, start 10:00 and end 10:05 give 5 minutes. Errors
        /// and warnings are copied with ToList, so later changes to the result don't affect the
        /// entry.
        /// </summary>
        public Task AddHistoryItemAsync(BackupResult result, string taskId) => AddAsync(new BackupHistoryItem
        {
            TaskId = taskId,
            TaskName = result.TaskName,
            StartTime = result.StartTime,
            EndTime = result.EndTime,
            Duration = result.Duration > TimeSpan.Zero || result.EndTime < result.StartTime
                ? result.Duration : result.EndTime - result.StartTime,
            Status = result.Status,
            BackupType = result.BackupType,
            TotalFiles = result.TotalFiles,
            ProcessedFiles = result.ProcessedFiles,
            FailedFiles = result.FailedFiles,
            ProcessedSize = result.ProcessedSize,
            Errors = result.Errors.ToList(),
            Warnings = result.Warnings.ToList()
        });

        /// <summary>Restauration depuis l'écran Restaurer : le nom du fichier de sauvegarde en titre.</summary>
        public Task AddRestoreEntryAsync(string? backupFile, string? destination, bool success, string? error)
        {
            // Start and end are both "now", so the entry's duration stays zero, and it counts as
            // one file.
            var now = DateTime.Now;
            var item = new BackupHistoryItem
            {
                TaskId = "RESTORE",
                TaskName = Path.GetFileName((backupFile ?? "").TrimEnd('\\', '/')),
                StartTime = now,
                EndTime = now,
                Status = success ? BackupStatus.Success : BackupStatus.Error,
                ProcessedFiles = success ? 1 : 0,
                TotalFiles = 1
            };
            // An error message is recorded whenever one is given, even when success is true.
            if (error != null)
                item.Errors.Add(error);
            Logger.Info($"[Historique] Restauration de {backupFile} vers {destination} : {item.Status}");
            return AddAsync(item);
        }

        /// <summary>Restauration d'un point de la frise d'une tâche.</summary>
        public Task AddTimelineRestoreEntryAsync(BackupTask task, DateTime pointDate, int restored, long bytes, List<string> errors)
        {
            var now = DateTime.Now;
            Logger.Info($"[Historique] Restauration de '{task.Name}' au {pointDate:g} : {restored} fichier(s), {errors.Count} erreur(s)");
            // No errors gives Success. Errors with some files restored gives Warning, and errors
            // with none restored gives Error. For example, 8 restored and 2 errors give Warning
            // with 10 total files.
            return AddAsync(new BackupHistoryItem
            {
                TaskId = "RESTORE",
                TaskName = task.Name,
                StartTime = now,
                EndTime = now,
                Status = errors.Count == 0 ? BackupStatus.Success : restored > 0 ? BackupStatus.Warning : BackupStatus.Error,
                TotalFiles = restored + errors.Count,
                ProcessedFiles = restored,
                FailedFiles = errors.Count,
                ProcessedSize = bytes,
                Errors = errors.ToList()
            });
        }

        /// <summary>Vérification d'une destination : réussie, ou en erreur avec les problèmes constatés.</summary>
        public Task AddVerificationEntryAsync(BackupTask task, string destinationName, VerificationReport report)
        {
            // The status comes only from IsHealthy. For example, Checked 100, Damaged 2 and
            // Missing 1 give 97 processed and 3 failed.
            var item = new BackupHistoryItem
            {
                TaskId = "VERIFY",
                TaskName = $"{task.Name} ({destinationName})",
                StartTime = report.Date,
                EndTime = report.Date + report.Duration,
                Duration = report.Duration,
                Status = report.IsHealthy ? BackupStatus.Success : BackupStatus.Error,
                TotalFiles = report.Checked,
                ProcessedFiles = report.Checked - report.Damaged - report.Missing,
                FailedFiles = report.Damaged + report.Missing,
                ProcessedSize = report.Bytes,
                Errors = report.Problems.ToList()
            };
            // The fatal error goes first, ahead of the per-file problems.
            if (report.FatalError != null)
                item.Errors.Insert(0, report.FatalError);
            return AddAsync(item);
        }

        /// <summary>Compteurs des sauvegardes (restaurations et vérifications à part).</summary>
        public BackupStatistics GetStatistics()
        {
            // Restore and verification entries are left out. Cancelled and in-progress backups
            // count in the total but in none of the three status counters.
            var backups = History.Where(i => i.TaskId is not ("RESTORE" or "VERIFY")).ToList();
            return new BackupStatistics
            {
                TotalBackups = backups.Count,
                SuccessfulBackups = backups.Count(i => i.Status == BackupStatus.Success),
                WarningBackups = backups.Count(i => i.Status == BackupStatus.Warning),
                FailedBackups = backups.Count(i => i.Status == BackupStatus.Error)
            };
        }

        /// <summary>Les entrées du filtre, les plus récentes d'abord.</summary>
        public List<BackupHistoryItem> GetFilteredHistory(HistoryFilter filter) => History
            .Where(i => filter.Status == null || i.Status == filter.Status)
            .Where(i => filter.StartDate == null || i.StartTime >= filter.StartDate)
            .Where(i => filter.EndDate == null || i.StartTime <= filter.EndDate)
            .OrderByDescending(i => i.StartTime)
            .ToList();

        private async Task AddAsync(BackupHistoryItem item)
        {
            // The item enters memory before the save, so it stays in History even if writing
            // fails.
            lock (_lock) _items.Add(item);
            await SaveAsync();
            // Raised after the save even when it failed, because SaveAsync does not throw.
            HistoryItemAdded?.Invoke(this, item);
        }

        private async Task SaveAsync()
        {
            await _saveLock.WaitAsync();
            try
            {
                string json;
                // Serializing under _lock stops the list from changing during serialization, and
                // the file write then happens outside that lock.
                lock (_lock) json = JsonConvert.SerializeObject(_items, Formatting.Indented);
                await SafeFile.WriteAllTextAtomicAsync(_historyFilePath, json);
            }
            catch (Exception ex)
            {
                // A failed write is only logged: the in-memory history keeps the change, and the
                // next successful save writes it.
                Logger.Warning($"[Historique] Enregistrement impossible : {ex.Message}");
            }
            finally
            {
                // Released in finally so that a failed write does not block every later save.
                _saveLock.Release();
            }
        }
    }
}
