namespace CalreZo.Services
{
    /// <summary>
    /// État « en retard » d'une tâche : planifiée mais sans sauvegarde réussie
    /// depuis plus longtemps que tolérée.
    /// </summary>
    public sealed class TaskHealth
    {
        public string ShortText { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public bool IsOverdue { get; init; }
        public int DaysWithoutSuccess { get; init; }

        /// <summary>Tâche à jour (ou pas planifiée).</summary>
        public static readonly TaskHealth Ok = new();
    }
}
