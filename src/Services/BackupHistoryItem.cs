using CalreZo.Models;

namespace CalreZo.Services
{
    /// <summary>
    /// Une entrée de l'historique : une sauvegarde, ou une restauration (TaskId "RESTORE")
    /// ou une vérification (TaskId "VERIFY").
    /// </summary>
    public class BackupHistoryItem
    {
        public string TaskId { get; set; } = "";
        public string TaskName { get; set; } = "";
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan Duration { get; set; }
        public BackupStatus Status { get; set; }
        public BackupType BackupType { get; set; }
        public int TotalFiles { get; set; }
        public int ProcessedFiles { get; set; }
        public int FailedFiles { get; set; }
        public long ProcessedSize { get; set; }
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
    }

    /// <summary>Filtre de l'écran Historique ; un champ vide ne filtre pas.</summary>
    public class HistoryFilter
    {
        public BackupStatus? Status { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    /// <summary>Compteurs de l'écran Historique.</summary>
    public class BackupStatistics
    {
        public int TotalBackups { get; set; }
        public int SuccessfulBackups { get; set; }
        public int WarningBackups { get; set; }
        public int FailedBackups { get; set; }
    }
}
