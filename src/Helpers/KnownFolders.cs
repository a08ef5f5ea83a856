/*
 * Lists the user's standard folders as display shortcuts, each with a localized label and an icon.
 * GetAll builds the six candidates in display order through Create and keeps only those that
 * exist; Downloads is derived from the profile folder and is also reused by the task templates.
 */
using MahApps.Metro.IconPacks;
using CalreZo.Services;

namespace CalreZo.Helpers
{
    /// <summary>Dossier connu de l'utilisateur (Documents, Images...) proposé en raccourci.</summary>
    public sealed record KnownFolder(string Path, string Label, PackIconMaterialKind Icon);

    /// <summary>
    /// GetAll re-reads the folder paths on every call and drops entries whose path is empty or
    /// missing, so the list can hold fewer than six.
    /// </summary>
    public static class KnownFolders
    {
        /// <summary>Les dossiers connus qui existent sur ce poste, dans l'ordre d'affichage.</summary>
        public static IReadOnlyList<KnownFolder> GetAll() => new[]
            {
                Create(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "KnownFolder_Documents", PackIconMaterialKind.FileDocument),
                Create(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "KnownFolder_Pictures", PackIconMaterialKind.FileImage),
                Create(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "KnownFolder_Desktop", PackIconMaterialKind.Monitor),
                Create(Downloads, "KnownFolder_Downloads", PackIconMaterialKind.Download),
                Create(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "KnownFolder_Music", PackIconMaterialKind.FileMusic),
                Create(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "KnownFolder_Videos", PackIconMaterialKind.FileVideo),
            }
            .Where(f => f.Path.Length > 0 && Directory.Exists(f.Path))
            .ToList();

        /// <summary>Téléchargements : pas de SpecialFolder, dossier du profil.</summary>
        public static string Downloads => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        /// <summary>
        /// Loc.T runs at each call, so labels follow the language active when GetAll is called.
        /// </summary>
        private static KnownFolder Create(string path, string labelKey, PackIconMaterialKind icon) => new(path, Loc.T(labelKey), icon);
    }
}
