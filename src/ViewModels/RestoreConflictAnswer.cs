namespace CalreZo.ViewModels
{
    /// <summary>Que faire d'un fichier restaure deja present a destination.</summary>
    public enum RestoreConflictChoice { Replace, KeepBoth, Skip }

    /// <summary>
    /// The user's answer to a restore conflict.
    /// </summary>
    public sealed record RestoreConflictAnswer(RestoreConflictChoice Choice, bool ApplyToAll);
}
