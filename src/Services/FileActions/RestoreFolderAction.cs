namespace CalreZo.ViewModels
{
    /// <summary>
    /// The user's answer to a restore conflict.
    /// </summary>
    public sealed record RestoreConflictAnswer(RestoreConflictChoice Choice, bool ApplyToAll);
}
