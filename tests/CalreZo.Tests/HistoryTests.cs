/*
 * This test round-trips BackupHistoryService through history.json in the data folder. It records
 * two backup results and one timeline restore, and checks that each one raises HistoryItemAdded. A
 * fresh instance then reloads the file, and the test checks the fields, statistics and filtering.
 * Finally, cleanup with a 30-day limit must remove only the 40-day-old entry.
 */
using CalreZo.Models;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

public class HistoryTests
{
    [Fact]
    public async Task Historique_UneEntreeParExecution_RelueEtPurgee()
    {
        var file = Path.Combine(Directory.CreateDirectory(TestEnvironment.DataFolder).FullName, "history.json");
        // The file and its ".bak" copy are both deleted so loading starts from an empty history.
        File.Delete(file);
        File.Delete(file + ".bak");
        var history = new BackupHistoryService();
        var added = new List<BackupHistoryItem>();
        history.HistoryItemAdded += (_, item) => added.Add(item);
        var start = DateTime.Now.AddMinutes(-2);
        await history.AddHistoryItemAsync(new BackupResult
        {
            TaskName = "Documents", Status = BackupStatus.Warning, BackupType = BackupType.Incremental,
            StartTime = start, EndTime = start.AddMinutes(1), TotalFiles = 3, ProcessedFiles = 2, FailedFiles = 1,
            Warnings = { "a.txt illisible" }
        }, "t1");
        // This entry is 40 days old, so it falls beyond the 30-day cleanup below.
        await history.AddHistoryItemAsync(new BackupResult { TaskName = "Ancienne", Status = BackupStatus.Success, StartTime = DateTime.Now.AddDays(-40) }, "t2");
        // The timeline restore entry is stored with the TaskId "RESTORE", as the final assertion
        // shows.
        await history.AddTimelineRestoreEntryAsync(new BackupTask { Name = "Documents" }, start, 2, 10, new List<string>());
        Assert.Equal(3, added.Count);

        var reloaded = new BackupHistoryService();
        await reloaded.LoadHistoryAsync();
        var item = reloaded.History.Single(h => h.TaskId == "t1");
        Assert.Equal((BackupStatus.Warning, BackupType.Incremental, 3, 2, 1, TimeSpan.FromMinutes(1)),
            (item.Status, item.BackupType, item.TotalFiles, item.ProcessedFiles, item.FailedFiles, item.Duration));
        Assert.Equal(new[] { "a.txt illisible" }, item.Warnings);
        var stats = reloaded.GetStatistics();
        // Three entries exist but only the two backups count toward TotalBackups; one is a success
        // and one a warning.
        Assert.Equal((2, 1, 1), (stats.TotalBackups, stats.SuccessfulBackups, stats.WarningBackups));
        // Success with an end date one day ago matches only the old "Ancienne" entry.
        Assert.Single(reloaded.GetFilteredHistory(new HistoryFilter { Status = BackupStatus.Success, EndDate = DateTime.Now.AddDays(-1) }));

        await reloaded.CleanupOldHistoryAsync(30);
        // The first instance reloads the file written by the other instance's cleanup, so it sees
        // what was actually saved.
        await history.LoadHistoryAsync();
        Assert.Equal(new[] { "t1", "RESTORE" }, history.History.Select(h => h.TaskId));
    }
}
