using CalreZo.Models;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

public class VerificationTests
{
    [Fact]
    public void Sante_DerniereReussiteTropAncienne_EnRetard_RecenteNon()
    {
        var now = DateTime.Now;
        var task = new BackupTask { Name = "Photos", ScheduleType = "daily", Created = now.AddDays(-30) };
        task.Destinations.Add(new BackupDestination { Path = TestEnvironment.NewFolder("sante"), LastSuccessfulRun = now.AddDays(-5) });

        // Quotidienne : deux jours tolérés au moins, trois ici par le réglage.
        Assert.Equal(3, BackupHealthService.ToleratedDays(task, 3));
        var late = BackupHealthService.Evaluate(task, [], 3, now);
        Assert.True(late.IsOverdue);
        Assert.Equal(5, late.DaysWithoutSuccess);
        Assert.Contains("Photos", late.Message);

        task.Destinations[0].LastSuccessfulRun = now.AddDays(-1);
        Assert.False(BackupHealthService.Evaluate(task, [], 3, now).IsOverdue);

        // Destination unique sans date : l'historique fait foi, et la dernière tentative avec erreurs est citée.
        task.Destinations[0].LastSuccessfulRun = null;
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
        Assert.True(RecoveryKeyService.NeedsKey(task));

        // Comme l'éditeur de tâche : nouvelle clé, puis dépôt dans chaque destination locale.
        var key = await RecoveryKeyService.CreateAsync(task, task.EncryptionPassword);
        foreach (var d in task.Destinations)
            await RecoveryKeyService.DepositLocalAsync(task, d, d.Path);
        Assert.False(RecoveryKeyService.NeedsKey(task));
        Assert.All(task.Destinations, d => Assert.True(File.Exists(Path.Combine(d.Path, RecoveryKeyService.FileName))));

        // Comme PasswordDialog : clé collée dans le champ du mot de passe, fichier retrouvé depuis un sous-dossier.
        var backupPath = Directory.CreateDirectory(Path.Combine(task.Destinations[1].Path, "A", "sub")).FullName;
        Assert.True(RecoveryKeyService.LooksLikeKey(key.ToLowerInvariant()));
        Assert.False(RecoveryKeyService.LooksLikeKey(task.EncryptionPassword));
        var wrapped = RecoveryKeyService.Read(RecoveryKeyService.FindFile(backupPath));
        Assert.Equal(task.EncryptionPassword, RecoveryKeyService.Unwrap(wrapped, RecoveryKeyService.Format(key.Replace("-", " "))));
        Assert.Null(RecoveryKeyService.Unwrap(wrapped, RecoveryKeyService.Generate()));
        wrapped.Fingerprint = null; // sans empreinte, c'est le MAC qui refuse
        Assert.Null(RecoveryKeyService.Unwrap(wrapped, RecoveryKeyService.Generate()));
    }
}
