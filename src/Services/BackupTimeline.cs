using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalreZo.Helpers;
using CalreZo.Models;
using Newtonsoft.Json;

namespace CalreZo.Services;

/// <summary>
/// "Remonter le temps" : reconstitue l'arborescence telle qu'elle etait a un instant passe a partir
/// de ce qu'une tache a deja sauvegarde. Trois sources par instant :
/// <list type="bullet">
/// <item>catalogues ;</item>
/// <item>archives (complete + chaine d'incrementales) ;</item>
/// <item>la copie courante (taches miroir, datee de la derniere execution).</item>
/// </list>
/// </summary>
public sealed class BackupTimeline : IDisposable
{
    private readonly BackupTask _task;
    // Depot distant (SFTP/FTP/S3) : les sauvegardes vivent sur le serveur, pas dans un dossier local, et
    // une operation a la fois (un client FTP/SFTP n'est pas partageable entre operations concurrentes).
    // Null pour un depot physique.
    private readonly IBackupStorage? _storage;
    private readonly SemaphoreSlim _storageGate = new(1, 1);
    private List<BackupCatalog.CatalogFile>? _catalogs;
    private List<BackupService.ArchiveInfo>? _archives;
    private List<string>? _versionFolders;
    private readonly Dictionary<DateTime, TimelineSnapshot> _snapshots = new();
    private readonly Dictionary<string, string> _openedArchives = new(StringComparer.OrdinalIgnoreCase);
    private string? _tempFolder;

    public BackupTimeline(BackupTask task, string destinationRoot)
    {
        _task = task;
        DestinationRoot = destinationRoot;
        // The password is copied once. Setting Password later does not change the task.
        Password = task.EncryptionPassword;
    }

    /// <summary>Depot distant. DestinationRoot n'existe pas en local : il sert d'etiquette dans les journaux.</summary>
    public BackupTimeline(BackupTask task, IBackupStorage storage)
    {
        _task = task;
        _storage = storage;
        DestinationRoot = storage.Description;
        Password = task.EncryptionPassword;
    }

    public string DestinationRoot { get; }

    public bool IsRemote => _storage != null;

    /// <summary>Mot de passe de chiffrement, initialise depuis la tache.</summary>
    public string? Password { get; set; }

    /// <summary>Instants restaurables, du plus recent au plus ancien.</summary>
    public async Task<List<TimelinePoint>> ListPointsAsync(CancellationToken cancellationToken = default)
    {
        if (_storage == null)
        {
            return await Task.Run(ListPoints, cancellationToken);
        }

        var catalogs = await CatalogsAsync(cancellationToken);
        var points = catalogs.Select(c => new TimelinePoint
        {
            Date = c.Date,
            Source = TimelineSource.Catalog,
            Encrypted = c.Encrypted,
            CatalogFile = c
        }).ToList();

        // The last catalog is taken as the oldest, which assumes the catalog list is ordered
        // newest first. With no catalog, the bound is DateTime.MaxValue and every archive gives a
        // point.
        var oldestCatalog = catalogs.Count > 0 ? catalogs[^1].Date : DateTime.MaxValue;
        foreach (var archive in await ArchivesAsync(cancellationToken))
        {
            var date = ArchiveDate(archive.Stamp);
            // Une archive anterieure au plus ancien catalogue apporte un point supplementaire.
            if (date >= oldestCatalog) continue;
            points.Add(new TimelinePoint
            {
                Date = date,
                Source = TimelineSource.Archive,
                Encrypted = archive.Path.EndsWith(".enc", StringComparison.OrdinalIgnoreCase),
                ArchivePath = archive.Path
            });
        }

        return points.OrderByDescending(p => p.Date).ToList();
    }

    /// <summary>Version synchrone, reservee au depot physique.</summary>
    public List<TimelinePoint> ListPoints()
    {
        if (_storage != null)
        {
            throw new InvalidOperationException(nameof(ListPointsAsync));
        }

        var points = new List<TimelinePoint>();
        if (!Directory.Exists(DestinationRoot))
        {
            return points;
        }

        var catalogs = BackupCatalog.List(DestinationRoot);
        points.AddRange(catalogs.Select(c => new TimelinePoint
        {
            Date = c.Date,
            Source = TimelineSource.Catalog,
            Encrypted = c.Encrypted,
            CatalogFile = c
        }));

        // Les archives anterieures au plus ancien catalogue apportent des instants supplementaires.
        var oldestCatalog = catalogs.Count > 0 ? catalogs[^1].Date : DateTime.MaxValue;
        foreach (var archive in BackupService.ListTaskArchives(DestinationRoot, _task.Name))
        {
            var date = ArchiveDate(archive.Stamp);
            if (date >= oldestCatalog) continue;
            points.Add(new TimelinePoint
            {
                Date = date,
                Source = TimelineSource.Archive,
                Encrypted = archive.Path.EndsWith(".enc", StringComparison.OrdinalIgnoreCase),
                ArchivePath = archive.Path
            });
        }

        // The current-copy point is offered only for a physical store and only when no catalog
        // exists. The async remote listing never adds one.
        if (catalogs.Count == 0 && CopyRoots().Any())
        {
            // Tache miroir sans catalogue : la copie courante, a sa date de derniere execution.
            points.Add(new TimelinePoint
            {
                Date = LastCopyDate(),
                Source = TimelineSource.CurrentCopy,
                Encrypted = CopyRoots().Any(r => Directory.EnumerateFiles(r, "*.enc", SearchOption.AllDirectories).Any())
            });
        }

        return points.OrderByDescending(p => p.Date).ToList();
    }

    /// <summary>Contenu de l'arborescence a l'instant d'un point, conserve en cache par date.</summary>
    public async Task<TimelineSnapshot> LoadAsync(TimelinePoint point, CancellationToken cancellationToken = default)
    {
        // The cache is keyed by date alone. Archive points are added only when strictly older than
        // every catalog, so a catalog point and an archive point never share a key.
        if (_snapshots.TryGetValue(point.Date, out var cached))
        {
            return cached;
        }

        var snapshot = point.Source switch
        {
            TimelineSource.Catalog => await LoadCatalogAsync(point, cancellationToken),
            TimelineSource.Archive => await LoadArchiveChainAsync(point, cancellationToken),
            _ => await Task.Run(() => LoadCurrentCopy(point), cancellationToken)
        };
        _snapshots[point.Date] = snapshot;
        return snapshot;
    }

    private async Task<TimelineSnapshot> LoadCatalogAsync(TimelinePoint point, CancellationToken cancellationToken)
    {
        BackupCatalog catalog;
        if (_storage == null)
        {
            catalog = await BackupCatalog.ReadAsync(point.CatalogFile!, Password, cancellationToken);
        }
        else
        {
            catalog = await WithStorageAsync(() =>
                RemoteBackupService.DownloadCatalogAsync(_storage!, point.CatalogFile!, Password, cancellationToken));
        }

        return new TimelineSnapshot
        {
            Point = point,
            Files = catalog.Files,
            Compressed = catalog.Compressed,
            Encrypted = catalog.Encrypted,
            Roots = catalog.Roots
        };
    }

    /// <summary>Tache miroir : l'instant demande, c'est ce qui existe aujourd'hui dans le dossier.</summary>
    private TimelineSnapshot LoadCurrentCopy(TimelinePoint point)
    {
        var files = new List<CatalogEntry>();
        foreach (var rootPath in CopyRoots())
        {
            var dir = new DirectoryInfo(rootPath);
            foreach (var file in dir.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                // Sidecar ".enc.info" files are metadata, not backed-up files.
                if (file.Name.EndsWith(".enc.info", StringComparison.OrdinalIgnoreCase)) continue;
                // The path is relative to the destination, so it starts with the copy root folder
                // name. For example, Root\Docs\a.txt.enc becomes Docs\a.txt.
                var relative = Path.GetRelativePath(DestinationRoot, file.FullName);
                if (relative.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                {
                    // This removes the four characters of ".enc". ResolveCopyPath adds the suffix
                    // back when it looks for the file.
                    relative = relative[..^4];
                }
                files.Add(new CatalogEntry { Path = relative, Size = file.Length, Modified = file.LastWriteTime });
            }
        }

        return new TimelineSnapshot
        {
            Point = point,
            Files = files,
            Encrypted = point.Encrypted,
            Roots = CurrentRoots()
        };
    }

    /// <summary>
    /// Archives : complete + incrementales jusqu'a l'instant demande. Pour chaque chemin, l'archive la plus
    /// recente de la chaine l'emporte.
    /// </summary>
    private async Task<TimelineSnapshot> LoadArchiveChainAsync(TimelinePoint point, CancellationToken cancellationToken)
    {
        var byPath = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var archive in await ArchiveChainAsync(point.Date, cancellationToken))
        {
            var local = await OpenArchiveAsync(Path.GetFileName(archive.Path), cancellationToken);
            using var zip = ZipFile.OpenRead(local);
            // Directory entries have an empty Name and carry no content.
            foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
            {
                var path = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                // The chain runs newest first, so the first archive that names a path holds its
                // latest content. Older archives that name the same path are ignored.
                if (byPath.ContainsKey(path)) continue;
                // Zip times are converted to local time to match the local times from the file
                // system.
                byPath[path] = new CatalogEntry
                {
                    Path = path,
                    Size = entry.Length,
                    Modified = entry.LastWriteTime.LocalDateTime,
                    // On garde l'archive d'origine : elle suffit a restaurer ce fichier seul, sans charger
                    // toute la chaine d'incrementales.
                    Archive = Path.GetFileName(archive.Path)
                };
            }
        }

        return new TimelineSnapshot
        {
            Point = point,
            Files = byPath.Values.ToList(),
            Compressed = true,
            Encrypted = point.Encrypted,
            Roots = CurrentRoots()
        };
    }

    /// <summary>
    /// Versions successives d'un fichier sur les instants demandes : chaque instant ou le contenu differe du
    /// precedent donne une version, datee de l'instant ou il a ete vu pour la premiere fois. Les instants
    /// ou le fichier est absent ou illisible sont ignores.
    /// </summary>
    public async Task<List<FileVersion>> GetVersionsAsync(string relativePath, IReadOnlyList<TimelinePoint> points,
        CancellationToken cancellationToken = default)
    {
        var versions = new List<FileVersion>();
        // Instants are taken oldest first, so FirstSeen is the earliest instant of each run of
        // identical content.
        foreach (var point in points.OrderBy(p => p.Date))
        {
            TimelineSnapshot snapshot;
            try
            {
                snapshot = await LoadAsync(point, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // An unreadable instant is skipped so the other instants still give versions.
                // Cancellation is not caught and still stops the whole walk.
                Logger.Warning($"[Remonter le temps] Instant {point.Date} illisible : {ex.Message}");
                continue;
            }

            var entry = snapshot.Files.FirstOrDefault(f =>
                string.Equals(f.Path, relativePath, StringComparison.OrdinalIgnoreCase));
            if (entry == null) continue;

            var last = versions.Count > 0 ? versions[^1] : null;
            // Sauf entre deux instants de copie courante, les dates de modification sont comparees avec une
            // marge de deux secondes.
            var withMargin = point.Source != TimelineSource.CurrentCopy
                             || last == null || last.Snapshot.Point.Source != TimelineSource.CurrentCopy;
            // Zip entry times have two-second resolution, so an archive time can differ slightly
            // from the same file's time in a catalog or on disk. With SameTime, 10:00:00 and
            // 10:00:02 are 2 s apart, under 2.1, and match; 10:00:03 does not. Only size and time
            // are compared, so a change that keeps both is merged into the previous version.
            if (last != null && last.Entry.Size == entry.Size &&
                (withMargin ? SameTime(last.Entry.Modified, entry.Modified) : last.Entry.Modified == entry.Modified))
            {
                versions[^1] = new FileVersion
                {
                    FirstSeen = last.FirstSeen,
                    LastSeen = point.Date,
                    Entry = last.Entry,
                    Snapshot = last.Snapshot
                };
                continue;
            }

            versions.Add(new FileVersion
            {
                FirstSeen = point.Date,
                LastSeen = point.Date,
                Entry = entry,
                Snapshot = snapshot
            });
        }

        versions.Reverse();   // les plus recentes d'abord
        return versions;
    }

    /// <summary>
    /// Restaure un element vers targetPath en passant par un fichier temporaire voisin ; une copie chiffree
    /// est dechiffree au passage. Gere depot distant et depot physique par le meme code.
    /// </summary>
    public async Task RestoreFileAsync(TimelineSnapshot snapshot, CatalogEntry entry, string targetPath,
        CancellationToken cancellationToken = default)
    {
        var targetDir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(targetDir))
        {
            Directory.CreateDirectory(targetDir);
        }

        // The temporary sits beside the target, so the final move stays on the same volume. The
        // target is replaced only once the full content is written.
        var temp = targetPath + ".nexrestore";

        try
        {
            if (snapshot.Compressed)
            {
                // L'archive d'origine de l'entree, sinon la premiere qui contient le chemin ; chaque archive
                // n'est ouverte (et dechiffree) qu'une fois (cache dans _openedArchives).
                var archiveName = entry.Archive
                                  ?? await FindArchiveContainingAsync(snapshot.Point.Date, entry.Path, cancellationToken)
                                  ?? throw new FileNotFoundException(Loc.F("Timeline_ContentMissing", entry.Path));
                var archive = await OpenArchiveAsync(archiveName, cancellationToken);
                using var zip = ZipFile.OpenRead(archive);
                // Zip entry names always use '/', whatever the platform separator.
                var zipEntry = zip.GetEntry(entry.Path.Replace(Path.DirectorySeparatorChar, '/'))
                               ?? throw new FileNotFoundException(Loc.F("Timeline_ContentMissing", entry.Path));
                // Overwrite is allowed because a temporary from an interrupted earlier restore may
                // still be there.
                await Task.Run(() => zipEntry.ExtractToFile(temp, true), cancellationToken);
            }
            else
            {
                var copy = _storage == null
                    ? ResolveCopyPath(snapshot, entry.Path)
                    : await DownloadCopyAsync(snapshot, entry.Path, cancellationToken);
                if (copy == null) throw new FileNotFoundException(Loc.F("Timeline_ContentMissing", entry.Path));

                try
                {
                    // A file whose real name ends in ".enc" is copied as-is. Only a ".enc" copy of
                    // a plain-named file is decrypted.
                    if (copy.EndsWith(".enc", StringComparison.OrdinalIgnoreCase) &&
                        !entry.Path.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                    {
                        // The password is checked before any decryption starts, so no partial
                        // temporary is written for a missing password.
                        if (string.IsNullOrEmpty(Password))
                        {
                            throw new InvalidBackupPasswordException(Loc.T("Restore_PasswordRequired"));
                        }
                        await EncryptionHelper.DecryptFileAsync(copy, temp, Password, cancellationToken);
                    }
                    else
                    {
                        await Task.Run(() => File.Copy(copy, temp, true), cancellationToken);
                    }
                }
                finally
                {
                    if (_storage != null)
                    {
                        // Only a remote download is deleted here. In a physical store, the copy is
                        // the backup file itself and must stay.
                        try { File.Delete(copy); } catch { }   // copie temporaire telechargee
                    }
                }
            }

            // The timestamp is set before the move, so the target never carries the restore time.
            // A failure here only loses the timestamp.
            try { File.SetLastWriteTime(temp, entry.Modified); } catch { }
            File.Move(temp, targetPath, true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary no longer exists. This deletion only
                // applies when a step above failed.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch { }
        }
    }

    /// <summary>Nom libre a cote du fichier pour "conserver les deux".</summary>
    public static string KeepBothName(string path)
    {
        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var suffix = Loc.T("Timeline_BeforeRestoreSuffix");

        // With suffix X, "report.pdf" gives "reportX.pdf", then "reportX 2.pdf", "reportX 3.pdf",
        // and so on. Numbering starts at 2 because the unnumbered name counts as the first.
        var candidate = Path.Combine(directory, stem + suffix + extension);
        var n = 2;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(directory, $"{stem}{suffix} {n}{extension}");
            n++;
        }

        return candidate;
    }

    /// <summary>
    /// Version de l'element telle qu'elle a ete copiee. Pour un catalogue ou la copie courante, on cherche d'abord dans les
    /// versions conservees (nommees AAAA-MM-JJ_HH-mm-ss) posterieures a l'instant, puis dans le dossier courant.
    /// </summary>
    internal string? ResolveCopyPath(TimelineSnapshot snapshot, string relativePath)
    {
        if (snapshot.Point.Source is TimelineSource.Catalog or TimelineSource.CurrentCopy)
        {
            // Version folder names use this 19-character stamp. Its fixed-width, zero-padded
            // fields make ordinal order chronological. Only folders strictly later than the
            // instant count, so a folder stamped exactly at the instant is left out.
            var stamp = snapshot.Point.Date.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            var versions = Path.Combine(DestinationRoot, BackupService.VersionsFolder);
            if (Directory.Exists(versions))
            {
                // Du plus ancien au plus recent : le premier dossier posterieur a l'instant garde l'etat d'alors.
                foreach (var folder in Directory.GetDirectories(versions).Select(Path.GetFileName)
                             .Where(n => n is { Length: 19 } && string.CompareOrdinal(n, stamp) > 0)
                             .OrderBy(n => n, StringComparer.Ordinal))
                {
                    var inVersion = ResolveIn(Path.Combine(versions, folder!));
                    if (inVersion is not null) return inVersion;
                }
            }
        }

        return ResolveIn(DestinationRoot);

        string? ResolveIn(string basePath)
        {
            var path = Path.Combine(basePath, relativePath);
            if (snapshot.Encrypted)
            {
                if (File.Exists(path + ".enc")) return path + ".enc";
                return File.Exists(path) ? path : null;
            }

            if (File.Exists(path)) return path;
            return File.Exists(path + ".enc") ? path + ".enc" : null;
        }
    }

    /// <summary>
    /// Depot distant : meme ordre que la copie locale (versions conservees posterieures a l'instant, puis
    /// dossier courant) ; le fichier trouve est telecharge dans le dossier temporaire.
    /// </summary>
    private async Task<string?> DownloadCopyAsync(TimelineSnapshot snapshot, string relativePath, CancellationToken cancellationToken)
    {
        var target = StoragePath.FromRelative(relativePath);
        // The candidate order matches ResolveIn in ResolveCopyPath: the encrypted name first for
        // an encrypted snapshot, the plain name first otherwise.
        var candidates = snapshot.Encrypted ? new[] { target + ".enc", target } : new[] { target, target + ".enc" };
        string? found = null;

        async Task<string?> Search(string basePath)
        {
            foreach (var name in candidates)
            {
                var path = StoragePath.Combine(basePath, name);
                if (await WithStorageAsync(() => _storage!.FileExistsAsync(path, cancellationToken)))
                {
                    return path;
                }
            }
            return null;
        }

        if (snapshot.Point.Source is TimelineSource.Catalog or TimelineSource.CurrentCopy)
        {
            var stamp = snapshot.Point.Date.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            // The version folder list is read once per instance. Folders added on the server
            // afterwards are not seen.
            if (_versionFolders == null)
            {
                var versions = await WithStorageAsync(() => _storage!.ListAsync(BackupService.VersionsFolder, cancellationToken));
                _versionFolders = versions.Where(i => i.IsDirectory).Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
            }

            foreach (var folder in _versionFolders.Where(n => n.Length == stamp.Length && string.CompareOrdinal(n, stamp) > 0))
            {
                found = await Search(StoragePath.Combine(BackupService.VersionsFolder, folder));
                if (found != null) break;
            }
        }

        found ??= await Search(string.Empty);
        if (found == null) return null;

        // The local name keeps the ".enc" suffix because RestoreFileAsync decides whether to
        // decrypt from that suffix alone. The random name keeps two downloads of files with the
        // same name from overwriting each other.
        var local = Path.Combine(TempFolder(), Guid.NewGuid().ToString("N") + (found.EndsWith(".enc", StringComparison.OrdinalIgnoreCase) ? ".enc" : ""));
        await WithStorageAsync(() => _storage!.DownloadAsync(found, local, cancellationToken));
        return local;
    }

    private async Task<List<BackupCatalog.CatalogFile>> CatalogsAsync(CancellationToken cancellationToken)
    {
        if (_storage == null)
        {
            return BackupCatalog.List(DestinationRoot);
        }

        // A remote catalog list is cached for the life of this instance. A physical store is
        // listed again on each call.
        return _catalogs ??= await WithStorageAsync(() => RemoteBackupService.ListCatalogsAsync(_storage, cancellationToken));
    }

    private async Task<List<BackupService.ArchiveInfo>> ArchivesAsync(CancellationToken cancellationToken)
    {
        if (_storage == null)
        {
            return BackupService.ListTaskArchives(DestinationRoot, _task.Name);
        }

        if (_archives == null)
        {
            // Only the store root is listed, and only files, so archives are looked for at the
            // root alone.
            var items = await WithStorageAsync(() => _storage.ListAsync(string.Empty, cancellationToken));
            var files = items.Where(i => !i.IsDirectory).Select(i => i.Name);
            _archives = BackupService.ParseTaskArchives(files, _task.Name);
        }
        return _archives;
    }

    /// <summary>Une operation a la fois sur le depot distant.</summary>
    private async Task<T> WithStorageAsync<T>(Func<Task<T>> operation)
    {
        // The gate admits one operation and is not reentrant. An operation that itself calls
        // WithStorageAsync would wait forever.
        await _storageGate.WaitAsync();
        try
        {
            return await operation();
        }
        finally
        {
            _storageGate.Release();
        }
    }

    private Task WithStorageAsync(Func<Task> operation) => WithStorageAsync(async () =>
    {
        await operation();
        return true;
    });

    private string TempFolder()
    {
        return _tempFolder ??= Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CalreZo-Timeline-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>
    /// Archives necessaires pour atteindre l'instant demande : de la plus recente a la date ou anterieure,
    /// en remontant jusqu'a la premiere complete.
    /// </summary>
    private async Task<List<BackupService.ArchiveInfo>> ArchiveChainAsync(DateTime date, CancellationToken cancellationToken)
    {
        var chain = new List<BackupService.ArchiveInfo>();
        foreach (var archive in await ArchivesAsync(cancellationToken))
        {
            if (ArchiveDate(archive.Stamp) > date) continue;
            chain.Add(archive);
            // This walk assumes the archive list comes newest first. It keeps every archive dated
            // at or before the instant and stops at the first full one, or at one with no kind. An
            // archive whose stamp does not parse is dated DateTime.MinValue, so it is never
            // skipped here.
            if (archive.Kind is null or "complet") break;
        }

        return chain;
    }

    /// <summary>
    /// Premiere archive, anterieure au catalogue qui suit l'instant du point, qui contient le chemin demande.
    /// </summary>
    private async Task<string?> FindArchiveContainingAsync(DateTime date, string relativePath, CancellationToken cancellationToken)
    {
        var entryName = relativePath.Replace(Path.DirectorySeparatorChar, '/');
        // Bornee par le catalogue suivant : les archives ulterieures appartiennent a un autre instant.
        var catalogs = await CatalogsAsync(cancellationToken);
        // If no catalog is later than the instant, the bound is DateTime.MaxValue and every
        // archive is a candidate. Each candidate is opened, and downloaded or decrypted if needed,
        // until one holds the entry.
        var next = catalogs.Where(c => c.Date > date).Select(c => c.Date).DefaultIfEmpty(DateTime.MaxValue).Min();
        foreach (var archive in await ArchivesAsync(cancellationToken))
        {
            if (ArchiveDate(archive.Stamp) >= next) continue;
            var name = Path.GetFileName(archive.Path);
            using var zip = ZipFile.OpenRead(await OpenArchiveAsync(name, cancellationToken));
            if (zip.GetEntry(entryName) != null) return name;
        }

        return null;
    }

    /// <summary>Locale si le depot est physique ; sinon telechargee (et dechiffree) une seule fois par archive.</summary>
    internal async Task<string> OpenArchiveAsync(string archiveName, CancellationToken cancellationToken)
    {
        // The cached file can disappear from the temp folder, so its existence is checked before
        // reuse. Local plain archives are never cached, because they are returned in place.
        if (_openedArchives.TryGetValue(archiveName, out var cached) && File.Exists(cached))
        {
            return cached;
        }

        string downloaded;
        if (_storage == null)
        {
            downloaded = Path.Combine(DestinationRoot, archiveName);
            if (!File.Exists(downloaded)) throw new FileNotFoundException(Loc.F("Timeline_ArchiveMissing", archiveName));
            if (!archiveName.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
            {
                return downloaded;
            }
        }
        else
        {
            // The original extension is kept, so an encrypted archive still ends in ".enc" and
            // goes through the decryption step below.
            downloaded = Path.Combine(TempFolder(), Guid.NewGuid().ToString("N") + Path.GetExtension(archiveName));
            try
            {
                await WithStorageAsync(() => _storage.DownloadAsync(archiveName, downloaded, cancellationToken));
            }
            catch (FileNotFoundException)
            {
                // Rethrown with a localized message. The original exception is not kept as the
                // inner exception.
                throw new FileNotFoundException(Loc.F("Timeline_ArchiveMissing", archiveName));
            }

            // Une archive en clair : le fichier telecharge EST l'archive, aucun dechiffrement a faire.
            if (!archiveName.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
            {
                _openedArchives[archiveName] = downloaded;
                return downloaded;
            }
        }

        if (string.IsNullOrEmpty(Password))
        {
            throw new InvalidBackupPasswordException(Loc.T("Restore_PasswordRequired"));
        }

        // Dechiffree une seule fois, puis reutilisee depuis le cache.
        var decrypted = Path.Combine(TempFolder(), Guid.NewGuid().ToString("N") + ".zip");
        await EncryptionHelper.DecryptFileAsync(downloaded, decrypted, Password, cancellationToken);
        // The same rule applies to archives. A local encrypted archive is the backup and is kept;
        // only the remote download is a temporary.
        if (_storage != null)
        {
            try { File.Delete(downloaded); } catch { }   // l'archive chiffree ne sert plus une fois lue
        }

        _openedArchives[archiveName] = decrypted;
        return decrypted;
    }

    private IEnumerable<string> CopyRoots()
    {
        // Every subfolder except the versions and catalog folders counts as a copy root. The
        // enumeration is lazy and runs again on each call.
        if (!Directory.Exists(DestinationRoot)) return Enumerable.Empty<string>();
        return Directory.EnumerateDirectories(DestinationRoot)
            .Where(d =>
            {
                var name = Path.GetFileName(d);
                return !string.Equals(name, BackupService.VersionsFolder, StringComparison.OrdinalIgnoreCase) &&
                       !string.Equals(name, BackupCatalog.FolderName, StringComparison.OrdinalIgnoreCase);
            });
    }

    private Dictionary<string, string> CurrentRoots()
    {
        var roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The roots come from the task's current source folders, not from the configuration at the
        // instant. On a repeated folder name, the last source wins.
        foreach (var (sourcePath, folderName) in BackupService.BuildDestinationFolderNames(_task.SourceFolders))
        {
            roots[folderName] = sourcePath;
        }

        return roots;
    }

    private DateTime LastCopyDate()
    {
        try
        {
            var metaPath = Path.Combine(DestinationRoot, BackupService.MetadataFile);
            if (File.Exists(metaPath))
            {
                var meta = JsonConvert.DeserializeObject<BackupMetadata>(File.ReadAllText(metaPath));
                if (meta?.LastBackup != null) return meta.LastBackup.Value;
            }
        }
        catch
        {
            // Ignore, on retombe sur l'horodatage du dossier.
        }

        // Falls back to the folder's write time when the metadata is missing, unreadable, or has
        // no date.
        return Directory.GetLastWriteTime(DestinationRoot);
    }

    internal static DateTime ArchiveDate(string stamp)
    {
        // The stamp is parsed without a time zone, so the result has DateTimeKind.Unspecified. A
        // stamp that does not parse gives DateTime.MinValue, which sorts before every real
        // instant.
        return DateTime.TryParseExact(stamp, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None,
            out var date)
            ? date
            : DateTime.MinValue;
    }

    /// <summary>Deux dates distantes de moins de deux secondes environ sont tenues pour egales.</summary>
    internal static bool SameTime(DateTime a, DateTime b) => Math.Abs((a - b).TotalSeconds) < 2.1;

    public void Dispose()
    {
        // The storage passed to the constructor is owned and disposed here. Disposal errors are
        // ignored so the temp folder is still removed.
        try { _storage?.Dispose(); } catch { }
        if (_tempFolder == null) return;
        try { Directory.Delete(_tempFolder, true); } catch { }
        _tempFolder = null;
        // Every cached archive path points into the temp folder just deleted, so the entries are
        // dropped.
        _openedArchives.Clear();
    }
}
