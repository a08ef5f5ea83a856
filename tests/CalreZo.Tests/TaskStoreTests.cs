/*
 * Checks that BackupTaskManager keeps tasks in backup-tasks.json and that changes survive a
 * reload. An older single-destination layout must be converted, and unreadable content must fail
 * loading without being overwritten. Invalid tasks must be refused, and the last test checks
 * AppSettingsService values derived from saved indices. ResetTasks and NewTask also serve the
 * other test classes.
 */
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

public class TaskStoreTests
{
    private static string TasksFile => Path.Combine(TestEnvironment.DataFolder, "backup-tasks.json");

    /// <summary>Repart d'un fichier de tâches absent (et sans .bak de repli).</summary>
    internal static void ResetTasks()
    {
        // File.Delete ignores a missing file but throws when its folder is missing, so the folder
        // is created first.
        Directory.CreateDirectory(TestEnvironment.DataFolder);
        File.Delete(TasksFile);
        File.Delete(TasksFile + ".bak");
    }

    /// <summary>
    /// A minimal valid task: a name, one source folder and one destination, the three things the
    /// validation test requires.
    /// </summary>
    internal static BackupTask NewTask(string name, string destination) => new()
    {
        Name = name,
        SourceFolders = { "/tmp/source" },
        Destinations = { new BackupDestination { Path = destination } }
    };

    [Fact]
    public async Task Taches_AjouteesModifieesSupprimees_RelouesDepuisLeFichier()
    {
        ResetTasks();
        var manager = new BackupTaskManager();
        await manager.LoadTasksAsync();
        var a = await manager.AddTaskAsync(NewTask("Documents", "/tmp/d1"));
        var b = await manager.AddTaskAsync(NewTask("Photos", "/tmp/d2"));
        var c = await manager.AddTaskAsync(NewTask("Vidéos", "/tmp/d3"));
        a.ScheduleType = "daily";
        await manager.UpdateTaskAsync(a);
        await manager.SetTaskActiveAsync(b.Id, false);
        await manager.RemoveTaskAsync(c.Id);

        // A second manager reads only the file, so these asserts show what was saved. The removed
        // task is gone and the order is kept.
        var reloaded = new BackupTaskManager();
        await reloaded.LoadTasksAsync();
        Assert.Equal(new[] { "Documents", "Photos" }, reloaded.Tasks.Select(t => t.Name));
        Assert.Equal("daily", reloaded.GetTask(a.Id)!.ScheduleType);
        Assert.False(reloaded.GetTask(b.Id)!.IsActive);
        Assert.Equal("/tmp/d1", reloaded.GetTask(a.Id)!.Destinations.Single().Path);
    }

    [Fact]
    public async Task AncienFichier_DestinationUnique_DevientUneDestination()
    {
        ResetTasks();
        // In the older layout there is no Destinations list; destination type, path and
        // disk-connect flag sit on the task itself. Loading folds them into one local destination.
        File.WriteAllText(TasksFile, """
            [{ "Id": "t1", "Name": "Ancienne", "SourceFolders": ["C:\\Docs"], "Destinations": null,
               "DestinationType": "local", "DestinationPath": "E:\\Copies", "RunOnDiskConnect": true }]
            """);
        var manager = new BackupTaskManager();
        await manager.LoadTasksAsync();
        var destination = manager.GetTask("t1")!.Destinations.Single();
        Assert.Equal("E:\\Copies", destination.Path);
        Assert.True(destination.RunOnDiskConnect);
        Assert.False(destination.IsRemote);
    }

    [Fact]
    public async Task FichierDeTachesIllisible_ChargementEnErreur_FichierGarde()
    {
        ResetTasks();
        // This is valid JSON, but an object rather than a task list, so loading throws and the
        // file is left as written.
        const string unreadable = """{ "Taches": "ailleurs" }""";
        File.WriteAllText(TasksFile, unreadable);
        await Assert.ThrowsAnyAsync<Exception>(() => new BackupTaskManager().LoadTasksAsync());
        Assert.Equal(unreadable, File.ReadAllText(TasksFile));

        // The same content saved as tasks.json makes ConfigurationService fail to load too.
        File.WriteAllText(Path.Combine(TestEnvironment.DataFolder, "tasks.json"), unreadable);
        await Assert.ThrowsAnyAsync<Exception>(() => new ConfigurationService().LoadTasksAsync());
    }

    [Fact]
    public async Task Validation_RefuseNomVideSansSourceSansDestinationEtDoublon()
    {
        ResetTasks();
        var manager = new BackupTaskManager();
        await manager.AddTaskAsync(NewTask("Unique", "/tmp/d"));
        await Assert.ThrowsAsync<ArgumentException>(() => manager.AddTaskAsync(NewTask(" ", "/tmp/d")));
        var noSource = NewTask("Sans source", "/tmp/d");
        noSource.SourceFolders.Clear();
        await Assert.ThrowsAsync<ArgumentException>(() => manager.AddTaskAsync(noSource));
        await Assert.ThrowsAsync<ArgumentException>(() => manager.AddTaskAsync(new BackupTask { Name = "X", SourceFolders = { "/a" } }));
        // A name differing only in case counts as a duplicate and is refused with
        // InvalidOperationException rather than ArgumentException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.AddTaskAsync(NewTask("UNIQUE", "/tmp/e")));
        Assert.Single(manager.Tasks);
    }

    [Fact]
    public void Parametres_EnregistresRelus_EtValeursDeduites()
    {
        var service = AppSettingsService.Instance;
        // Buffer index 0 gives 64 KiB, and 99 threads are capped at 32. Retention index 4 means 0
        // days, log index 0 means Error, and 100 KB/s becomes 102400 bytes per second.
        service.Save(new AppSettings { BufferSizeIndex = 0, ThreadCount = 99, LogRetentionIndex = 4, LogLevelIndex = 0, UploadLimitKbPerSecond = 100 });
        service.Reload();
        Assert.True(File.Exists(service.SettingsPath));
        Assert.Equal(64 * 1024, service.CopyBufferSize);
        Assert.Equal(32, service.CopyParallelism);
        Assert.Equal(0, service.RetentionDays);
        // The saved settings also reach the shared Logger.MinimumLevel and RateLimiter.Upload.
        Assert.Equal(LogLevel.Error, Logger.MinimumLevel);
        Assert.Equal(100 * 1024, RateLimiter.Upload.BytesPerSecond);

        // Saving defaults resets the shared services: 1 MiB buffer, 30 days, Info logging, upload
        // rate 0.
        service.Save(new AppSettings());
        service.Reload();
        Assert.Equal(1024 * 1024, service.CopyBufferSize);
        Assert.Equal(30, service.RetentionDays);
        Assert.Equal(LogLevel.Info, Logger.MinimumLevel);
        Assert.Equal(0, RateLimiter.Upload.BytesPerSecond);
    }
}
