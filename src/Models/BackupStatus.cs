namespace CalreZo.Models
{
    /// <summary>État final (ou en cours) d'une sauvegarde, d'une restauration ou d'une vérification.</summary>
    public enum BackupStatus
    {
        Success,
        Warning,
        Error,
        Cancelled,
        InProgress
    }
}
