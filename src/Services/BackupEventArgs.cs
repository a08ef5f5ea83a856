namespace CalreZo.Services;

/// <summary>
/// Event arguments for backup operations.
/// Used to notify UI of backup progress and state changes.
/// </summary>
public class BackupStartedEventArgs : EventArgs
{
    /// <summary>
    /// The task being executed.
    /// </summary>
    public Models.BackupTask? Task { get; set; }
}

/// <summary>
/// Event arguments for backup completion.
/// </summary>
public class BackupCompletedEventArgs : EventArgs
{
    /// <summary>
    /// The task that was executed.
    /// </summary>
    public Models.BackupTask? Task { get; set; }

    /// <summary>
    /// Result of the backup operation.
    /// </summary>
    public BackupResult? Result { get; set; }
}

/// <summary>
/// Event arguments for backup progress.
/// </summary>
public class BackupProgressEventArgs : EventArgs
{
    /// <summary>
    /// The task ID being processed.
    /// </summary>
    public string TaskId { get; set; } = "";

    /// <summary>
    /// Progress information.
    /// </summary>
    public BackupProgress? Progress { get; set; }
}
