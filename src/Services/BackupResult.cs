using CalreZo.Models;

namespace CalreZo.Services
{
    /// <summary>Bilan d'une exécution de tâche, toutes destinations comprises.</summary>
    public class BackupResult
    {
        public string TaskName { get; set; } = "";
        public BackupStatus Status { get; set; } = BackupStatus.InProgress;
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan Duration { get; set; }
        public BackupType BackupType { get; set; }

        /// <summary>Non lancée : la tâche est bloquée par la garde anti-rançongiciel.</summary>
        public bool OnHold { get; set; }
        /// <summary>Non lancée : la tâche tourne déjà.</summary>
        public bool AlreadyRunning { get; set; }
        /// <summary>Aucun disque de la destination n'est branché.</summary>
        public bool DiskNotConnected { get; set; }

        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public List<DestinationOutcome> DestinationOutcomes { get; set; } = new();

        public int TotalFiles { get; set; }
        public int ProcessedFiles { get; set; }
        public int FailedFiles { get; set; }
        public long ProcessedSize { get; set; }

        /// <summary>Disque externe utilisé (racine et nom), pour la notification de fin.</summary>
        public string? DiskRoot { get; set; }
        public string? DiskLabel { get; set; }

        /// <summary>Rapport de la garde quand les sources ont paru suspectes.</summary>
        public SuspicionReport? Suspicion { get; set; }
    }

    /// <summary>Issue d'une destination dans une exécution.</summary>
    public record DestinationOutcome(BackupStatus Status, bool DiskNotConnected);

    /// <summary>Avancement d'une sauvegarde.</summary>
    public class BackupProgress
    {
        /// <summary>De 0 à 100.</summary>
        public int Percentage { get; set; }
        public string Status { get; set; } = "";
    }
}
