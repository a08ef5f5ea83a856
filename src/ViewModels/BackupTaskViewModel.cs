/*
 * Presents one backup task as bindable labels and flags for the schedule, backup type, last run,
 * disk eject, protection hold and integrity checks, most of them computed on each read from the
 * wrapped task and a few local fields. Each setter raises PropertyChanged for itself and for the
 * computed members that read its field, so bound views refresh together. Assigning Task goes
 * through OnPropertyChanged, which also re-raises the whole list of task-derived labels. Code that
 * changes the task in place bypasses the setter, so it has to call
 * RaisePropertyChanged(nameof(Task)) to get the same refresh.
 */
using System;
using System.Linq;
using System.Threading;
using CalreZo.Models;
using CalreZo.Services;

namespace CalreZo.ViewModels
{
    /// <summary>
    /// View-state layer for one backup task card.
    /// </summary>
    public class BackupTaskViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private BackupTask _task;
        private bool _isRunning;
        private BackupProgress? _progress;
        private BackupResult? _lastResult;
        private DateTime? _nextExecution;

        public BackupTask Task
        {
            get => _task;
            set
            {
                _task = value;
                // Runs before the notification, so listeners re-reading the derived labels see the
                // task after EnsureDestinations; the null-conditional tolerates a null assignment
                // here, although the constructor rejects null.
                _task?.EnsureDestinations();
                OnPropertyChanged();
            }
        }

        public bool IsActive => Task?.IsActive ?? false;
        public string ActiveText => Loc.T(IsActive ? "Tasks_Active" : "Tasks_Inactive");

        public string ScheduleText
        {
            get
            {
                if (Task == null)
                    return Loc.ScheduleType(null);

                // For example, an interval task of 6 hours with RunAtStartup gives the formatted
                // Schedule_EveryHours text, then " + ", then the lower-cased startup text, while a
                // manual task with RunAtStartup shows only the startup text.
                string basic = Task.ScheduleType == "interval"
                    ? Loc.F("Schedule_EveryHours", Task.ScheduleIntervalHours)
                    : Loc.ScheduleType(Task.ScheduleType);

                if (!Task.RunAtStartup)
                    return basic;

                return Task.ScheduleType == "manual"
                    ? Loc.T("Schedule_AtStartup")
                    : basic + " + " + Loc.T("Schedule_AtStartup").ToLowerInvariant();
            }
        }

        public string BackupTypeText => Loc.BackupType(Task?.BackupType);

        /// <summary>
        /// A LastRun equal to default(DateTime) counts as never run, the same as null.
        /// </summary>
        public string LastRunDateText
            => (Task?.LastRun is DateTime d && d != default)
                ? d.ToString("d")
                : Loc.T("Common_Never");

        public string LastRunTimeText
            => (Task?.LastRun is DateTime d && d != default) ? d.ToString("t") : string.Empty;

        public bool IsRunning
        {
            get => _isRunning;
            // CanEject and CanVerifyNow both read this flag, so they are re-raised with it.
            set { _isRunning = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanEject)); OnPropertyChanged(nameof(CanVerifyNow)); }
        }

        public BackupProgress? Progress
        {
            get => _progress;
            set { _progress = value; OnPropertyChanged(); }
        }

        public BackupResult? LastResult
        {
            get => _lastResult;
            set { _lastResult = value; OnPropertyChanged(); }
        }

        public DateTime? NextExecution
        {
            get => _nextExecution;
            set { _nextExecution = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Nothing in this class creates, cancels or disposes it; it is only stored here.
        /// </summary>
        public CancellationTokenSource? CancellationTokenSource { get; set; }

        // --- Removable disk ---------------------------------------------------------

        private string? _diskStatusText;

        /// <summary>Status line of the destination disk, if any.</summary>
        public string? DiskStatusText
        {
            get => _diskStatusText;
            set { _diskStatusText = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasDisk)); }
        }

        /// <summary>
        /// DiskStatusText's setter re-raises this flag, because the flag reads the same field.
        /// </summary>
        public bool HasDisk => !string.IsNullOrEmpty(_diskStatusText);

        /// <summary>
        /// The root to eject from; null when there is nothing to eject here.
        /// </summary>
        private string? _ejectRoot;

        public string? EjectRoot
        {
            get => _ejectRoot;
            set { _ejectRoot = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanEject)); }
        }

        /// <summary>
        /// An eject is blocked while a run is in progress, even when a root is known.
        /// </summary>
        public bool CanEject => _ejectRoot is not null && !IsRunning;

        // --- Protection status ----------------------------------------------------

        private TaskHealth _health = TaskHealth.Ok;

        public TaskHealth Health
        {
            get => _health;
            set { _health = value; OnPropertyChanged(); }
        }

        /// <summary>True when the task has a protection hold.</summary>
        public bool HasHold => Task?.ProtectionHold != null;

        public string HoldText => Task?.ProtectionHold is { } h
            ? Loc.F("Guard_HoldBanner", h.Date.ToString("g"))
            : string.Empty;

        public string HoldReasonText => Task?.ProtectionHold?.Reasons.FirstOrDefault() ?? string.Empty;

        // --- Integrity verification -----------------------------------------------
        //
        // This ViewModel aggregates its task's destinations and relays the
        // progress of the check that is currently running.

        private bool _isVerifying;
        private string? _verificationProgressText;

        public bool IsVerifying
        {
            get => _isVerifying;
            // Every member that reads IsVerifying is re-raised here, so that the progress text,
            // the problem banner and the verify button switch over together.
            set { _isVerifying = value; OnPropertyChanged(); OnPropertyChanged(nameof(VerificationText)); OnPropertyChanged(nameof(CanVerifyNow)); OnPropertyChanged(nameof(HasVerificationProblem)); OnPropertyChanged(nameof(ShowVerification)); }
        }

        public string? VerificationProgressText
        {
            get => _verificationProgressText;
            set { _verificationProgressText = value; OnPropertyChanged(); OnPropertyChanged(nameof(VerificationText)); }
        }

        /// <summary>Destinations of this task that are enabled.</summary>
        private System.Collections.Generic.IEnumerable<BackupDestination> VerifiableDestinations
            => Task?.Destinations.Where(d => d.Enabled) ?? Enumerable.Empty<BackupDestination>();

        /// <summary>True when there is something to show: a check running or a past one.</summary>
        public bool ShowVerification
            => IsVerifying || VerifiableDestinations.Any(d => d.LastSuccessfulRun != null);

        /// <summary>The verify button is offered only when nothing else is running.</summary>
        public bool CanVerifyNow
            => !IsVerifying && !IsRunning && VerifiableDestinations.Any(d => d.LastSuccessfulRun != null);

        /// <summary>The first problem found on one of the task's destinations, if any.</summary>
        public string? VerificationProblem
            => VerifiableDestinations.Select(d => d.VerificationProblem)
                                     .FirstOrDefault(p => !string.IsNullOrEmpty(p));

        /// <summary>
        /// Problems are hidden while a check runs, so that VerificationText can show the progress
        /// instead.
        /// </summary>
        public bool HasVerificationProblem => !IsVerifying && VerificationProblem != null;

        public string VerificationText
        {
            get
            {
                // The order of precedence is the running check's progress, then the first
                // destination problem, then the date of the last check.
                if (IsVerifying)
                    return VerificationProgressText ?? string.Empty;

                if (VerificationProblem is { } problem)
                    return problem;

                // The oldest check across destinations is the one that tells whether
                // the whole task is covered.
                var dates = VerifiableDestinations
                    .Where(d => d.LastSuccessfulRun != null)
                    .Select(d => Latest(d.LastFullVerification, d.LastQuickVerification))
                    .ToList();
                // Only destinations that have had a successful run are counted. If any of them has
                // never been checked, the whole task reads as never verified. For example, A last
                // checked on Wednesday and B on Tuesday shows Tuesday; B with no check at all
                // shows Verify_Never.
                if (dates.Count == 0 || dates.Any(d => d == null))
                    return Loc.T("Verify_Never");

                // This cannot be null here, because the guard above has ruled out an empty list
                // and null dates.
                DateTime oldest = dates.Min()!.Value;
                return Loc.F("Verify_LastOk", RecentBackupItem.FormatWhen(oldest, DateTime.Now));
            }
        }

        /// <summary>
        /// When both dates are set, the later one wins; when only one is set, that one is returned;
        /// when neither is set, the result is null.
        /// </summary>
        private static DateTime? Latest(DateTime? a, DateTime? b)
            => a is { } x && b is { } y ? (x > y ? x : y) : a ?? b;

        public BackupTaskViewModel(BackupTask task)
        {
            // The value is assigned through the property, so EnsureDestinations also runs for the
            // initial task.
            Task = task ?? throw new ArgumentNullException(nameof(task));
        }

        /// <summary>
        /// Lets outside code raise a notification by name; passing nameof(Task) also refreshes
        /// every task-derived label.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

            // The derived labels (schedule, type, last run, activity marker,
            // hold and verification) depend on the task, so they are refreshed
            // whenever the task is reported as changed.
            if (propertyName == nameof(Task))
            {
                // Any new property computed from Task must be added to this list, or bindings to
                // it will go stale when the task changes.
                foreach (var derived in new[]
                {
                    nameof(IsActive), nameof(ActiveText), nameof(ScheduleText),
                    nameof(BackupTypeText), nameof(LastRunDateText), nameof(LastRunTimeText),
                    nameof(HasHold), nameof(HoldText), nameof(HoldReasonText),
                    nameof(ShowVerification), nameof(CanVerifyNow), nameof(VerificationProblem),
                    nameof(HasVerificationProblem), nameof(VerificationText)
                })
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(derived));
            }
        }
    }
}
