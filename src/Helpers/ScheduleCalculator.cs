using CalreZo.Models;

namespace CalreZo.Helpers
{
    /// <summary>
    /// Occurrences planifiées d'une tâche. Quotidienne : l'heure et les heures en plus, les jours
    /// cochés (aucun = tous) ; hebdomadaire : les jours cochés (aucun = le jour de création) ;
    /// mensuelle : le jour du mois de la création (ou le dernier jour d'un mois plus court) ;
    /// intervalle : toutes les N heures entre le début et la fin de la plage, les jours cochés.
    /// Une tâche manuelle ou inactive n'en a aucune.
    /// </summary>
    public static class ScheduleCalculator
    {
        // Assez pour trouver l'occurrence d'une tâche mensuelle.
        private const int SearchDays = 62;

        public static List<DateTime> OccurrencesOn(BackupTask task, DateTime date)
        {
            var day = date.Date;
            if (!task.IsActive || !RunsOn(task, day))
                return new List<DateTime>();
            return Times(task).Select(t => day + t).ToList();
        }

        /// <summary>La première occurrence strictement après <paramref name="from"/>.</summary>
        public static DateTime? NextOccurrence(BackupTask task, DateTime from)
        {
            for (var i = 0; i <= SearchDays; i++)
            {
                var next = OccurrencesOn(task, from.Date.AddDays(i)).FirstOrDefault(t => t > from);
                if (next != default)
                    return next;
            }
            return null;
        }

        /// <summary>La dernière occurrence à <paramref name="now"/> ou avant.</summary>
        public static DateTime? LastOccurrence(BackupTask task, DateTime now)
        {
            for (var i = 0; i <= SearchDays; i++)
            {
                var last = OccurrencesOn(task, now.Date.AddDays(-i)).LastOrDefault(t => t <= now);
                if (last != default)
                    return last;
            }
            return null;
        }

        /// <summary>Le plus petit écart entre deux occurrences ; un jour pour une tâche sans planification.</summary>
        public static TimeSpan MinimumPeriod(BackupTask task)
        {
            var probe = new BackupTask
            {
                ScheduleType = task.ScheduleType, ScheduleTime = task.ScheduleTime,
                ExtraScheduleTimes = task.ExtraScheduleTimes, ScheduleDays = task.ScheduleDays,
                ScheduleIntervalHours = task.ScheduleIntervalHours, ScheduleIntervalStart = task.ScheduleIntervalStart,
                ScheduleIntervalEnd = task.ScheduleIntervalEnd, Created = task.Created, IsActive = true
            };
            var all = Enumerable.Range(0, SearchDays)
                .SelectMany(i => OccurrencesOn(probe, DateTime.Today.AddDays(i))).ToList();
            return all.Count < 2 ? TimeSpan.FromDays(1) : all.Zip(all.Skip(1), (a, b) => b - a).Min();
        }

        private static bool RunsOn(BackupTask task, DateTime day)
        {
            var days = task.ScheduleDays ?? new List<string>();
            var named = days.Contains(day.DayOfWeek.ToString(), StringComparer.OrdinalIgnoreCase);
            switch (task.ScheduleType)
            {
                case "daily":
                case "interval":
                    return days.Count == 0 || named;
                case "weekly":
                    return days.Count == 0 ? day.DayOfWeek == task.Created.DayOfWeek : named;
                case "monthly":
                    return day.Day == Math.Min(task.Created.Day, DateTime.DaysInMonth(day.Year, day.Month));
                default:
                    return false;
            }
        }

        private static List<TimeSpan> Times(BackupTask task)
        {
            var times = new List<TimeSpan>();
            if (task.ScheduleType == "interval")
            {
                if (!TimeSpan.TryParse(task.ScheduleIntervalStart, out var start)) start = TimeSpan.FromHours(8);
                if (!TimeSpan.TryParse(task.ScheduleIntervalEnd, out var end)) end = TimeSpan.FromHours(20);
                var step = TimeSpan.FromHours(Math.Clamp(task.ScheduleIntervalHours, 1, 24));
                for (var t = start; t <= end && t < TimeSpan.FromDays(1); t += step)
                    times.Add(t);
                return times;
            }

            foreach (var text in new[] { task.ScheduleTime }.Concat(task.ExtraScheduleTimes ?? new List<string>()))
            {
                if (TimeSpan.TryParse(text, out var time) && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1))
                    times.Add(time);
            }
            return times.Distinct().OrderBy(t => t).ToList();
        }
    }
}
