using System.Text.RegularExpressions;
using CalreZo.Services;

namespace CalreZo.Helpers
{
    /// <summary>
    /// Exclusions d'une tâche : motifs (« *.tmp », « node_modules », « AppData\Local\Temp »,
    /// un « \ » final ne vise que les dossiers) et, au choix, fichiers cachés et système.
    /// Un motif sans « \ » porte sur le nom, sinon sur la fin du chemin relatif.
    /// </summary>
    public sealed class ExclusionFilter
    {
        public static IReadOnlyList<string> DefaultPatterns { get; } = new[]
        {
            "*.tmp", "*.temp", "~$*", "Thumbs.db", "desktop.ini", ".DS_Store",
            "$RECYCLE.BIN", "System Volume Information"
        };

        /// <summary>Ajouts proposés dans l'éditeur : clé du libellé, motifs.</summary>
        public static IReadOnlyList<(string LabelKey, string[] Patterns)> Suggestions { get; } = new[]
        {
            ("Exclusion_Development", new[] { "node_modules\\", ".git\\", "bin\\", "obj\\", ".vs\\" }),
            ("Exclusion_Caches", new[] { "Cache\\", "*.cache", "AppData\\Local\\Temp\\" }),
            ("Exclusion_DiskImages", new[] { "*.iso", "*.vhd", "*.vhdx", "*.vmdk" })
        };

        private static readonly char[] InvalidChars = { '<', '>', ':', '"', '|' };

        private readonly List<(Regex Regex, bool FoldersOnly)> _rules = new();
        private readonly bool _hiddenSystem;

        public ExclusionFilter(IEnumerable<string>? patterns, bool hiddenSystem)
        {
            _hiddenSystem = hiddenSystem;
            var normalized = Normalize(patterns ?? Array.Empty<string>());
            foreach (var pattern in normalized)
            {
                var foldersOnly = pattern.EndsWith('\\');
                var body = pattern.TrimEnd('\\');
                var glob = Regex.Escape(body).Replace(@"\*", @"[^\\]*").Replace(@"\?", @"[^\\]");
                var regex = body.Contains('\\') ? @"(^|\\)" + glob + "$" : "^" + glob + "$";
                _rules.Add((new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), foldersOnly));
            }
            Signature = (hiddenSystem ? "H|" : "|") + string.Join("|", normalized.OrderBy(p => p, StringComparer.OrdinalIgnoreCase)).ToLowerInvariant();
        }

        /// <summary>Identifie un jeu d'exclusions (résultats de calcul partagés).</summary>
        public string Signature { get; }

        public bool IsExcluded(FileSystemInfo info, string relative)
        {
            if (_hiddenSystem && (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                return true;
            var isFolder = info is DirectoryInfo;
            var path = relative.Replace('/', '\\').Trim('\\');
            foreach (var (regex, foldersOnly) in _rules)
            {
                if (foldersOnly && !isFolder)
                    continue;
                if (regex.IsMatch(path) || regex.IsMatch(info.Name))
                    return true;
            }
            return false;
        }

        /// <summary>Dossier lié (jonction, lien symbolique) : on ne le parcourt pas, il peut boucler.</summary>
        public static bool IsLinkedFolder(DirectoryInfo folder)
        {
            try
            {
                return (folder.Attributes & FileAttributes.ReparsePoint) != 0 || folder.LinkTarget != null;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>Le défaut d'un motif saisi, ou null s'il est accepté.</summary>
        public static string? Validate(string pattern)
        {
            var text = pattern?.Trim() ?? "";
            if (text.Length == 0)
                return Loc.T("Exclusion_Empty");
            if (text.IndexOfAny(InvalidChars) >= 0 || text.Any(char.IsControl) || text.StartsWith('\\') || text.StartsWith('/'))
                return Loc.T("Exclusion_Invalid");
            if (text.Trim('*', '.', '\\', '/').Length == 0)
                return Loc.T("Exclusion_TooBroad");
            return null;
        }

        /// <summary>Motifs nettoyés (espaces, « / » en « \ »), valides et sans doublon.</summary>
        public static List<string> Normalize(IEnumerable<string> patterns) => patterns
            .Where(p => Validate(p) == null)
            .Select(p => p.Trim().Replace('/', '\\'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
