/*
 * Checks schedule arithmetic from a fixed Monday at 10:00. It also checks which daily tasks
 * BackupTaskManager reports as due relative to the clock, and ExclusionFilter matching, validation
 * and normalisation. Exclusion cases create real files because IsExcluded takes FileInfo or
 * DirectoryInfo objects along with the relative path.
 */
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

public class ScheduleTests
{
    // Un lundi.
    private static readonly DateTime Monday = new(2025, 3, 3, 10, 0, 0);

    [Fact]
    public void Occurrences_SelonLeTypeDePlanification()
    {
        // At 10:00 the 09:00 slot has passed, so the next run is 18:30 and the last is 09:00. The
        // shortest gap is 9.5 hours, from 09:00 to 18:30, against 14.5 hours overnight.
        var daily = new BackupTask { ScheduleType = "daily", ScheduleTime = "09:00", ExtraScheduleTimes = { "18:30" } };
        Assert.Equal(Monday.Date.AddHours(18.5), ScheduleCalculator.NextOccurrence(daily, Monday));
        Assert.Equal(Monday.Date.AddHours(9), ScheduleCalculator.LastOccurrence(daily, Monday));
        Assert.Equal(TimeSpan.FromHours(9.5), ScheduleCalculator.MinimumPeriod(daily));

        // The next run is Wednesday, two days on; the last was Saturday, two days back.
        var weekly = new BackupTask { ScheduleType = "weekly", ScheduleTime = "08:00", ScheduleDays = { "Wednesday", "Saturday" } };
        Assert.Equal(new DateTime(2025, 3, 5, 8, 0, 0), ScheduleCalculator.NextOccurrence(weekly, Monday));
        Assert.Equal(new DateTime(2025, 3, 1, 8, 0, 0), ScheduleCalculator.LastOccurrence(weekly, Monday));

        // The run day follows Created's day, the 31st. From the 3rd, the next run is this month's
        // 31st and the last was the 28th, February's final day.
        var monthly = new BackupTask { ScheduleType = "monthly", ScheduleTime = "02:00", Created = new DateTime(2025, 1, 31) };
        Assert.Equal(new DateTime(2025, 3, 31, 2, 0, 0), ScheduleCalculator.NextOccurrence(monthly, Monday));
        Assert.Equal(new DateTime(2025, 2, 28, 2, 0, 0), ScheduleCalculator.LastOccurrence(monthly, Monday));

        // Every five hours from 08:00 gives 8, 13 and 18; 23 passes the 20:00 end. So from 19:00
        // the next run is 08:00 the following day.
        var interval = new BackupTask { ScheduleType = "interval", ScheduleIntervalHours = 5, ScheduleIntervalStart = "08:00", ScheduleIntervalEnd = "20:00" };
        Assert.Equal(new[] { 8, 13, 18 }, ScheduleCalculator.OccurrencesOn(interval, Monday).Select(t => t.Hour));
        Assert.Equal(Monday.Date.AddDays(1).AddHours(8), ScheduleCalculator.NextOccurrence(interval, Monday.Date.AddHours(19)));

        var manual = new BackupTask { ScheduleType = "manual" };
        Assert.Null(ScheduleCalculator.NextOccurrence(manual, Monday));
        Assert.Empty(ScheduleCalculator.OccurrencesOn(manual, Monday));
    }

    [Fact]
    public async Task TachesAExecuter_Echeance_Rattrapage_CreationEtAntiRebond()
    {
        TaskStoreTests.ResetTasks();
        var now = DateTime.Now;
        BackupTask Daily(string name, DateTime at, DateTime created, DateTime lastRun)
        {
            var task = TaskStoreTests.NewTask(name, "/tmp/d");
            task.ScheduleType = "daily";
            task.ScheduleTime = at.ToString("HH:mm");
            task.Created = created;
            task.LastRun = lastRun;
            return task;
        }
        var manager = new BackupTaskManager();
        // Due has a slot a minute ago and never ran. Rattrapage missed a slot and is caught up. A
        // task created now skips slots before its creation, and a run three minutes ago already
        // covers the slot.
        var due = await manager.AddTaskAsync(Daily("Due", now.AddMinutes(-1), now.AddDays(-3), default));
        await manager.AddTaskAsync(Daily("Rattrapage", now.AddHours(-3), now.AddDays(-3), now.AddDays(-2)));
        await manager.AddTaskAsync(Daily("Trop récente", now.AddMinutes(-1), now, default));
        await manager.AddTaskAsync(Daily("Rebond", now.AddMinutes(-1), now.AddDays(-3), now.AddMinutes(-3)));

        Assert.Equal(new[] { "Due", "Rattrapage" }, manager.GetTasksToRunNow().Select(t => t.Name).OrderBy(n => n));
        // Due's LastRun now follows its slot, so only Rattrapage stays due.
        await manager.UpdateLastRunAsync(due.Id, succeeded: true);
        Assert.Equal(new[] { "Rattrapage" }, manager.GetTasksToRunNow().Select(t => t.Name));
    }

    [Fact]
    public void Exclusions_MotifsDefautCachesEtValidation()
    {
        var root = TestEnvironment.NewFolder("exclusions");
        FileInfo File(string relative)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path, "x");
            return new FileInfo(path);
        }
        // The defaults exclude Thumbs.db and ~$ lock files at any depth. With hiddenSystem off,
        // the dot-file .cache is kept.
        var defaults = new ExclusionFilter(ExclusionFilter.DefaultPatterns, hiddenSystem: false);
        Assert.True(defaults.IsExcluded(File("Thumbs.db"), "Thumbs.db"));
        Assert.True(defaults.IsExcluded(File("a/~$rapport.docx"), "a/~$rapport.docx"));
        Assert.False(defaults.IsExcluded(File("a/rapport.docx"), "a/rapport.docx"));
        Assert.False(defaults.IsExcluded(File(".cache"), ".cache"));
        // With hiddenSystem on, .cache is excluded even with no patterns.
        Assert.True(new ExclusionFilter(null, hiddenSystem: true).IsExcluded(new FileInfo(Path.Combine(root, ".cache")), ".cache"));

        // The trailing separator limits node_modules to folders, so a file of that name is kept.
        // *.LOG matches journal.log regardless of case.
        var custom = new ExclusionFilter(new[] { "node_modules\\", "AppData/Local/Temp", "*.LOG" }, false);
        var modules = Directory.CreateDirectory(Path.Combine(root, "web", "node_modules"));
        Assert.True(custom.IsExcluded(modules, "web/node_modules"));
        Assert.False(custom.IsExcluded(File("node_modules"), "node_modules"));
        Assert.True(custom.IsExcluded(Directory.CreateDirectory(Path.Combine(root, "Moi/AppData/Local/Temp")), "Moi/AppData/Local/Temp"));
        Assert.True(custom.IsExcluded(File("journal.log"), "journal.log"));

        Assert.Null(ExclusionFilter.Validate("*.bak"));
        Assert.All(new[] { "", "  ", "*", "*.*", "C:\\Docs", "a|b" }, p => Assert.NotNull(ExclusionFilter.Validate(p)));
        // Normalize trims each pattern, drops *.TMP as a case-insensitive duplicate, turns / into
        // a backslash and drops the invalid *.
        Assert.Equal(new[] { "*.tmp", "a\\b" }, ExclusionFilter.Normalize(new[] { " *.tmp ", "*.TMP", "a/b", "*" }));
    }
}
