/*
 * Holds the browsing state of one backup task's history for one window. The constructor turns the
 * task's destinations into selectable items. OpenAsync builds a BackupTimeline for one destination
 * and lists its backup points. GoToAsync loads one point's snapshot, indexes it into folder and
 * file maps, and compares it with the newest point to mark changed and deleted files. RefreshItems
 * fills Items from the current folder or from a search. LoadVersionsAsync, RestoreAsync and
 * PreviewAsync work on the loaded snapshot and return early until OpenAsync has produced a
 * timeline, while a load counter drops the results of any load that a newer one has replaced.
 */
using System.Collections.ObjectModel;
using CalreZo.Models;
using CalreZo.Services;

namespace CalreZo.ViewModels
{
    /// <summary>
    /// Etat de la frise temporelle (une instance par fenetre ouverte).
    /// </summary>
    public sealed class TimelineViewModel : ObservableItem, IDisposable
    {
        /// <summary>
        /// May be null, in which case RestoreAsync records nothing in the history.
        /// </summary>
        private readonly BackupHistoryService? _history;
        /// <summary>
        /// Owned by this instance: disposed and replaced by OpenAsync, and disposed by Dispose.
        /// </summary>
        private BackupTimeline? _timeline;
        /// <summary>
        /// Snapshot of the current point; null before the first load, after a read error, or when
        /// no password was given.
        /// </summary>
        private TimelineSnapshot? _snapshot;

        /// <summary>Version la plus recente connue de chaque fichier (comparaison avec le point courant).</summary>
        private Dictionary<string, CatalogEntry>? _latestByPath;

        private bool _isBusy;
        private TimelineDestinationItem? _selectedDestination;

        public ObservableCollection<TimelineDestinationItem> Destinations { get; } = new();
        public ObservableCollection<TimelinePointItem> Points { get; } = new();
        public ObservableCollection<TimelineEntryItem> Items { get; } = new();
        public ObservableCollection<BreadcrumbItem> Breadcrumb { get; } = new();
        public ObservableCollection<TimelineVersionItem> Versions { get; } = new();

        /// <summary>
        /// Builds one destination item per usable destination; loading only starts when OpenAsync
        /// is called.
        /// </summary>
        public TimelineViewModel(BackupTask task, BackupHistoryService? history)
        {
            SourceTask = task;
            _history = history;
            // Called before Destinations is read below.
            task.EnsureDestinations();

            // Disques branches en ce moment, pour demander le bon disque par son nom
            var disks = task.Destinations.Any(d => d.IsDisk) ? Helpers.Volumes.GetConnected() : new List<Helpers.VolumeInfo>();
            foreach (var destination in task.Destinations)
            {
                if (destination.IsRemote)
                {
                    // A remote destination with no host is left out of the list entirely.
                    if (!string.IsNullOrWhiteSpace(destination.Ftp?.Host))
                    {
                        Destinations.Add(new TimelineDestinationItem { Label = destination.ShortName, Remote = destination });
                    }
                    continue;
                }
                if (destination.IsDisk)
                {
                    // When no connected disk matches, the item gets no Path and its Problem asks
                    // the user to plug in one of the disk's display names.
                    var disk = DiskBackupPolicy.Resolve(destination, disks);
                    Destinations.Add(new TimelineDestinationItem {
                        Label   = destination.ShortName,
                        Path    = disk?.DestinationPath,
                        Problem = disk == null ? Loc.F("Timeline_PlugDisk", Loc.QuotedOr(destination.Disks.Select(d => d.DisplayName))) : null,
                    });
                    continue;
                }
                // A local destination with an empty path is skipped; a path whose folder is
                // missing is still listed, with a Problem message.
                if (!string.IsNullOrWhiteSpace(destination.Path))
                {
                    Destinations.Add(new TimelineDestinationItem {
                        Label   = destination.ShortName,
                        Path    = destination.Path,
                        Problem = Directory.Exists(destination.Path) ? null : Loc.F("Timeline_DestinationMissing", destination.Path),
                    });
                }
            }
        }

        public BackupTask SourceTask { get; }

        /// <summary>Sollicite l'utilisateur quand une archive chiffree demande un mot de passe.</summary>
        public Func<string?>? AskPassword { get; set; }

        /// <summary>Leve quand la position change, apres l'actualisation de la selection.</summary>
        public event EventHandler<int>? CurrentIndexChanged;

        // ---- Donnees ----
        public TimelineDestinationItem? SelectedDestination
        {
            get => _selectedDestination;
            set { _selectedDestination = value; OnPropertyChanged(nameof(SelectedDestination)); }
        }
        public int CurrentIndex => _currentIndex;
        /// <summary>
        /// Null while _currentIndex is -1, i.e. before any point is loaded.
        /// </summary>
        public TimelinePointItem? CurrentPoint => _currentIndex >= 0 && _currentIndex < Points.Count ? Points[_currentIndex] : null;
        public TimelineSnapshot? Snapshot => _snapshot;

        public string CurrentFolder => _currentFolder;
        /// <summary>
        /// Whitespace-only text counts as not searching.
        /// </summary>
        public bool IsSearching => _searchText.Trim().Length > 0;

        public bool HasPoints => Points.Count > 0;
        public bool IsEmpty => Items.Count == 0 && !IsBusy;
        public string SearchText
        {
            get => _searchText;
            // Each change rebuilds the list at once; a null value is stored as "".
            set { _searchText = value ?? ""; OnPropertyChanged(nameof(SearchText)); OnPropertyChanged(nameof(IsSearching)); RefreshItems(); }
        }
        public bool IsBusy
        {
            get => _isBusy;
            private set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(IsEmpty)); }
        }
        public string BusyText
        {
            get => _busyText;
            private set { _busyText = value; OnPropertyChanged(nameof(BusyText)); }
        }
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }
        public string SnapshotSummary
        {
            get
            {
                // Empty until both a snapshot and a current point exist; the size is the sum over
                // every file of the snapshot.
                if (_snapshot == null || CurrentPoint == null) return "";
                return Loc.F("Timeline_SnapshotSummary", Loc.Count(_snapshot.Files.Count, "Files"),
                    Helpers.SizeFormatter.FormatBytes(_snapshot.Files.Sum(f => f.Size)), CurrentPoint.Point.Date.ToString("F"));
            }
        }

        // ============================================================
        //                            CHARGEMENT
        // ============================================================

        /// <summary>Ouvre une destination : classement de ses sauvegardes et lecture du plus recent.</summary>
        public async Task OpenAsync(TimelineDestinationItem destination, DateTime? initialDate = null)
        {
            SelectedDestination = destination;

            // Bumping the counter makes any GoToAsync still awaiting see a mismatch and drop its
            // result.
            _loadVersion++;
            _timeline?.Dispose();
            _timeline = null;
            _snapshot = null;
            _latestByPath = null;
            Points.Clear();
            Items.Clear();
            Versions.Clear();
            // -1 marks "no point selected", so the next GoToAsync cannot take its early return.
            _currentIndex = -1;

            // An unavailable destination shows its problem text and leaves the lists empty.
            if (!destination.IsAvailable)
            {
                StatusText = destination.Problem ?? "";
                RaiseAll();
                return;
            }

            IsBusy = true;
            BusyText = Loc.T(destination.Remote != null ? "Timeline_ConnectingServer" : "Timeline_Reading");
            try
            {
                BackupTimeline timeline;
                if (destination.Remote != null)
                {
                    // Remote destinations first need a storage connection; failures are caught
                    // below and shown in StatusText.
                    var storage = await RemoteBackupService.OpenTaskStorageAsync(SourceTask, destination.Remote, CancellationToken.None);
                    timeline = new BackupTimeline(SourceTask, storage);
                }
                else
                {
                    timeline = new BackupTimeline(SourceTask, destination.Path!);
                }
                _timeline = timeline;

                var points = await _timeline.ListPointsAsync();
                for (int i = 0; i < points.Count; i++) Points.Add(new TimelinePointItem(points[i], i));
                StatusText = points.Count == 0 ? Loc.T("Timeline_NoBackup") : "";
            }
            catch (Exception ex)
            {
                // On error Points stays as filled so far and no point is opened.
                StatusText = Loc.F("Timeline_ReadError", ex.Message);
            }
            finally { IsBusy = false; }

            RaiseAll();
            if (Points.Count == 0) return;

            // Date demandee : le dernier point a l'instant ou l'on regarde (ou le plus recent)
            int target = 0;
            if (initialDate is DateTime when)
            {
                // The code treats Points as newest first: it takes the first point dated no later
                // than one minute after the asked date, e.g. points 12:00, 10:00, 08:00 with
                // 10:00:30 asked gives 10:00 (index 1); a date before every point falls back to
                // the oldest one.
                target = Points.FirstOrDefault(p => p.Point.Date <= when.AddMinutes(1))?.Index ?? Points.Count - 1;
            }
            await GoToAsync(target);
        }

        /// <summary>Deplace la position sur un point de sauvegarde et le charge.</summary>
        public async Task GoToAsync(int index)
        {
            // Does nothing until OpenAsync has built a timeline with at least one point.
            if (_timeline == null || Points.Count == 0) return;
            // Out-of-range requests are clamped, e.g. -3 becomes 0 and 99 with 5 points becomes 4.
            index = Math.Clamp(index, 0, Points.Count - 1);
            // Reloading the same point is skipped only if it loaded; a failed or password-less
            // point is retried.
            if (index == _currentIndex && _snapshot != null) return;

            // Captured so each await below can tell whether a newer load has started.
            var version = ++_loadVersion;
            int previous = _currentIndex;
            _currentIndex = index;
            foreach (var p in Points) p.IsCurrent = p.Index == index;
            OnPropertyChanged(nameof(CurrentIndex));
            OnPropertyChanged(nameof(CurrentPoint));
            // The handler receives the previous index, and the event fires before the new snapshot
            // is read.
            CurrentIndexChanged?.Invoke(this, previous);

            IsBusy = true;
            BusyText = Points[index].Point.Encrypted ? Loc.T("Timeline_Decrypting") : Loc.T("Timeline_Reading");
            try
            {
                var snapshot = await LoadWithPasswordAsync(Points[index].Point);
                // A newer load has started during the await; this result is discarded without
                // touching the state.
                if (version != _loadVersion) return;
                // The user gave no password: the list is emptied and the status asks for one.
                if (snapshot == null) { _snapshot = null; Items.Clear(); StatusText = Loc.T("Timeline_PasswordNeeded"); return; }
                _snapshot = snapshot;

                BuildTree(snapshot);

                // Comparaison avec la version la plus recente, pour marquer modifies et supprimes
                if (_latestByPath == null && index != 0)
                {
                    // The newest point is read once and cached in _latestByPath until OpenAsync
                    // resets it; if that read is cancelled, files all show as unchanged.
                    var latest = await LoadWithPasswordAsync(Points[0].Point);
                    if (version != _loadVersion) return;
                    if (latest != null)
                    {
                        // Paths compare case-insensitively; for duplicate paths the first entry
                        // wins.
                        _latestByPath = latest.Files.GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                    }
                }
                else if (index == 0)
                {
                    // Viewing the newest point, its own files serve as the comparison base.
                    _latestByPath = snapshot.Files.GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                }

                // Dossier disparu : retour a la racine ; au premier affichage, ouvrir directement le seul dossier de premier niveau
                if (!_foldersByFolder.ContainsKey(_currentFolder) && !_filesByFolder.ContainsKey(_currentFolder))
                {
                    // The folder shown before does not exist at this point, so the view returns to
                    // the root.
                    _currentFolder = "";
                }
                // Only on the first display: when the root holds no files and a single top-level
                // folder, that folder is opened directly.
                if (!_rootOpened && _currentFolder.Length == 0 && !_filesByFolder.ContainsKey("")
                    && _foldersByFolder.TryGetValue("", out var roots) && roots.Count == 1)
                {
                    _currentFolder = roots.First();
                }
                // Never reset, so the automatic opening happens once per instance, even across
                // destinations.
                _rootOpened = true;

                StatusText = "";
                RefreshBreadcrumb();
                RefreshItems();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _snapshot = null;
                StatusText = Loc.F("Timeline_ReadError", ex.Message);
                Items.Clear();
            }
            finally
            {
                // Only the load that is still current clears the busy flag; a newer load owns it.
                if (version == _loadVersion) IsBusy = false;
                OnPropertyChanged(nameof(SnapshotSummary));
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>Lit un point en redemandant le mot de passe tant qu'il est faux.</summary>
        private async Task<TimelineSnapshot?> LoadWithPasswordAsync(TimelinePoint point)
        {
            // Each CryptographicException asks for a password and retries; a null or empty answer
            // ends with null. The password stays on the timeline for later loads.
            while (true)
            {
                try { return await _timeline!.LoadAsync(point); }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    var password = AskPassword?.Invoke();
                    if (string.IsNullOrEmpty(password)) return null;
                    _timeline!.Password = password;
                }
            }
        }

        /// <summary>Arborescence en memoire : dossier -> fichiers directs, dossier -> sous-dossiers directs.</summary>
        private void BuildTree(TimelineSnapshot snapshot)
        {
            // Keys are directory paths relative to the destination; root-level files sit under "".
            var files = new Dictionary<string, List<CatalogEntry>>(StringComparer.OrdinalIgnoreCase);
            var folders = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in snapshot.Files)
            {
                string dir = Path.GetDirectoryName(file.Path) ?? "";
                if (!files.TryGetValue(dir, out var list)) files[dir] = list = new List<CatalogEntry>();
                list.Add(file);

                // Chaine de dossiers jusqu'a la racine
                string child = dir;
                // Walks up from the file's folder, adding each folder to its parent's set, e.g.
                // "A\B\c.txt" adds "A\B" under "A", then "A" under "".
                while (child.Length > 0)
                {
                    string parent = Path.GetDirectoryName(child) ?? "";
                    if (!folders.TryGetValue(parent, out var set)) folders[parent] = set = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
                    // When a folder is already known, all its ancestors were added earlier, so the
                    // walk stops.
                    if (!set.Add(child)) break; // deja vu, la chaine est en place
                    child = parent;
                }
            }

            // The maps are replaced whole, so the view never mixes two snapshots.
            _filesByFolder = files;
            _foldersByFolder = folders;
        }

        // ============================================================
        //                             ARBORESCENCE
        // ============================================================

        private int _currentIndex = -1;
        private string _currentFolder = "";
        private string _searchText = "";
        private Dictionary<string, List<CatalogEntry>> _filesByFolder = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, SortedSet<string>> _foldersByFolder = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Incremented by OpenAsync and by each GoToAsync; compared after awaits to drop stale
        /// results.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Set after the first successful snapshot display and never cleared.
        /// </summary>
        private bool _rootOpened;
        private string _busyText = "";
        private string _statusText = "";

        /// <summary>Ouvre un dossier (chemin relatif a la destination, vide = racine).</summary>
        public void OpenFolder(string relativePath)
        {
            // The search is cleared through the field instead of the setter, so the list is
            // rebuilt once, not twice.
            _currentFolder = relativePath;
            if (IsSearching) { _searchText = ""; OnPropertyChanged(nameof(SearchText)); OnPropertyChanged(nameof(IsSearching)); }
            RefreshBreadcrumb();
            RefreshItems();
        }

        /// <summary>Remonte au dossier parent.</summary>
        public void OpenParentFolder()
        {
            // At the root there is no parent, so nothing happens.
            if (_currentFolder.Length == 0) return;
            OpenFolder(Path.GetDirectoryName(_currentFolder) ?? "");
        }

        private void RefreshBreadcrumb()
        {
            Breadcrumb.Clear();
            // The first crumb always points to the root (empty path).
            Breadcrumb.Add(new BreadcrumbItem(Loc.T("Timeline_AllSources"), ""));
            if (_currentFolder.Length == 0) return;

            var parts = _currentFolder.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            string accumulated = "";
            foreach (var part in parts)
            {
                // Each crumb carries the path accumulated so far, e.g. "A\B" gives "A" then "A\B".
                accumulated = accumulated.Length == 0 ? part : Path.Combine(accumulated, part);
                Breadcrumb.Add(new BreadcrumbItem(part, accumulated));
            }
        }

        /// <summary>Recalcule la liste affichee : dossiers et fichiers du dossier courant, ou resultats de recherche.</summary>
        public void RefreshItems()
        {
            Items.Clear();
            if (_snapshot == null) { OnPropertyChanged(nameof(IsEmpty)); return; }

            if (IsSearching)
            {
                // Matches file names only, not folders, in any folder; results are sorted by name,
                // capped at 500, and show their folder as location.
                string term = _searchText.Trim();
                foreach (var file in _snapshot.Files
                    .Where(f => Path.GetFileName(f.Path).Contains(term, StringComparison.CurrentCultureIgnoreCase))
                    .OrderBy(f => Path.GetFileName(f.Path), StringComparer.CurrentCultureIgnoreCase)
                    .Take(500))
                {
                    Items.Add(FileItem(file, Path.GetDirectoryName(file.Path)));
                }
            }
            else
            {
                if (_foldersByFolder.TryGetValue(_currentFolder, out var folders))
                {
                    foreach (var folder in folders)
                    {
                        // Totals include nested files at any depth; each subfolder rescans the
                        // whole snapshot.
                        var inside = _snapshot.Files.Where(f => f.Path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToList();
                        Items.Add(new TimelineEntryItem
                        {
                            Name = Path.GetFileName(folder), RelativePath = folder, IsFolder = true,
                            Size = inside.Sum(f => f.Size), FileCount = inside.Count,
                            Modified = inside.Count > 0 ? inside.Max(f => f.Modified) : null,
                        });
                    }
                }
                // Direct files of the folder come after its subfolders, sorted by name.
                if (_filesByFolder.TryGetValue(_currentFolder, out var files))
                {
                    foreach (var file in files.OrderBy(f => Path.GetFileName(f.Path), StringComparer.CurrentCultureIgnoreCase))
                        Items.Add(FileItem(file, null));
                }
            }
            OnPropertyChanged(nameof(IsEmpty));
        }

        /// <summary>Reproduit l'etat d'un fichier par rapport a la version actuelle.</summary>
        private TimelineEntryItem FileItem(CatalogEntry entry, string? location)
        {
            var state = TimelineEntryState.Unchanged;
            // States are only computed when viewing an older point with a known newest version; at
            // index 0 every file is Unchanged. Deleted means the path is absent from the newest
            // point, Changed that size or modification date differ.
            if (_latestByPath != null && _currentIndex > 0)
            {
                if (!_latestByPath.TryGetValue(entry.Path, out var latest)) state = TimelineEntryState.Deleted;
                else if (latest.Size != entry.Size || latest.Modified != entry.Modified) state = TimelineEntryState.Changed;
            }
            return new TimelineEntryItem
            {
                Name = Path.GetFileName(entry.Path), RelativePath = entry.Path, Entry = entry,
                Size = entry.Size, Modified = entry.Modified, State = state, Location = location,
            };
        }

        // ============================================================
        //                          VERSIONS D'UN FICHIER
        // ============================================================

        /// <summary>Recherche les points ou le fichier a ete vu, et sa version a chaque fois.</summary>
        public async Task LoadVersionsAsync(TimelineEntryItem item)
        {
            // The previous list is cleared even when nothing can be loaded.
            Versions.Clear();
            if (_timeline == null || item?.Entry == null) return;

            IsBusy = true;
            BusyText = Loc.T("Timeline_SearchingVersions");
            try
            {
                // Every known point is searched for the file's path.
                var points = Points.Select(p => p.Point).ToList();
                var versions = await _timeline.GetVersionsAsync(item.Entry.Path, points);
                foreach (var version in versions)
                {
                    // A version is tied to the point whose date equals its LastSeen; with no match
                    // it points to index 0.
                    int pointIndex = Points.FirstOrDefault(p => p.Point.Date == version.LastSeen)?.Index ?? 0;
                    Versions.Add(new TimelineVersionItem
                    {
                        Version = version, PointIndex = pointIndex,
                        IsCurrent = CurrentPoint != null && version.FirstSeen <= CurrentPoint.Point.Date && version.LastSeen >= CurrentPoint.Point.Date,
                    });
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                StatusText = Loc.F("Timeline_ReadError", ex.Message);
            }
            finally { IsBusy = false; }
        }

        // ============================================================
        //                            RESTAURATION
        // ============================================================

        /// <summary>Restaure la selection (fichiers et dossiers) a la date du point courant.</summary>
        public async Task<TimelineRestoreSummary> RestoreAsync(IReadOnlyList<TimelineEntryItem> selection, string? targetFolder,
            Func<string, Task<RestoreConflictAnswer>> askConflict,
            IProgress<(int done, int total)>? progress, CancellationToken cancellationToken)
        {
            // Nothing loaded: an all-zero summary with no errors and no target.
            if (_timeline == null || _snapshot == null) return new TimelineRestoreSummary(0, 0, 0, 0, new List<string>(), null);
            // Held locally so that navigating during the restore does not change what is restored.
            var snapshot = _snapshot;

            // Liste a plat (entree, chemin relatif) : les dossiers sont developpes en leurs fichiers
            var entries = new List<(CatalogEntry Entry, string Relative)>();
            foreach (var item in selection)
            {
                if (item.IsFolder)
                {
                    // A folder expands to every file below it at any depth.
                    string prefix = item.RelativePath + Path.DirectorySeparatorChar;
                    foreach (var file in snapshot.Files.Where(f => f.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                        entries.Add((file, RelativeToView(file.Path, item)));
                }
                else if (item.Entry != null)
                {
                    entries.Add((item.Entry, RelativeToView(item.Entry.Path, item)));
                }
            }
            // Duplicates, such as a folder and a file inside it both selected, are kept once.
            entries = entries.GroupBy(e => e.Entry.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();

            int restored = 0, skipped = 0, failed = 0;
            long bytes = 0;
            var errors = new List<string>();
            // Set once the user ticks "apply to all"; later conflicts then reuse that choice
            // without asking.
            RestoreConflictChoice? applyToAll = null;
            string? lastTarget = null;

            for (int i = 0; i < entries.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (entry, relative) = entries[i];
                progress?.Report((i, entries.Count));

                // Without a target folder, each file returns to its original location; an unknown
                // origin counts as a failure.
                string target = targetFolder == null
                    ? snapshot.OriginalPath(entry)!
                    : Path.Combine(targetFolder, relative);
                if (target == null)
                {
                    failed++;
                    errors.Add(Loc.F("Timeline_OriginUnknown", entry.Path));
                    continue;
                }

                try
                {
                    // On conflict, Skip counts the file as skipped, KeepBoth first renames the
                    // existing file with KeepBothName, and any other choice goes straight to
                    // RestoreFileAsync.
                    if (File.Exists(target))
                    {
                        var choice = applyToAll;
                        if (choice == null)
                        {
                            var answer = await askConflict(target);
                            choice = answer.Choice;
                            if (answer.ApplyToAll) applyToAll = answer.Choice;
                        }
                        if (choice == RestoreConflictChoice.Skip) { skipped++; continue; }
                        if (choice == RestoreConflictChoice.KeepBoth) File.Move(target, BackupTimeline.KeepBothName(target));
                    }

                    await _timeline.RestoreFileAsync(snapshot, entry, target, cancellationToken);
                    restored++;
                    bytes += entry.Size;
                    lastTarget = target;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    failed++;
                    errors.Add(entry.Path + " : " + ex.Message);
                }
            }

            // Reports completion, e.g. (12, 12), whatever the outcome.
            progress?.Report((entries.Count, entries.Count));
            // A run where every file was skipped writes no history entry.
            if (_history != null && (restored > 0 || failed > 0))
                await _history.AddTimelineRestoreEntryAsync(SourceTask, snapshot.Point.Date, restored, bytes, errors);

            return new TimelineRestoreSummary(restored, skipped, failed, bytes, errors, lastTarget);
        }

        /// <summary>Copie un element dans le dossier temporaire d'apercu et en rend le chemin.</summary>
        public async Task<string?> PreviewAsync(TimelineEntryItem item, CancellationToken cancellationToken)
        {
            if (_timeline == null || _snapshot == null || item.Entry == null) return null;

            // A new folder per preview keeps previews of same-named files apart.
            string folder = Path.Combine(Path.GetTempPath(), "CalreZo-Apercu", Guid.NewGuid().ToString("N"));
            string target = Path.Combine(folder, item.Name);
            await _timeline.RestoreFileAsync(_snapshot, item.Entry, target, cancellationToken);
            // Failure to set the read-only flag does not stop the preview.
            try { File.SetAttributes(target, FileAttributes.ReadOnly); } catch { /* non bloquant */ }
            return target;
        }

        /// <summary>Chemin a restaurer d'un element, relativement au dossier visualise.</summary>
        private string RelativeToView(string path, TimelineEntryItem item)
        {
            // Search results restore flat under their file name; otherwise paths are cut below the
            // current folder, e.g. current "A" and "A\B\c.txt" give "B\c.txt".
            if (item.HasLocation && !item.IsFolder) return Path.GetFileName(path) ?? path;
            if (_currentFolder.Length == 0) return path;
            var prefix = _currentFolder + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path[prefix.Length..] : Path.GetFileName(path) ?? path;
        }

        /// <summary>
        /// Notifies the properties that depend on Points, the current index and the snapshot
        /// together.
        /// </summary>
        private void RaiseAll()
        {
            OnPropertyChanged(nameof(HasPoints));
            OnPropertyChanged(nameof(CurrentPoint));
            OnPropertyChanged(nameof(SnapshotSummary));
            OnPropertyChanged(nameof(IsEmpty));
        }

        public void Dispose()
        {
            // Releases the timeline; later calls then return early as if nothing were open.
            _timeline?.Dispose();
            _timeline = null;
        }
    }
}
