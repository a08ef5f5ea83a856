using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json;
using CalreZo.Helpers;
using CalreZo.Models;

namespace CalreZo.Services
{
    /// <summary>Date de la dernière sauvegarde, dans .backup-metadata.json à la racine de la destination.</summary>
    public sealed class BackupMetadata
    {
        public DateTime? LastBackup { get; set; }
    }

    /// <summary>Description d'un fichier chiffré, dans « fichier.enc.info » quand elle existe.</summary>
    public sealed class EncryptedFileMetadata
    {
        public string OriginalFileName { get; set; } = "";
        public DateTime EncryptionDate { get; set; }
    }

    /// <summary>
    /// Le moteur de sauvegarde vers un dossier (local, disque externe, partage réseau).
    /// <para>Chaque source devient un dossier-racine de la destination (« Documents\... »).</para>
    /// <para>Copie simple : les fichiers sous leur racine (« .enc » si chiffrés) ; un fichier remplacé
    /// ou supprimé part dans CalreZo-Versions\AAAA-MM-JJ_HH-mm-ss\ (l'état d'avant cette sauvegarde).
    /// Compressée : une archive par sauvegarde, « Tâche_AAAAMMJJ_HHmmss_type.zip[.enc] ».</para>
    /// <para>Chaque sauvegarde écrit son catalogue (CalreZo-Catalogue) : l'état complet des sources.</para>
    /// Le moteur n'écrit ni historique ni date de dernière exécution : le planificateur s'en charge.
    /// </summary>
    public class BackupService
    {
        public const string VersionsFolder = "CalreZo-Versions";
        internal const string MetadataFile = ".backup-metadata.json";
        private const string VersionStampFormat = "yyyy-MM-dd_HH-mm-ss";
        private const string ArchiveStampFormat = "yyyyMMdd_HHmmss";
        private const string FullKind = "complet";

        private readonly IProgress<BackupProgress>? _progress;
        private readonly System.Diagnostics.Stopwatch _lastReport = System.Diagnostics.Stopwatch.StartNew();

        public BackupService(IProgress<BackupProgress>? progress = null)
        {
            _progress = progress;
        }

        /// <summary>Question posée quand les sources paraissent chiffrées par un rançongiciel ; null = refus.</summary>
        public Func<SuspicionReport, Task<bool>>? ConfirmSuspicious { get; set; }

        /// <summary>Contrôle anti-rançongiciel déjà fait (ou confirmé) pour cette exécution.</summary>
        public bool SkipRansomwareCheck { get; set; }

        /// <summary>Chemins relatifs (« Racine\reste ») à recopier même s'ils n'ont pas changé.</summary>
        public List<string>? ForceRecopy { get; set; }

        /// <summary>Une archive de la tâche : Stamp AAAAMMJJ_HHmmss, Kind null ou « complet » pour une complète.</summary>
        public sealed record ArchiveInfo(string Path, string Stamp, string? Kind);

        internal sealed record SourceFile(string Relative, FileInfo Info);

        public async Task<BackupResult> PerformBackupAsync(BackupTask task, string destinationRoot, CancellationToken cancellationToken)
        {
            var now = DateTime.Now;
            var start = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Kind);
            var result = new BackupResult
            {
                TaskName = task.Name,
                StartTime = start,
                BackupType = BackupTypeHelper.Parse(task.BackupType)
            };

            try
            {
                ValidateSourcesAndDestination(task.SourceFolders, destinationRoot);
                if (task.EncryptionEnabled && string.IsNullOrEmpty(task.EncryptionPassword))
                    throw new InvalidOperationException(Loc.T("NewTask_PasswordRequired"));
                Directory.CreateDirectory(destinationRoot);

                Report(0, Loc.T("Engine_Scanning"), force: true);
                var filter = new ExclusionFilter(task.ExclusionPatterns, task.ExcludeHiddenAndSystem);
                var roots = BuildDestinationFolderNames(task.SourceFolders).ToList();
                var unreadable = new List<string>();
                var files = await Task.Run(() => Scan(roots, filter, result, unreadable, cancellationToken), cancellationToken);
                if (files.Count == 0 && roots.All(r => !Directory.Exists(r.SourcePath)))
                    throw new DirectoryNotFoundException(Loc.T("Engine_NoSourceFound"));

                var previous = await ReadLatestCatalogAsync(destinationRoot, task.EncryptionPassword, cancellationToken);

                // Garde anti-rançongiciel (sources comparées au dernier catalogue), avant le premier octet copié.
                if (!SkipRansomwareCheck)
                    await RansomwareGuard.CheckBeforeBackupAsync(files, unreadable, previous, ConfirmSuspicious, result, cancellationToken);

                var key = task.EncryptionEnabled
                    ? EncryptionHelper.DeriveKey(task.EncryptionPassword, RandomNumberGenerator.GetBytes(16))
                    : null;
                var catalog = new BackupCatalog
                {
                    TaskId = task.Id,
                    TaskName = task.Name,
                    Date = start,
                    Compressed = task.CompressionEnabled,
                    BackupType = result.BackupType is BackupType.Incremental or BackupType.Differential ? "incr" : "full",
                    Roots = roots.ToDictionary(r => r.FolderName, r => r.SourcePath, StringComparer.OrdinalIgnoreCase)
                };

                if (task.CompressionEnabled)
                    await ArchiveAsync(task, destinationRoot, files, previous, catalog, key, result, cancellationToken);
                else
                    await CopyAsync(task, destinationRoot, files, roots, unreadable, previous, catalog, key, result, cancellationToken);

                Report(98, Loc.T("Engine_WritingCatalog"), force: true);
                result.TotalFiles = files.Count;
                catalog.Status = result.FailedFiles == 0 ? "Success" : "PartialSuccess";
                await BackupCatalog.WriteAsync(destinationRoot, catalog, key, cancellationToken);
                PruneCatalogs(task, destinationRoot);
                File.WriteAllText(Path.Combine(destinationRoot, MetadataFile),
                    JsonConvert.SerializeObject(new BackupMetadata { LastBackup = start }, Formatting.Indented));

                result.Status = result.FailedFiles > 0 || result.Warnings.Count > 0 ? BackupStatus.Warning : BackupStatus.Success;
                Report(100, Loc.T("Engine_Done"), force: true);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error($"[Sauvegarde] '{task.Name}' vers {destinationRoot} : {ex.Message}");
                result.Status = BackupStatus.Error;
                result.Errors.Add(ex.Message);
            }

            result.EndTime = DateTime.Now;
            result.Duration = result.EndTime - result.StartTime;
            Logger.Info($"[Sauvegarde] '{task.Name}' vers {destinationRoot} : {result.Status}, " +
                        $"{result.ProcessedFiles}/{result.TotalFiles} fichier(s) copie(s), {result.FailedFiles} en echec.");
            return result;
        }

        // ------------------------------------------------------------------
        // Copie simple
        // ------------------------------------------------------------------

        private async Task CopyAsync(BackupTask task, string destinationRoot, List<SourceFile> files,
            List<(string SourcePath, string FolderName)> roots, List<string> unreadable, BackupCatalog? previous,
            BackupCatalog catalog, DerivedKey? key, BackupResult result, CancellationToken cancellationToken)
        {
            var before = (previous?.Files ?? new List<CatalogEntry>()).Where(e => !e.Failed)
                .GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var suffix = key != null ? ".enc" : "";
            var full = result.BackupType == BackupType.Full;
            var force = new HashSet<string>(ForceRecopy ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var versionRoot = Path.Combine(destinationRoot, VersionsFolder, catalog.Date.ToString(VersionStampFormat, CultureInfo.InvariantCulture));
            var keepVersions = task.VersionsToKeep > 0;
            var done = 0;
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = AppSettingsService.Instance.CopyParallelism,
                CancellationToken = cancellationToken
            };

            await Parallel.ForEachAsync(files, options, async (file, ct) =>
            {
                var target = Path.Combine(destinationRoot, file.Relative) + suffix;
                var existing = new FileInfo(target);
                var unchanged = existing.Exists && BackupTimeline.SameTime(existing.LastWriteTimeUtc, file.Info.LastWriteTimeUtc)
                                && (key != null || existing.Length == file.Info.Length);
                var entry = new CatalogEntry { Path = file.Relative, Size = file.Info.Length, Modified = file.Info.LastWriteTime };

                if (!unchanged || full || force.Contains(file.Relative))
                {
                    try
                    {
                        var temp = target + ".calrezo-tmp";
                        try
                        {
                            entry.Hash = await CopyFileAsync(file.Info, temp, key, ct);
                            // « Vérifier la sauvegarde » : la copie est relue avant de remplacer l'ancienne.
                            if (task.VerifyAfterBackup && !string.Equals(entry.Hash, await CopyHashAsync(temp, key == null ? null : task.EncryptionPassword, ct), StringComparison.OrdinalIgnoreCase))
                                throw new IOException(Loc.T("Engine_CopyMismatch"));
                            if (existing.Exists && keepVersions && !unchanged)
                                MoveTo(target, Path.Combine(versionRoot, file.Relative) + suffix);
                            File.Move(temp, target, true);
                            File.SetLastWriteTimeUtc(target, file.Info.LastWriteTimeUtc);
                        }
                        finally
                        {
                            if (File.Exists(temp)) File.Delete(temp);
                        }
                        lock (result)
                        {
                            result.ProcessedFiles++;
                            result.ProcessedSize += file.Info.Length;
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        entry.Failed = true;
                        FileFailed(result, file.Relative, ex);
                    }
                }
                else if (before.TryGetValue(file.Relative, out var old) && old.Size == entry.Size && BackupTimeline.SameTime(old.Modified, entry.Modified))
                {
                    // Fichier inchangé : l'empreinte vient du catalogue précédent.
                    entry.Hash = old.Hash;
                }

                lock (catalog)
                {
                    catalog.Files.Add(entry);
                    done++;
                    Report(5 + done * 90 / Math.Max(1, files.Count), Loc.F("Engine_Copying", file.Info.Name));
                }
            });

            // Ce qui n'est plus dans les sources part dans les versions (ou disparaît sans versions).
            var expected = new HashSet<string>(files.Select(f => f.Relative + suffix), StringComparer.OrdinalIgnoreCase);
            foreach (var (sourcePath, folderName) in roots)
            {
                var root = Path.Combine(destinationRoot, folderName);
                if (!Directory.Exists(sourcePath) || !Directory.Exists(root)) continue;
                foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToList())
                {
                    var relative = Path.GetRelativePath(destinationRoot, path);
                    if (expected.Contains(relative) || path.EndsWith(".calrezo-tmp", StringComparison.OrdinalIgnoreCase)
                        || unreadable.Any(u => relative.StartsWith(u + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    try
                    {
                        if (keepVersions) MoveTo(path, Path.Combine(versionRoot, relative));
                        else File.Delete(path);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        result.Warnings.Add(Loc.F("Engine_RemoveFailed", relative, ex.Message));
                    }
                }
                RemoveEmptyFolders(root);
            }

            // Versions conservées : les VersionsToKeep plus récentes.
            var versions = Path.Combine(destinationRoot, VersionsFolder);
            if (Directory.Exists(versions))
            {
                foreach (var old in VersionFolders(destinationRoot).SkipLast(task.VersionsToKeep))
                {
                    try { Directory.Delete(Path.Combine(versions, old), true); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Logger.Warning($"[Sauvegarde] Version {old} non supprimee : {ex.Message}");
                    }
                }
            }
        }

        /// <summary>Relit une copie écrite (déchiffrée au besoin) ; renvoie l'empreinte de son contenu.</summary>
        private static async Task<string> CopyHashAsync(string copy, string? password, CancellationToken ct)
        {
            if (password != null) return await EncryptionHelper.DecryptToHashAsync(copy, password, ct);
            await using var stream = File.OpenRead(copy);
            return await FileHash.ComputeAsync(stream, ct);
        }

        /// <summary>Relit chaque fichier écrit dans l'archive : une entrée différente compte comme non sauvegardée.</summary>
        private static void VerifyArchive(string zipPath, IEnumerable<CatalogEntry> entries, BackupResult result)
        {
            using var zip = ZipFile.OpenRead(zipPath);
            foreach (var entry in entries)
            {
                try
                {
                    using var stream = zip.GetEntry(entry.Path.Replace(Path.DirectorySeparatorChar, '/'))!.Open();
                    using var sink = new HashSinkStream();
                    stream.CopyTo(sink);
                    if (!string.Equals(sink.Finish(), entry.Hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(Loc.T("Engine_CopyMismatch"));
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException)
                {
                    entry.Failed = true;
                    FileFailed(result, entry.Path, ex);
                }
            }
        }

        /// <summary>Copie (ou chiffre) un fichier source ; renvoie l'empreinte de son contenu, lu une seule fois.</summary>
        private static async Task<string> CopyFileAsync(FileInfo source, string target, DerivedKey? key, CancellationToken ct)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var input = OpenSource(source);
            if (key != null)
                return await EncryptionHelper.EncryptAndHashAsync(input, target, key, ct);

            await using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None,
                AppSettingsService.Instance.CopyBufferSize, FileOptions.Asynchronous);
            return await CopyHashingAsync(input, output, ct);
        }

        private static async Task<string> CopyHashingAsync(Stream input, Stream output, CancellationToken ct)
        {
            await using var sink = new HashSinkStream();
            var buffer = new byte[Math.Min(AppSettingsService.Instance.CopyBufferSize, 4 * 1024 * 1024)];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                await sink.WriteAsync(buffer.AsMemory(0, read), ct);
            }
            return sink.Finish();
        }

        internal static FileStream OpenSource(FileInfo file) => new(file.FullName, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);

        private static void MoveTo(string path, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(path, target, true);
        }

        private static void RemoveEmptyFolders(string folder)
        {
            foreach (var sub in Directory.EnumerateDirectories(folder))
            {
                RemoveEmptyFolders(sub);
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub);
                }
                catch (IOException) { }
            }
        }

        /// <summary>Dossiers de versions (noms AAAA-MM-JJ_HH-mm-ss), du plus ancien au plus récent.</summary>
        private static List<string> VersionFolders(string destinationRoot)
        {
            var versions = Path.Combine(destinationRoot, VersionsFolder);
            return !Directory.Exists(versions)
                ? new List<string>()
                : Directory.GetDirectories(versions).Select(Path.GetFileName).OfType<string>()
                    .Where(n => n.Length == 19).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        // ------------------------------------------------------------------
        // Archives
        // ------------------------------------------------------------------

        private async Task ArchiveAsync(BackupTask task, string destinationRoot, List<SourceFile> files,
            BackupCatalog? previous, BackupCatalog catalog, DerivedKey? key, BackupResult result, CancellationToken cancellationToken)
        {
            var archives = ListTaskArchives(destinationRoot, task.Name);
            var lastFull = archives.FirstOrDefault(a => a.Kind is null or FullKind);
            var kind = result.BackupType switch
            {
                BackupType.Incremental => "incremental",
                BackupType.Differential => "differentiel",
                _ => FullKind
            };
            // Pas de complète à laquelle se rattacher (ou catalogue illisible) : la chaîne repart d'une complète.
            if (lastFull == null || previous == null) kind = FullKind;

            // Base de comparaison : la sauvegarde précédente (incrémentale) ou la dernière complète (différentielle).
            var existing = new HashSet<string>(archives.Select(a => System.IO.Path.GetFileName(a.Path)), StringComparer.OrdinalIgnoreCase);
            var baseline = kind == FullKind ? new Dictionary<string, CatalogEntry>()
                : previous!.Files
                    .Where(e => !e.Failed && e.Archive != null && existing.Contains(e.Archive)
                                && (kind == "incremental" || string.Equals(e.Archive, System.IO.Path.GetFileName(lastFull!.Path), StringComparison.OrdinalIgnoreCase)))
                    .GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var force = new HashSet<string>(ForceRecopy ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            var name = $"{ArchiveBaseName(task.Name)}_{catalog.Date.ToString(ArchiveStampFormat, CultureInfo.InvariantCulture)}_{kind}.zip";
            var finalName = name + (key != null ? ".enc" : "");
            var zipPath = Path.Combine(destinationRoot, name + ".calrezo-tmp");
            var written = 0;
            try
            {
                await using (var zipFile = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(zipFile, ZipArchiveMode.Create))
                {
                    for (var i = 0; i < files.Count; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var file = files[i];
                        var entry = new CatalogEntry { Path = file.Relative, Size = file.Info.Length, Modified = file.Info.LastWriteTime };
                        if (baseline.TryGetValue(file.Relative, out var before) && before.Size == entry.Size
                            && BackupTimeline.SameTime(before.Modified, entry.Modified) && !force.Contains(file.Relative))
                        {
                            entry.Archive = before.Archive;
                            entry.Hash = before.Hash;
                        }
                        else
                        {
                            Report(5 + i * 90 / files.Count, Loc.F("Engine_Compressing", file.Info.Name));
                            try
                            {
                                await using var input = OpenSource(file.Info);
                                var zipEntry = zip.CreateEntry(file.Relative.Replace(Path.DirectorySeparatorChar, '/'), CompressionLevel.Optimal);
                                zipEntry.LastWriteTime = ZipTime(file.Info.LastWriteTime);
                                await using (var output = zipEntry.Open())
                                    entry.Hash = await CopyHashingAsync(input, output, cancellationToken);
                                entry.Archive = finalName;
                                written++;
                                result.ProcessedFiles++;
                                result.ProcessedSize += file.Info.Length;
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                            {
                                entry.Failed = true;
                                FileFailed(result, file.Relative, ex);
                            }
                        }
                        catalog.Files.Add(entry);
                    }
                }

                if (task.VerifyAfterBackup)
                    VerifyArchive(zipPath, catalog.Files.Where(f => f.Archive == finalName), result);

                // Rien de neuf depuis la dernière sauvegarde : pas d'archive vide, le catalogue suffit.
                if (written == 0 && kind != FullKind)
                    return;

                Report(95, Loc.T("Engine_WritingArchive"), force: true);
                var finalPath = Path.Combine(destinationRoot, finalName);
                if (key != null)
                    await EncryptionHelper.EncryptFileAsync(zipPath, finalPath, key, cancellationToken);
                else
                    File.Move(zipPath, finalPath, true);
            }
            finally
            {
                if (File.Exists(zipPath)) File.Delete(zipPath);
            }

            // Conservation : les N séries les plus récentes (une complète et ses suites) ; au moins la dernière.
            var all = ListTaskArchives(destinationRoot, task.Name);
            var fulls = all.Where(a => a.Kind is null or FullKind).ToList();
            var keep = Math.Max(1, task.VersionsToKeep);
            if (fulls.Count > keep)
            {
                var oldestKept = fulls[keep - 1].Stamp;
                foreach (var old in all.Where(a => string.CompareOrdinal(a.Stamp, oldestKept) < 0))
                {
                    try { File.Delete(old.Path); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Logger.Warning($"[Sauvegarde] Archive {old.Path} non supprimee : {ex.Message}");
                    }
                }
            }
        }

        private static DateTimeOffset ZipTime(DateTime time) =>
            time.Year < 1980 ? new DateTime(1980, 1, 1) : time.Year > 2107 ? new DateTime(2107, 12, 31) : time;

        // ------------------------------------------------------------------
        // Catalogues
        // ------------------------------------------------------------------

        private static async Task<BackupCatalog?> ReadLatestCatalogAsync(string destinationRoot, string password, CancellationToken ct)
        {
            var latest = BackupCatalog.List(destinationRoot).FirstOrDefault();
            if (latest == null) return null;
            try
            {
                return await BackupCatalog.ReadAsync(latest, password, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warning($"[Sauvegarde] Catalogue precedent illisible ({latest.Path}) : {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Ne garde que les catalogues dont le contenu est encore là : ceux des archives conservées, ou,
        /// en copie simple, ceux que les versions conservées permettent de reconstituer.
        /// </summary>
        internal static void PruneCatalogs(BackupTask task, string destinationRoot)
        {
            if (task.CompressionEnabled)
            {
                var oldest = ListTaskArchives(destinationRoot, task.Name).LastOrDefault();
                if (oldest != null)
                    BackupCatalog.Prune(destinationRoot, BackupTimeline.ArchiveDate(oldest.Stamp));
                return;
            }

            if (task.VersionsToKeep <= 0)
            {
                BackupCatalog.Prune(destinationRoot, null, keepOnlyLatest: true);
                return;
            }

            // Un catalogue se reconstitue avec les versions postérieures à sa date : le dernier
            // catalogue d'avant la plus ancienne version conservée est le plus ancien lisible.
            var oldestVersion = VersionFolders(destinationRoot).FirstOrDefault();
            if (oldestVersion == null
                || !DateTime.TryParseExact(oldestVersion, VersionStampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var versionDate))
                return;
            var before = BackupCatalog.List(destinationRoot).Where(c => c.Date < versionDate).Select(c => c.Date).DefaultIfEmpty().Max();
            if (before != default)
                BackupCatalog.Prune(destinationRoot, before);
        }

        // ------------------------------------------------------------------
        // Sources
        // ------------------------------------------------------------------

        internal static List<SourceFile> Scan(List<(string SourcePath, string FolderName)> roots, ExclusionFilter filter,
            BackupResult result, List<string> unreadable, CancellationToken ct)
        {
            var files = new List<SourceFile>();
            foreach (var (sourcePath, folderName) in roots)
            {
                if (!Directory.Exists(sourcePath))
                {
                    result.Warnings.Add(Loc.F("Engine_SourceMissing", sourcePath));
                    continue;
                }

                var stack = new Stack<DirectoryInfo>();
                stack.Push(new DirectoryInfo(sourcePath));
                while (stack.Count > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    var directory = stack.Pop();
                    try
                    {
                        foreach (var item in directory.EnumerateFileSystemInfos())
                        {
                            var relative = Path.GetRelativePath(sourcePath, item.FullName);
                            if (filter.IsExcluded(item, relative)) continue;
                            if (item is FileInfo file)
                                files.Add(new SourceFile(Path.Combine(folderName, relative), file));
                            else if (item is DirectoryInfo sub && !ExclusionFilter.IsLinkedFolder(sub))
                                stack.Push(sub);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                    {
                        var relative = Path.Combine(folderName, Path.GetRelativePath(sourcePath, directory.FullName));
                        unreadable.Add(relative.TrimEnd('.', Path.DirectorySeparatorChar));
                        result.Warnings.Add(Loc.F("Engine_FolderUnreadable", directory.FullName, ex.Message));
                    }
                }
            }
            return files;
        }

        internal static void FileFailed(BackupResult result, string relative, Exception ex)
        {
            Logger.Warning($"[Sauvegarde] {relative} non copie : {ex.Message}");
            lock (result)
            {
                result.FailedFiles++;
                result.Warnings.Add(Loc.F("Engine_FileFailed", relative, ex.Message));
            }
        }

        private void Report(int percentage, string status, bool force = false)
        {
            if (_progress == null || (!force && _lastReport.ElapsedMilliseconds < 200)) return;
            _lastReport.Restart();
            _progress.Report(new BackupProgress { Percentage = Math.Clamp(percentage, 0, 100), Status = status });
        }

        // ------------------------------------------------------------------
        // Outils partagés (éditeur de tâche, frise, sauvegarde distante)
        // ------------------------------------------------------------------

        /// <summary>Le nom de la tâche utilisable comme nom de fichier ou de dossier.</summary>
        public static string ArchiveBaseName(string taskName)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
            var name = new string(taskName.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            return name.Length == 0 ? "CalreZo" : name;
        }

        /// <summary>Refuse une destination placée dans une source (la sauvegarde se recopierait) ou l'inverse.</summary>
        public static void ValidateSourcesAndDestination(IEnumerable<string> sources, string destination)
        {
            var target = Normalize(destination);
            foreach (var source in sources.Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                var folder = Normalize(source);
                if (IsSameOrInside(target, folder))
                    throw new InvalidOperationException(Loc.F("Engine_DestinationInSource", destination, source));
                if (IsSameOrInside(folder, target))
                    throw new InvalidOperationException(Loc.F("Engine_SourceInDestination", source, destination));
            }

            static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            static bool IsSameOrInside(string path, string folder) =>
                string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || (folder.EndsWith(Path.DirectorySeparatorChar) && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Les archives de la tâche dans le dossier, des plus récentes aux plus anciennes.</summary>
        public static List<ArchiveInfo> ListTaskArchives(string destinationRoot, string taskName)
        {
            if (!Directory.Exists(destinationRoot)) return new List<ArchiveInfo>();
            var byName = Directory.EnumerateFiles(destinationRoot).ToDictionary(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase);
            return ParseTaskArchives(byName.Keys, taskName).Select(a => a with { Path = byName[a.Path] }).ToList();
        }

        /// <summary>Lit « Tâche_AAAAMMJJ_HHmmss[_type].zip[.enc] » ; les autres noms sont ignorés.</summary>
        public static List<ArchiveInfo> ParseTaskArchives(IEnumerable<string> names, string taskName)
        {
            var prefix = ArchiveBaseName(taskName) + "_";
            var list = new List<ArchiveInfo>();
            foreach (var name in names)
            {
                var bare = name.EndsWith(".zip.enc", StringComparison.OrdinalIgnoreCase) ? name[..^8]
                    : name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? name[..^4] : null;
                if (bare == null || !bare.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var rest = bare[prefix.Length..];
                if (rest.Length < 15 || !DateTime.TryParseExact(rest[..15], ArchiveStampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    continue;
                if (rest.Length > 15 && rest[15] != '_') continue;
                list.Add(new ArchiveInfo(name, rest[..15], rest.Length > 16 ? rest[16..] : null));
            }
            return list.OrderByDescending(a => a.Stamp, StringComparer.Ordinal).ToList();
        }

        /// <summary>Le dossier-racine de chaque source dans la destination : son nom, rendu unique.</summary>
        public static List<(string SourcePath, string FolderName)> BuildDestinationFolderNames(IEnumerable<string> sources)
        {
            var used = new HashSet<string>(new[] { VersionsFolder, BackupCatalog.FolderName }, StringComparer.OrdinalIgnoreCase);
            var list = new List<(string, string)>();
            foreach (var source in sources.Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                var trimmed = Path.TrimEndingDirectorySeparator(source);
                var name = Path.GetFileName(trimmed);
                if (string.IsNullOrEmpty(name)) name = trimmed.TrimEnd(':'); // racine d'un lecteur : « C »
                name = ArchiveBaseName(name);
                var unique = name;
                for (var n = 2; !used.Add(unique); n++) unique = $"{name} ({n})";
                list.Add((source, unique));
            }
            return list;
        }
    }
}
