/*
 * Builds a new backup task or edits an existing one, then saves it through BackupTaskManager. It
 * collects source folders, each with a live size scan shaped by the exclusion patterns, plus a
 * list of destinations, a schedule, pre/post commands, versioning and encryption. Source changes
 * go through the collection's CollectionChanged event into RefreshSources. Scan Updated events go
 * into RefreshTotals, which also recomputes the destination space check. Destinations are
 * DestinationRow objects edited one at a time in a shared editor: SelectDestination calls
 * StoreEditor for the old row before LoadEditor fills the new one, and _loadingEditor keeps
 * programmatic fills from being written back. On submit, ValidateForm gates CreateTask_Click,
 * which persists the task and creates a recovery key when encryption requires one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;
using CalreZo.ViewModels;

namespace CalreZo.Windows
{
    /// <summary>
    /// Fenêtre de création ou de modification d'une tâche de sauvegarde
    /// </summary>
    public partial class NewTaskWindow : MetroWindow
    {
        /// <summary>
        /// Taken from the running App when it exposes one; otherwise a standalone manager is
        /// created, so saving still works when the window runs outside that App.
        /// </summary>
        private readonly BackupTaskManager _taskManager;
        private readonly IReadOnlyList<KnownFolder> _knownFolders;
        /// <summary>
        /// One item per chosen source. Each item's Scan.Updated is subscribed while the item is in
        /// this list: AddSourceItem adds the subscription, RemoveSource drops it, ApplyExclusions
        /// moves it to the new scan, and Window_Closed detaches it.
        /// </summary>
        private readonly ObservableCollection<SourceFolderItem> _sourceFolders = new();
        /// <summary>
        /// One tile per known folder. RefreshSources recomputes IsSelected and IsCovered from the
        /// current sources, and ApplyExclusions gives each tile a new scan.
        /// </summary>
        private readonly ObservableCollection<QuickFolderTile> _quickTiles = new();
        /// <summary>
        /// Exclusion patterns shown in the list and passed to ExclusionFilter. AddExclusions adds a
        /// pattern only if no entry matches it ignoring case.
        /// </summary>
        private readonly ObservableCollection<string> _exclusions = new();
        /// <summary>
        /// Additional run times as "HH:mm" strings, kept sorted ordinally. Because the strings are
        /// zero-padded 24-hour times, ordinal order equals chronological order ("07:30" before
        /// "18:00").
        /// </summary>
        private readonly List<string> _extraTimes = new();
        /// <summary>
        /// Seven day checkboxes, Monday to Sunday. Each Tag holds the English DayOfWeek name that
        /// is stored in ScheduleDays.
        /// </summary>
        private readonly List<CheckBox> _dayBoxes = new();
        /// <summary>
        /// True until the end of the primary constructor. While it is set, UpdateVersionsHelp and
        /// Exclusions_Changed return early, so handlers fired by setting initial control values do
        /// nothing.
        /// </summary>
        private bool _initializing = true;

        /// <summary>
        /// Current filter, handed to every new SourceFolderItem and QuickFolderTile.
        /// ApplyExclusions rebuilds it whenever the patterns or the hidden/system option change.
        /// </summary>
        private ExclusionFilter _filter;

        private readonly ObservableCollection<DestinationRow> _destinations = new();
        /// <summary>
        /// Working list of disks for the local destination open in the editor. StoreEditor copies
        /// it into that destination's Disks, and LoadEditor or ApplyDestinationDisk rebuild it.
        /// </summary>
        private readonly ObservableCollection<DiskRow> _disks = new();
        /// <summary>
        /// Folder path inside the removable disk, computed by DiskBackupPolicy.FolderInsideDisk.
        /// StoreEditor saves it only while at least one disk is listed.
        /// </summary>
        private string _diskFolder = string.Empty;

        /// <summary>
        /// Set only when a new task was added, so callers can tell a creation from an edit or a
        /// cancel.
        /// </summary>
        public BackupTask? CreatedTask { get; private set; }
        private BackupTask? _editingTask;
        /// <summary>
        /// Assigned by the template constructor after the primary one has finished, so code run
        /// inside the primary constructor still sees null.
        /// </summary>
        private TaskTemplate? _template;
        /// <summary>
        /// Row whose destination the editor currently shows and StoreEditor writes into; null
        /// before the first selection.
        /// </summary>
        private DestinationRow? _selectedRow;
        /// <summary>
        /// Raised while controls are filled from data. StoreEditor and the provider/protocol
        /// handlers return early while it is set, so programmatic changes neither overwrite the
        /// destination nor clear credentials.
        /// </summary>
        private bool _loadingEditor;

        /// <summary>
        /// Constructeur - peut être utilisé pour créer ou éditer une tâche
        /// </summary>
        /// <param name="taskToEdit">Tâche à modifier (null pour une nouvelle tâche)</param>
        public NewTaskWindow(BackupTask? taskToEdit = null)
        {
            InitializeComponent();
            // The fallback manager keeps the window usable even without the App's shared instance.
            _taskManager = (Application.Current as App)?.GetTaskManager() ?? new BackupTaskManager();
            _editingTask = taskToEdit;

            // An edited task keeps its own patterns and hidden/system choice; a new task starts
            // from the default patterns with hidden/system files excluded.
            foreach (var pattern in _editingTask?.ExclusionPatterns ?? ExclusionFilter.DefaultPatterns.ToList())
            {
                _exclusions.Add(pattern);
            }
            ChkExcludeHidden.IsChecked = _editingTask?.ExcludeHiddenAndSystem ?? true;
            // The filter must exist before the quick tiles and any source items are created,
            // because both take it in their constructors.
            _filter = BuildFilter();

            ExclusionsList.ItemsSource = _exclusions;
            BuildExclusionSuggestions();

            // Known folders are read once and reused for the tiles and for matching a source path
            // in AddSourceItem.
            _knownFolders = KnownFolders.GetAll();
            foreach (var folder in _knownFolders)
            {
                _quickTiles.Add(new QuickFolderTile(folder, _filter));
            }
            QuickFoldersList.ItemsSource = _quickTiles;

            SourceFoldersList.ItemsSource = _sourceFolders;
            // Every add or remove in the source list recomputes tile states, totals and
            // destination space.
            _sourceFolders.CollectionChanged += (_, _) => RefreshSources();

            BuildStorageProviders();
            BuildWebDavProviders();
            BuildDayCheckBoxes();
            // The commands section starts collapsed; LoadCommands reopens it when the edited task
            // already has a command.
            ShowCommands(false);

            // Valeurs par défaut des créneaux, pour que l'aperçu ait un aspect immédiat
            if (TimePickerIntervalStart.SelectedDateTime == null)
            {
                TimePickerIntervalStart.SelectedDateTime = DateTime.Today.AddHours(8);
            }
            if (TimePickerIntervalEnd.SelectedDateTime == null)
            {
                TimePickerIntervalEnd.SelectedDateTime = DateTime.Today.AddHours(20);
            }

            // Filling the edited task also creates its destination rows, so the default local row
            // below is added only when the list is still empty.
            if (_editingTask != null)
            {
                LoadTaskForEditing();
            }

            if (_destinations.Count == 0)
            {
                AddDestinationRow(new BackupDestination { Type = "local" });
            }
            // At this point _selectedRow is still null, so SelectDestination skips StoreEditor and
            // only loads the editor for the first row.
            SelectDestination(_destinations[0]);

            // Cleared before the refresh calls below so that UpdateVersionsHelp and the exclusion
            // handlers actually run.
            _initializing = false;
            RefreshSources();
            RefreshExclusionsState();
            UpdateVersionsHelp();
            // Shows buttons for the volumes connected right now; later changes arrive through the
            // disk watcher.
            RefreshDestinationSuggestions(Volumes.GetConnected());

            if (Application.Current is App app && app.GetDiskWatcher() is { } watcher)
            {
                // The handler is removed on Closed so the watcher stops calling into a window that
                // is gone.
                watcher.DisksChecked += Watcher_DisksChecked;
                Closed += (_, _) => watcher.DisksChecked -= Watcher_DisksChecked;
            }
        }

        /// <summary>
        /// Constructeur à partir d'un modèle prérempli du tableau de bord.
        /// </summary>
        public NewTaskWindow(TaskTemplate template) : this((BackupTask?)null)
        {
            // The primary constructor has already set every default and run its destination
            // suggestions with a null template. The suggestions are therefore refreshed again
            // below, once PreferExternalDisk can be read.
            _template = template;
            TxtTaskName.Text = template.Title;
            TxtHeaderTitle.Text = template.Title;
            TxtHeaderSubtitle.Text = Loc.T("NewTask_TemplateSubtitle");

            // Les exclusions communes sont ajoutées à celles des réglages, pas à la place.
            if (template.ExtraExclusions.Count > 0)
            {
                AddExclusions(template.ExtraExclusions);
            }

            // AddSourcePaths merges nested paths and may post notices. HideNotice then clears them
            // so the window opens on a prefilled template without messages.
            AddSourcePaths(template.SourcePaths);
            HideNotice();

            // Same index mapping as LoadTaskForEditing; CreateTask_Click applies the reverse
            // mapping when saving.
            CmbBackupType.SelectedIndex = template.BackupType switch
            {
                "incremental" => 1,
                "differential" => 2,
                "mirror" => 3,
                _ => 0
            };
            // LoadSchedule expects a task, so a temporary one carries just the template's type and
            // time. "hh\:mm" turns 8 h 30 into "08:30", which TimeSpan.TryParse reads back in
            // LoadSchedule. The other schedule fields come from whatever a new BackupTask holds.
            LoadSchedule(new BackupTask
            {
                ScheduleType = template.ScheduleType,
                ScheduleTime = template.ScheduleTime.ToString(@"hh\:mm")
            });
            ChkCompression.IsChecked = false;
            ChkKeepVersions.IsChecked = true;
            NumVersions.Value = template.VersionsToKeep;
            // Called again because the versions checkbox and count changed after the constructor's
            // first call.
            UpdateVersionsHelp();

            RefreshDestinationSuggestions(Volumes.GetConnected());

            // L'utilisateur vient choisir où enregistrer : la carte est sous la pliure
            ContentRendered += (_, _) => LocalDestinationPanel.BringIntoView();
        }

        private void Watcher_DisksChecked(object? sender, DisksCheckedEventArgs e)
        {
            RefreshDestinationSuggestions(e.Connected);
        }

        /// <summary>
        /// Propose les volumes externes connectés comme destinations, avant le dossier par défaut.
        /// </summary>
        private void RefreshDestinationSuggestions(IReadOnlyList<VolumeInfo> connected)
        {
            // Guards against the named panel not being available, in which case there is nothing
            // to fill.
            if (DestinationSuggestionsPanel == null)
            {
                return;
            }

            // The volume holding the system directory is never suggested; "C:\" is used if its
            // root cannot be read.
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            // Roots of the chosen sources. Relative or empty paths give an empty root and are
            // dropped.
            var sourceRoots = _sourceFolders
                .Select(s => Path.GetPathRoot(s.Path))
                .Where(r => !string.IsNullOrEmpty(r))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Keeps volumes other than the system one and those holding a source. External volumes
            // come first, then the most free space. For example, an external disk with 200 GB free
            // is listed before an internal data volume with 900 GB free.
            var candidates = connected
                .Where(v => !string.Equals(v.Root, systemRoot, StringComparison.OrdinalIgnoreCase))
                .Where(v => !sourceRoots.Contains(v.Root))
                .OrderByDescending(v => v.IsExternal)
                .ThenByDescending(v => v.FreeBytes)
                .ToList();

            // The panel is rebuilt from scratch on each call, so unplugged volumes disappear.
            DestinationSuggestionsPanel.Children.Clear();
            if (candidates.Count > 0)
            {
                DestinationSuggestionsPanel.Children.Add(new TextBlock
                {
                    Text = Loc.T("NewTask_AvailableDisks"),
                    FontSize = 12,
                    Foreground = (Brush)FindResource("ModernSubTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 6)
                });
            }

            foreach (var volume in candidates)
            {
                var button = new Button
                {
                    Style = (Style)FindResource("SecondaryButton"),
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 6, 6),
                    FontSize = 12,
                    Content = volume.IsExternal
                        ? Loc.F("NewTask_ExternalVolumeButton", volume.DisplayName, SizeFormatter.FormatBytes(volume.FreeBytes))
                        : Loc.F("NewTask_VolumeButton", volume.DisplayName, SizeFormatter.FormatBytes(volume.FreeBytes)),
                    ToolTip = volume.IsExternal ? Loc.T("NewTask_ExternalVolumeTooltip") : Loc.T("NewTask_InternalVolumeTooltip")
                };
                // Each button captures its own volume, so a click targets the disk shown on it.
                button.Click += (_, _) => UseSuggestedVolume(volume);
                DestinationSuggestionsPanel.Children.Add(button);
            }

            DestinationSuggestionsPanel.Visibility = candidates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The hint asks the user to plug in a disk only when the template prefers an external
            // disk and none is among the candidates.
            var wantsExternal = _template?.PreferExternalDisk == true;
            var hasExternal = candidates.Any(v => v.IsExternal);
            TxtDestinationHint.Text = wantsExternal && !hasExternal ? Loc.T("NewTask_PlugExternalDisk") : string.Empty;
            TxtDestinationHint.Visibility = TxtDestinationHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UseSuggestedVolume(VolumeInfo volume)
        {
            // Folder name derived from the trimmed task name, or from a localized default when the
            // name is blank. It is passed through ArchiveBaseName before use as a path segment.
            var folderName = BackupService.ArchiveBaseName(
                string.IsNullOrWhiteSpace(TxtTaskName.Text) ? Loc.T("NewTask_DefaultFolderName") : TxtTaskName.Text.Trim());
            // Result is Root\DefaultDiskFolder\Name; for a volume at E:\ and a task named Photos,
            // both segments sit directly under E:\.
            var path = Path.Combine(volume.Root, Loc.T("NewTask_DefaultDiskFolder"), folderName);

            // The text box is set first because ApplyDestinationDisk, RefreshDestinationSpace and
            // StoreEditor all read the path from it.
            TxtDestinationPath.Text = path;
            // isNewChoice: true makes an external volume tick the run-on-connect option as part of
            // this choice.
            ApplyDestinationDisk(path, isNewChoice: true);
            RefreshDestinationSpace();
            StoreEditor();
        }

        private void LoadTaskForEditing()
        {
            // Only called when a task is being edited; the guard keeps the method harmless
            // otherwise.
            if (_editingTask == null) return;

            Title = Loc.T("NewTask_EditWindowTitle");
            TxtHeaderTitle.Text = Loc.T("NewTask_EditTitle");
            TxtHeaderSubtitle.Text = Loc.T("NewTask_EditSubtitle");
            TxtSubmitButton.Text = Loc.T("NewTask_Save");

            TxtTaskName.Text = _editingTask.Name;

            // AddSourceItem is called directly, bypassing the nesting and duplicate checks of
            // AddSourcePaths, so the stored list is shown exactly as saved.
            foreach (var folder in _editingTask.SourceFolders)
            {
                AddSourceItem(folder);
            }

            LoadDestinationsForEditing(_editingTask);

            CmbBackupType.SelectedIndex = _editingTask.BackupType switch
            {
                "incremental" => 1,
                "differential" => 2,
                "mirror" => 3,
                _ => 0
            };

            // Loads schedule and commands; LoadCommands also expands the commands section when a
            // command exists.
            LoadSchedule(_editingTask);
            LoadCommands(_editingTask);
            ChkCompression.IsChecked = _editingTask.CompressionEnabled;
            ChkEncryption.IsChecked = _editingTask.EncryptionEnabled;
            // RefreshRecoveryKeyPanel reads ChkEncryption, so it runs after that box is set.
            RefreshRecoveryKeyPanel();
            ChkVerifyBackup.IsChecked = _editingTask.VerifyAfterBackup;
            // VersionsToKeep 0 means versions are off; NumVersions then keeps its default instead
            // of showing 0.
            ChkKeepVersions.IsChecked = _editingTask.VersionsToKeep > 0;
            if (_editingTask.VersionsToKeep > 0)
            {
                NumVersions.Value = _editingTask.VersionsToKeep;
            }

            if (_editingTask.EncryptionEnabled && !string.IsNullOrEmpty(_editingTask.EncryptionPassword))
            {
                // The password is put in both boxes so that whichever one is visible holds it when
                // the form is saved.
                TxtEncryptionPassword.Password = _editingTask.EncryptionPassword;
                TxtEncryptionPasswordVisible.Text = _editingTask.EncryptionPassword;
            }
        }

        private void AddSourceFolder_Click(object sender, RoutedEventArgs e)
        {
            // The Win32 folder dialog allows several folders; all go through AddSourcePaths for
            // merging.
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = Loc.T("NewTask_ChooseFolders"),
                Multiselect = true
            };

            if (dialog.ShowDialog(this) == true)
            {
                AddSourcePaths(dialog.FolderNames);
            }
        }

        private void QuickFolder_Click(object sender, RoutedEventArgs e)
        {
            // The tile is carried in the button's Tag. A selected tile toggles off by removing the
            // source with the same path. A covered tile (inside another source) goes to
            // AddSourcePaths, which reports it as already included.
            if (sender is not Button { Tag: QuickFolderTile tile }) return;

            if (tile.IsSelected)
            {
                RemoveSource(_sourceFolders.FirstOrDefault(s => SamePath(s.Path, tile.Folder.Path)));
                return;
            }

            AddSourcePaths(new[] { tile.Folder.Path });
        }

        private void RemoveSourceFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: SourceFolderItem item })
            {
                RemoveSource(item);
            }
        }

        private void Sources_DragOver(object sender, DragEventArgs e)
        {
            // The drop is accepted when at least one dropped item is an existing directory; plain
            // files alone show the "no drop" cursor.
            var valid = e.Data.GetData(DataFormats.FileDrop) is string[] items
                        && items.Any(Directory.Exists);
            e.Effects = valid ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Sources_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] items) return;
            // Dropped files are filtered out. The notice about them is appended after
            // AddSourcePaths, because AddSourcePaths starts by hiding notices and would erase it.
            var folders = items.Where(Directory.Exists).ToList();
            AddSourcePaths(folders);
            if (folders.Count < items.Length)
            {
                AppendNotice(Loc.T("NewTask_DroppedFilesIgnored"));
            }
        }

        /// <summary>
        /// Ajoute des dossiers sources en évitant les doublons et les inclusions redondantes.
        /// </summary>
        private void AddSourcePaths(IEnumerable<string> paths)
        {
            // Clears notices from a previous action so only messages produced by this batch are
            // shown.
            HideNotice();

            foreach (var raw in paths)
            {
                var path = FolderSizeService.Normalize(raw);

                // An identical path is skipped silently. Each path in the batch is also compared
                // with those added earlier in the same batch.
                if (_sourceFolders.Any(s => SamePath(s.Path, path)))
                {
                    continue;
                }

                // A path inside an existing source is refused with a notice. For example, with
                // C:\Users\A chosen, adding C:\Users\A\Docs adds nothing. This check runs before
                // the child removal below, so a path is never both refused and used as a
                // replacement.
                var parent = _sourceFolders.FirstOrDefault(s => IsInside(path, s.Path));
                if (parent != null)
                {
                    AppendNotice(Loc.F("NewTask_AlreadyIncluded", Loc.Quote(GetShortName(path)), Loc.Quote(parent.DisplayName)));
                    continue;
                }

                // Existing sources inside the new path are removed and replaced by it. Adding
                // C:\Users\A when C:\Users\A\Docs and C:\Users\A\Pics are listed removes both and
                // posts one notice counting 2 folders.
                var redundant = _sourceFolders.Where(s => IsInside(s.Path, path)).ToList();
                foreach (var child in redundant)
                {
                    RemoveSource(child);
                }

                var item = AddSourceItem(path);
                if (redundant.Count > 0)
                {
                    AppendNotice(Loc.F("NewTask_ReplacesChildren", Loc.Quote(item.DisplayName), Loc.Count(redundant.Count, "Folders")));
                }
            }
        }

        private SourceFolderItem AddSourceItem(string path)
        {
            // Matching a known folder lets the item present that folder's details; other paths get
            // a null match.
            var known = _knownFolders.FirstOrDefault(k => SamePath(k.Path, path));
            var item = new SourceFolderItem(path, known, _filter);
            // Subscribed before the item enters the list, so the refresh triggered by
            // CollectionChanged already sees the scan wired.
            item.Scan.Updated += Scan_Updated;
            _sourceFolders.Add(item);
            return item;
        }

        private void RemoveSource(SourceFolderItem? item)
        {
            // Null is accepted because callers pass FirstOrDefault results. Unsubscribing first
            // stops the removed item's scan from refreshing the totals.
            if (item == null) return;
            item.Scan.Updated -= Scan_Updated;
            _sourceFolders.Remove(item);
        }

        private void Scan_Updated(object? sender, EventArgs e) => RefreshTotals();

        private void RefreshSources()
        {
            foreach (var tile in _quickTiles)
            {
                // A tile is selected when its folder is itself a source. It is covered when it
                // lies inside a source without being one, e.g. a Documents tile while the user's
                // profile folder is chosen.
                tile.IsSelected = _sourceFolders.Any(s => SamePath(s.Path, tile.Folder.Path));
                tile.IsCovered = !tile.IsSelected && _sourceFolders.Any(s => IsInside(tile.Folder.Path, s.Path));
            }

            SourcesEmptyState.Visibility = _sourceFolders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtAddSourceButton.Text = Loc.T(_sourceFolders.Count == 0 ? "NewTask_AddFolders" : "NewTask_AddMoreFolders");
            RefreshTotals();
        }

        private void RefreshTotals()
        {
            // With no sources, totals and warnings are blanked, but destination space is still
            // refreshed so its warnings drop the missing-source figures.
            if (_sourceFolders.Count == 0)
            {
                TxtSourcesTotal.Text = string.Empty;
                TxtExcludedSummary.Text = string.Empty;
                TxtSourceWarning.Visibility = Visibility.Collapsed;
                RefreshDestinationSpace();
                return;
            }

            // Sums cover whatever the scans have counted so far; while any scan runs, the total
            // ends with an ellipsis to show it is still growing.
            var scans = _sourceFolders.Select(s => s.Scan).ToList();
            var running = scans.Any(s => s.IsRunning);
            var bytes = scans.Sum(s => s.Bytes);
            var files = scans.Sum(s => s.Files);

            TxtSourcesTotal.Text = $"{Loc.Count(_sourceFolders.Count, "Folders")} · {Loc.Count(files, "Files")} · {SizeFormatter.FormatBytes(bytes)}{(running ? "…" : "")}";

            var warnings = new List<string>();
            // Sources whose scan reports them missing are listed together in one warning.
            var missing = _sourceFolders.Where(s => !s.Scan.Exists).ToList();
            if (missing.Count > 0)
            {
                warnings.Add(Loc.F("NewTask_SourceMissing", string.Join(", ", missing.Select(m => m.Path))));
            }
            // Bytes the scans count as cloud-only are reported in one warning with their total
            // size.
            var cloud = scans.Sum(s => s.CloudBytes);
            if (cloud > 0)
            {
                warnings.Add(Loc.F("NewTask_OneDriveOnline", SizeFormatter.FormatBytes(cloud)));
            }
            if (scans.Any(s => s.InaccessibleFolders > 0))
            {
                warnings.Add(Loc.T("NewTask_InaccessibleFolders"));
            }
            TxtSourceWarning.Text = string.Join("\n", warnings);
            TxtSourceWarning.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            var excludedFiles = scans.Sum(s => s.ExcludedFiles);
            var excludedFolders = scans.Sum(s => s.ExcludedFolders);
            var excludedBytes = scans.Sum(s => s.ExcludedBytes);
            var excluded = new List<string>();
            if (excludedFiles > 0)
            {
                excluded.Add(Loc.Count(excludedFiles, "Files") + " (" + SizeFormatter.FormatBytes(excludedBytes) + ")");
            }
            if (excludedFolders > 0)
            {
                excluded.Add(Loc.Count(excludedFolders, "Folders"));
            }
            // Three outcomes: something excluded gives the summary, with an ellipsis while
            // scanning. Nothing excluded while scans still run gives an empty line, since the
            // final count is unknown. Nothing excluded after all scans finish gives the "nothing
            // excluded" text.
            TxtExcludedSummary.Text = excluded.Count > 0
                ? Loc.F("NewTask_ExcludedSummary", string.Join(" · ", excluded)) + (running ? "…" : "")
                : running ? string.Empty : Loc.T("NewTask_NothingExcluded");

            // Space checks depend on the byte total just computed, so they are refreshed after
            // every totals change.
            RefreshDestinationSpace();
        }

        // ------------------------------------------------------------------
        // Exclusions
        // ------------------------------------------------------------------

        private ExclusionFilter BuildFilter()
        {
            // An indeterminate checkbox counts as checked, matching the constructor's default of
            // excluding hidden and system files.
            return new ExclusionFilter(_exclusions, ChkExcludeHidden.IsChecked ?? true);
        }

        private void BuildExclusionSuggestions()
        {
            // Each suggestion button merges its patterns into the list; the tooltip lists them so
            // the user sees what will be added.
            foreach (var (labelKey, patterns) in ExclusionFilter.Suggestions)
            {
                var button = new Button
                {
                    Style = (Style)FindResource("SecondaryButton"),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 6),
                    FontSize = 12,
                    Content = "+ " + Loc.T(labelKey),
                    ToolTip = string.Join("   ", patterns),
                    Tag = patterns
                };
                button.Click += (_, _) => AddExclusions(patterns);
                ExclusionSuggestionsPanel.Children.Add(button);
            }

            var defaults = new Button
            {
                Style = (Style)FindResource("SecondaryButton"),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 6, 6),
                FontSize = 12,
                Content = Loc.T("NewTask_DefaultList"),
                ToolTip = Loc.F("NewTask_DefaultListTooltip", string.Join("   ", ExclusionFilter.DefaultPatterns))
            };
            // Unlike the suggestion buttons, this one replaces the whole list: it clears it, then
            // adds the defaults, and AddExclusions reapplies the filter.
            defaults.Click += (_, _) =>
            {
                _exclusions.Clear();
                AddExclusions(ExclusionFilter.DefaultPatterns);
            };
            ExclusionSuggestionsPanel.Children.Add(defaults);
        }

        private void AddExclusion_Click(object sender, RoutedEventArgs e) => AddTypedExclusion();

        private void TxtNewExclusion_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AddTypedExclusion();
                e.Handled = true;
            }
        }

        private void AddTypedExclusion()
        {
            var pattern = TxtNewExclusion.Text;
            // Validate returns a message for an unusable pattern or null for a usable one. On
            // error the typed text is kept so the user can correct it.
            var problem = ExclusionFilter.Validate(pattern);
            if (problem != null)
            {
                TxtExclusionError.Text = problem;
                TxtExclusionError.Visibility = Visibility.Visible;
                return;
            }
            TxtExclusionError.Visibility = Visibility.Collapsed;
            TxtNewExclusion.Clear();
            AddExclusions(new[] { pattern });
        }

        private void AddExclusions(IEnumerable<string> patterns)
        {
            // Patterns are normalized first, then added when no existing entry matches ignoring
            // case, so "*.TMP" is not added next to "*.tmp". The filter is reapplied even if
            // nothing new was added.
            foreach (var pattern in ExclusionFilter.Normalize(patterns))
            {
                if (!_exclusions.Contains(pattern, StringComparer.OrdinalIgnoreCase))
                {
                    _exclusions.Add(pattern);
                }
            }
            ApplyExclusions();
        }

        private void RemoveExclusion_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: string pattern })
            {
                // The Tag holds the exact string bound to the row, so Remove with default equality
                // finds it.
                _exclusions.Remove(pattern);
                ApplyExclusions();
            }
        }

        private void Exclusions_Changed(object sender, RoutedEventArgs e)
        {
            // The hidden/system checkbox may change while the constructor sets it, before sources
            // exist; those changes are ignored.
            if (_initializing) return;
            ApplyExclusions();
        }

        private void ApplyExclusions()
        {
            // Every scan is replaced by FolderSizeService.Get for the new filter. The Updated
            // subscription moves from the old scan to the new one, so only the current scans
            // refresh the totals.
            _filter = BuildFilter();
            foreach (var source in _sourceFolders)
            {
                source.Scan.Updated -= Scan_Updated;
                source.Scan = FolderSizeService.Get(source.Path, _filter);
                source.Scan.Updated += Scan_Updated;
            }
            foreach (var tile in _quickTiles)
            {
                // Tiles get new scans too, but no subscription; their display does not feed the
                // totals.
                tile.Scan = FolderSizeService.Get(tile.Folder.Path, _filter);
            }
            RefreshExclusionsState();
            RefreshTotals();
        }

        private void RefreshExclusionsState()
        {
            TxtNoExclusions.Visibility = _exclusions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ------------------------------------------------------------------
        // Versions et place nécessaire
        // ------------------------------------------------------------------

        private void Versions_Changed(object sender, RoutedEventArgs e) => UpdateVersionsHelp();
        private void NumVersions_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e) => UpdateVersionsHelp();

        private void UpdateVersionsHelp()
        {
            // Returns while the constructor is running or before the help text control exists.
            if (_initializing || TxtVersionsHelp == null) return;

            var hasRemote = _destinations.Any(r => r.Destination.IsRemote);
            var compressed = ChkCompression.IsChecked == true;
            var keep = ChkKeepVersions.IsChecked == true;
            // Incremental and differential (indices 1 and 2) depend on earlier backups, which
            // selects the chained wording.
            var chained = CmbBackupType.SelectedIndex is 1 or 2;
            // A blank version count is read as 10, the same fallback used when saving.
            var count = (int)(NumVersions.Value ?? 10);

            VersionsPanel.Visibility = keep ? Visibility.Visible : Visibility.Collapsed;
            // The brush is reset on each call so the warning colour from the "versions off" case
            // does not remain after versions are turned back on.
            TxtVersionsHelp.Foreground = (Brush)FindResource("ModernSubTextBrush");

            if (!keep)
            {
                TxtVersionsHelp.Foreground = (Brush)FindResource("ModernWarningBrush");
                // With versions off, the warning text depends on compression; otherwise it
                // explains archive or chained versions, or the versions folder for uncompressed
                // copies.
                TxtVersionsHelp.Text = Loc.T(compressed ? "NewTask_VersionsOffCompressed" : "NewTask_VersionsOffMirror");
            }
            else if (compressed)
            {
                TxtVersionsHelp.Text = Loc.F(chained ? "NewTask_VersionsChained" : "NewTask_VersionsArchives", count);
            }
            else
            {
                TxtVersionsHelp.Text = Loc.F("NewTask_VersionsFolder", Loc.Quote(BackupService.VersionsFolder), count);
            }

            if (hasRemote && compressed)
            {
                // The remote compression hint is appended to whichever text was chosen when any
                // destination is remote and compression is on.
                TxtVersionsHelp.Text += "\n" + Loc.T("NewTask_RemoteCompressionHint");
            }
        }

        private void RefreshDestinationSpace()
        {
            var path = TxtDestinationPath.Text.Trim();
            // Remote rows, no selection and an empty path give no space figures, since there is no
            // local volume to measure.
            if (_selectedRow == null || _selectedRow.Destination.IsRemote || string.IsNullOrEmpty(path))
            {
                TxtDestinationSpace.Visibility = Visibility.Collapsed;
                TxtDestinationWarning.Visibility = Visibility.Collapsed;
                return;
            }

            // A null result means free space could not be read, shown as "unknown" with no
            // warnings.
            var free = SizeFormatter.GetFreeSpace(path);
            if (free == null)
            {
                TxtDestinationSpace.Text = Loc.T("NewTask_FreeSpaceUnknown");
                TxtDestinationSpace.Visibility = Visibility.Visible;
                TxtDestinationWarning.Visibility = Visibility.Collapsed;
                return;
            }

            var (freeBytes, totalBytes) = free.Value;
            TxtDestinationSpace.Text = Loc.F("NewTask_FreeSpace", SizeFormatter.FormatBytes(freeBytes), SizeFormatter.FormatBytes(totalBytes));
            TxtDestinationSpace.Visibility = Visibility.Visible;

            var scans = _sourceFolders.Select(s => s.Scan).ToList();
            var needed = scans.Sum(s => s.Bytes);
            var measuring = scans.Any(s => s.IsRunning);

            var warnings = new List<string>();
            // Needed bytes are the summed source sizes. While scans still run the sum can only
            // grow, so the "at least" wording is used.
            if (needed > freeBytes)
            {
                warnings.Add(Loc.F(measuring ? "NewTask_NotEnoughSpaceAtLeast" : "NewTask_NotEnoughSpace",
                    SizeFormatter.FormatBytes(needed), SizeFormatter.FormatBytes(freeBytes)));
            }
            else if (!measuring && needed > 0 && needed > freeBytes * 0.8)
            {
                warnings.Add(Loc.T("NewTask_AlmostFull"));
            }

            // Warns when the destination shares a volume with any source. GetVolumeRoot gives null
            // for UNC paths, so network shares never trigger this warning.
            var destRoot = GetVolumeRoot(path);
            if (destRoot != null && _sourceFolders.Any(s => string.Equals(GetVolumeRoot(s.Path), destRoot, StringComparison.OrdinalIgnoreCase)))
            {
                warnings.Add(Loc.F("NewTask_SameDisk", destRoot));
            }

            TxtDestinationWarning.Text = string.Join("\n", warnings);
            TxtDestinationWarning.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AppendNotice(string message)
        {
            // A hidden or empty notice restarts from the new message; a visible one gets the
            // message appended on a new line.
            TxtSourceNotice.Text = string.IsNullOrEmpty(TxtSourceNotice.Text) || TxtSourceNotice.Visibility != Visibility.Visible
                ? message
                : TxtSourceNotice.Text + "\n" + message;
            TxtSourceNotice.Visibility = Visibility.Visible;
        }

        private void HideNotice()
        {
            TxtSourceNotice.Text = string.Empty;
            TxtSourceNotice.Visibility = Visibility.Collapsed;
        }

        private static bool SamePath(string a, string b)
            => string.Equals(FolderSizeService.Normalize(a), FolderSizeService.Normalize(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Vrai si child se trouve à l'intérieur de parent. Préfixe bordé par un
        /// séparateur : "C:\Users" ne doit pas englober "C:\Users2".
        /// </summary>
        private static bool IsInside(string child, string parent)
        {
            // The strict length test means a path is never inside itself: "C:\Users\" against
            // "C:\Users\" gives false, so equal paths are handled by SamePath instead.
            var normalizedChild = WithSeparator(FolderSizeService.Normalize(child));
            var normalizedParent = WithSeparator(FolderSizeService.Normalize(parent));
            return normalizedChild.Length > normalizedParent.Length
                && normalizedChild.StartsWith(normalizedParent, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a trailing separator only when missing, so "C:\" stays "C:\" and "C:\Data" becomes
        /// "C:\Data\".
        /// </summary>
        private static string WithSeparator(string path) =>
            Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;

        private static string GetShortName(string path)
        {
            // A root such as "D:\" has no file name, so the full path is returned instead of an
            // empty label.
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            return string.IsNullOrEmpty(name) ? path : name;
        }

        private static string? GetVolumeRoot(string path)
        {
            try
            {
                // UNC paths give null. GetFullPath failures, such as invalid characters, are
                // caught and also give null, so callers treat the root as unknown.
                return path.StartsWith(@"\\") ? null : Path.GetPathRoot(Path.GetFullPath(path));
            }
            catch
            {
                return null;
            }
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Detaches every scan subscription and stops scans still running in FolderSizeService
            // when the window closes.
            foreach (var source in _sourceFolders)
            {
                source.Scan.Updated -= Scan_Updated;
            }
            FolderSizeService.CancelRunning();
        }

        /// <summary>
        /// Gestionnaire du bouton de sélection du dossier de destination
        /// </summary>
        private void BrowseDestination_Click(object sender, RoutedEventArgs e)
        {
            // Environment variables are accepted in the chosen path. An empty result means the
            // dialog was cancelled and nothing changes.
            var selectedPath = DialogHelper.SelectFolder(Loc.T("NewTask_SelectDestination"), TxtDestinationPath.Text, allowEnvironmentVariables: true);
            if (!string.IsNullOrEmpty(selectedPath))
            {
                TxtDestinationPath.Text = selectedPath;
                // Same sequence as a suggested volume: path box, disk detection, space check, then
                // write into the selected row.
                ApplyDestinationDisk(selectedPath, isNewChoice: true);
                RefreshDestinationSpace();
                StoreEditor();
            }
        }

        /// <summary>
        /// Ajoute une ligne à la liste des destinations.
        /// </summary>
        private DestinationRow AddDestinationRow(BackupDestination destination)
        {
            var row = new DestinationRow(destination);
            _destinations.Add(row);
            // The list is bound on the first add; the collection then keeps the view in sync.
            if (DestinationList.ItemsSource == null)
            {
                DestinationList.ItemsSource = _destinations;
            }
            RefreshDestinationsHeader();
            return row;
        }

        private void RefreshDestinationsHeader()
        {
            foreach (var row in _destinations)
            {
                // Remove buttons appear only when more than one row exists, so the last
                // destination cannot be deleted. The count label shows only for two or more rows.
                row.CanRemove = _destinations.Count > 1;
            }
            TxtDestinationsCount.Text = _destinations.Count > 1 ? Loc.Count(_destinations.Count, "Destinations") : string.Empty;
        }

        private void LoadDestinationsForEditing(BackupTask task)
        {
            // The task's Destinations list is prepared by EnsureDestinations before it is copied.
            task.EnsureDestinations();
            foreach (var destination in task.Destinations)
            {
                // Copie : l'éditeur modifie la copie, pas la tâche en mémoire, tant
                // qu'on n'a pas pressé Enregistrer.
                var copy = Newtonsoft.Json.JsonConvert.DeserializeObject<BackupDestination>(
                    Newtonsoft.Json.JsonConvert.SerializeObject(destination))!;
                AddDestinationRow(copy);
            }
        }

        private void DestinationRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: DestinationRow row })
            {
                SelectDestination(row);
            }
        }

        private void AddLocalDestination_Click(object sender, RoutedEventArgs e)
        {
            // An existing blank local row without disks is reused instead of adding a second empty
            // one.
            var empty = _destinations.FirstOrDefault(r => !r.Destination.IsRemote
                                                          && string.IsNullOrWhiteSpace(r.Destination.Path)
                                                          && !r.Destination.IsDisk);
            var row = empty ?? AddDestinationRow(new BackupDestination { Type = "local" });
            SelectDestination(row);
            DestinationEditor.BringIntoView();
        }

        private void AddRemoteDestination_Click(object sender, RoutedEventArgs e)
        {
            // A new remote row starts on FTPS, port 21, with a default remote folder.
            var row = AddDestinationRow(new BackupDestination
            {
                Type = "ftp",
                Ftp = new FtpConfig { Protocol = "ftps", Port = 21, RemotePath = "/CalreZo" }
            });
            SelectDestination(row);
            // The versions help is refreshed because a remote destination can add the compression
            // hint.
            UpdateVersionsHelp();
            DestinationEditor.BringIntoView();
            // Focus goes to the host field, the first value an FTP destination needs.
            TxtFtpHost.Focus();
        }

        private void RemoveDestination_Click(object sender, RoutedEventArgs e)
        {
            // At least one destination always remains, matching the hidden remove buttons.
            if (sender is not Button { Tag: DestinationRow row } || _destinations.Count <= 1)
            {
                return;
            }

            // Clearing the selection before removal stops SelectDestination from writing the
            // editor back into the row being removed.
            var wasSelected = ReferenceEquals(row, _selectedRow);
            if (wasSelected)
            {
                _selectedRow = null;
            }

            _destinations.Remove(row);
            RefreshDestinationsHeader();

            if (wasSelected)
            {
                // The first remaining row is opened when the removed one was being edited.
                SelectDestination(_destinations[0]);
            }
            UpdateVersionsHelp();
            // Marks the routed click handled so it does not bubble further to the enclosing
            // elements.
            e.Handled = true;
        }

        private void SelectDestination(DestinationRow row)
        {
            // The editor is stored only when switching rows; clicking the current row just reloads
            // its controls.
            if (!ReferenceEquals(row, _selectedRow))
            {
                StoreEditor();
                _selectedRow = row;
            }

            foreach (var r in _destinations)
            {
                // Exactly one row carries IsSelected, the one passed in.
                r.IsSelected = ReferenceEquals(r, row);
            }
            LoadEditor();
        }

        /// <summary>
        /// Recopie l'éditeur dans la destination sélectionnée.
        /// </summary>
        private void StoreEditor()
        {
            // Nothing is written without a selected row or while controls are being filled from
            // data.
            if (_selectedRow == null || _loadingEditor) return;
            var destination = _selectedRow.Destination;

            if (destination.IsRemote)
            {
                destination.Ftp ??= new FtpConfig();
                // Protocol comes from the combo's Tag, defaulting to "ftps". Any protocol other
                // than plain "ftp" marks the connection as secure.
                destination.Ftp.Protocol = (CmbFtpProtocol.SelectedItem as ComboBoxItem)?.Tag as string ?? "ftps";
                destination.Ftp.SecureConnection = destination.Ftp.Protocol != "ftp";

                // Object storage reuses the FTP fields: the endpoint goes into Host, the prefix
                // into RemotePath, the access key into Username and the secret into Password. The
                // port is derived from the protocol.
                if (destination.Ftp.IsObjectStorage)
                {
                    destination.Ftp.ProviderKey = (CmbS3Provider.SelectedItem as ComboBoxItem)?.Tag as string ?? "other";
                    destination.Ftp.Host = TxtS3Endpoint.Text.Trim();
                    destination.Ftp.Bucket = TxtS3Bucket.Text.Trim();
                    destination.Ftp.Region = TxtS3Region.Text.Trim();
                    destination.Ftp.RemotePath = TxtS3Prefix.Text.Trim();
                    destination.Ftp.Username = TxtS3Key.Text.Trim();
                    destination.Ftp.Password = TxtS3Secret.Password;
                    destination.Ftp.Port = FtpConfig.DefaultPort(destination.Ftp.Protocol);
                }
                else if (destination.Ftp.IsWebDav)
                {
                    destination.Ftp.ProviderKey = (CmbDavProvider.SelectedItem as ComboBoxItem)?.Tag as string ?? "dav-other";
                    destination.Ftp.Host = TxtDavUrl.Text.Trim();
                    destination.Ftp.Username = TxtDavUsername.Text.Trim();
                    destination.Ftp.Password = TxtDavPassword.Password;
                    destination.Ftp.RemotePath = TxtDavFolder.Text.Trim();
                    destination.Ftp.Port = FtpConfig.DefaultPort(destination.Ftp.Protocol);
                }
                else
                {
                    destination.Ftp.Host = TxtFtpHost.Text.Trim();
                    // An unparsable, zero or negative port falls back to the protocol default:
                    // "abc" or "0" both store DefaultPort.
                    destination.Ftp.Port = int.TryParse(TxtFtpPort.Text, out var port) && port > 0
                        ? port
                        : FtpConfig.DefaultPort(destination.Ftp.Protocol);
                    destination.Ftp.RemotePath = TxtFtpPath.Text.Trim();
                    destination.Ftp.Username = TxtFtpUsername.Text.Trim();
                    destination.Ftp.Password = TxtFtpPassword.Password;
                }
            }
            else
            {
                destination.Path = TxtDestinationPath.Text.Trim();
                // Local destinations store the path and disk list. Disk folder and run-on-connect
                // are kept only when a disk is listed, and WaitingForDisk is cleared when none is.
                destination.Disks = _disks.Select(r => r.Disk).ToList();
                destination.DiskFolder = _disks.Count > 0 ? _diskFolder : string.Empty;
                destination.RunOnDiskConnect = _disks.Count > 0 && ChkRunOnDiskConnect.IsChecked == true;
                if (_disks.Count == 0)
                {
                    destination.WaitingForDisk = false;
                }
            }

            // Refreshes the row so its summary reflects what was just stored.
            _selectedRow.Refresh();
        }

        private void LoadEditor()
        {
            var destination = _selectedRow?.Destination;
            // No selection hides the editor and stops here.
            DestinationEditor.Visibility = destination == null ? Visibility.Collapsed : Visibility.Visible;
            if (destination == null) return;

            // The flag stays raised while controls are set, and try/finally lowers it even if
            // filling throws.
            _loadingEditor = true;
            try
            {
                LocalDestinationPanel.Visibility = destination.IsRemote ? Visibility.Collapsed : Visibility.Visible;
                FtpConfigPanel.Visibility = destination.IsRemote ? Visibility.Visible : Visibility.Collapsed;
                TxtEditorTitle.Text = Loc.T(destination.IsRemote ? "NewTask_RemoteEditorTitle" : "NewTask_LocalEditorTitle");

                if (destination.IsRemote)
                {
                    // A remote destination without FtpConfig gets an FTPS one before its protocol
                    // is normalized.
                    var cfg = destination.Ftp ?? (destination.Ftp = new FtpConfig { Protocol = "ftps" });
                    cfg.NormalizeProtocol();

                    // All three field sets (FTP, S3, WebDAV) are filled from the same config;
                    // UpdateFtpHints later shows only the panel matching the protocol.
                    CmbFtpProtocol.SelectedItem = CmbFtpProtocol.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(i => (string?)i.Tag == cfg.Protocol);
                    TxtFtpHost.Text = cfg.Host;
                    // A stored port of zero or less shows the protocol's default instead.
                    TxtFtpPort.Text = (cfg.Port > 0 ? cfg.Port : FtpConfig.DefaultPort(cfg.Protocol)).ToString();
                    TxtFtpPath.Text = cfg.RemotePath;
                    TxtFtpUsername.Text = cfg.Username;
                    TxtFtpPassword.Password = cfg.Password;

                    var provider = StorageProviders.ByKey(cfg.ProviderKey);
                    CmbS3Provider.SelectedItem = CmbS3Provider.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(i => (string?)i.Tag == provider.Key);
                    TxtS3Endpoint.Text = cfg.Host;
                    TxtS3Bucket.Text = cfg.Bucket;
                    TxtS3Region.Text = StorageProviders.TokenOf(cfg);
                    TxtS3Prefix.Text = cfg.RemotePath;
                    TxtS3Key.Text = cfg.Username;
                    TxtS3Secret.Password = cfg.Password;

                    var dav = WebDavProviders.ByKey(cfg.ProviderKey);
                    CmbDavProvider.SelectedItem = CmbDavProvider.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(i => (string?)i.Tag == dav.Key);
                    // The WebDAV URL box gets Host only for WebDAV configs, since Host holds a
                    // plain host name in the other families.
                    TxtDavUrl.Text = cfg.IsWebDav ? cfg.Host : string.Empty;
                    TxtDavServer.Text = WebDavProviders.ServerOf(cfg);
                    TxtDavUsername.Text = cfg.Username;
                    TxtDavPassword.Password = cfg.Password;
                    TxtDavFolder.Text = cfg.RemotePath;

                    UpdateFtpHints();
                }
                else
                {
                    TxtDestinationPath.Text = destination.Path;

                    // The disk list is rebuilt for this destination. Each stored disk is paired
                    // with a matching connected volume, or with null when it is unplugged.
                    _disks.Clear();
                    _diskFolder = destination.DiskFolder;
                    if (destination.Disks.Count > 0)
                    {
                        var connected = Volumes.GetConnected();
                        foreach (var disk in destination.Disks)
                        {
                            _disks.Add(new DiskRow(disk, connected.FirstOrDefault(v => DiskBackupPolicy.Matches(disk, v))));
                        }
                        ChkRunOnDiskConnect.IsChecked = destination.RunOnDiskConnect;
                    }
                    else if (!string.IsNullOrEmpty(destination.Path))
                    {
                        // Ancienne tâche : destination d'un volume amovible, non enregistrée comme disque
                        ChkRunOnDiskConnect.IsChecked = false;
                        ApplyDestinationDisk(destination.Path, isNewChoice: false);
                    }
                    RefreshDiskPanel();
                    RefreshDestinationSpace();
                }
            }
            finally
            {
                _loadingEditor = false;
            }

            // After a local destination loads, it is stored again, so a disk detected by
            // ApplyDestinationDisk for an older task is written into the row. Remote rows are not
            // rewritten here.
            if (!destination.IsRemote)
            {
                StoreEditor();
            }
            UpdateVersionsHelp();
        }

        private void DiskOption_Changed(object sender, RoutedEventArgs e) => StoreEditor();

        private void FtpField_LostFocus(object sender, RoutedEventArgs e)
        {
            // Remote text fields are stored on focus loss, and the hints are refreshed because
            // they depend on the stored values.
            StoreEditor();
            UpdateFtpHints();
        }

        private void CmbFtpProtocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while loading, without a remote config, or before the port box exists.
            if (_loadingEditor || _selectedRow?.Destination.Ftp == null || TxtFtpPort == null) return;

            // The previous protocol is read from the stored config, which StoreEditor has not yet
            // updated. Example: the box still showing the previous default port is replaced by the
            // new protocol's default; a custom value such as 2121 is kept.
            var previous = _selectedRow.Destination.Ftp.Protocol;
            var selected = (CmbFtpProtocol.SelectedItem as ComboBoxItem)?.Tag as string ?? "ftps";

            // Le port affiché par défaut est remplacé quand il n'a pas été personnalisé.
            if (TxtFtpPort.Text.Trim() == FtpConfig.DefaultPort(previous).ToString())
            {
                TxtFtpPort.Text = FtpConfig.DefaultPort(selected).ToString();
            }

            // Empreinte attachée à l'ancien protocole : on la repart à zéro.
            if (previous != selected)
            {
                // A fingerprint trusted under one protocol is cleared when switching to another.
                _selectedRow.Destination.Ftp.TrustedFingerprint = null;
            }

            // Credentials are cleared only across families. Switching among FTP, FTPS and SFTP
            // keeps host and login; moving to S3 or WebDAV clears them.
            if (RemoteFamily(previous) != RemoteFamily(selected))
            {
                ClearRemoteCredentials();
            }

            StoreEditor();
            UpdateFtpHints();
        }

        /// <summary>
        /// FTP exige adresse + identifiant, S3 adresse + emplacement + clés : un
        /// secret saisi pour l'un n'a rien à faire chez l'autre, et un fournisseur
        /// de l'ancien mode ne désigne rien dans le nouveau.
        /// </summary>
        private static string RemoteFamily(string protocol) => protocol switch
        {
            "s3" => "s3",
            "webdav" => "webdav",
            _ => "fichiers"
        };

        private void ClearRemoteCredentials()
        {
            var cfg = _selectedRow?.Destination.Ftp;
            if (cfg == null)
            {
                return;
            }

            // Controls are cleared under the loading flag so no handler writes partial values
            // back. The config fields are then cleared directly. The remote folder/prefix and the
            // port box are left as they are.
            _loadingEditor = true;
            try
            {
                TxtFtpHost.Text = string.Empty;
                TxtFtpUsername.Text = string.Empty;
                TxtFtpPassword.Password = string.Empty;

                TxtS3Endpoint.Text = string.Empty;
                TxtS3Bucket.Text = string.Empty;
                TxtS3Region.Text = string.Empty;
                TxtS3Key.Text = string.Empty;
                TxtS3Secret.Password = string.Empty;

                TxtDavUrl.Text = string.Empty;
                TxtDavServer.Text = string.Empty;
                TxtDavUsername.Text = string.Empty;
                TxtDavPassword.Password = string.Empty;

                cfg.Host = string.Empty;
                cfg.Username = string.Empty;
                cfg.Password = string.Empty;
                cfg.Bucket = string.Empty;
                cfg.Region = string.Empty;
                cfg.ProviderKey = string.Empty;
            }
            finally
            {
                _loadingEditor = false;
            }

            // Provider combos are reset after the flag is lowered, so their selection handlers run
            // normally when the index actually changes.
            CmbS3Provider.SelectedIndex = 0;
            CmbDavProvider.SelectedIndex = 0;
        }

        private void BuildStorageProviders()
        {
            CmbS3Provider.Items.Clear();
            foreach (var provider in StorageProviders.All)
            {
                // Each item's Tag holds the provider key, which LoadEditor, StoreEditor and
                // SelectedStorageProvider match on.
                CmbS3Provider.Items.Add(new ComboBoxItem
                {
                    Content = StorageProviders.DisplayName(provider),
                    Tag = provider.Key
                });
            }
        }

        private StorageProvider SelectedStorageProvider
            => StorageProviders.ByKey((CmbS3Provider.SelectedItem as ComboBoxItem)?.Tag as string);

        private void CmbS3Provider_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingEditor || _selectedRow?.Destination.Ftp == null) return;

            var provider = SelectedStorageProvider;
            // A secret typed for the previous provider is dropped before switching.
            ForgetSecret(TxtS3Secret);

            // A provider that is not manual gets its endpoint computed from the region/token text.
            if (!provider.IsManual)
            {
                TxtS3Endpoint.Text = provider.Endpoint(TxtS3Region.Text);
            }
            StoreEditor();
            UpdateFtpHints();
        }

        private void S3Region_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_loadingEditor) return;

            var provider = SelectedStorageProvider;
            // The endpoint is rebuilt only when the region is non-empty, so clearing the region
            // does not overwrite a typed endpoint.
            if (!provider.IsManual && TxtS3Region.Text.Trim().Length > 0)
            {
                TxtS3Endpoint.Text = provider.Endpoint(TxtS3Region.Text);
            }
            StoreEditor();
            UpdateFtpHints();
        }

        private void S3Endpoint_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_loadingEditor) return;

            var endpoint = TxtS3Endpoint.Text.Trim();
            var host = StorageProviders.HostOf(endpoint);
            if (host.Length > 0)
            {
                TxtS3Endpoint.Text = StorageProviders.IsPlainHttp(endpoint) ? "http://" + host : host;
            }

            // Un endpoint collé qui correspond à un fournisseur : on recale les deux champs
            var detected = StorageProviders.Detect(TxtS3Endpoint.Text);
            if (detected != null)
            {
                // The loading flag stops the provider combo's handler from wiping the secret and
                // rebuilding the endpoint while the detected provider is selected.
                _loadingEditor = true;
                try
                {
                    CmbS3Provider.SelectedItem = CmbS3Provider.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(i => (string?)i.Tag == detected.Value.Provider.Key);
                    // The detected token is shown as-is when the provider's token is a region;
                    // otherwise RegionFor maps it to the region text.
                    TxtS3Region.Text = detected.Value.Provider.TokenIsRegion
                        ? detected.Value.Token
                        : detected.Value.Provider.RegionFor(detected.Value.Token);
                }
                finally
                {
                    _loadingEditor = false;
                }
            }

            StoreEditor();
            UpdateFtpHints();
        }

        private void BuildWebDavProviders()
        {
            CmbDavProvider.Items.Clear();
            foreach (var provider in WebDavProviders.All)
            {
                // Tags hold WebDAV provider keys, matched by LoadEditor and
                // SelectedWebDavProvider.
                CmbDavProvider.Items.Add(new ComboBoxItem
                {
                    Content = WebDavProviders.DisplayName(provider),
                    Tag = provider.Key
                });
            }
        }

        private WebDavProvider SelectedWebDavProvider
            => WebDavProviders.ByKey((CmbDavProvider.SelectedItem as ComboBoxItem)?.Tag as string);

        private void CmbDavProvider_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingEditor || _selectedRow?.Destination.Ftp == null) return;

            // The password is dropped and the URL rebuilt for the newly chosen provider before
            // storing.
            ForgetSecret(TxtDavPassword);
            RebuildDavUrl();
            StoreEditor();
            UpdateFtpHints();
        }

        /// <summary>
        /// Un mot de passe saisi pour un autre hôte ou un autre identifiant ne doit pas
        /// finir enregistré sous le nom du fournisseur choisi.
        /// </summary>
        private void ForgetSecret(PasswordBox box)
        {
            // An empty box needs nothing; otherwise both the box and the stored config lose the
            // password.
            if (box.Password.Length == 0)
            {
                return;
            }
            box.Password = string.Empty;
            if (_selectedRow?.Destination.Ftp != null)
            {
                _selectedRow.Destination.Ftp.Password = string.Empty;
            }
        }

        private void DavServer_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_loadingEditor) return;
            RebuildDavUrl();
            StoreEditor();
            UpdateFtpHints();
        }

        private void RebuildDavUrl()
        {
            var provider = SelectedWebDavProvider;
            // A manual provider keeps the URL the user typed; other providers build it from the
            // server and username boxes.
            if (provider.IsManual) return;

            TxtDavUrl.Text = provider.Url(TxtDavServer.Text, TxtDavUsername.Text);
        }

        private void DavUrl_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_loadingEditor) return;

            // When the URL matches a known provider, that provider is selected, and the server box
            // gets the URL's host only if the provider needs a server. The loading flag keeps the
            // combo handler from clearing the password.
            var detected = WebDavProviders.Detect(TxtDavUrl.Text);
            if (detected != null)
            {
                _loadingEditor = true;
                try
                {
                    CmbDavProvider.SelectedItem = CmbDavProvider.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(i => (string?)i.Tag == detected.Key);
                    TxtDavServer.Text = detected.NeedsServer ? WebDavProviders.HostOf(TxtDavUrl.Text) : string.Empty;
                }
                finally
                {
                    _loadingEditor = false;
                }
            }

            StoreEditor();
            UpdateFtpHints();
        }

        private void UpdateFtpHints()
        {
            var cfg = _selectedRow?.Destination.Ftp;
            // Nothing to update without a remote config or before the hint control exists.
            if (cfg == null || TxtFtpProtocolHint == null) return;

            // Exactly one of the three field panels is visible, chosen by the stored protocol
            // family.
            S3FieldsPanel.Visibility = cfg.IsObjectStorage ? Visibility.Visible : Visibility.Collapsed;
            DavFieldsPanel.Visibility = cfg.IsWebDav ? Visibility.Visible : Visibility.Collapsed;
            FtpFieldsPanel.Visibility = cfg.IsObjectStorage || cfg.IsWebDav ? Visibility.Collapsed : Visibility.Visible;

            if (cfg.IsObjectStorage)
            {
                var provider = SelectedStorageProvider;
                // The region box's Tag receives the provider's token label; the box is disabled
                // for manual providers, whose endpoint is typed directly.
                TxtS3Region.Tag = StorageProviders.TokenLabel(provider);
                TxtS3Region.IsEnabled = !provider.IsManual;
                TxtS3Steps.Text = StorageProviders.Steps(provider);
                return;
            }

            if (cfg.IsWebDav)
            {
                var provider = SelectedWebDavProvider;
                // The server box is enabled only for providers that need one. The plain-HTTP
                // warning follows the current URL text.
                TxtDavServer.IsEnabled = provider.NeedsServer;
                TxtDavSteps.Text = WebDavProviders.Steps(provider);
                TxtDavWarning.Text = Loc.T("WebDav_HttpWarning");
                TxtDavWarning.Visibility = WebDavProviders.IsPlainHttp(TxtDavUrl.Text) ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            // Plain "ftp" gets the warning colour. "sftp" has its own hint, and any other value is
            // treated as FTPS.
            switch (cfg.Protocol)
            {
                case "ftp":
                    TxtFtpProtocolHint.Foreground = (Brush)FindResource("ModernWarningBrush");
                    TxtFtpProtocolHint.Text = Loc.T("NewTask_FtpHint");
                    break;
                case "sftp":
                    TxtFtpProtocolHint.Foreground = (Brush)FindResource("ModernSubTextBrush");
                    TxtFtpProtocolHint.Text = Loc.T("NewTask_SftpHint");
                    break;
                default:
                    TxtFtpProtocolHint.Foreground = (Brush)FindResource("ModernSubTextBrush");
                    TxtFtpProtocolHint.Text = Loc.T("NewTask_FtpsHint");
                    break;
            }

            // The trusted identity line appears only once a fingerprint has been accepted.
            TxtFtpFingerprint.Text = string.IsNullOrEmpty(cfg.TrustedFingerprint)
                ? string.Empty
                : Loc.F("NewTask_TrustedIdentity", cfg.TrustedFingerprint);
            TxtFtpFingerprint.Visibility = TxtFtpFingerprint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void TestFtpConnection_Click(object sender, RoutedEventArgs e)
        {
            // Stores the editor first so the test uses the values currently typed.
            StoreEditor();
            var cfg = _selectedRow?.Destination.Ftp;
            if (cfg == null) return;

            // FTP-family tests need a host and a username. S3 and WebDAV configs go straight to
            // the test.
            if (!cfg.IsObjectStorage && !cfg.IsWebDav
                && (string.IsNullOrWhiteSpace(cfg.Host) || string.IsNullOrWhiteSpace(cfg.Username)))
            {
                MessageBox.Show(Loc.T("NewTask_TestMissingFields"), Loc.T("NewTask_TestConnection"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var button = (Button)sender;
            // The button is disabled during the test and re-enabled in finally, whatever the
            // outcome.
            button.IsEnabled = false;
            TxtTestConnection.Text = Loc.T("NewTask_Connecting");

            try
            {
                var result = await RemoteTransferService.TestAsync(cfg);

                // For an unknown server identity the user is asked. "Yes" stores the presented
                // fingerprint and tests again, and that second result is shown. "No" shows the
                // first result.
                if (result.UntrustedIdentity && result.PresentedFingerprint != null)
                {
                    var trust = MessageBox.Show(
                        result.Message + "\n\n" + Loc.T("NewTask_TrustServer"),
                        Loc.T("NewTask_ServerIdentity"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (trust == MessageBoxResult.Yes)
                    {
                        cfg.TrustedFingerprint = result.PresentedFingerprint;
                        result = await RemoteTransferService.TestAsync(cfg);
                    }
                }

                UpdateFtpHints();
                // The row is refreshed because trusting a fingerprint changes the stored config.
                _selectedRow?.Refresh();
                MessageBox.Show(result.Message, Loc.T("NewTask_TestConnection"), MessageBoxButton.OK,
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
            }
            finally
            {
                button.IsEnabled = true;
                TxtTestConnection.Text = Loc.T("NewTask_TestConnection");
            }
        }

        /// <summary>
        /// Valide la destination en cours d'édition et l'ensemble des destinations.
        /// </summary>
        private string? ValidateDestinations()
        {
            // Stores the open editor so the values being typed are checked too.
            StoreEditor();

            if (_destinations.Count == 0)
            {
                return Loc.T("NewTask_NoDestination");
            }

            var sources = _sourceFolders.Select(s => s.Path).ToList();
            // Local paths are compared after GetFullPath, with the trailing backslash trimmed and
            // case ignored, so "D:\Backup" and "d:\backup\" count as the same destination.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in _destinations)
            {
                var destination = row.Destination;
                string? problem = null;

                if (destination.IsRemote)
                {
                    // Object storage is checked in order: bucket, then an endpoint host, then
                    // access key and secret. WebDAV needs a URL host, then a login. Plain FTP
                    // needs a host, then a username.
                    if (destination.Ftp?.IsObjectStorage == true)
                    {
                        if (string.IsNullOrWhiteSpace(destination.Ftp.Bucket)) problem = Loc.T("Storage_MissingBucket");
                        else if (StorageProviders.HostOf(destination.Ftp.Host).Length == 0) problem = Loc.T("Storage_MissingEndpoint");
                        else if (string.IsNullOrWhiteSpace(destination.Ftp.Username) || !destination.Ftp.HasPassword) problem = Loc.T("Storage_MissingKeys");
                    }
                    else if (destination.Ftp?.IsWebDav == true)
                    {
                        if (WebDavProviders.HostOf(destination.Ftp.Host).Length == 0) problem = Loc.T("WebDav_MissingUrl");
                        else if (string.IsNullOrWhiteSpace(destination.Ftp.Username) || !destination.Ftp.HasPassword) problem = Loc.T("WebDav_MissingLogin");
                    }
                    else if (string.IsNullOrWhiteSpace(destination.Ftp?.Host)) problem = Loc.T("NewTask_MissingHost");
                    else if (string.IsNullOrWhiteSpace(destination.Ftp?.Username)) problem = Loc.T("NewTask_MissingUsername");
                }
                else if (string.IsNullOrWhiteSpace(destination.Path))
                {
                    problem = Loc.T("NewTask_MissingPath");
                }
                else
                {
                    // Source incluse dans la destination : la sauvegarde avalerait sa propre sortie
                    try
                    {
                        // ValidateSourcesAndDestination reports a problem by throwing. The catch
                        // also covers GetFullPath failures, and either message becomes the problem
                        // text.
                        BackupService.ValidateSourcesAndDestination(sources, destination.Path);
                        if (!seen.Add(Path.GetFullPath(destination.Path).TrimEnd('\\')))
                        {
                            problem = Loc.T("NewTask_DuplicateDestination");
                        }
                    }
                    catch (Exception ex)
                    {
                        problem = ex.Message;
                    }
                }

                // The first failing row is opened in the editor, and the returned message names
                // it; null means every row passed.
                if (problem != null)
                {
                    SelectDestination(row);
                    return Loc.F("NewTask_DestinationError", destination.ShortName, problem);
                }
            }

            return null;
        }

        /// <summary>
        /// Choisit automatiquement la clé ou le disque dur externe quand la destination
        /// est déjà sur un volume amovible.
        /// </summary>
        private void ApplyDestinationDisk(string path, bool isNewChoice)
        {
            // A path not on an external volume clears the disk list and folder, so internal
            // destinations show no disk panel.
            var volume = Volumes.FromPath(path);
            if (volume == null || !volume.IsExternal)
            {
                _disks.Clear();
                _diskFolder = string.Empty;
                RefreshDiskPanel();
                return;
            }

            _diskFolder = DiskBackupPolicy.FolderInsideDisk(path);
            // A disk list already matching this volume is kept, so a second alternating disk
            // survives re-browsing the same disk. Otherwise the list is replaced by a single new
            // disk for this volume.
            if (!_disks.Any(r => DiskBackupPolicy.Matches(r.Disk, volume)))
            {
                _disks.Clear();
                _disks.Add(new DiskRow(DiskBackupPolicy.CreateDisk(volume), volume));
                // Only a fresh user choice turns on run-on-connect; loading an older task leaves
                // it as LoadEditor set it.
                if (isNewChoice)
                {
                    ChkRunOnDiskConnect.IsChecked = true;
                }
            }
            RefreshDiskPanel();
        }

        private void RefreshDiskPanel()
        {
            if (DiskList.ItemsSource == null)
            {
                DiskList.ItemsSource = _disks;
            }
            // The disk panel needs at least one disk and a local destination.
            DiskPanel.Visibility = _disks.Count != 0 && _selectedRow?.Destination.IsRemote != true
                ? Visibility.Visible
                : Visibility.Collapsed;

            foreach (var row in _disks)
            {
                row.CanRemove = _disks.Count > 1;
            }
            // The add button is shown while fewer than two disks are listed, so this screen offers
            // at most two alternating disks. The hint switches to the alternating text once two
            // exist.
            BtnAddSecondDisk.Visibility = _disks.Count < 2 ? Visibility.Visible : Visibility.Collapsed;
            TxtDiskHint.Text = _disks.Count > 1
                ? Loc.F("NewTask_AlternateActive", Loc.Quote(_diskFolder))
                : Loc.T("NewTask_AlternateHint");
        }

        private void AddSecondDisk_Click(object sender, RoutedEventArgs e)
        {
            // Offers connected external volumes not already in the list; with none, the user is
            // asked to plug one in.
            var candidates = Volumes.GetConnected()
                .Where(v => v.IsExternal && !_disks.Any(r => DiskBackupPolicy.Matches(r.Disk, v)))
                .ToList();

            if (candidates.Count == 0)
            {
                MessageBox.Show(Loc.T("NewTask_PlugSecondDisk"), Loc.T("NewTask_SecondDisk"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var menu = new ContextMenu { PlacementTarget = BtnAddSecondDisk };
            foreach (var volume in candidates)
            {
                var item = new MenuItem
                {
                    Header = Loc.F("NewTask_SecondDiskItem", volume.DisplayName, SizeFormatter.FormatBytes(volume.TotalBytes), SizeFormatter.FormatBytes(volume.FreeBytes))
                };
                // Choosing a menu entry appends the disk, refreshes the panel and stores it into
                // the selected destination.
                item.Click += (_, _) =>
                {
                    _disks.Add(new DiskRow(DiskBackupPolicy.CreateDisk(volume), volume));
                    RefreshDiskPanel();
                    StoreEditor();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void RemoveDisk_Click(object sender, RoutedEventArgs e)
        {
            // The last disk cannot be removed here; the row's remove button is hidden in that case
            // as well.
            if (sender is not Button { Tag: DiskRow row } || _disks.Count <= 1)
            {
                return;
            }
            _disks.Remove(row);
            RefreshDiskPanel();
            StoreEditor();
        }

        private void ShowCommands(bool visible)
        {
            CommandsPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // The leading arrow shows whether the section is expanded.
            TxtCommandsHeader.Text = (visible ? "▾  " : "▸  ") + Loc.T("NewTask_Commands");
        }

        private void CommandsToggle_Click(object sender, RoutedEventArgs e)
        {
            ShowCommands(CommandsPanel.Visibility != Visibility.Visible);
        }

        private async void TestPreCommand_Click(object sender, RoutedEventArgs e)
        {
            await TestCommandAsync(TxtPreCommand.Text, BtnTestPre);
        }

        private async void TestPostCommand_Click(object sender, RoutedEventArgs e)
        {
            await TestCommandAsync(TxtPostCommand.Text, BtnTestPost);
        }

        private async System.Threading.Tasks.Task TestCommandAsync(string command, Button button)
        {
            // A blank command is not run.
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            // Variables come from the edited task, or from a temporary task holding just the typed
            // name.
            var task = _editingTask ?? new BackupTask { Name = TxtTaskName.Text };
            // The destination variable uses the first row: ShortName for remote rows, the path for
            // local ones, and an empty string when there is none.
            var destination = _destinations.FirstOrDefault()?.Destination;
            button.IsEnabled = false;
            ShowCommandResult(Loc.T("NewTask_CommandTesting"), problem: false);
            try
            {
                var variables = TaskCommandRunner.Variables(task, destination == null ? "" : destination.IsRemote ? destination.ShortName : destination.Path);
                // The timeout box is read in minutes, defaulting to 5 when blank.
                var timeout = TaskCommandRunner.Timeout((int)NumCommandTimeout.Value.GetValueOrDefault(5));
                var result = await TaskCommandRunner.RunAsync(command, variables, timeout);
                var output = string.IsNullOrWhiteSpace(result.Output) ? Loc.T("NewTask_CommandTestNoOutput") : result.Output;
                // On success the duration is rounded to one decimal (2.347 s shows as 2.3) along
                // with the output; on failure the summary precedes the output.
                ShowCommandResult(
                    result.Succeeded
                        ? Loc.F("NewTask_CommandTestOk", Loc.F("Command_Succeeded", Math.Round(result.Duration.TotalSeconds, 1)), output)
                        : Loc.F("NewTask_CommandTestFailed", result.Summary + Environment.NewLine + output),
                    problem: !result.Succeeded);
            }
            finally
            {
                // Re-enabled in finally so a failing run does not leave the button dead.
                button.IsEnabled = true;
            }
        }

        private void ShowCommandResult(string text, bool problem)
        {
            TxtCommandTestResult.Text = text;
            TxtCommandTestResult.Foreground = (Brush)FindResource(problem ? "ModernErrorBrush" : "ModernSuccessBrush");
            TxtCommandTestResult.Visibility = Visibility.Visible;
        }

        private void LoadCommands(BackupTask task)
        {
            TxtPreCommand.Text = task.PreCommand;
            TxtPostCommand.Text = task.PostCommand;
            ChkStopOnPreFailure.IsChecked = task.StopOnPreCommandFailure;
            // The timeout is clamped to 1–120 minutes: a stored 0 shows 1 and 500 shows 120.
            NumCommandTimeout.Value = Math.Clamp(task.CommandTimeoutMinutes, 1, 120);
            // The commands section opens when either command is non-blank.
            ShowCommands(!string.IsNullOrWhiteSpace(task.PreCommand) || !string.IsNullOrWhiteSpace(task.PostCommand));
        }

        private void SaveCommands(BackupTask task)
        {
            task.PreCommand = TxtPreCommand.Text.Trim();
            task.PostCommand = TxtPostCommand.Text.Trim();
            // An indeterminate checkbox counts as stopping on pre-command failure.
            task.StopOnPreCommandFailure = ChkStopOnPreFailure.IsChecked ?? true;
            task.CommandTimeoutMinutes = Math.Clamp((int)(NumCommandTimeout.Value ?? 5), 1, 120);
        }

        // ------------------------------------------------------------------
        // Planification
        // ------------------------------------------------------------------

        private static string ScheduleTypeFromIndex(int index) => index switch
        {
            1 => "daily",
            2 => "weekly",
            3 => "monthly",
            4 => "interval",
            _ => "manual"
        };

        /// <summary>
        /// Inverse of ScheduleTypeFromIndex; null or unknown types select the manual entry.
        /// </summary>
        private static int ScheduleIndexFromType(string? type) => type switch
        {
            "daily" => 1,
            "weekly" => 2,
            "monthly" => 3,
            "interval" => 4,
            _ => 0
        };

        private void CmbScheduleType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection can change while InitializeComponent builds the window, before the panels
            // exist.
            if (ScheduleTimePanel == null) return;

            var type = ScheduleTypeFromIndex(CmbScheduleType.SelectedIndex);
            // Manual hides all timing. Daily, weekly and monthly use fixed times. Interval uses
            // its own panel. Day checkboxes apply to daily, weekly and interval but not monthly.
            ScheduleTimePanel.Visibility = type == "manual" ? Visibility.Collapsed : Visibility.Visible;
            FixedTimesPanel.Visibility = type is "daily" or "weekly" or "monthly" ? Visibility.Visible : Visibility.Collapsed;
            IntervalPanel.Visibility = type == "interval" ? Visibility.Visible : Visibility.Collapsed;
            DaysPanel.Visibility = type is "daily" or "weekly" or "interval" ? Visibility.Visible : Visibility.Collapsed;
            TxtDaysHelp.Text = Loc.T(type == "weekly" ? "NewTask_ScheduleDaysHelpWeekly" : "NewTask_ScheduleDaysHelp");

            UpdateIntervalSummary();
        }

        /// <summary>
        /// Crée les cases de jours, du lundi au dimanche, avec les noms abrégés
        /// de la langue courante.
        /// </summary>
        private void BuildDayCheckBoxes()
        {
            // Repeated calls do nothing once the boxes exist.
            if (_dayBoxes.Count > 0) return;

            var dayNames = CultureInfo.CurrentCulture.DateTimeFormat;
            var textInfo = CultureInfo.CurrentCulture.TextInfo;

            foreach (var day in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday })
            {
                var box = new CheckBox
                {
                    Style = (Style)FindResource("ModernCheckBox"),
                    Content = textInfo.ToTitleCase(dayNames.AbbreviatedDayNames[(int)day]),
                    Tag = day.ToString(),
                    MinWidth = 70,
                    Margin = new Thickness(0, 0, 12, 8)
                };
                _dayBoxes.Add(box);
                DaysWrapPanel.Children.Add(box);
            }
        }

        private void SetSelectedDays(IEnumerable<string>? days)
        {
            // Matching ignores case; a null list unticks every box.
            var wanted = new HashSet<string>(days ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var box in _dayBoxes)
            {
                box.IsChecked = wanted.Contains((string)box.Tag);
            }
        }

        /// <summary>
        /// Jours cochés, en anglais : c'est ce qu'attend le format stocké pour tous les
        /// jours de la semaine, peu importe la langue de l'interface.
        /// </summary>
        private List<string> SelectedDays()
        {
            return _dayBoxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        }

        private void AddExtraTime_Click(object sender, RoutedEventArgs e)
        {
            if (TimePickerExtra.SelectedDateTime is not { } picked) return;

            // Times are compared as "HH:mm" strings; a time equal to an extra time or to the main
            // time is refused with a warning.
            var time = picked.ToString("HH:mm");
            if (_extraTimes.Contains(time) || time == TimePickerSchedule.SelectedDateTime?.ToString("HH:mm"))
            {
                TxtExtraTimesWarning.Text = Loc.T("NewTask_TimeAlreadyAdded");
                TxtExtraTimesWarning.Visibility = Visibility.Visible;
                return;
            }

            _extraTimes.Add(time);
            _extraTimes.Sort(StringComparer.Ordinal);
            TxtExtraTimesWarning.Visibility = Visibility.Collapsed;
            RefreshExtraTimes();
        }

        private void RefreshExtraTimes()
        {
            ExtraTimesPanel.Children.Clear();
            // Iterates a copy so a chip's click handler can modify the list while it is being
            // rebuilt.
            foreach (var time in _extraTimes.ToList())
            {
                var chip = new Button
                {
                    Style = (Style)FindResource("SecondaryButton"),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 8),
                    FontSize = 12,
                    Content = time + "   ✕",
                    ToolTip = Loc.T("NewTask_RemoveTime")
                };
                // Each chip removes its own time and redraws the row of chips.
                chip.Click += (_, _) =>
                {
                    _extraTimes.Remove(time);
                    TxtExtraTimesWarning.Visibility = Visibility.Collapsed;
                    RefreshExtraTimes();
                };
                ExtraTimesPanel.Children.Add(chip);
            }
        }

        private void Interval_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e) => UpdateIntervalSummary();
        private void IntervalTime_Changed(object sender, RoutedPropertyChangedEventArgs<DateTime?> e) => UpdateIntervalSummary();

        private void UpdateIntervalSummary()
        {
            // Runs before the controls exist when triggered during InitializeComponent.
            if (TxtIntervalSummary == null || IntervalPanel == null)
            {
                return;
            }
            if (IntervalPanel.Visibility != Visibility.Visible)
            {
                TxtIntervalSummary.Text = string.Empty;
                return;
            }

            // A throwaway active task holds the interval settings, using the same fallbacks as
            // SaveSchedule (4 h, 08:00 to 20:00), so the preview matches what would be saved.
            var preview = new BackupTask
            {
                ScheduleType = "interval",
                ScheduleIntervalHours = (int)(NumIntervalHours.Value ?? 4),
                ScheduleIntervalStart = TimePickerIntervalStart.SelectedDateTime?.ToString("HH:mm") ?? "08:00",
                ScheduleIntervalEnd = TimePickerIntervalEnd.SelectedDateTime?.ToString("HH:mm") ?? "20:00",
                IsActive = true
            };

            // Today's occurrences are listed; an empty result leaves the summary blank.
            var times = ScheduleCalculator.OccurrencesOn(preview, DateTime.Today);
            TxtIntervalSummary.Text = times.Count == 0
                ? string.Empty
                : Loc.F("NewTask_IntervalSummary", times.Count, string.Join("  ·  ", times.Select(t => t.ToString("HH:mm"))));
        }

        private void LoadSchedule(BackupTask task)
        {
            CmbScheduleType.SelectedIndex = ScheduleIndexFromType(task.ScheduleType);

            // Unparsable times leave the pickers unchanged, keeping the constructor's defaults.
            if (TimeSpan.TryParse(task.ScheduleTime, out var time))
            {
                TimePickerSchedule.SelectedDateTime = DateTime.Today.Add(time);
            }

            _extraTimes.Clear();
            _extraTimes.AddRange(task.ExtraScheduleTimes ?? new List<string>());
            _extraTimes.Sort(StringComparer.Ordinal);
            RefreshExtraTimes();

            SetSelectedDays(task.ScheduleDays ?? new List<string>());

            // The interval is clamped to 1–24 hours, the same range SaveSchedule applies.
            NumIntervalHours.Value = Math.Clamp(task.ScheduleIntervalHours, 1, 24);
            if (TimeSpan.TryParse(task.ScheduleIntervalStart, out var intervalStart))
            {
                TimePickerIntervalStart.SelectedDateTime = DateTime.Today.Add(intervalStart);
            }
            if (TimeSpan.TryParse(task.ScheduleIntervalEnd, out var intervalEnd))
            {
                TimePickerIntervalEnd.SelectedDateTime = DateTime.Today.Add(intervalEnd);
            }

            ChkRunAtStartup.IsChecked = task.RunAtStartup;
            ChkRequireAcPower.IsChecked = task.RequireAcPower;
            ChkSkipMetered.IsChecked = task.SkipRemoteOnMeteredConnection;

            UpdateIntervalSummary();
        }

        private void SaveSchedule(BackupTask task)
        {
            task.ScheduleType = ScheduleTypeFromIndex(CmbScheduleType.SelectedIndex);
            // Manual tasks store "02:00"; other types store the picker's time, or "02:00" when
            // none is picked.
            task.ScheduleTime = task.ScheduleType == "manual"
                ? "02:00"
                : TimePickerSchedule.SelectedDateTime?.ToString("HH:mm") ?? "02:00";

            // Extra times are kept only for fixed-time types, minus any equal to the main time.
            // This covers a main time later changed to a value already listed as extra.
            task.ExtraScheduleTimes = task.ScheduleType is "daily" or "weekly" or "monthly"
                ? _extraTimes.Where(t => t != task.ScheduleTime).ToList()
                : new List<string>();

            task.ScheduleDays = task.ScheduleType is "daily" or "weekly" or "interval"
                ? SelectedDays()
                : new List<string>();

            // Interval fields are saved whatever the schedule type, so they survive a switch away
            // and back.
            task.ScheduleIntervalHours = Math.Clamp((int)(NumIntervalHours.Value ?? 4), 1, 24);
            task.ScheduleIntervalStart = TimePickerIntervalStart.SelectedDateTime?.ToString("HH:mm") ?? "08:00";
            task.ScheduleIntervalEnd = TimePickerIntervalEnd.SelectedDateTime?.ToString("HH:mm") ?? "20:00";

            task.RunAtStartup = ChkRunAtStartup.IsChecked == true;
            task.RequireAcPower = ChkRequireAcPower.IsChecked == true;
            // Metered skipping counts an indeterminate box as on, while startup and AC power need
            // an explicit tick.
            task.SkipRemoteOnMeteredConnection = ChkSkipMetered.IsChecked != false;
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// Gestionnaire du bouton d'annulation
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Gestionnaire du bouton de création de la tâche
        /// </summary>
        private async void CreateTask_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is saved unless every check passes; ValidateForm shows the reason otherwise.
            if (!ValidateForm()) return;

            // Un second clic pendant l'enregistrement créerait la tâche en double.
            var button = (UIElement)sender;
            button.IsEnabled = false;
            try
            {
                // An edit updates the existing task object in place; a creation starts from a new
                // BackupTask.
                var task = _editingTask ?? new BackupTask();

                if (_editingTask != null)
                {
                    task.Id = _editingTask.Id;
                    task.Created = _editingTask.Created;
                    task.LastRun = _editingTask.LastRun;
                    task.IsActive = _editingTask.IsActive;
                }

                task.Name = TxtTaskName.Text.Trim();
                task.SourceFolders = _sourceFolders.Select(s => s.Path).ToList();
                // Stores the open editor again before the destinations are read into the task.
                StoreEditor();
                // The task receives the rows' destination objects, which for an edited task are
                // the copies made in LoadDestinationsForEditing.
                task.Destinations = _destinations.Select(r => r.Destination).ToList();
                // Champs hérités : la première destination locale, au cas où une version
                // plus ancienne devait relire ce fichier
                task.DestinationType = "local";
                task.DestinationPath = task.Destinations.FirstOrDefault(d => !d.IsRemote)?.Path ?? string.Empty;
                task.FtpConfig = null;
                task.DestinationDisks = new List<DestinationDisk>();
                task.DestinationDiskFolder = string.Empty;
                task.RunOnDiskConnect = false;
                task.WaitingForDisk = false;

                // Reverse of the index mapping used when loading.
                task.BackupType = CmbBackupType.SelectedIndex switch
                {
                    1 => "incremental",
                    2 => "differential",
                    3 => "mirror",
                    _ => "full"
                };

                SaveSchedule(task);
                SaveCommands(task);

                // The previous password is captured before it is overwritten. passwordChanged is
                // true only when encryption is on and the password differs, e.g. from empty to a
                // new one.
                var oldEncryptionPassword = task.EncryptionPassword;
                task.CompressionEnabled = ChkCompression.IsChecked == true;
                task.EncryptionEnabled = ChkEncryption.IsChecked == true;
                // The password is read from whichever box is visible, since only that one tracks
                // the latest edits.
                task.EncryptionPassword = task.EncryptionEnabled
                    ? (TxtEncryptionPasswordVisible.Visibility == Visibility.Visible
                        ? TxtEncryptionPasswordVisible.Text
                        : TxtEncryptionPassword.Password)
                    : "";
                task.VerifyAfterBackup = ChkVerifyBackup.IsChecked == true;
                var passwordChanged = task.EncryptionEnabled && task.EncryptionPassword != oldEncryptionPassword;

                task.ExclusionPatterns = _exclusions.ToList();
                task.ExcludeHiddenAndSystem = ChkExcludeHidden.IsChecked ?? true;

                // Versions turned off are stored as 0.
                task.VersionsToKeep = ChkKeepVersions.IsChecked == true ? (int)(NumVersions.Value ?? 10) : 0;

                if (_editingTask == null)
                {
                    task.IsActive = true;
                }

                // New tasks are added and exposed through CreatedTask; edited tasks are updated
                // and logged.
                if (_editingTask == null)
                {
                    await _taskManager.AddTaskAsync(task);
                    CreatedTask = task;
                }
                else
                {
                    await _taskManager.UpdateTaskAsync(task);
                    Logger.Log($"[NewTaskWindow] Tâche '{task.Name}' mise à jour - Type: {task.ScheduleType}, Heure: {task.ScheduleTime}, Active: {task.IsActive}");
                }

                // The recovery key is handled after the task is saved.
                await EnsureRecoveryKeyAsync(task, passwordChanged);

                // When any destination runs on disk connect and start-with-Windows is disabled,
                // the user is offered to enable it. The setting saved is whether the resulting
                // state is Enabled.
                if (task.Destinations.Any(d => d.RunOnDiskConnect)
                    && await StartupService.GetStateAsync() == StartupState.Disabled
                    && MessageBox.Show(Loc.T("NewTask_StartupPrompt"), Loc.T("NewTask_StartupPromptTitle"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    var state = await StartupService.SetEnabledAsync(true);
                    var settings = AppSettingsService.Instance.Current;
                    settings.StartWithWindows = state == StartupState.Enabled;
                    AppSettingsService.Instance.Save(settings);
                }

                // DialogResult true tells the caller the task was saved.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any failure while saving is shown to the user and the window stays open.
                MessageBox.Show(Loc.F("NewTask_SaveError", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The submit button is re-enabled after success or failure.
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Crée la clé de récupération d'une tâche chiffrée, l'affiche et la dépose
        /// sur chaque destination locale active. Une erreur est seulement journalisée.
        /// </summary>
        private async Task EnsureRecoveryKeyAsync(BackupTask task, bool passwordChanged)
        {
            try
            {
                // No key without encryption and a non-empty password.
                if (!task.EncryptionEnabled || string.IsNullOrEmpty(task.EncryptionPassword))
                {
                    return;
                }

                // A key is created when the password changed or when RecoveryKeyService reports
                // the task needs one.
                if (!passwordChanged && !RecoveryKeyService.NeedsKey(task))
                {
                    return;
                }

                var key = await RecoveryKeyService.CreateAsync(task, task.EncryptionPassword);
                // Tasks are saved after the key is created and again after the deposits, so both
                // steps reach storage.
                await _taskManager.SaveTasksAsync();
                RecoveryKeyWindow.Show(this, task.Name, key,
                    task.Destinations.Where(d => !d.IsRemote).Select(d => d.Path));

                // Deposits go to enabled local destinations with a non-blank path, while the
                // display lists all local paths.
                foreach (var destination in task.Destinations.Where(d => d.Enabled && !d.IsRemote))
                {
                    if (!string.IsNullOrWhiteSpace(destination.Path))
                    {
                        await RecoveryKeyService.DepositLocalAsync(task, destination, destination.Path);
                    }
                }
                await _taskManager.SaveTasksAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning("[Recuperation] Cle non creee pour '" + task.Name + "' : " + ex.Message);
            }
        }

        /// <summary>
        /// Valide le formulaire avant création/modification
        /// </summary>
        private bool ValidateForm()
        {
            string message = "";

            // Checks run in order: name, sources, destinations, and the password only when nothing
            // earlier failed, so one message is shown at a time.
            if (string.IsNullOrWhiteSpace(TxtTaskName.Text))
            {
                message = Loc.T("NewTask_NameRequired");
            }
            else if (_sourceFolders.Count == 0)
            {
                message = Loc.T("NewTask_SourceRequired");
            }
            else
            {
                message = ValidateDestinations() ?? "";
            }

            if (string.IsNullOrEmpty(message) && ChkEncryption.IsChecked == true)
            {
                var pwd = TxtEncryptionPasswordVisible.Visibility == Visibility.Visible
                    ? TxtEncryptionPasswordVisible.Text
                    : TxtEncryptionPassword.Password;

                // Blank or whitespace passwords are refused; fewer than 6 characters is too short
                // ("abcde" fails, "abcdef" passes).
                if (string.IsNullOrWhiteSpace(pwd))
                {
                    message = Loc.T("NewTask_PasswordRequired");
                }
                else if (pwd.Length < 6)
                {
                    message = Loc.T("NewTask_PasswordTooShort");
                }
            }

            if (!string.IsNullOrEmpty(message))
            {
                ValidationMessage.Text = message;
                ValidationMessage.Visibility = Visibility.Visible;
                return false;
            }

            ValidationMessage.Visibility = Visibility.Collapsed;
            return true;
        }

        /// <summary>
        /// La clé appartient à la tâche : elle se montre et se réinitialise ici.
        /// </summary>
        private void RefreshRecoveryKeyPanel()
        {
            // Returns when the panel is not available yet, e.g. during initialization.
            if (RecoveryKeyPanel == null)
            {
                return;
            }

            var encrypted = ChkEncryption.IsChecked == true;
            RecoveryKeyPanel.Visibility = encrypted ? Visibility.Visible : Visibility.Collapsed;
            if (!encrypted)
            {
                return;
            }

            var created = _editingTask?.RecoveryKeyCreated;
            // A key counts as existing when the edited task has both a fingerprint and a creation
            // date. The date is shown in the culture's short date format.
            var exists = _editingTask != null && !string.IsNullOrEmpty(_editingTask.RecoveryKeyFingerprint) && created != null;
            TxtRecoveryKeyState.Text = exists
                ? Loc.F("Recovery_TaskKeyExists", created!.Value.ToString("d"))
                : Loc.T("Recovery_TaskKeyNone");
            // The button for a new key is shown only when a key already exists.
            BtnNewRecoveryKey.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void NewRecoveryKey_Click(object sender, RoutedEventArgs e)
        {
            // Only applies to a task being edited.
            if (_editingTask == null)
            {
                return;
            }

            var password = TxtEncryptionPasswordVisible.Visibility == Visibility.Visible
                ? TxtEncryptionPasswordVisible.Text
                : TxtEncryptionPassword.Password;
            // An empty password box stops here with a warning.
            if (string.IsNullOrEmpty(password))
            {
                MessageBox.Show(Loc.T("Recovery_NoPassword"), Loc.T("Recovery_EnterTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The button stays disabled during creation, saving, display and deposits, then
                // the panel is refreshed. Errors go to a message box, unlike
                // EnsureRecoveryKeyAsync, which only logs them.
                BtnNewRecoveryKey.IsEnabled = false;
                var key = await RecoveryKeyService.CreateAsync(_editingTask, _editingTask.EncryptionPassword);
                await _taskManager.SaveTasksAsync();
                RecoveryKeyWindow.Show(this, _editingTask.Name, key,
                    _editingTask.Destinations.Where(d => !d.IsRemote).Select(d => d.Path));
                foreach (var destination in _editingTask.Destinations.Where(d => d.Enabled && !d.IsRemote))
                {
                    if (!string.IsNullOrWhiteSpace(destination.Path))
                    {
                        await RecoveryKeyService.DepositLocalAsync(_editingTask, destination, destination.Path);
                    }
                }
                await _taskManager.SaveTasksAsync();
                RefreshRecoveryKeyPanel();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnNewRecoveryKey.IsEnabled = true;
            }
        }

        private void ChkEncryption_Changed(object sender, RoutedEventArgs e)
        {
            // Guards against the handler firing before the panel exists. Unticking encryption
            // clears both password boxes.
            if (EncryptionPasswordPanel != null)
            {
                EncryptionPasswordPanel.Visibility = ChkEncryption.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

                if (ChkEncryption.IsChecked != true)
                {
                    TxtEncryptionPassword.Clear();
                    TxtEncryptionPasswordVisible.Clear();
                }
                RefreshRecoveryKeyPanel();
            }
        }

        private void TogglePasswordVisibility_Click(object sender, RoutedEventArgs e)
        {
            // The value is copied into the box about to be shown, keeping the two in sync.
            // ValidateForm, CreateTask_Click and NewRecoveryKey_Click read whichever box is
            // visible.
            if (TxtEncryptionPassword.Visibility == Visibility.Visible)
            {
                TxtEncryptionPasswordVisible.Text = TxtEncryptionPassword.Password;
                TxtEncryptionPassword.Visibility = Visibility.Collapsed;
                TxtEncryptionPasswordVisible.Visibility = Visibility.Visible;
                PasswordVisibilityIcon.Kind = MahApps.Metro.IconPacks.PackIconMaterialKind.EyeOff;
            }
            else
            {
                TxtEncryptionPassword.Password = TxtEncryptionPasswordVisible.Text;
                TxtEncryptionPasswordVisible.Visibility = Visibility.Collapsed;
                TxtEncryptionPassword.Visibility = Visibility.Visible;
                PasswordVisibilityIcon.Kind = MahApps.Metro.IconPacks.PackIconMaterialKind.Eye;
            }
        }
    }

}
