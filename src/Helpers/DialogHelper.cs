using Microsoft.Win32;

namespace CalreZo.Helpers
{
    public static class DialogHelper
    {
        /// <summary>
        /// Choix d'un dossier (boîte de dialogue Windows) ; null si l'utilisateur annule.
        /// La boîte de Windows propose elle-même « Nouveau dossier » (<paramref name="allowCreate"/>) ;
        /// <paramref name="allowEnvironmentVariables"/> : le chemin initial peut contenir %VAR%.
        /// </summary>
        public static string? SelectFolder(string title, string? initialPath = null, bool allowCreate = false, bool allowEnvironmentVariables = false)
        {
            var dialog = new OpenFolderDialog { Title = title };

            var start = initialPath?.Trim() ?? "";
            if (allowEnvironmentVariables)
                start = Environment.ExpandEnvironmentVariables(start);
            // Un dossier encore à créer : on ouvre sur son parent le plus proche
            while (start.Length > 0 && !Directory.Exists(start))
                start = Path.GetDirectoryName(start) ?? "";
            if (start.Length > 0)
                dialog.InitialDirectory = start;

            // Sans propriétaire explicite : la fenêtre active de l'application
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }
    }
}
