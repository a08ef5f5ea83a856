namespace CalreZo.Services;

/// <summary>Action demandée en ligne de commande.</summary>
public enum CommandLineAction
{
    /// <summary>
    /// Zero is the default, so an unset action is None; the runner prints help for it and returns
    /// ExitUsage.
    /// </summary>
    None = 0,
    Help,
    Version,
    List,
    Status,
    Backup,
    Verify,
    Unknown
}
