/*
 * Tests the checks around finished backups. BackupVerifier must find damaged and missing copies in
 * plain, zipped and encrypted destinations, and the next run must recopy them.
 * BackupVerificationService must start only due periodic checks, alongside BackupHealthService's
 * overdue rules and RecoveryKeyService's key creation, deposit and unwrap. Tests back up a task
 * from BackupEngineTests.NewTask with the scheduler, then damage destination files directly or set
 * verification dates by hand.
 */
using System.IO.Compression;
using CalreZo.Models;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

public class VerificationTests
{
    /// <summary>
    /// Relative paths of two backed-up files, built with the platform separator to compare with
    /// BadFiles.
    /// </summary>
    private static readonly string A = Path.Combine("A", "a.txt"), C = Path.Combine("B", "c.txt");

    private static async Task<(BackupTaskManager, BackupHistoryService, BackupSchedulerService, BackupVerificationService)> ServicesAsync()
    {
        TaskStoreTests.ResetTasks();
        var manager = new BackupTaskManager();
        var history = new BackupHistoryService();
        var scheduler = new BackupSchedulerService(manager, new BackupService(), history);
        // Adds a BackupVerificationService over the same manager, scheduler and history, with the
        // shared settings instance.
        return (manager, history, scheduler, new BackupVerificationService(manager, scheduler, history, null, AppSettingsService.Instance));
    }

    /// <summary>Abîme la copie de a.txt (même taille, même date) et fait disparaître celle de c.txt.</summary>
    private static void Damage(string dest, bool zip, bool encrypted)
    {
        if (zip)
        {
            // Opens the first archive listed under the name NewTask gives an incremental task and
            // edits its entries in place.
            using var archive = ZipFile.Open(BackupService.ListTaskArchives(dest, "Essai incremental")[0].Path, ZipArchiveMode.Update);
            using (var writer = new StreamWriter(archive.GetEntry("A/a.txt")!.Open())) writer.Write("a v2");
            archive.GetEntry("B/c.txt")!.Delete();
            return;
        }
        var suffix = encrypted ? ".enc" : "";
        var copy = Path.Combine(dest, A) + suffix;
        var (bytes, date) = (File.ReadAllBytes(copy), File.GetLastWriteTime(copy));
        // XOR with 0x5A flips bits of the last byte while the length stays the same. Restoring the
        // timestamp means only a content comparison can notice it.
        bytes[^1] ^= 0x5A;
        File.WriteAllBytes(copy, bytes);
        File.SetLastWriteTime(copy, date);
        File.Delete(Path.Combine(dest, C) + suffix);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task VerifierMaintenant_CopiesAbimeesOuManquantes_SignaleesPuisRecopiees(bool zip, bool encrypted)
    {
        var (manager, history, scheduler, _) = await ServicesAsync();
        var task = BackupEngineTests.NewTask("incremental", zip, encrypted);
        var dest = new BackupDestination { Path = TestEnvironment.NewFolder("verif") };
        task.Destinations.Add(dest);
        await manager.AddTaskAsync(task);
        Assert.Equal(BackupStatus.Success, (await scheduler.ExecuteTaskAsync(task)).Status);
        // Calls the verifier directly; the sample size defaults to the service's own SampleSize.
        Task<VerificationReport> Verify(bool full, int sample = BackupVerificationService.SampleSize)
            => BackupVerifier.VerifyAsync(task, dest.Path, full, sample, null, default);

        var healthy = await Verify(full: true);
        Assert.True(healthy.IsHealthy, healthy.FatalError);
        // A full check of the healthy copy reads all three files, each with a fingerprint.
        Assert.Equal((3, 0), (healthy.Checked, healthy.WithoutFingerprint));

        Damage(dest.Path, zip, encrypted);
        var bad = await Verify(full: true);
        Assert.Equal((1, 1), (bad.Damaged, bad.Missing));
        // BadFiles holds relative paths; ordering puts a.txt before c.txt.
        Assert.Equal(new[] { A, C }, bad.BadFiles.Order());
        // Le test de restauration d'un échantillon voit les mêmes problèmes.
        var quick = await Verify(full: false);
        // The default sample is not smaller than the three files here, so the quick check sees the
        // same two problems.
        Assert.Equal((false, 3, 1, 1), (quick.Full, quick.Checked, quick.Damaged, quick.Missing));
        await history.AddVerificationEntryAsync(task, dest.ShortName, bad);
        // Recording the report adds a history entry with TaskId VERIFY and Error status.
        Assert.Equal(BackupStatus.Error, history.History.Last(h => h.TaskId == "VERIFY").Status);

        // Comme le service : fichiers à recopier ; la sauvegarde suivante les recopie, inchangés à la source.
        dest.PendingRecopy.AddRange(bad.BadFiles);
        dest.VerificationProblem = "abîmé";
        // Nothing changed at the source, yet the run recopies the pending files and clears both
        // markers.
        Assert.Equal(BackupStatus.Success, (await scheduler.ExecuteTaskAsync(task)).Status);
        Assert.Empty(dest.PendingRecopy);
        Assert.Null(dest.VerificationProblem);
        Assert.True((await Verify(full: true)).IsHealthy);
        // A sample of one checks exactly one file.
        Assert.Equal(1, (await Verify(full: false, sample: 1)).Checked);
    }

    [Fact]
    public async Task VerificationPeriodique_NeLanceQueLesDestinationsDues()
    {
        var (manager, _, _, verification) = await ServicesAsync();
        // These are the shared instance's Current settings, changed in place: full checks every 30
        // days, quick checks every 7.
        var settings = AppSettingsService.Instance.Current;
        (settings.VerifyFullEnabled, settings.VerifyFullDays, settings.VerifyQuickEnabled, settings.VerifyQuickDays) = (true, 30, true, 7);
        var now = DateTime.Now;
        BackupDestination Dest(DateTime? full, DateTime? quick) => new()
        {
            Path = TestEnvironment.NewFolder("periodique"), LastSuccessfulRun = now, LastFullVerification = full, LastQuickVerification = quick
        };
        var task = BackupEngineTests.NewTask("mirror", zip: false, encrypted: false);
        // Relue hier (le test de restauration compte la relecture complète), jamais sauvegardée, désactivée, dossier absent.
        task.Destinations.AddRange([Dest(now.AddDays(-1), now.AddDays(-20)), Dest(null, null), Dest(null, null), Dest(null, null)]);
        (task.Destinations[1].LastSuccessfulRun, task.Destinations[2].Enabled) = (null, false);
        // The fourth destination points at a folder that does not exist.
        task.Destinations[3].Path += "-absent";
        await manager.AddTaskAsync(task);
        await verification.CheckDueAsync();

        // Due, mais la tâche est suspendue par le garde-fou.
        var due = Dest(now.AddDays(-31), now);
        task.Destinations.Add(due);
        task.ProtectionHold = new ProtectionHold();
        await verification.CheckDueAsync();
        task.ProtectionHold = null;
        // With the hold cleared, the check verifies the due destination and stamps
        // LastFullVerification with the current time.
        await verification.CheckDueAsync();
        settings.VerifyFullEnabled = false;
        Assert.True(DateTime.Now - due.LastFullVerification < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void Sante_DerniereReussiteTropAncienne_EnRetard_RecenteNon()
    {
        var now = DateTime.Now;
        var task = new BackupTask { Name = "Photos", ScheduleType = "daily", Created = now.AddDays(-30) };
        task.Destinations.Add(new BackupDestination { Path = TestEnvironment.NewFolder("sante"), LastSuccessfulRun = now.AddDays(-5) });

        // Quotidienne : deux jours tolérés au moins, trois ici par le réglage.
        Assert.Equal(3, BackupHealthService.ToleratedDays(task, 3));
        // With no history and three tolerated days, five days since the last success is overdue,
        // and the message names the task.
        var late = BackupHealthService.Evaluate(task, [], 3, now);
        Assert.True(late.IsOverdue);
        Assert.Equal(5, late.DaysWithoutSuccess);
        Assert.Contains("Photos", late.Message);

        task.Destinations[0].LastSuccessfulRun = now.AddDays(-1);
        Assert.False(BackupHealthService.Evaluate(task, [], 3, now).IsOverdue);

        // Destination unique sans date : l'historique fait foi, et la dernière tentative avec erreurs est citée.
        task.Destinations[0].LastSuccessfulRun = null;
        // Days are counted from the Success entry ten days back; the later Warning does not reset
        // the count.
        var history = new List<BackupHistoryItem>
        {
            new() { TaskId = task.Id, Status = BackupStatus.Success, StartTime = now.AddDays(-10), EndTime = now.AddDays(-10) },
            new() { TaskId = task.Id, Status = BackupStatus.Warning, StartTime = now.AddDays(-2), EndTime = now.AddDays(-2) },
        };
        var withErrors = BackupHealthService.Evaluate(task, history, 3, now);
        Assert.Equal(10, withErrors.DaysWithoutSuccess);
        Assert.Contains("avec des erreurs", withErrors.Message);
    }

    [Fact]
    public async Task CleDeRecuperation_DeposeeDansChaqueDestination_RendLeMotDePasse_MauvaiseCleRefusee()
    {
        var task = BackupEngineTests.NewTask("mirror", zip: false, encrypted: true);
        task.Destinations.Add(new BackupDestination { Path = TestEnvironment.NewFolder("cle1") });
        task.Destinations.Add(new BackupDestination { Path = TestEnvironment.NewFolder("cle2") });
        // An encrypted task with no key yet needs one.
        Assert.True(RecoveryKeyService.NeedsKey(task));

        // Comme l'éditeur de tâche : nouvelle clé, puis dépôt dans chaque destination locale.
        var key = await RecoveryKeyService.CreateAsync(task, task.EncryptionPassword);
        // Each local destination receives the key file, after which the task no longer needs a
        // key.
        foreach (var d in task.Destinations)
            await RecoveryKeyService.DepositLocalAsync(task, d, d.Path);
        Assert.False(RecoveryKeyService.NeedsKey(task));
        Assert.All(task.Destinations, d => Assert.True(File.Exists(Path.Combine(d.Path, RecoveryKeyService.FileName))));

        // Comme PasswordDialog : clé collée dans le champ du mot de passe, fichier retrouvé depuis un sous-dossier.
        var backupPath = Directory.CreateDirectory(Path.Combine(task.Destinations[1].Path, "A", "sub")).FullName;
        // The lowercased key is still recognised, while the task password is not.
        Assert.True(RecoveryKeyService.LooksLikeKey(key.ToLowerInvariant()));
        Assert.False(RecoveryKeyService.LooksLikeKey(task.EncryptionPassword));
        // FindFile starts two folders below the destination root and finds the key file above.
        var wrapped = RecoveryKeyService.Read(RecoveryKeyService.FindFile(backupPath));
        // Format accepts the key with spaces in place of dashes, and Unwrap returns the task
        // password.
        Assert.Equal(task.EncryptionPassword, RecoveryKeyService.Unwrap(wrapped, RecoveryKeyService.Format(key.Replace("-", " "))));
        Assert.Null(RecoveryKeyService.Unwrap(wrapped, RecoveryKeyService.Generate()));
        wrapped.Fingerprint = null; // sans empreinte, c'est le MAC qui refuse
        Assert.Null(RecoveryKeyService.Unwrap(wrapped, RecoveryKeyService.Generate()));
    }
}
