using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalreZo.Models;
using CalreZo.Helpers;

namespace CalreZo.Services
{
    /// <summary>Avancement de la verification d'une destination.</summary>
    public sealed class VerificationProgressEventArgs : EventArgs
    {
        public string TaskId { get; init; } = "";
        public bool Full { get; init; }
        public int Done { get; init; }
        public int Total { get; init; }
        /// <summary>
        /// Finished events leave Done and Total at 0.
        /// </summary>
        public bool Finished { get; init; }
        /// <summary>Rapport sur l'etape terminee.</summary>
        public VerificationReport? Report { get; init; }
    }

    /// <summary>
    /// Verification periodique des sauvegardes conservees.
    ///
    /// Toutes les 30 minutes (premier passage 10 minutes apres le demarrage),
    /// chaque destination active deja sauvegardee est examinee :
    ///   - Verification complete (destinations locales uniquement) : relecture
    ///     de tous les fichiers si la derniere date de plus de VerifyFullDays jours.
    ///   - Sinon, test de restauration sur un echantillon aleatoire de
    ///     <see cref="SampleSize"/> fichiers si le dernier controle date de plus
    ///     de VerifyQuickDays jours.
    ///
    /// Une seule verification a la fois. Si une sauvegarde demarre pendant la
    /// verification de sa tache, la verification est interrompue (reprise au
    /// prochain passage) : la sauvegarde est prioritaire.
    /// </summary>
    public sealed class BackupVerificationService : IDisposable
    {
        public const int SampleSize = 20;

        private readonly BackupTaskManager _taskManager;
        private readonly BackupSchedulerService _scheduler;
        private readonly BackupHistoryService _history;
        private readonly NotificationService _notifications;
        private readonly AppSettingsService _settings;
        private System.Threading.Timer? _timer;
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new();

        public BackupVerificationService(BackupTaskManager taskManager, BackupSchedulerService scheduler,
            BackupHistoryService history, NotificationService notifications, AppSettingsService settings)
        {
            _taskManager = taskManager;
            _scheduler = scheduler;
            _history = history;
            _notifications = notifications;
            _settings = settings;

            // Les backups sont prioritaires : on interrompt une verification qui
            // bloquerait le declenchement. Elle reprendra au prochain passage.
            _scheduler.BackupStarted += (_, e) =>
            {
                // Cancellation surfaces in the verifier as a report with Cancelled set.
                if (_running.TryGetValue(e.Task.Id, out var cts))
                    cts.Cancel();
            };
        }

        /// <summary>Avancement des verifications (fenetre de progression).</summary>
        public event EventHandler<VerificationProgressEventArgs>? Progress;

        /// <summary>Service de courriel, renseigne apres construction.</summary>
        public EmailReportService? Email { get; set; }

        public bool IsVerifying(string taskId) => _running.ContainsKey(taskId);

        /// <summary>Arrete toutes les verifications en cours (fermeture de l'app).</summary>
        public async Task CancelAllAsync()
        {
            foreach (var cts in _running.Values)
            {
                // A source read from _running may already be disposed by a verification that is
                // ending, hence the swallowed ObjectDisposedException.
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
            }

            // On patiente jusqu'a 5 s que les verifications se terminent
            for (int i = 0; i < 50 && !_running.IsEmpty; i++)
                await Task.Delay(100);
        }

        public void Start()
        {
            // The callback does not wait for CheckDueAsync. Overlapping ticks only meet at the
            // gate in VerifyAsync.
            _timer = new System.Threading.Timer(_ => _ = CheckDueAsync(),
                state: null, dueTime: TimeSpan.FromMinutes(10), period: TimeSpan.FromMinutes(30));
        }

        /// <summary>
        /// Lance les verifications dues. Une destination est "due" si sa derniere
        /// verification complete (ou, pour le test de restauration, la plus
        /// recente des deux) est plus vieille que l'intervalle en jours choisi,
        /// ou si aucune verification n'a jamais eu lieu.
        /// </summary>
        public async Task CheckDueAsync()
        {
            var settings = _settings.Current;
            if (!settings.VerifyFullEnabled && !settings.VerifyQuickEnabled)
                return;

            // La verification complete passe avant le test de restauration ;
            // les destinations distantes n'ont que le test de restauration.
            foreach (var task in _taskManager.Tasks.Where(t => t.IsActive).ToList())
            {
                task.EnsureDestinations();
                foreach (var d in task.Destinations.Where(d =>
                             d.Enabled && d.LastSuccessfulRun != null).ToList())
                {
                    // Full rereads exist only for local destinations. When one is due, the restore
                    // test is skipped for this pass.
                    bool dueFull = !d.IsRemote && settings.VerifyFullEnabled
                                   && IsDue(d.LastFullVerification, settings.VerifyFullDays);
                    // A full reread also counts as a restore test, so the more recent of the two
                    // dates is used. With 30 and 7 days, a full check 10 days ago and a quick one
                    // 3 days ago: nothing is due.
                    bool dueQuick = !dueFull && settings.VerifyQuickEnabled
                                   && IsDue(Latest(d.LastQuickVerification, d.LastFullVerification),
                                            settings.VerifyQuickDays);
                    if (!dueFull && !dueQuick)
                        continue;
                    // A destination whose task is backing up or under a protection hold is left
                    // for a later tick.
                    if (_scheduler.IsTaskRunning(task.Id) || task.ProtectionHold != null)
                        continue;

                    string? path = ResolvePath(d);
                    // Remote destinations carry no path (ResolvePath returns null for them); a
                    // local one with no path is unplugged or gone and is skipped.
                    if (path == null && !d.IsRemote)
                        continue;

                    await VerifyAsync(task, d, path, full: dueFull, automatic: true);
                }
            }
        }

        /// <summary>Verification manuelle d'une tâche (toutes ses destinations).</summary>
        public async Task<List<VerificationReport>> VerifyNowAsync(BackupTask task)
        {
            var reports = new List<VerificationReport>();
            task.EnsureDestinations();
            // Local destinations are checked even without a successful run; remote ones need one.
            foreach (var d in task.Destinations.Where(d => d.Enabled && (!d.IsRemote || d.LastSuccessfulRun != null)).ToList())
            {
                string? path = ResolvePath(d);
                if (path == null && !d.IsRemote)
                {
                    // An unplugged disk yields an unsaved report with no dates changed and no
                    // history entry.
                    reports.Add(new VerificationReport
                    {
                        Full = true,
                        FatalError = Loc.F("Timeline_PlugDisk",
                            Loc.QuotedOr(d.Disks.Select(di => di.DisplayName)))
                    });
                    continue;
                }
                var report = await VerifyAsync(task, d, path, full: !d.IsRemote, automatic: false);
                // A null report (task already being verified, or an unexpected exception) is left
                // out of the list.
                if (report != null)
                    reports.Add(report);
            }
            return reports;
        }

        private async Task<VerificationReport?> VerifyAsync(BackupTask task, BackupDestination destination,
            string? path, bool full, bool automatic)
        {
            // Une seule verification a la fois pour ne pas saturer le disque ;
            // si une verification tourne deja pour cette tache, on renonce.
            await _gate.WaitAsync();
            var cts = new CancellationTokenSource();
            try
            {
                // The entry is added only once the gate is held, and the gate is released here by
                // hand: the inner finally that normally releases it is not entered on this path.
                if (!_running.TryAdd(task.Id, cts))
                {
                    _gate.Release();
                    return null;
                }
                try
                {
                    Logger.Info($"[Verification] '{task.Name}' ({destination.ShortName}) : " +
                                (full ? "relecture complete" : "test de restauration"));

                    long lastReport = 0;
                    // The callback runs on the verification thread, not the UI thread, because
                    // InlineProgress captures no context. Progress subscribers must marshal to the
                    // window themselves.
                    var progress = new InlineProgress<(int Done, int Total)>(p =>
                    {
                        // On n'actualise la fenêtre que toutes les 250 ms,
                        // et toujours a la fin
                        long now = Environment.TickCount64;
                        // Intermediate updates closer than 250 ms to the previous one are dropped.
                        // Done == Total always passes: after an update at t = 1000, one at 1100 is
                        // dropped, one at 1260 is shown.
                        if (p.Done < p.Total && now - Interlocked.Read(ref lastReport) < 250)
                            return;
                        Interlocked.Exchange(ref lastReport, now);
                        Progress?.Invoke(this, new VerificationProgressEventArgs
                        {
                            TaskId = task.Id,
                            Full = full,
                            Done = p.Done,
                            Total = p.Total
                        });
                    });

                    // StartNew with an async lambda yields a task of a task. Unwrap makes the
                    // await wait for the report itself, not just for the lambda to reach its first
                    // await.
                    var report = await Task.Factory.StartNew(async () =>
                    {
                        // LongRunning gives a dedicated thread, and the lower priority applies to
                        // that thread. Code after an asynchronous await may resume on an ordinary
                        // pool thread.
                        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                        if (destination.IsRemote)
                        {
                            try
                            {
                                var storage = await RemoteBackupService.OpenTaskStorageAsync(task, destination, cts.Token);
                                using var timeline = new BackupTimeline(task, storage);
                                return await BackupVerifier.VerifyAsync(task, timeline,
                                    full: false, SampleSize, progress, cts.Token);
                            }
                            catch (IOException ex)
                            {
                                // Connexion impossible : cas recuperable, pas un rapport casse
                                return new VerificationReport { Full = false, Cancelled = true, FatalError = ex.Message };
                            }
                        }
                        return await BackupVerifier.VerifyAsync(task, path!, full, SampleSize, progress, cts.Token);
                    }, cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

                    // Interrompue par la sauvegarde en cours : pas de résultat à
                    // enregistrer, pas de rapport au responsable. On reessaiera
                    // au prochain passage, quand cette destination sera libre.
                    if (report.Cancelled)
                    {
                        Logger.Info($"[Verification] '{task.Name}' interrompue (sauvegarde en cours).");
                        return report;
                    }

                    // Chaque étape se relance à son propre rythme : un test de
                    // restauration n'efface pas la dernière relecture complète
                    // (qui, elle, demande un disque branché)
                    if (full)
                        destination.LastFullVerification = report.Date;
                    else
                        destination.LastQuickVerification = report.Date;

                    if (report.IsHealthy)
                    {
                        destination.VerificationProblem = null;
                    }
                    else
                    {
                        // An unreadable catalog or connection message takes precedence. Otherwise
                        // damaged and missing are summed: 2 damaged and 1 missing give a count of
                        // 3.
                        destination.VerificationProblem = report.FatalError
                            ?? Loc.F("Verify_ProblemSummary",
                                Loc.Count(report.Damaged + report.Missing, "DamagedCopies"),
                                report.Date.ToString("d"));
                        // Paths are compared case-insensitively, so a file reported again on a
                        // later check is not queued twice.
                        foreach (var file in report.BadFiles)
                            if (!destination.PendingRecopy.Contains(file, StringComparer.OrdinalIgnoreCase))
                                destination.PendingRecopy.Add(file);
                    }

                    // Persists the new dates and problem before the history entry is written.
                    await _taskManager.SaveTasksAsync();
                    await _history.AddVerificationEntryAsync(task, destination.ShortName, report);

                    if (!report.IsHealthy && automatic)
                    {
                        // Une verification manuelle se voit dans la fenetre qui a montre
                        // l'avancement : pas besoin de la doubler d'une notification
                        // ni d'un courriel
                        Email?.ReportVerificationProblemAsync(task, destination.ShortName, destination.VerificationProblem);
                        _notifications?.ShowNotification(
                            Loc.T("Verify_NotificationTitle"),
                            Loc.F("Verify_Notification", task.Name, destination.VerificationProblem), System.Windows.Forms.ToolTipIcon.Warning);
                    }

                    Logger.Info($"[Verification] '{task.Name}' : {report.Checked} controle(s), " +
                                $"{report.Damaged} abime(s), {report.Missing} manquant(s) {report.FatalError}");
                    return report;
                }
                catch (Exception ex)
                {
                    Logger.Warning($"[Verification] '{task.Name}' : {ex.Message}");
                    return null;
                }
                finally
                {
                    // The task leaves _running before the gate is released and before cts is
                    // disposed at the outer finally. A BackupStarted or CancelAllAsync that
                    // fetched this cts just before removal can therefore reach Cancel on an
                    // already disposed source.
                    _running.TryRemove(task.Id, out _);
                    _gate.Release();
                    Progress?.Invoke(this, new VerificationProgressEventArgs
                    {
                        TaskId = task.Id, Full = full, Finished = true
                    });
                }
            }
            finally
            {
                cts.Dispose();
            }
        }

        private static string? ResolvePath(BackupDestination destination)
        {
            if (destination.IsRemote) return null;
            if (destination.IsDisk)
                return DiskBackupPolicy.Resolve(destination, Volumes.GetConnected())?.DestinationPath;
            return Directory.Exists(destination.Path) ? destination.Path : null;
        }

        private static bool IsDue(DateTime? last, int days)
            => last == null || (DateTime.Now - last.Value).TotalDays >= Math.Max(1, days);

        private static DateTime? Latest(DateTime? a, DateTime? b)
            => a == null ? b : b == null ? a : a > b ? a : b;

        public void Dispose()
        {
            // Cancellation is only requested here; CancelAllAsync is the one that waits, up to 50
            // × 100 ms = 5 s.
            _timer?.Dispose();
            foreach (var cts in _running.Values)
                cts.Cancel();
        }

        /// <summary>IProgress synchrone : le rappel s'execute directement sur le
        /// thread de la verification, sans passer par un contexte capture.</summary>
        private sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
        {
            public void Report(T value) => handler(value);
        }
    }

    /// <summary>Rapport de verification d'une destination de sauvegarde.</summary>
    public sealed class VerificationReport
    {
        public DateTime Date { get; set; } = DateTime.Now;

        /// <summary>Chemins relatifs des fichiers constates abimes ou manquants.</summary>
        public List<string> BadFiles { get; set; } = [];
        public bool Full { get; set; }
        public DateTime? BackupDate { get; set; }
        public TimeSpan Duration { get; set; }
        public int Checked { get; set; }
        public int Damaged { get; set; }
        public int Missing { get; set; }
        public int WithoutFingerprint { get; set; }
        public long Bytes { get; set; }
        public List<string> Problems { get; set; } = [];
        public bool Cancelled { get; set; }
        public string? FatalError { get; set; }
        /// <summary>
        /// Cancelled reports are never healthy. Files without a fingerprint do not affect health.
        /// </summary>
        public bool IsHealthy => !Cancelled && FatalError == null && Damaged == 0 && Missing == 0;
    }

    /// <summary>
    /// Verification de l'integrite de la plus recente sauvegarde d'une destination :
    ///   - Legere : restauration d'un echantillon aleatoire de fichiers et
    ///     comparaison de leurs hash avec le catalogue.
    ///   - Complete : relecture de tous les fichiers (copies ou archives ZIP).
    /// </summary>
    public static class BackupVerifier
    {
        /// <summary>Nombre maximum de problemes detailles conserves (le reste est compte).</summary>
        private const int MaxProblems = 50;

        /// <summary>
        /// Verifie la plus recente sauvegarde d'un dossier (comportement historique).
        /// </summary>
        public static async Task<VerificationReport> VerifyAsync(BackupTask task, string destinationRoot,
            bool full, int sampleSize, IProgress<(int Done, int Total)>? progress, CancellationToken cancellationToken)
        {
            using var timeline = new BackupTimeline(task, destinationRoot);
            return await VerifyAsync(task, timeline, full, sampleSize, progress, cancellationToken);
        }

        /// <summary>
        /// Verifie la plus recente sauvegarde d'une frise (disque ou reseau).
        /// </summary>
        public static async Task<VerificationReport> VerifyAsync(BackupTask task, BackupTimeline timeline,
            bool full, int sampleSize, IProgress<(int Done, int Total)>? progress, CancellationToken cancellationToken)
        {
            // Aller-retour du disque distant pour chacun des controles d'une
            // verification complete : on s'en tient au leger (echantillon aleatoire)
            if (timeline.IsRemote)
                full = false;

            var report = new VerificationReport { Full = full };
            var started = DateTime.Now;
            try
            {
                var points = await timeline.ListPointsAsync(cancellationToken);
                if (points.Count == 0)
                {
                    report.FatalError = Loc.T("Verify_NoBackup");
                    return report;
                }

                // points[0] is taken as the most recent backup point.
                var latest = points[0];
                report.BackupDate = latest.Date;

                TimelineSnapshot snapshot;
                try
                {
                    snapshot = await timeline.LoadAsync(latest, cancellationToken);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    report.FatalError = Loc.T("Verify_CatalogUnreadable");
                    return report;
                }
                catch (InvalidDataException)
                {
                    report.FatalError = Loc.T("Verify_CatalogUnreadable");
                    return report;
                }

                // Entries whose copy failed at backup time are never checked.
                var candidates = snapshot.Files.Where(f => !f.Failed).ToList();
                if (!full)
                {
                    // Shuffle then take: with 5 candidates and a sample of 20, all 5 are checked;
                    // a sample size of 0 or less still checks one file.
                    var random = new Random(Environment.TickCount);
                    candidates = candidates
                        .OrderBy(_ => random.Next())
                        .Take(Math.Max(1, sampleSize))
                        .ToList();
                }

                // ZIP-based backups are reread through their archives, plain copies through their
                // files, and quick checks by restoring.
                if (full && snapshot.Compressed)
                    await VerifyArchivesAsync(timeline, snapshot, candidates, report, progress, cancellationToken);
                else if (full)
                    await VerifyCopiesAsync(timeline, snapshot, candidates, task, report, progress, cancellationToken);
                else
                    await VerifyByRestoringAsync(timeline, snapshot, candidates, report, progress, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The only route to Cancelled from this method. The service treats it as a retry
                // later, not a failure.
                report.Cancelled = true;
            }
            catch (Exception ex)
            {
                report.FatalError = ex.Message;
            }
            finally
            {
                // Duration is set on every exit path, including the early returns above.
                report.Duration = DateTime.Now - started;
            }

            return report;
        }

        /// <summary>
        /// Verification sans decompression du ZIP : on compare les hash des
        /// fichiers copies au catalogue.
        /// </summary>
        private static async Task VerifyCopiesAsync(BackupTimeline timeline, TimelineSnapshot snapshot,
            List<CatalogEntry> entries, BackupTask task, VerificationReport report,
            IProgress<(int, int)>? progress, CancellationToken cancellationToken)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = entries[i];
                // Done is the number of files finished before this one; the final report after the
                // loop sends Done == Total, which the service never throttles.
                progress?.Report((i, entries.Count));

                var path = timeline.ResolveCopyPath(snapshot, entry.Path);
                if (path == null)
                {
                    Missing(report, entry);
                    continue;
                }

                try
                {
                    string hash;
                    // A .enc copy of a file whose catalog name has no .enc is stored encrypted and
                    // must be decrypted to be hashed.
                    if (path.EndsWith(".enc", StringComparison.OrdinalIgnoreCase)
                        && !entry.Path.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrEmpty(timeline.Password))
                        {
                            // Without a password no copy can be checked, so the whole run stops
                            // here. Counts for files before this one stay in the report.
                            report.FatalError = Loc.T("Restore_PasswordRequired");
                            return;
                        }
                        hash = await EncryptionHelper.DecryptToHashAsync(path, timeline.Password, cancellationToken);
                    }
                    else
                    {
                        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
                        hash = await FileHash.ComputeAsync(stream, cancellationToken);
                    }
                    Compare(report, snapshot, entry, hash);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                                or IOException
                                                or UnauthorizedAccessException)
                {
                    Damaged(report, entry, ex.Message);
                }
            }

            progress?.Report((entries.Count, entries.Count));
        }

        /// <summary>
        /// Verification archive : on lit chaque ZIP et on compare les hash des
        /// fichiers contenus au catalogue. Le CRC32 du ZIP est verifie au passage
        /// par le decompresseur (corruption -> InvalidDataException).
        /// </summary>
        private static async Task VerifyArchivesAsync(BackupTimeline timeline, TimelineSnapshot snapshot,
            List<CatalogEntry> entries, VerificationReport report,
            IProgress<(int, int)>? progress, CancellationToken cancellationToken)
        {
            int done = 0;

            // Les fichiers sont regroupes par archive : chaque ZIP n'est ouvert
            // qu'une seule fois.
            var unknown = entries.Where(e => e.Archive == null).ToList();
            foreach (var group in entries.Where(e => e.Archive != null)
                                         .GroupBy(e => e.Archive!, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();

                string zipPath;
                try
                {
                    zipPath = await timeline.OpenArchiveAsync(group.Key, cancellationToken);
                }
                catch (FileNotFoundException)
                {
                    foreach (var e in group) Missing(report, e);
                    // Files of an archive that could not be opened still count toward Done, so the
                    // counter reaches the total.
                    done += group.Count();
                    continue;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    foreach (var e in group) Damaged(report, e, ex.Message);
                    done += group.Count();
                    continue;
                }

                // Compare, Damaged and Missing lock the report, so counts stay consistent while
                // this work runs off the calling thread.
                await Task.Run(() =>
                {
                    try
                    {
                        using var zip = System.IO.Compression.ZipFile.OpenRead(zipPath);
                        foreach (var entry in group)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            progress?.Report((done++, entries.Count));

                            // ZIP entry names use forward slashes; on Windows "docs\a.txt" is
                            // looked up as "docs/a.txt".
                            var zipEntry = zip.GetEntry(entry.Path.Replace(Path.DirectorySeparatorChar, '/'));
                            if (zipEntry == null)
                            {
                                Missing(report, entry);
                                continue;
                            }

                            try
                            {
                                using var stream = zipEntry.Open();
                                using var sink = new HashSinkStream();
                                stream.CopyTo(sink, 81920);
                                Compare(report, snapshot, entry, sink.Finish());
                            }
                            catch (Exception ex) when (ex is InvalidDataException or IOException)
                            {
                                // Le CRC32 de l'archive ne correspond pas : fichier corrompu
                                Damaged(report, entry, ex.Message);
                            }
                        }
                    }
                    catch (InvalidDataException ex)
                    {
                        // Reached when the ZIP itself cannot be read as an archive: every file of
                        // this group is counted damaged.
                        foreach (var entry in group)
                            Damaged(report, entry, ex.Message);
                    }
                }, cancellationToken);
            }

            // Fichiers hors d'une archive connue : repli par restauration
            if (unknown.Count > 0)
                await VerifyByRestoringAsync(timeline, snapshot, unknown, report, null, cancellationToken);

            progress?.Report((entries.Count, entries.Count));
        }

        private static async Task VerifyByRestoringAsync(BackupTimeline timeline, TimelineSnapshot snapshot,
            List<CatalogEntry> entries, VerificationReport report,
            IProgress<(int, int)>? progress, CancellationToken cancellationToken)
        {
            // A fresh directory per run keeps concurrent or leftover runs from sharing files.
            string temp = Directory.CreateDirectory(Path.Combine(
                Path.GetTempPath(), $"CalreZo-Verification-{Guid.NewGuid():N}")).FullName;
            try
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var entry = entries[i];
                    progress?.Report((i, entries.Count));

                    // Files are restored under their index, so two entries with the same name
                    // cannot overwrite each other.
                    string target = Path.Combine(temp, i.ToString());
                    try
                    {
                        await timeline.RestoreFileAsync(snapshot, entry, target, cancellationToken);
                        await using var stream = new FileStream(target, FileMode.Open, FileAccess.Read,
                            FileShare.Read, 81920, FileOptions.Asynchronous);
                        Compare(report, snapshot, entry, await FileHash.ComputeAsync(stream, cancellationToken));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (FileNotFoundException)
                    {
                        Missing(report, entry);
                    }
                    catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                                    or InvalidDataException
                                                    or IOException
                                                    or UnauthorizedAccessException)
                    {
                        Damaged(report, entry, ex.Message);
                    }
                    finally
                    {
                        // Each restored file is deleted right after hashing, so at most one
                        // sampled file occupies temporary space at a time.
                        try { if (File.Exists(target)) File.Delete(target); } catch { }
                    }
                }

                progress?.Report((entries.Count, entries.Count));
            }
            finally
            {
                // Cleanup failures are ignored so they cannot replace the verification result.
                try { Directory.Delete(temp, recursive: true); } catch { }
            }
        }

        private static void Compare(VerificationReport report, TimelineSnapshot snapshot,
            CatalogEntry entry, string hash)
        {
            // Catalogue ancien : le hash n'a pas ete enregistre a la copie, on
            // l'attrape a la source a condition que le fichier n'ait pas bouge
            bool fromCatalog = entry.Hash != null;
            // Old catalogs have no stored hash; the current source file is hashed instead, only
            // when SourceHash accepts it as unchanged.
            string? expected = entry.Hash ?? SourceHash(snapshot, entry);
            bool altered = expected != null && !string.Equals(expected, hash, StringComparison.OrdinalIgnoreCase);

            // Empreinte tiree de la source : si RansomwareGuard repond "false"
            // pour l'en-tete de la source, l'ecart n'est pas retenu et le
            // fichier est compte comme sans empreinte.
            if (altered && !fromCatalog && RansomwareGuard.CheckHeader(snapshot.OriginalPath(entry)) is false)
            {
                expected = null;
                altered = false;
            }

            lock (report)
            {
                report.Checked++;
                report.Bytes += entry.Size;
                // No expected hash means the file counts as checked and without fingerprint, never
                // as damaged.
                if (expected == null)
                {
                    report.WithoutFingerprint++;
                    return;
                }
                if (altered)
                {
                    report.Damaged++;
                    AddProblem(report, entry, Loc.F("Verify_Altered", entry.Path));
                }
            }
        }

        /// <summary>
        /// Hash du fichier source d'une entree, s'il existe encore et n'a pas
        /// bouge depuis le backup (sinon la comparaison par hash n'a plus de sens).
        /// </summary>
        private static string? SourceHash(TimelineSnapshot snapshot, CatalogEntry entry)
        {
            try
            {
                string? source = snapshot.OriginalPath(entry);
                if (source == null)
                    return null;
                var info = new FileInfo(source);
                // Size must match exactly, and the write time may differ by up to 2 s: 1.5 s still
                // compares, 2.5 s returns null.
                if (!info.Exists || info.Length != entry.Size
                    || Math.Abs((info.LastWriteTime - entry.Modified).TotalSeconds) > 2)
                    return null;

                // ReadWrite sharing lets the source be read while another program holds it open
                // for writing.
                using var stream = new FileStream(source, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite, 81920, FileOptions.SequentialScan);
                using var sink = new HashSinkStream();
                stream.CopyTo(sink, 81920);
                return sink.Finish();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static void Damaged(VerificationReport report, CatalogEntry entry, string detail)
        {
            lock (report)
            {
                // Damaged and missing files are also counted as checked, so Checked is the total
                // of files examined.
                report.Checked++;
                report.Damaged++;
                AddProblem(report, entry, Loc.F("Verify_DamagedFile", entry.Path, detail));
            }
        }

        private static void Missing(VerificationReport report, CatalogEntry entry)
        {
            lock (report)
            {
                report.Checked++;
                report.Missing++;
                AddProblem(report, entry, Loc.F("Verify_MissingFile", entry.Path));
            }
        }

        private static void AddProblem(VerificationReport report, CatalogEntry entry, string message)
        {
            // BadFiles lists every bad path; only the first 50 messages are kept. 120 bad files
            // give 120 paths and 50 messages.
            report.BadFiles.Add(entry.Path);
            if (report.Problems.Count < MaxProblems)
                report.Problems.Add(message);
        }
    }
}
