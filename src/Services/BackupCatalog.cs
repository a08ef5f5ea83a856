using Newtonsoft.Json;
using CalreZo.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalreZo.Services
{
    /// <summary>
    /// Catalogue d'une sauvegarde : liste légère (chemin, taille, date par
    /// fichier) que la navigation dans l'historique charge directement, sans
    /// relire les fichiers sauvegardés.
    ///
    /// <para>Format dans la destination :</para>
    /// <code>CalreZo-Catalogue\2026-03-04_02-30-00.json.gz
    /// CalreZo-Catalogue\2026-03-04_02-30-00.json.gz.enc</code>
    /// </summary>
    public sealed class BackupCatalog
    {
        /// <summary>Dossier créé à la racine de la destination.</summary>
        public const string FolderName = "CalreZo-Catalogue";

        // Catalogue compressé en gzip : avec un chemin par fichier, il peut
        // être volumineux.
        private const string PlainExtension = ".json.gz";
        private const string EncryptedExtension = ".json.gz.enc";

        /// <summary>Horodatage du nom de fichier.</summary>
        public const string StampFormat = "yyyy-MM-dd_HH-mm-ss";

        /// <summary>Schéma du catalogue. Incrémentez-le si la sémantique change.</summary>
        public int Version { get; set; } = 1;

        public string TaskId { get; set; } = "";
        public string TaskName { get; set; } = "";

        /// <summary>"full" ou "incr".</summary>
        public string BackupType { get; set; } = "full";

        public DateTime Date { get; set; }

        /// <summary>
        /// Racines d'origine, indexées par le nom de racine qui préfixe les
        /// chemins relatifs des entrées.
        /// </summary>
        public Dictionary<string, string> Roots { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public List<CatalogEntry> Files { get; set; } = new();

        public bool Compressed { get; set; }
        public bool Encrypted { get; set; }

        /// <summary>"Success", "PartialSuccess", "Failed".</summary>
        public string Status { get; set; } = "Success";

        /// <summary>
        /// Resolution is one second. Two catalogs dated within the same second in one destination
        /// get the same file name, and the later write replaces the earlier one.
        /// </summary>
        [JsonIgnore]
        public string Stamp => Date.ToString(StampFormat, CultureInfo.InvariantCulture);

        /// <summary>
        /// <paramref name="relativePath"/> relatif → chemin d'origine absolu,
        /// ou <c>null</c> si la racine est inconnue.
        /// </summary>
        public string? OriginalPath(string relativePath)
        {
            // Le chemin relatif est sous la forme « Nom\reste » : la première
            // composante nomme la racine, le reste est sous cette racine.
            int sep = relativePath.IndexOf(System.IO.Path.DirectorySeparatorChar);
            // Without a separator the whole path is the root name, and the root itself is
            // returned. For example, Docs\a\b.txt with Docs mapped to D:\Data gives
            // D:\Data\a\b.txt. Root names match case-insensitively.
            string rootName = sep < 0 ? relativePath : relativePath.Substring(0, sep);

            if (!Roots.TryGetValue(rootName, out string? root))
                return null;

            return sep < 0 ? root : System.IO.Path.Combine(root, relativePath[(sep + 1)..]);
        }

        // ------------------------------------------------------------------
        // Dossier du catalogue dans la destination
        // ------------------------------------------------------------------

        /// <summary>
        /// Enumère les catalogues du dossier de destination, du plus récent au
        /// plus ancien. Fichiers dont le nom n'est pas reconnu ignorés.
        /// </summary>
        public static List<CatalogFile> List(string destinationRoot)
        {
            string dossier = System.IO.Path.Combine(destinationRoot, FolderName);
            if (!System.IO.Directory.Exists(dossier))
                return new List<CatalogFile>();

            // Names that Parse rejects are dropped here, including leftover .tmp files from an
            // interrupted write.
            return System.IO.Directory.EnumerateFiles(dossier)
                .Select(path => Parse(System.IO.Path.GetFileName(path), path))
                .OfType<CatalogFile>()
                .OrderByDescending(c => c.Date)
                .ToList();
        }

        /// <summary>
        /// Lit un nom de fichier de catalogue. <c>null</c> pour tout fichier
        /// qui n'en est pas un.
        /// </summary>
        public static CatalogFile? Parse(string fileName, string path)
        {
            bool chiffre = fileName.EndsWith(EncryptedExtension, StringComparison.OrdinalIgnoreCase);
            if (!chiffre && !fileName.EndsWith(PlainExtension, StringComparison.OrdinalIgnoreCase))
                return null;

            // Strips whichever suffix matched, so 2026-03-04_02-30-00.json.gz.enc leaves
            // 2026-03-04_02-30-00.
            string stamp = fileName[..^(chiffre ? EncryptedExtension : PlainExtension).Length];

            // The parse is exact, so any extra text in the name rejects the file. The resulting
            // date has Kind Unspecified.
            if (!DateTime.TryParseExact(stamp, StampFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime date))
                return null;

            return new CatalogFile(path, date, chiffre);
        }

        /// <summary>
        /// Écrit le catalogue de façon atomique (fichier temporaire puis
        /// renommage) : un catalogue tronqué ferait passer une sauvegarde pour
        /// vide alors que ses fichiers sont bien là.
        /// Retourne le chemin du fichier écrit.
        /// </summary>
        public static async Task<string> WriteAsync(string destinationRoot, BackupCatalog catalog,
            DerivedKey? key, CancellationToken cancellationToken = default)
        {
            string dossier = System.IO.Path.Combine(destinationRoot, FolderName);
            Directory.CreateDirectory(dossier);

            // Set before serializing so the flag is stored inside the catalog. This changes the
            // caller's object.
            catalog.Encrypted = key != null;

            string nomFinal = catalog.Stamp + (key != null ? EncryptedExtension : PlainExtension);
            string chemin = System.IO.Path.Combine(dossier, nomFinal);
            // Temporary files sit in the same folder as the final name, so the final move is a
            // rename on the same volume.
            string tampon = System.IO.Path.Combine(dossier, catalog.Stamp + PlainExtension + ".tmp");
            string chiffreTampon = System.IO.Path.Combine(dossier, catalog.Stamp + EncryptedExtension + ".tmp");

            try
            {
                // This block must close before encryption or the move. Disposing the gzip stream
                // writes its trailer, and without it the file is truncated.
                await using (var fichier = new FileStream(tampon, FileMode.Create, FileAccess.Write, FileShare.None))
                await using (var gzip = new GZipStream(fichier, CompressionLevel.Optimal))
                await using (var ecrivain = new StreamWriter(gzip, new UTF8Encoding(false)))
                {
                    JsonSerializer.CreateDefault().Serialize(ecrivain, catalog);
                }

                // Chiffré comme les archives lorsqu'une clé est fournie.
                string source = tampon;
                if (key != null)
                {
                    await EncryptionHelper.EncryptFileAsync(tampon, chiffreTampon, key, cancellationToken);
                    source = chiffreTampon;
                }

                // Overwrites an existing catalog with the same stamp. Only the finished plain or
                // encrypted file is moved.
                File.Move(source, chemin, true);
                return chemin;
            }
            finally
            {
                // Runs on success, failure and cancellation. After a move the moved file no longer
                // exists; after encryption the plain temporary is still there and is removed here.
                TryDelete(tampon);
                TryDelete(chiffreTampon);
            }
        }

        /// <summary>Lit un catalogue. Dé-chiffre d'abord s'il est marqué chiffré.</summary>
        /// <exception cref="InvalidBackupPasswordException">Fichier chiffré sans mot de passe.</exception>
        public static async Task<BackupCatalog> ReadAsync(CatalogFile file, string? password,
            CancellationToken cancellationToken = default)
        {
            byte[] octets;
            if (file.Encrypted)
            {
                // An empty password is treated as missing.
                if (string.IsNullOrEmpty(password))
                    throw new InvalidBackupPasswordException(Loc.T("Restore_PasswordRequired"));

                octets = await EncryptionHelper.DecryptToBytesAsync(file.Path, password, cancellationToken);
            }
            else
            {
                octets = await File.ReadAllBytesAsync(file.Path, cancellationToken);
            }

            // The whole catalog is held in memory before decompression, whether it was encrypted
            // or not.
            using var fichier = new MemoryStream(octets);
            await using var gzip = new GZipStream(fichier, CompressionMode.Decompress);
            using var lecteur = new StreamReader(gzip, Encoding.UTF8);
            using var json = new JsonTextReader(lecteur);

            // A document that deserializes to null, such as the JSON literal null, is reported
            // with the file path.
            return JsonSerializer.CreateDefault().Deserialize<BackupCatalog>(json)
                ?? throw new InvalidDataException(file.Path);
        }

        /// <summary>
        /// Supprime les catalogues plus vieux que <paramref name="before"/>,
        /// ou tous sauf le plus récent si <paramref name="keepOnlyLatest"/>.
        /// </summary>
        public static int Prune(string destinationRoot, DateTime? before, bool keepOnlyLatest = false)
        {
            int supprimes = 0;
            // List returns newest first, so index 0 is the most recent catalog.
            foreach (var (file, i) in List(destinationRoot).Select((c, i) => (c, i)))
            {
                // keepOnlyLatest ignores before. With before null and keepOnlyLatest false,
                // nothing is deleted.
                if (keepOnlyLatest ? i > 0 : before.HasValue && file.Date < before.Value)
                {
                    try
                    {
                        File.Delete(file.Path);
                        supprimes++;
                    }
                    catch (Exception ex)
                    {
                        // A failed deletion is logged and not counted, and pruning carries on with
                        // the remaining files.
                        Logger.Warning($"[Catalogue] Suppression impossible : {file.Path} ({ex.Message})");
                    }
                }
            }
            return supprimes;
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Exceptions are swallowed so cleanup in finally never replaces the exception from
                // the write.
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        public sealed record CatalogFile(string Path, DateTime Date, bool Encrypted);
    }

    /// <summary>
    /// Une ligne du catalogue. Noms courts : un catalogue peut compter des
    /// centaines de milliers de fichiers.
    /// </summary>
    public sealed class CatalogEntry
    {
        /// <summary>Chemin relatif sous la racine, formaté « Racine\reste ».</summary>
        [JsonProperty("p")]
        public string Path { get; set; } = "";

        [JsonProperty("s")]
        public long Size { get; set; }

        [JsonProperty("m")]
        public DateTime Modified { get; set; }

        /// <summary>Archive qui contient le fichier ; null si pas d'archive.</summary>
        [JsonProperty("a", NullValueHandling = NullValueHandling.Ignore)]
        public string? Archive { get; set; }

        /// <summary>Empreinte du contenu, null si non calculée.</summary>
        [JsonProperty("h", NullValueHandling = NullValueHandling.Ignore)]
        public string? Hash { get; set; }

        /// <summary>Fichier dont la copie a échoué.</summary>
        [JsonProperty("f", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Failed { get; set; }
    }
}
