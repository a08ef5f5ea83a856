using CalreZo.Helpers;
using CalreZo.Models;

namespace CalreZo.Services;

/// <summary>
/// Sauvegarde vers une destination distante, avec la même disposition que <see cref="BackupService"/> sous le
/// dossier de la tâche (<see cref="BackupDestination.RemoteFolder"/>) : copies (« .enc » si chiffrées), versions,
/// archives, catalogues et .backup-metadata.json.
/// <para>Un dossier local de transit tient une miniature de l'état distant (le dernier catalogue, et des fichiers
/// vides au nom des autres catalogues et des archives) : le moteur local y travaille tel quel ; ce qu'il y ajoute
/// est envoyé, ce qu'il en retire est effacé du serveur. En copie simple, les fichiers partent directement, comparés
/// au dernier catalogue.</para>
/// </summary>
public class RemoteBackupService
{
    /// <summary>
    /// Counts the first try, so there are at most two reconnections per operation.
    /// </summary>
    private const int Attempts = 3;
    /// <summary>
    /// Uploads land under this suffix and are renamed only once complete.
    /// </summary>
    private const string TempSuffix = ".calrezo-tmp";

    private readonly IProgress<BackupProgress>? _progress;
    /// <summary>
    /// Kept so that Remote can reopen the connection after a drop.
    /// </summary>
    private Func<CancellationToken, Task<IBackupStorage>> _open = null!;
    private string _folder = string.Empty;
    private IBackupStorage? _storage;

    public RemoteBackupService(IProgress<BackupProgress>? progress = null)
    {
        _progress = progress;
    }

    public Func<SuspicionReport, Task<bool>>? ConfirmSuspicious { get; set; }
    public bool SkipRansomwareCheck { get; set; }
    public List<string>? ForceRecopy { get; set; }

    public async Task<BackupResult> PerformBackupAsync(BackupTask task, BackupDestination destination,
        Func<CancellationToken, Task<IBackupStorage>> openStorage, CancellationToken cancellationToken)
    {
        // Sub-second ticks are dropped: 10:15:42.873 starts as 10:15:42.
        var now = DateTime.Now;
        var result = new BackupResult
        {
            TaskName = task.Name,
            StartTime = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)),
            BackupType = BackupTypeHelper.Parse(task.BackupType)
        };
        if (string.IsNullOrEmpty(destination.RemoteFolder))
        {
            // Written back to the destination, so later runs keep this folder even if the task is
            // renamed.
            destination.RemoteFolder = BackupService.ArchiveBaseName(task.Name);
        }
        _open = openStorage;
        _folder = destination.RemoteFolder;
        // Created outside the try, so a failure here propagates instead of becoming an Error
        // result.
        var staging = NewStagingFolder(task.SourceFolders);
        try
        {
            // Le parcours des sources ne doit jamais passer par le dossier de transit.
            BackupService.ValidateSourcesAndDestination(task.SourceFolders, staging);
            Report(0, Loc.T("Engine_Scanning"));
            // Must run before the engine, which works on the staged catalog and placeholders.
            var staged = await StageAsync(task, staging, cancellationToken);
            // Le moteur local fait tout le travail dans le dossier de transit (en copie simple, il envoie les fichiers au
            // serveur) ; ses progrès occupent les neuf premiers dixièmes.
            var engine = new Engine(this, new Scaled(_progress))
            {
                ConfirmSuspicious = ConfirmSuspicious,
                SkipRansomwareCheck = SkipRansomwareCheck,
                ForceRecopy = ForceRecopy
            };
            result = await engine.PerformBackupAsync(task, staging, cancellationToken);

            // A Warning result still syncs and deposits the key. Only Error skips both.
            if (result.Status != BackupStatus.Error)
            {
                await SyncAsync(staging, staged, cancellationToken);
                // Comme pour un dossier local : le fichier de récupération à la racine, sans faire échouer la sauvegarde.
                await Remote(s => RecoveryKeyService.DepositRemoteAsync(task, destination, s, cancellationToken), cancellationToken);
                Report(100, Loc.T("Engine_Done"));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates as is rather than as an Error result, and the finally still
            // cleans up.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"[Distant] '{task.Name}' : {ex.Message}");
            result.Status = BackupStatus.Error;
            result.Errors.Add(RemoteTransferService.Describe(ex));
        }
        finally
        {
            _storage?.Dispose();
            _storage = null;
            // Only IOException is swallowed here.
            try { Directory.Delete(staging, true); } catch (IOException) { }
        }

        result.EndTime = DateTime.Now;
        result.Duration = result.EndTime - result.StartTime;
        return result;
    }

    /// <summary>Stockage de la destination, placé dans le dossier de la tâche ; erreur de connexion en IOException.</summary>
    public static async Task<IBackupStorage> OpenTaskStorageAsync(BackupTask task, BackupDestination destination, CancellationToken cancellationToken)
    {
        try
        {
            // Same default folder as PerformBackupAsync, but not written back to the destination.
            var folder = destination.RemoteFolder.Length > 0 ? destination.RemoteFolder : BackupService.ArchiveBaseName(task.Name);
            return new TaskStorage(await RemoteTransferService.OpenStorageAsync(destination.Ftp!, cancellationToken), folder);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Wrapped so callers see connection problems as IOException with a readable message.
            // Cancellation passes through.
            throw new IOException(RemoteTransferService.Describe(ex), ex);
        }
    }

    /// <summary>Catalogues du stockage, du plus récent au plus ancien ; Path est leur chemin sur le stockage.</summary>
    public static async Task<List<BackupCatalog.CatalogFile>> ListCatalogsAsync(IBackupStorage storage, CancellationToken cancellationToken)
        => (await storage.ListAsync(BackupCatalog.FolderName, cancellationToken))
            .Where(i => !i.IsDirectory)
            .Select(i => BackupCatalog.Parse(i.Name, StoragePath.Combine(BackupCatalog.FolderName, i.Name)))
            .OfType<BackupCatalog.CatalogFile>()
            .OrderByDescending(c => c.Date)
            .ToList();

    /// <summary>
    /// Downloads to a unique temp file, which is deleted even when reading fails.
    /// </summary>
    public static async Task<BackupCatalog> DownloadCatalogAsync(IBackupStorage storage, BackupCatalog.CatalogFile file,
        string? password, CancellationToken cancellationToken)
    {
        var local = Path.Combine(Path.GetTempPath(), "CalreZo-" + Guid.NewGuid().ToString("N") + ".catalogue");
        try
        {
            await storage.DownloadAsync(file.Path, local, cancellationToken);
            return await BackupCatalog.ReadAsync(file with { Path = local }, password, cancellationToken);
        }
        finally
        {
            try { File.Delete(local); } catch (IOException) { }
        }
    }

    // ------------------------------------------------------------------ état distant en transit

    /// <summary>Dossier de transit neuf hors de toutes les sources : sous le dossier temporaire, le dossier de données de
    /// CalreZo, ou à la racine d'un disque fixe (le dossier temporaire si aucun ne convient : la sauvegarde est refusée).</summary>
    private static string NewStagingFolder(List<string> sources)
    {
        // Candidates in order: the temp folder, the CalreZo data folder, then the roots of fixed
        // drives. The first that overlaps no source wins.
        var name = "CalreZo-Envoi-" + Guid.NewGuid().ToString("N");
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalreZo");
        var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.RootDirectory.FullName);
        var folder = new[] { Path.GetTempPath(), data }.Concat(drives).Select(b => Path.Combine(b, name)).FirstOrDefault(f =>
        {
            try { BackupService.ValidateSourcesAndDestination(sources, f); return true; }
            catch (InvalidOperationException) { return false; }
        });
        // The fallback may still overlap a source. The validation in PerformBackupAsync then turns
        // the run into an Error.
        return Directory.CreateDirectory(folder ?? Path.Combine(Path.GetTempPath(), name)).FullName;
    }

    /// <summary>
    /// Recopie dans le dossier de transit le dernier catalogue et, vides, les autres catalogues et les archives de la
    /// tâche. Rend les fichiers posés, avec leur taille et leur date.
    /// </summary>
    private async Task<Dictionary<string, (long, DateTime)>> StageAsync(BackupTask task, string staging, CancellationToken ct)
    {
        var catalogs = await Remote(s => ListCatalogsAsync(s, ct), ct);
        var root = await Remote(s => s.ListAsync(string.Empty, ct), ct);
        // Only catalog paths and archives matching this task's name are staged. Other root files
        // are ignored.
        var names = catalogs.Select(c => c.Path)
            .Concat(BackupService.ParseTaskArchives(root.Where(i => !i.IsDirectory).Select(i => i.Name), task.Name).Select(a => a.Path));
        foreach (var name in names)
        {
            var local = Path.Combine(staging, name);
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            // Only the newest catalog is downloaded. The rest are empty placeholders that carry
            // names for pruning without any transfer.
            if (catalogs.Count > 0 && name == catalogs[0].Path)
            {
                await Remote(s => s.DownloadAsync(name, local, ct), ct);
            }
            else
            {
                await File.WriteAllBytesAsync(local, Array.Empty<byte>(), ct);
            }
        }
        // Taken right after staging, so the sync can tell the engine's changes from staged
        // content.
        return Snapshot(staging);
    }

    /// <summary>
    /// Keys use storage-style relative paths. A change in size or in UTC write time marks a file as
    /// modified.
    /// </summary>
    private static Dictionary<string, (long, DateTime)> Snapshot(string staging)
        => Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).ToDictionary(
            f => StoragePath.FromRelative(Path.GetRelativePath(staging, f)),
            f => (new FileInfo(f).Length, File.GetLastWriteTimeUtc(f)));

    /// <summary>Envoie ce que la sauvegarde a ajouté au dossier de transit (les catalogues et .backup-metadata.json en
    /// dernier) et efface du serveur ce qu'elle en a retiré.</summary>
    private async Task SyncAsync(string staging, Dictionary<string, (long, DateTime)> staged, CancellationToken ct)
    {
        var now = Snapshot(staging);
        // New or modified files, ranked 0 for data, 1 for catalogs, and 2 for dot-files such as
        // .backup-metadata.json, so the last two reach the server after the files they describe.
        var added = now.Where(f => !staged.TryGetValue(f.Key, out var before) || before != f.Value).Select(f => f.Key)
            .OrderBy(p => p.StartsWith(BackupCatalog.FolderName + "/") ? 1 : p.StartsWith('.') ? 2 : 0).ToList();
        for (var i = 0; i < added.Count; i++)
        {
            // The upload share is 90 to 99 %: with four files, 90, 92, 95, 97.
            Report(90 + i * 10 / added.Count, Loc.F("Engine_Copying", Path.GetFileName(added[i])));
            await UploadAsync(() => File.OpenRead(Path.Combine(staging, added[i])), added[i], ct);
        }
        // Deletions come after all uploads. A staged placeholder the engine removed is deleted on
        // the server.
        foreach (var removed in staged.Keys.Where(p => !now.ContainsKey(p)))
        {
            await Remote(s => s.DeleteFileAsync(removed, ct), ct);
        }
    }

    /// <summary>Envoi sous un nom temporaire puis renommage : le serveur ne garde jamais un fichier tronqué.</summary>
    private async Task UploadAsync(Func<Stream> open, string path, CancellationToken ct)
    {
        await Remote(s => s.UploadAsync(open, path + TempSuffix, ct), ct);
        // A retry of the move does not resend the content.
        await Remote(s => s.MoveAsync(path + TempSuffix, path, ct), ct);
    }

    // ------------------------------------------------------------------ copie simple

    /// <summary>Le moteur local sur le dossier de transit ; en copie simple, les fichiers partent directement au serveur,
    /// comparés au dernier catalogue.</summary>
    private sealed class Engine(RemoteBackupService remote, IProgress<BackupProgress> progress) : BackupService(progress)
    {
        /// <summary>
        /// Any server failure becomes IOException with a readable message. Per-file source failures
        /// are handled inside SendAsync.
        /// </summary>
        private protected override async Task CopyAsync(BackupTask task, string staging, List<SourceFile> files,
            List<(string SourcePath, string FolderName)> roots, List<string> unreadable, BackupCatalog? previous,
            BackupCatalog catalog, DerivedKey? key, BackupResult result, CancellationToken ct)
        {
            try
            {
                await SendAsync(task, staging, files, roots, unreadable, previous, catalog, key, result, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Erreur du serveur dite comme à la connexion.
                throw new IOException(RemoteTransferService.Describe(ex), ex);
            }
        }

        private async Task SendAsync(BackupTask task, string staging, List<SourceFile> files,
            List<(string SourcePath, string FolderName)> roots, List<string> unreadable, BackupCatalog? previous,
            BackupCatalog catalog, DerivedKey? key, BackupResult result, CancellationToken ct)
        {
            // Prior copies count only when the previous catalog used the same format, so switching
            // encryption resends every file. Failed entries are excluded so they are retried, and
            // duplicate paths keep their first entry.
            var suffix = key != null ? ".enc" : string.Empty;
            // Copies déjà sur le serveur, au format de cette sauvegarde (chiffré ou non).
            var before = (previous?.Encrypted == (key != null) ? previous.Files : new List<CatalogEntry>()).Where(e => !e.Failed)
                .GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Paths in ForceRecopy are resent even when unchanged.
            var force = new HashSet<string>(ForceRecopy ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var versionRoot = StoragePath.Combine(BackupService.VersionsFolder, catalog.Stamp);
            var keepVersions = task.VersionsToKeep > 0;

            for (var i = 0; i < files.Count; i++)
            {
                var file = files[i];
                var entry = new CatalogEntry { Path = file.Relative, Size = file.Info.Length, Modified = file.Info.LastWriteTime };
                var known = before.TryGetValue(file.Relative, out var old);
                var unchanged = known && old!.Size == entry.Size && BackupTimeline.SameTime(old.Modified, entry.Modified);
                // A Full backup resends every file. Otherwise unchanged files keep their previous
                // hash and nothing is transferred.
                if (unchanged && result.BackupType != BackupType.Full && !force.Contains(file.Relative))
                {
                    entry.Hash = old!.Hash;
                }
                else
                {
                    Report(5 + i * 90 / files.Count, Loc.F("Engine_Copying", file.Info.Name));
                    try
                    {
                        var target = StoragePath.FromRelative(file.Relative) + suffix;
                        // Uploaded under the temporary suffix, so the live copy stays in place
                        // until the rename below.
                        entry.Hash = await remote.SendFileAsync(file.Info, target, key, staging, ct);
                        // Only a known file that changed is versioned. A Full resend of an
                        // unchanged file overwrites it without a version.
                        if (known && keepVersions && !unchanged)
                        {
                            try
                            {
                                await remote.Remote(s => s.MoveAsync(target, StoragePath.Combine(versionRoot, target), ct), ct);
                            }
                            catch (FileNotFoundException)
                            {
                                // Déjà absent du serveur : rien à ranger.
                            }
                        }
                        // Renamed last, so a failed upload leaves the previous copy untouched.
                        await remote.Remote(s => s.MoveAsync(target + TempSuffix, target, ct), ct);
                        result.ProcessedFiles++;
                        result.ProcessedSize += file.Info.Length;
                    }
                    catch (Exception ex) when (ex is SourceReadException or UnauthorizedAccessException)
                    {
                        // Source read and access failures mark only this entry as failed. The
                        // backup goes on, and the entry is retried next time.
                        entry.Failed = true;
                        BackupService.FileFailed(result, file.Relative, ex.InnerException ?? ex);
                    }
                }
                catalog.Files.Add(entry);
            }

            // Ce qui n'est plus dans les sources (ou dans l'autre format) part dans les versions, ou disparaît sans versions.
            var expected = new HashSet<string>(files.Select(f => StoragePath.FromRelative(f.Relative) + suffix), StringComparer.OrdinalIgnoreCase);
            // Old copies carry the previous suffix. After a format switch none of them match
            // expected, so all are versioned or deleted.
            var previousSuffix = previous?.Encrypted == true ? ".enc" : string.Empty;
            foreach (var gone in previous?.Files ?? new List<CatalogEntry>())
            {
                var path = StoragePath.FromRelative(gone.Path) + previousSuffix;
                var root = roots.FirstOrDefault(r => gone.Path.StartsWith(r.FolderName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                // Skipped when the entry had failed, is still expected, its source root is absent
                // or missing on disk, or it lies under an unreadable folder. A disconnected source
                // does not empty the server.
                if (gone.Failed || expected.Contains(path) || root.SourcePath == null || !Directory.Exists(root.SourcePath)
                    || unreadable.Any(u => gone.Path.StartsWith(u + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                try
                {
                    await remote.Remote(s => keepVersions ? s.MoveAsync(path, StoragePath.Combine(versionRoot, path), ct) : s.DeleteFileAsync(path, ct), ct);
                }
                catch (FileNotFoundException)
                {
                    // Déjà absent du serveur : rien à ranger.
                }
            }

            // Versions conservées : les VersionsToKeep plus récentes ; les autres reproduites en transit pour l'élagage.
            var versions = (await remote.Remote(s => s.ListAsync(BackupService.VersionsFolder, ct), ct))
                .Where(v => v.IsDirectory && v.Name.Length == 19).Select(v => v.Name).Order(StringComparer.Ordinal).ToList();
            // With VersionsToKeep at 0, SkipLast(0) deletes every version folder. Ordinal order of
            // the 19-character names is taken as age order.
            foreach (var old in versions.SkipLast(task.VersionsToKeep))
            {
                await remote.Remote(s => s.DeleteDirectoryAsync(StoragePath.Combine(BackupService.VersionsFolder, old), ct), ct);
            }
            foreach (var kept in versions.TakeLast(task.VersionsToKeep))
            {
                // These are empty local folders only. Snapshot lists files, so they are never
                // uploaded.
                Directory.CreateDirectory(Path.Combine(staging, BackupService.VersionsFolder, kept));
            }
        }
    }

    /// <summary>Envoie un fichier source (chiffré au passage dans le dossier de transit) sous son nom temporaire ;
    /// rend l'empreinte de son contenu.</summary>
    private async Task<string> SendFileAsync(FileInfo source, string target, DerivedKey? key, string staging, CancellationToken ct)
    {
        // The encrypted temp copy lives in staging, outside every source, and is deleted in
        // finally.
        var encrypted = key == null ? null : Path.Combine(staging, Guid.NewGuid().ToString("N") + ".enc");
        try
        {
            string hash;
            try
            {
                // Chiffrée, la source n'est lue qu'une fois : empreinte prise pendant le chiffrement.
                await using var input = BackupService.OpenSource(source);
                // Unencrypted, the source is read twice: here for the hash and again for the
                // upload.
                hash = encrypted == null ? await FileHash.ComputeAsync(input, ct) : await EncryptionHelper.EncryptAndHashAsync(input, encrypted, key!, ct);
            }
            catch (IOException ex)
            {
                // Source IO errors become SourceReadException so that SendAsync counts them per
                // file. Upload errors stay unwrapped.
                throw new SourceReadException(ex.Message, ex);
            }
            // The stream factory may run again on a retry, reopening the source or the temp file.
            await Remote(s => s.UploadAsync(() => encrypted == null ? Open(source.FullName) : File.OpenRead(encrypted), target + TempSuffix, ct), ct);
            return hash;
        }
        finally
        {
            if (encrypted != null) File.Delete(encrypted);
        }

        static Stream Open(string path)
        {
            try
            {
                return BackupService.OpenSource(new FileInfo(path));
            }
            catch (IOException ex)
            {
                throw new SourceReadException(ex.Message, ex);
            }
        }
    }

    // ------------------------------------------------------------------ connexion

    /// <summary>Une opération sur le stockage ; après une coupure, nouvelle connexion et nouvel essai.</summary>
    private async Task<T> Remote<T>(Func<IBackupStorage, Task<T>> operation, CancellationToken ct)
    {
        // Three attempts with pauses of 2 s and then 4 s. Only connection failures are retried,
        // and the last failure propagates.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The connection is opened lazily and reused across operations until a failure
                // drops it.
                _storage ??= new TaskStorage(await _open(ct), _folder);
                return await operation(_storage);
            }
            catch (Exception ex) when (attempt < Attempts && RemoteTransferService.IsConnectionFailure(ex) && !ct.IsCancellationRequested)
            {
                Logger.Warning($"[Distant] Connexion interrompue ({ex.Message}), nouvelle tentative {attempt + 1}/{Attempts}.");
                _storage?.Dispose();
                _storage = null;
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct);
            }
        }
    }

    private Task Remote(Func<IBackupStorage, Task> operation, CancellationToken ct)
        => Remote(async s => { await operation(s); return true; }, ct);

    private void Report(int percentage, string status)
        => _progress?.Report(new BackupProgress { Percentage = percentage, Status = status });

    /// <summary>Progrès du moteur local ramenés à 0-90 % : l'envoi occupe la fin.</summary>
    private sealed class Scaled(IProgress<BackupProgress>? inner) : IProgress<BackupProgress>
    {
        /// <summary>
        /// Integer scaling: 50 % shows as 45 %, and 100 % as 90 %.
        /// </summary>
        public void Report(BackupProgress value)
            => inner?.Report(new BackupProgress { Percentage = value.Percentage * 9 / 10, Status = value.Status });
    }

    /// <summary>Le stockage vu depuis le dossier de la tâche.</summary>
    private sealed class TaskStorage(IBackupStorage inner, string folder) : IBackupStorage
    {
        /// <summary>
        /// Slashes are trimmed: "" or "/" maps to the task folder itself, and "/a/b/" maps to
        /// folder/a/b.
        /// </summary>
        private string In(string path) => path.Trim('/').Length == 0 ? folder : StoragePath.Combine(folder, path.Trim('/'));

        /// <summary>
        /// Includes the folder, so recovery-key markers differ per task folder.
        /// </summary>
        public string Description => $"{inner.Description} / {folder}";
        public Task<List<StorageItem>> ListAsync(string directory, CancellationToken ct) => inner.ListAsync(In(directory), ct);
        public Task<bool> FileExistsAsync(string path, CancellationToken ct) => inner.FileExistsAsync(In(path), ct);
        public Task UploadAsync(Func<Stream> openContent, string path, CancellationToken ct) => inner.UploadAsync(openContent, In(path), ct);
        public Task DownloadAsync(string path, string localFile, CancellationToken ct) => inner.DownloadAsync(In(path), localFile, ct);
        public Task MoveAsync(string from, string to, CancellationToken ct) => inner.MoveAsync(In(from), In(to), ct);
        public Task DeleteFileAsync(string path, CancellationToken ct) => inner.DeleteFileAsync(In(path), ct);
        public Task DeleteDirectoryAsync(string path, CancellationToken ct) => inner.DeleteDirectoryAsync(In(path), ct);
        public void Dispose() => inner.Dispose();
    }
}
