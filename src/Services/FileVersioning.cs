namespace CalreZo.Services
{
    /// <summary>D'ou viennent les fichiers d'un point : un catalogue, une chaine d'archives, la copie courante.</summary>
    public enum TimelineSource { Catalog, Archive, CurrentCopy }

    /// <summary>
    /// Une sauvegarde dans la chronologie d'une tache : « l'etat de mes fichiers au jour X ».
    ///
    /// Une tache ecrit ses sauvegardes comme des fichiers independants, chacun avec son propre
    /// catalogue, au fil des jours. Une sauvegarde differentielle ou incrementale d'aujourd'hui
    /// ne contient que les fichiers modifies depuis la veille ; les reste sont dans les
    /// catalogues d'avant. C'est le principe meme de ces modes : rapide et peu gourmand en
    /// espace. Mais cela signifie qu'un catalogue, lu seul, ne dit pas ce qu'etait la sauvegarde
    /// a cette date.
    /// </summary>
    public sealed class TimelinePoint
    {
        /// <summary>Date de la sauvegarde : l'axe de toute la chronologie.</summary>
        public DateTime Date { get; init; }

        /// <summary>Ou les fichiers de cette sauvegarde sont lus.</summary>
        public TimelineSource Source { get; init; }

        public bool Encrypted { get; init; }

        public BackupCatalog.CatalogFile? CatalogFile { get; init; }
        public string? ArchivePath { get; init; }
    }

    /// <summary>
    /// La maquette des fichiers a un instant donne : le contenu de chacun, et le dossier
    /// d'origine de ceux qui ont ete sauvegardes sous un alias.
    /// </summary>
    public sealed class TimelineSnapshot
    {
        /// <summary>
        /// Defaults to null despite the type, so it must be set in the initializer.
        /// </summary>
        public TimelinePoint Point { get; init; } = null!;

        /// <summary>
        /// Defaults to an empty list, never null.
        /// </summary>
        public IReadOnlyList<CatalogEntry> Files { get; init; } = Array.Empty<CatalogEntry>();

        public bool Compressed { get; init; }
        public bool Encrypted { get; init; }

        /// <summary>Dossier d'ou vient un fichier sauvegarde sous l'alias de racine donne.</summary>
        public IReadOnlyDictionary<string, string> Roots { get; init; } = new Dictionary<string, string>();

        /// <summary>
        /// Ou le fichier se trouvait au moment de cet instantane. Les chemins sauvegardes sont
        /// relatifs a leur racine : avec l'option « tout mettre dans un seul dossier », deux
        /// racines de meme nom aplatiraient l'une sur l'autre, et il n'y a sinon aucun moyen de
        /// savoir d'ou vient un fichier. Le 1er segment identifie la racine d'origine ; les
        /// suivants sont les chemins relatifs dans celle-ci. Garder le chemin compact
        /// (« D/Document.pdf ») montre un endroit ou le fichier n'a jamais existe.
        /// </summary>
        public string? OriginalPath(CatalogEntry entry)
        {
            // Only the platform separator splits the path. Example on Windows: "D\Reports\a.pdf"
            // with Roots["D"] = "E:\Work" gives "E:\Work\Reports\a.pdf".
            int i = entry.Path.IndexOf(Path.DirectorySeparatorChar);
            // A path with no separator is the alias itself, and it resolves to the source folder
            // alone.
            string root = i < 0 ? entry.Path : entry.Path[..i];

            // The lookup uses the dictionary's own comparer. An alias that is not in Roots returns
            // null instead of the compact path.
            if (!Roots.TryGetValue(root, out var source))
                return null;

            return i < 0 ? source : Path.Combine(source, entry.Path[(i + 1)..]);
        }
    }

    public sealed class FileVersion
    {
        /// <summary>Premiere sauvegarde ou cet exact contenu a ete observe.</summary>
        public DateTime FirstSeen { get; init; }

        /// <summary>Derniere sauvegarde ou il l'a encore ete.</summary>
        public DateTime LastSeen { get; init; }

        /// <summary>
        /// Defaults to null despite the type, so it must be set in the initializer.
        /// </summary>
        public CatalogEntry Entry { get; init; } = null!;

        /// <summary>L'instantane ou ce contenu a ete lu, pour le restaurer.</summary>
        public TimelineSnapshot Snapshot { get; init; } = null!;
    }
}
