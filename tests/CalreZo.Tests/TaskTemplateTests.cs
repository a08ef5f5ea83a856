/*
 * For each template, builds a task as the task editor does. It then checks the schedule, backup
 * type, exclusions, source folders, version count and texts.
 */
using CalreZo.Helpers;
using CalreZo.Models;
using Xunit;

namespace CalreZo.Tests;

public class TaskTemplateTests
{
    [Fact]
    public void Modeles_PreremplissentUneTachePlanifieeValide()
    {
        var now = new DateTime(2025, 3, 3, 10, 0, 0);
        foreach (var template in TaskTemplates.GetAll())
        {
            // Comme NewTaskWindow : l'heure passe par « hh:mm », les exclusions s'ajoutent aux défauts.
            var task = new BackupTask
            {
                ScheduleType = template.ScheduleType,
                ScheduleTime = template.ScheduleTime.ToString(@"hh\:mm"),
                BackupType = template.BackupType
            };
            // From 10:00 the next run must be today at the template's time. So each time falls
            // later that day, on a schedule that fires on a Monday.
            Assert.Equal(now.Date + template.ScheduleTime, ScheduleCalculator.NextOccurrence(task, now));
            Assert.Contains(template.BackupType, new[] { "full", "incremental", "differential", "mirror" });
            Assert.Equal(template.ExtraExclusions, ExclusionFilter.Normalize(template.ExtraExclusions));
            // Source paths must exist on the machine running the tests.
            Assert.All(template.SourcePaths, p => Assert.True(Directory.Exists(p)));
            Assert.True(template.VersionsToKeep > 0);
            Assert.DoesNotContain("[", template.Title + template.Description + template.SettingsSummary);
        }
    }
}
