using System.Diagnostics;
using CalreZo.Helpers;
using Microsoft.Win32;

namespace CalreZo.Services;

/// <summary>État du lancement avec Windows.</summary>
public enum StartupState
{
    Disabled,
    Enabled,
    /// <summary>Version empaquetée : Windows gère la StartupTask du manifeste (Paramètres &gt; Applications &gt; Démarrage).</summary>
    Unavailable
}

/// <summary>
/// Lancement de CalreZo à l'ouverture de session, par la clé Run de l'utilisateur (HKCU).
/// La commande enregistrée porte <see cref="AutostartArgument"/> : l'application sait ainsi
/// qu'elle doit démarrer discrètement. Cet argument ne commence ni par '-' ni par '/', sinon
/// <see cref="CommandLine.IsCommandLine"/> l'enverrait vers la ligne de commande.
/// </summary>
/// <remarks>
/// La StartupTask des versions empaquetées (Windows.ApplicationModel) n'est pas accessible depuis
/// net10.0-windows sans la projection du SDK Windows ; une version empaquetée ne voit pas non plus
/// la clé Run (registre virtualisé). Elle renvoie <see cref="StartupState.Unavailable"/> et ouvre
/// la page Démarrage des paramètres de Windows.
/// </remarks>
public static class StartupService
{
    /// <summary>
    /// Commands already written to the Run key carry this value. Changing it stops
    /// WasLaunchedAtStartup from recognising them.
    /// </summary>
    public const string AutostartArgument = "autostart";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// ReadState and SetEnabledAsync must use the same value name.
    /// </summary>
    private const string ValueName = "CalreZo";

    public static bool WasLaunchedAtStartup(string[] args) =>
        args != null && args.Any(a => string.Equals(a, AutostartArgument, StringComparison.OrdinalIgnoreCase));

    public static Task<StartupState> GetStateAsync() => Task.Run(ReadState);

    /// <summary>
    /// Runs on the thread pool, so registry access and Process.Start do not block the caller.
    /// </summary>
    public static Task<StartupState> SetEnabledAsync(bool enabled) => Task.Run(() =>
    {
        if (PackageHelper.IsPackaged)
        {
            // A packaged app cannot use the Run key. It opens the Settings page and reports
            // Unavailable without touching the registry.
            Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
            return StartupState.Unavailable;
        }
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            // The quotes keep a path containing spaces from splitting the command.
            if (enabled)
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" {AutostartArgument}");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            Logger.Info($"[Demarrage] Lancement avec Windows {(enabled ? "active" : "desactive")}");
        }
        catch (Exception ex)
        {
            Logger.Warning("[Demarrage] Cle Run non modifiee : " + ex.Message);
        }
        // The state is read back, so a failed write reports what is really stored.
        return ReadState();
    });

    private static StartupState ReadState()
    {
        if (PackageHelper.IsPackaged)
            return StartupState.Unavailable;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // A missing key, a non-string value or an empty string all count as Disabled.
            return key?.GetValue(ValueName) is string command && command.Length > 0
                ? StartupState.Enabled
                : StartupState.Disabled;
        }
        catch (Exception ex)
        {
            Logger.Warning("[Demarrage] Cle Run illisible : " + ex.Message);
            return StartupState.Disabled;
        }
    }
}
