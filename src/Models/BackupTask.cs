/*
 * Describes a backup task as it is persisted: string-coded backup type and schedule, a list of
 * destinations, options and run state. It also keeps the older single-destination fields.
 * EnsureDestinations folds these into one BackupDestination when the list is empty. Until it runs,
 * a task stored with only those older fields has an empty Destinations list.
 */
namespace CalreZo.Models
{
    /// <summary>
    /// Une tâche de sauvegarde, telle qu'enregistrée dans backup-tasks.json.
    /// </summary>
    public class BackupTask
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public List<string> SourceFolders { get; set; } = new();
        public List<BackupDestination> Destinations { get; set; } = new();

        /// <summary>"full", "incremental", "differential" ou "mirror".</summary>
        public string BackupType { get; set; } = "full";

        // Planification
        /// <summary>"manual", "daily", "weekly", "monthly" ou "interval".</summary>
        public string ScheduleType { get; set; } = "manual";
        /// <summary>Heure "HH:mm".</summary>
        public string ScheduleTime { get; set; } = "02:00";
        public List<string> ExtraScheduleTimes { get; set; } = new();
        /// <summary>Jours en anglais ("Monday"...).</summary>
        public List<string> ScheduleDays { get; set; } = new();
        public int ScheduleIntervalHours { get; set; } = 4;
        public string ScheduleIntervalStart { get; set; } = "08:00";
        public string ScheduleIntervalEnd { get; set; } = "20:00";
        public bool RunAtStartup { get; set; }
        public bool RequireAcPower { get; set; }
        public bool SkipRemoteOnMeteredConnection { get; set; } = true;

        // Commandes avant et après
        public string PreCommand { get; set; } = "";
        public string PostCommand { get; set; } = "";
        public bool StopOnPreCommandFailure { get; set; } = true;
        public int CommandTimeoutMinutes { get; set; } = 5;

        // Options
        public bool CompressionEnabled { get; set; }
        public bool EncryptionEnabled { get; set; }
        public string EncryptionPassword { get; set; } = "";
        public bool VerifyAfterBackup { get; set; }
        /// <summary>
        /// Nullable, unlike the other lists, so readers must handle null.
        /// </summary>
        public List<string>? ExclusionPatterns { get; set; }
        public bool ExcludeHiddenAndSystem { get; set; } = true;
        /// <summary>Versions (ou archives) conservées ; 0 = aucune.</summary>
        public int VersionsToKeep { get; set; }

        // État
        public bool IsActive { get; set; } = true;
        public DateTime Created { get; set; } = DateTime.Now;
        /// <summary>
        /// Not nullable: default(DateTime) stands for "never run", and EnsureDestinations turns
        /// that into null on the destination.
        /// </summary>
        public DateTime LastRun { get; set; }
        public DateTime? LastSuccessfulRun { get; set; }
        public DateTime? LastStartupRun { get; set; }
        public ProtectionHold? ProtectionHold { get; set; }
        public string? RecoveryKeyFingerprint { get; set; }
        public DateTime? RecoveryKeyCreated { get; set; }

        // Anciens champs à destination unique : relus une fois par EnsureDestinations
        public string? DestinationType { get; set; }
        public string? DestinationPath { get; set; }
        public FtpConfig? FtpConfig { get; set; }
        public List<DestinationDisk>? DestinationDisks { get; set; }
        public string? DestinationDiskFolder { get; set; }
        public bool RunOnDiskConnect { get; set; }
        public bool WaitingForDisk { get; set; }

        /// <summary>
        /// Garantit une liste de destinations : une tâche d'une ancienne version, qui n'avait
        /// que les champs à destination unique, en reçoit une construite à partir d'eux.
        /// </summary>
        public void EnsureDestinations()
        {
            // A null list, which JSON can produce, is replaced before it is counted.
            Destinations ??= new List<BackupDestination>();
            // An existing list always wins and the older fields are ignored, so calling this again
            // adds nothing.
            if (Destinations.Count > 0)
                return;

            // A remote destination needs both the "ftp" type and a config. An "ftp" type with a
            // null config falls through to the local branch.
            var remote = DestinationType == "ftp" && FtpConfig != null;
            var disks = DestinationDisks ?? new List<DestinationDisk>();
            // With no remote config, a blank path and no disks there is nothing to convert, and
            // the list stays empty.
            if (!remote && string.IsNullOrWhiteSpace(DestinationPath) && disks.Count == 0)
                return;

            // For example, type "local", path "D:\Sauv" and no disks give one local destination
            // with Path "D:\Sauv". In the remote case Path and Disks are emptied, but DiskFolder
            // and the disk flags are still copied.
            Destinations.Add(new BackupDestination
            {
                Type = remote ? "ftp" : "local",
                Path = remote ? "" : DestinationPath ?? "",
                Ftp = remote ? FtpConfig : null,
                Disks = remote ? new List<DestinationDisk>() : disks,
                DiskFolder = DestinationDiskFolder ?? "",
                RunOnDiskConnect = RunOnDiskConnect,
                WaitingForDisk = WaitingForDisk,
                LastRun = LastRun == default ? null : LastRun,
                LastSuccessfulRun = LastSuccessfulRun
            });
        }
    }
}
