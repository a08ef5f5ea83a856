/*
 * Periodically checks backup tasks for staleness and shows a tray warning for the overdue ones.
 * Start arms a timer that, after three minutes and then hourly, queues CheckNow on the WPF
 * dispatcher. CheckNow asks the static Evaluate for each task's health, drops tasks already
 * notified within the last 24 hours, and shows one notification, either combined or for a single
 * task. Evaluate compares each enabled destination's last success against a schedule-based
 * tolerance and builds localized messages. Checked fires after a check completes or throws, but
 * not when alerts are turned off, because that early return skips it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CalreZo.Helpers;
using CalreZo.Models;

namespace CalreZo.Services
{
    public sealed class BackupHealthService : IDisposable
    {
        private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan CheckPeriod = TimeSpan.FromHours(1);
        private static readonly TimeSpan NotifyInterval = TimeSpan.FromHours(24);

        private readonly BackupTaskManager _taskManager;
        private readonly BackupHistoryService _historyService;
        private readonly NotificationService _notifications;
        private readonly AppSettingsService _settings;
        /// <summary>
        /// Last notification time in UTC, keyed by task Id. It is held only in memory, so
        /// throttling starts over when the service is recreated.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastNotifiedUtc = new Dictionary<string, DateTime>();
        private Timer _timer;

        public event EventHandler Checked;

        public BackupHealthService(BackupTaskManager taskManager, BackupHistoryService historyService, NotificationService notifications, AppSettingsService settings)
        {
            _taskManager = taskManager;
            _historyService = historyService;
            _notifications = notifications;
            _settings = settings;
        }

        public void Start()
        {
            // The callback runs on a thread-pool thread. BeginInvoke moves each check onto the UI
            // dispatcher, so this dictionary and the notifications are only used from that thread.
            // With no current Application, the tick does nothing.
            _timer = new Timer(_ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(CheckNow)),
                null, StartupDelay, CheckPeriod);
        }

        public void CheckNow()
        {
            try
            {
                var settings = _settings.Current;
                if (!settings.StaleBackupAlert) return;

                var now = DateTime.Now;
                var overdue = _taskManager.Tasks
                    .Select(t => new { Task = t, Health = Evaluate(t, _historyService.History, settings.StaleBackupDays, now) })
                    .Where(x => x.Health.IsOverdue)
                    .Where(x => !_lastNotifiedUtc.TryGetValue(x.Task.Id, out var last) || DateTime.UtcNow - last >= NotifyInterval)
                    .ToList();

                if (overdue.Count > 0)
                {
                    // Timestamps are recorded before the notification is shown, so a failure while
                    // showing it still suppresses repeats for 24 hours.
                    foreach (var x in overdue) _lastNotifiedUtc[x.Task.Id] = DateTime.UtcNow;

                    string title;
                    string message;
                    // Several overdue tasks share one notification that lists their names. A
                    // single task uses its own detailed message.
                    if (overdue.Count > 1)
                    {
                        title = Loc.F("Health_OverdueManyTitle", overdue.Count);
                        message = Loc.F("Health_OverdueManyMessage", string.Join(", ", overdue.Select(o => Loc.Quote(o.Task.Name))));
                    }
                    else
                    {
                        title = Loc.T("Health_OverdueTitle");
                        message = overdue[0].Health.Message;
                    }
                    _notifications?.ShowNotification(title, message, System.Windows.Forms.ToolTipIcon.Warning);
                    Logger.Warning($"[Sante] {overdue.Count} tache(s) en retard : " + string.Join(" | ", overdue.Select(o => o.Health.Message)));
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("[Sante] Controle impossible : " + ex.Message);
            }

            Checked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The result is never below the configured days. A weekly task with 3 configured gets 8,
        /// and with 10 configured gets 10. An unknown schedule type falls back to the configured
        /// value.
        /// </summary>
        public static int ToleratedDays(BackupTask task, int configuredDays)
        {
            var byKind = task.ScheduleType switch
            {
                "daily" => 2,
                "weekly" => 8,
                "monthly" => 32,
                "interval" => 1,
                _ => configuredDays,
            };

            return Math.Max(configuredDays, byKind);
        }

        public static TaskHealth Evaluate(BackupTask task, IEnumerable<BackupHistoryItem> history, int configuredDays, DateTime now)
        {
            // An inactive task, or a threshold of zero or less, is never overdue.
            if (!task.IsActive || configuredDays <= 0) return TaskHealth.Ok;
            task.EnsureDestinations();

            var activeDestinations = task.Destinations.Where(d => d.Enabled).ToList();
            var taskHistory = history.Where(h => h.TaskId == task.Id).ToList();
            var single = activeDestinations.Count <= 1;
            var tolerated = ToleratedDays(task, configuredDays);

            // Latest successful end time in this task's history, or null when there is none.
            // DefaultIfEmpty keeps Max from throwing on an empty sequence.
            var historySuccess = taskHistory
                .Where(h => h.Status == BackupStatus.Success)
                .Select(h => (DateTime?)h.EndTime)
                .DefaultIfEmpty(null)
                .Max();

            // With no enabled destination, a single null placeholder stands for the task as a
            // whole.
            var candidates = (activeDestinations.Count > 0 ? activeDestinations : new List<BackupDestination> { null })
                .Select(d =>
                {
                    // A destination's own success time wins. The task-level or history fallback
                    // applies only with at most one destination. Age falls back to the task's
                    // creation time: created 10 days ago, never succeeded, tolerance 8 gives Days
                    // 10, so it becomes a candidate.
                    var last = d?.LastSuccessfulRun ?? (single ? (task.LastSuccessfulRun ?? historySuccess) : null);
                    return new
                    {
                        Destination = d,
                        Success = last,
                        Days = (now - (last ?? task.Created)).TotalDays
                    };
                })
                .Where(x => x.Days >= tolerated)
                .OrderByDescending(x => x.Days)
                .ToList();

            if (candidates.Count == 0) return TaskHealth.Ok;

            // The stalest candidate drives the report. Flooring turns 8.9 days into 8.
            var worst = candidates[0];
            var days = (int)Math.Floor(worst.Days);
            // The destination is named only when there are several enabled destinations.
            var scope = single || worst.Destination == null ? string.Empty : Loc.F("Health_OnDestination", worst.Destination.ShortName);
            var name = Loc.Quote(task.Name);

            string failureInfo = null;
            // A destination failure counts only if that destination recorded an error and its last
            // run came after its last success.
            if (worst.Destination?.LastRun is { } lastRun && worst.Destination.LastError != null
                && (worst.Success == null || lastRun > worst.Success))
            {
                failureInfo = Loc.F("Health_LastAttemptFailed", ShortDate(lastRun));
            }
            else if (single)
            {
                // For a single destination, the newest history entry is used if it started after
                // the last success and ended in Error or Warning.
                var last = taskHistory.OrderByDescending(h => h.StartTime).FirstOrDefault();
                if (last != null && (worst.Success == null || last.StartTime > worst.Success)
                    && (last.Status == BackupStatus.Error || last.Status == BackupStatus.Warning))
                {
                    failureInfo = last.Status == BackupStatus.Error
                        ? Loc.F("Health_LastAttemptFailed", ShortDate(last.StartTime))
                        : Loc.F("Health_LastAttemptErrors", ShortDate(last.StartTime));
                }
            }

            var shortText = worst.Success == null
                ? Loc.F("Health_NeverSucceededShort", scope)
                : Loc.F("Health_NoSuccessForShort", scope, days);

            var message = worst.Success == null
                ? (failureInfo != null
                    ? Loc.F("Health_NeverSucceededWithFailure", name, scope, failureInfo)
                    : Loc.F("Health_NeverSucceeded", name, scope))
                : (failureInfo != null
                    ? Loc.F("Health_NoSuccessWithFailure", name, scope, days, failureInfo)
                    : Loc.F("Health_NoBackupFor", name, scope, days));

            if (worst.Destination != null && IsDestinationDiskMissing(worst.Destination))
                message += " " + Loc.T("Health_DiskMissing");

            return new TaskHealth
            {
                IsOverdue = true,
                DaysWithoutSuccess = days,
                ShortText = shortText,
                Message = message
            };
        }

        private static string ShortDate(DateTime date)
        {
            // Uses the culture's month-day pattern with full month names shortened to
            // abbreviations.
            return date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM"));
        }

        private static bool IsDestinationDiskMissing(BackupDestination destination)
        {
            // Returns false for remote destinations, UNC or empty roots, and any exception. Only
            // disks or local drives that are absent or not ready report as missing.
            if (destination.IsRemote) return false;
            try
            {
                if (destination.IsDisk)
                    return DiskBackupPolicy.Resolve(destination, Volumes.GetConnected()) == null;

                var root = Path.GetPathRoot(destination.Path);
                if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return false;
                return !new DriveInfo(root).IsReady;
            }
            catch { return false; }
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
