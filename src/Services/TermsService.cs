using CalreZo.Models;

namespace CalreZo.Services;

/// <summary>
/// Conditions d'utilisation : leur texte (clé Terms_Text des fichiers de langue) et leur version.
/// Toute modification du texte change <see cref="CurrentVersion"/> : l'acceptation est alors
/// redemandée au démarrage suivant.
/// </summary>
public static class TermsService
{
    /// <summary>
    /// IsAccepted compares by exact string. Any new value, even with the same text, asks for
    /// acceptance again.
    /// </summary>
    public const string CurrentVersion = "1.0";

    public static bool IsAccepted(AppSettings settings) => settings.AcceptedTermsVersion == CurrentVersion;

    public static void Accept(AppSettingsService service)
    {
        var settings = service.Current;
        settings.AcceptedTermsVersion = CurrentVersion;
        // Stored in local time.
        settings.AcceptedTermsDate = DateTime.Now;
        service.Save(settings);
        Logger.Info($"[Conditions] Version {CurrentVersion} acceptee");
    }

    /// <summary>Le texte dans la langue demandée, à défaut en français.</summary>
    public static string GetText(string? lang)
    {
        var translations = LocalizationManager.Instance.Translations;
        // Falls back to Loc.T when the language is null, unknown, or has no Terms_Text entry.
        return lang != null && translations.TryGetValue(lang, out var dict) && dict.TryGetValue("Terms_Text", out var text)
            ? text
            : Loc.T("Terms_Text");
    }
}
