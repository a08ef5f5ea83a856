/*
 * Runs BackupSchedulerService end to end on real folders. It covers one task backed up to two
 * destinations with shell commands around it, the periodic check launching a due task once, and
 * startup tasks. ServicesAsync wires one task manager and one loaded history into the scheduler,
 * so tests can read back the entries and task state it writes.
 */
using CalreZo.Models;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

public class SchedulerTests
{
    /// <summary>
    /// Resets the saved tasks first, so each test starts with only the tasks it adds.
    /// </summary>
    internal static async Task<(BackupTaskManager, BackupHistoryService, BackupSchedulerService)> ServicesAsync()
    {
        TaskStoreTests.ResetTasks();
        var manager = new BackupTaskManager();
        var history = new BackupHistoryService();
        await history.LoadHistoryAsync();
        return (manager, history, new BackupSchedulerService(manager, new BackupService(), history));
    }

    [Fact]
    public async Task Execution_DeuxDestinations_CommandesHistoriqueEtDerniereExecution()
    {
        var (manager, history, scheduler) = await ServicesAsync();
        var task = BackupEngineTests.NewTask("incremental", zip: false, encrypted: false);
        var marks = TestEnvironment.NewFolder("commandes");
        task.Destinations.Add(new BackupDestination { Path = TestEnvironment.NewFolder("dest1") });
        task.Destinations.Add(new BackupDestination { Path = TestEnvironment.NewFolder("dest2") });
        // The commands are shell lines that read CALREZO_TASK, CALREZO_STATUS and CALREZO_FILES.
        // The marker files let the test check that the task name and "Success 3" reached them.
        task.PreCommand = $"echo \"$CALREZO_TASK\" > '{marks}/avant'";
        task.PostCommand = $"echo \"$CALREZO_STATUS $CALREZO_FILES\" > '{marks}/apres'";
        await manager.AddTaskAsync(task);
        var percentages = new List<int>();
        // The list is locked both when filled and when read. It is checked only after a short
        // delay, so events raised late are included.
        scheduler.BackupProgress += (_, e) => { lock (percentages) percentages.Add(e.Progress!.Percentage); };

        var result = await scheduler.ExecuteTaskAsync(task);

        Assert.Equal(BackupStatus.Success, result.Status);
        Assert.Equal(2, result.DestinationOutcomes.Count);
        Assert.All(task.Destinations, d => Assert.True(File.Exists(Path.Combine(d.Path, "A", "a.txt"))));
        Assert.All(task.Destinations, d => Assert.NotNull(d.LastSuccessfulRun));
        Assert.Equal(task.Name, File.ReadAllText(Path.Combine(marks, "avant")).Trim());
        Assert.Equal("Success 3", File.ReadAllText(Path.Combine(marks, "apres")).Trim());
        var item = history.History.Single(h => h.TaskId == task.Id);
        Assert.Equal((BackupStatus.Success, BackupType.Incremental, 3, 3), (item.Status, item.BackupType, item.TotalFiles, item.ProcessedFiles));
        // A fresh manager that reloads the file shows LastRun and LastSuccessfulRun were saved,
        // not only set in memory.
        var saved = new BackupTaskManager();
        await saved.LoadTasksAsync();
        Assert.NotEqual(default, saved.GetTask(task.Id)!.LastRun);
        Assert.NotNull(saved.GetTask(task.Id)!.LastSuccessfulRun);
        await Task.Delay(200);
        lock (percentages) Assert.All(percentages, p => Assert.InRange(p, 0, 100));

        // Commande d'avant en échec, bloquante : rien n'est copié, l'échec est dans l'historique.
        task.PreCommand = "exit 3";
        // One destination remains, moved to an empty folder, so an empty listing proves the
        // failing pre-command stopped the copy.
        task.Destinations.RemoveAt(1);
        task.Destinations[0].Path = TestEnvironment.NewFolder("dest3");
        var stopped = await scheduler.ExecuteTaskAsync(task);
        Assert.Equal(BackupStatus.Error, stopped.Status);
        Assert.Empty(Directory.GetFileSystemEntries(task.Destinations[0].Path));
        // The failed run still adds a second history entry.
        Assert.Equal(2, history.History.Count(h => h.TaskId == task.Id));
    }

    [Fact]
    public async Task TacheDue_LanceeUneSeuleFoisParLaVerification()
    {
        var (manager, history, scheduler) = await ServicesAsync();
        var task = BackupEngineTests.NewTask("mirror", zip: true, encrypted: false);
        task.Destinations.Add(new BackupDestination { Path = TestEnvironment.NewFolder("planifiee") });
        task.ScheduleType = "daily";
        // A slot a minute ago on a task created yesterday is due at the first check.
        task.ScheduleTime = DateTime.Now.AddMinutes(-1).ToString("HH:mm");
        task.Created = DateTime.Now.AddDays(-1);
        await manager.AddTaskAsync(task);

        scheduler.Start();
        // Polls every 200 ms, up to about 20 seconds, for the first history entry.
        for (var i = 0; i < 100 && !history.History.Any(h => h.TaskId == task.Id); i++)
            await Task.Delay(200);
        // A forced second check must not rerun the task, because LastRun now follows the slot.
        // Exactly one entry and one archive must exist.
        scheduler.ForceImmediateCheck();
        await Task.Delay(1500);
        scheduler.Dispose();

        Assert.Equal(BackupStatus.Success, history.History.Single(h => h.TaskId == task.Id).Status);
        Assert.Single(BackupService.ListTaskArchives(task.Destinations[0].Path, task.Name));
        Assert.NotEqual(default, manager.GetTask(task.Id)!.LastRun);
    }

    [Fact]
    public async Task Demarrage_LanceLesTachesDuDemarrage_SaufSauvegardeTropRecente()
    {
        var (manager, history, scheduler) = await ServicesAsync();
        async Task<BackupTask> StartupTask(string name, DateTime lastRun)
        {
            var task = BackupEngineTests.NewTask("mirror", zip: false, encrypted: false);
            task.Name = name;
            task.RunAtStartup = true;
            task.ScheduleType = "daily";
            task.LastRun = lastRun;
            task.Destinations.Add(new BackupDestination { Path = TestEnvironment.NewFolder("demarrage") });
            return await manager.AddTaskAsync(task);
        }
        // Both tasks run at startup. The one last run two days ago is launched, the one run an
        // hour ago is skipped, and LastStartupRun is recorded.
        var old = await StartupTask("Ancienne", DateTime.Now.AddDays(-2));
        var recent = await StartupTask("Récente", DateTime.Now.AddHours(-1));

        await scheduler.RunStartupTasksAsync();

        Assert.Single(history.History, h => h.TaskId == old.Id);
        Assert.DoesNotContain(history.History, h => h.TaskId == recent.Id);
        Assert.NotNull(manager.GetTask(old.Id)!.LastStartupRun);
    }
}
