using System.Text;

namespace CalreZo.Helpers
{
    /// <summary>
    /// Fichiers de données écrits sans risque de troncature : écriture dans un fichier
    /// temporaire puis remplacement, l'ancienne version gardée en .bak ; à la lecture,
    /// repli sur le .bak quand le fichier principal manque, est vide ou illisible.
    /// </summary>
    public static class SafeFile
    {
        public static void WriteAllTextAtomic(string path, string text)
        {
            var temp = Prepare(path);
            File.WriteAllText(temp, text, Encoding.UTF8);
            Commit(temp, path);
        }

        public static async Task WriteAllTextAtomicAsync(string path, string text)
        {
            var temp = Prepare(path);
            await File.WriteAllTextAsync(temp, text, Encoding.UTF8);
            Commit(temp, path);
        }

        /// <summary>Le contenu du fichier, ou du .bak si le principal manque, est vide ou n'est pas du JSON lisible ; "" si aucun des deux.</summary>
        public static async Task<string> ReadAllTextWithFallbackAsync(string path, CancellationToken ct)
        {
            foreach (var candidate in new[] { path, path + ".bak" })
            {
                ct.ThrowIfCancellationRequested();
                if (!File.Exists(candidate))
                    continue;
                try
                {
                    var text = await File.ReadAllTextAsync(candidate, ct);
                    if (!string.IsNullOrWhiteSpace(text) && LooksValid(text))
                        return text;
                }
                catch (IOException ex)
                {
                    Services.Logger.Warning($"[SafeFile] {candidate} illisible : {ex.Message}");
                }
            }
            return "";
        }

        private static string Prepare(string path)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            return path + ".tmp";
        }

        private static void Commit(string temp, string path)
        {
            if (File.Exists(path))
                File.Replace(temp, path, path + ".bak", ignoreMetadataErrors: true);
            else
                File.Move(temp, path);
        }

        // Un fichier coupé en pleine écriture (ancien format) n'est pas du JSON complet.
        private static bool LooksValid(string text)
        {
            try
            {
                Newtonsoft.Json.Linq.JToken.Parse(text);
                return true;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }
    }
}
