namespace CalreZo.Services;

/// <summary>Version de l'application.</summary>
public static class UpdateService
{
    /// <summary>La version de l'assembly, sur trois chiffres ("1.0.0").</summary>
    public static string GetCurrentVersion() =>
        (typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);
}
