namespace CalreZo.Models
{
    /// <summary>Type de sauvegarde d'une exécution (la tâche le garde en texte : "full", "mirror"...).</summary>
    public enum BackupType
    {
        Full,
        Incremental,
        Differential,
        Mirror
    }

    public static class BackupTypeHelper
    {
        /// <summary>Code stocké dans la tâche vers le type ; un code inconnu est une sauvegarde complète.</summary>
        public static BackupType Parse(string? type) => (type?.ToLowerInvariant()) switch
        {
            "incremental" => BackupType.Incremental,
            "differential" => BackupType.Differential,
            "mirror" => BackupType.Mirror,
            _ => BackupType.Full
        };
    }

    /// <summary>Origine d'une exécution.</summary>
    public enum BackupTrigger
    {
        Manual,
        Scheduled,
        DiskConnected
    }
}
