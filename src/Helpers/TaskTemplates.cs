/*
 * Supplies ready-made task presets that prefill the task editor. TaskTemplates.GetAll builds four
 * presets through Create, resolving source folders on this machine and keeping only existing ones,
 * and sets backup type, run hour and versions to keep; TaskTemplate holds those values and formats
 * them into a localized one-line summary for the template card.
 */
using MahApps.Metro.IconPacks;
using CalreZo.Services;

namespace CalreZo.Helpers
{
    /// <summary>Modèle proposé à la création d'une tâche : préremplit l'éditeur.</summary>
    public sealed class TaskTemplate
    {
        public string Title { get; init; } = "";
        public string Description { get; init; } = "";
        public PackIconMaterialKind Icon { get; init; }

        /// <summary>Dossiers sources existants sur ce poste (vide : aucun trouvé).</summary>
        public List<string> SourcePaths { get; init; } = new();

        /// <summary>Exclusions ajoutées à celles par défaut.</summary>
        public List<string> ExtraExclusions { get; init; } = new();

        /// <summary>Code du type : "full", "incremental", "differential" ou "mirror".</summary>
        public string BackupType { get; init; } = "incremental";
        public string ScheduleType { get; init; } = "daily";
        /// <summary>
        /// Time of day only; SettingsSummary formats it as hh:mm, e.g. 20:00 for the Photos
        /// template.
        /// </summary>
        public TimeSpan ScheduleTime { get; init; }
        public int VersionsToKeep { get; init; }
        public bool PreferExternalDisk { get; init; }

        /// <summary>Résumé des réglages affiché sur la carte du modèle.</summary>
        public string SettingsSummary => Loc.F("Templates_Summary",
            Loc.BackupType(BackupType), Loc.ScheduleType(ScheduleType), ScheduleTime.ToString(@"hh\:mm"), VersionsToKeep);
    }

    public static class TaskTemplates
    {
        /// <summary>
        /// The first argument builds localization keys such as Templates_Photos_Title; the two
        /// numbers are run hour and versions kept, so Desktop runs at 13:00, keeps 10 and adds the
        /// Downloads folder.
        /// </summary>
        public static IReadOnlyList<TaskTemplate> GetAll() => new[]
        {
            Create("Documents", PackIconMaterialKind.FileDocument, new[] { Environment.SpecialFolder.MyDocuments },
                "incremental", 12, 10),
            Create("Photos", PackIconMaterialKind.FileImage, new[] { Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyVideos },
                "incremental", 20, 5, preferExternalDisk: true),
            Create("Desktop", PackIconMaterialKind.Monitor, new[] { Environment.SpecialFolder.DesktopDirectory },
                "incremental", 13, 10, extraFolders: new[] { KnownFolders.Downloads }),
            Create("Profile", PackIconMaterialKind.Account, new[] { Environment.SpecialFolder.UserProfile },
                "incremental", 21, 4, preferExternalDisk: true,
                extraExclusions: new[] { "AppData\\Local\\Temp\\", "Cache\\", "*.cache" }),
        };

        /// <summary>
        /// Special folders and extraFolders are joined, then empty or missing paths are dropped, so
        /// Photos keeps only Videos if Pictures is absent and SourcePaths may end up empty.
        /// </summary>
        private static TaskTemplate Create(string key, PackIconMaterialKind icon, Environment.SpecialFolder[] folders,
            string backupType, int hour, int versions, bool preferExternalDisk = false,
            string[]? extraFolders = null, string[]? extraExclusions = null) => new()
        {
            Title = Loc.T("Templates_" + key + "_Title"),
            Description = Loc.T("Templates_" + key + "_Description"),
            Icon = icon,
            SourcePaths = folders.Select(Environment.GetFolderPath)
                .Concat(extraFolders ?? Array.Empty<string>())
                .Where(p => p.Length > 0 && Directory.Exists(p))
                .ToList(),
            ExtraExclusions = extraExclusions?.ToList() ?? new(),
            BackupType = backupType,
            ScheduleTime = TimeSpan.FromHours(hour),
            VersionsToKeep = versions,
            PreferExternalDisk = preferExternalDisk
        };
    }
}
