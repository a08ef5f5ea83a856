/*
 * Computes a source folder's size, file counts, excluded totals and cloud-only totals on a
 * background thread and pushes snapshots to the UI dispatcher. FolderSizeService.Get keys scans by
 * normalised path plus filter signature, and returns a scan that is still running or finished
 * recently instead of starting another. FolderScan.Run walks the tree with an explicit stack,
 * publishing partial totals every 250 ms and a final snapshot at the end, and raises
 * PropertyChanged and Updated on the UI thread. CancelRunning stops the scans still in progress
 * and forgets them.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Security;
using CalreZo.Helpers;

namespace CalreZo.Services;

/// <summary>
/// Calcul, en arriere-plan et annulable, de la taille d'un dossier-racine source.
/// Les resultats sont partages : un meme dossier avec les memes exclusions n'est
/// parcouru qu'une fois, et un resultat recent est reutilise sans relancer de parcours.
/// </summary>
public sealed class FolderScan : INotifyPropertyChanged
{
    /// <summary>
    /// Tested together with Offline to count a file as cloud-held; that file's size is still
    /// included in Bytes.
    /// </summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    private readonly CalreZo.Helpers.ExclusionFilter _filter;
    /// <summary>
    /// Get never reuses a scan whose token has been cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    internal FolderScan(string path, CalreZo.Helpers.ExclusionFilter filter)
    {
        Path = path;
        _filter = filter;
    }

    public string Path { get; }
    /// <summary>
    /// These defaults make a new scan read as existing and running until the first snapshot
    /// arrives.
    /// </summary>
    public bool Exists { get; private set; } = true;
    public bool IsRunning { get; private set; } = true;
    public long Bytes { get; private set; }
    public int Files { get; private set; }
    public int ExcludedFiles { get; private set; }
    public long ExcludedBytes { get; private set; }
    public int ExcludedFolders { get; private set; }
    public long CloudBytes { get; private set; }
    public int CloudFiles { get; private set; }
    public int InaccessibleFolders { get; private set; }
    /// <summary>
    /// Set by the final snapshot; Get compares it with the ten-minute cache window.
    /// </summary>
    internal DateTime CompletedUtc { get; private set; }
    internal bool WasCancelled => _cts.IsCancellationRequested;

    /// <summary>
    /// Example: while running with no files yet it shows the calculating text; while running with
    /// 1,200 files it shows the partial size followed by an ellipsis; once finished it shows the
    /// plain size.
    /// </summary>
    public string SizeText => Exists
        ? (IsRunning && Files == 0 ? Loc.T("Source_Calculating")
            : SizeFormatter.FormatBytes(Bytes) + (IsRunning ? "…" : ""))
        : Loc.T("Source_NotFound");

    public string FilesText => Exists
        ? (IsRunning && Files == 0 ? Loc.T("Source_Scanning")
            : Loc.Count(Files, "Files") + (IsRunning ? "…" : ""))
        : Loc.T("Source_FolderNotFound");

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Signale chaque mise a jour, periodique ou finale, du calcul.</summary>
    public event EventHandler? Updated;

    internal void Cancel() => _cts.Cancel();

    /// <summary>
    /// Run executes on the thread pool, and every property change reaches the UI through the
    /// dispatcher.
    /// </summary>
    internal void Start(System.Windows.Threading.Dispatcher dispatcher) =>
        Task.Run(() => Run(dispatcher, _cts.Token));

    private void Run(System.Windows.Threading.Dispatcher dispatcher, CancellationToken token)
    {
        long bytes = 0, cloudBytes = 0, excludedBytes = 0;
        int files = 0, cloudFiles = 0, inaccessible = 0, excludedFiles = 0, excludedFolders = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();

        // Un chemin absent, ou un fichier devenu source, n'est pas un dossier.
        if (!Directory.Exists(Path))
        {
            // A missing path publishes a final snapshot with Exists false and all totals at zero.
            Publish(final: true, exists: false);
            return;
        }

        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(Path));

        while (stack.Count > 0)
        {
            // On cancellation Run returns without a final snapshot, so IsRunning stays true and
            // the scan is thrown away.
            if (token.IsCancellationRequested) return;
            var directory = stack.Pop();
            try
            {
                // If enumeration fails partway, the entries already counted in that folder stay in
                // the totals and the folder is also counted as inaccessible.
                foreach (var entry in directory.EnumerateFileSystemInfos())
                {
                    var relative = System.IO.Path.GetRelativePath(Path, entry.FullName);
                    if (entry is FileInfo file)
                    {
                        if (_filter.IsExcluded(file, relative))
                        {
                            excludedFiles++;
                            // Excluded files are counted separately and their size is not added to
                            // Bytes.
                            excludedBytes += file.Length;
                            continue;
                        }
                        files++;
                        bytes += file.Length;
                        if ((file.Attributes & (FileAttributes.Offline | RecallOnDataAccess)) != 0)
                        {
                            cloudFiles++;
                            cloudBytes += file.Length;
                        }
                    }
                    else if (entry is DirectoryInfo sub)
                    {
                        if (_filter.IsExcluded(sub, relative)) { excludedFolders++; continue; }
                        // Linked folders are neither walked nor counted, so their contents add
                        // nothing to any total.
                        if (!ExclusionFilter.IsLinkedFolder(sub)) stack.Push(sub);
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
            {
                inaccessible++;
            }

            // Limits UI updates to at most one per 250 ms of walking.
            if (clock.ElapsedMilliseconds > 250)
            {
                clock.Restart();
                Publish();
            }
        }

        Publish(final: true);

        void Publish(bool final = false, bool exists = true)
        {
            // Copying the counters into locals freezes a snapshot, because the lambda runs later
            // on the UI thread while the walk keeps changing the originals.
            long b = bytes, cb = cloudBytes, xb = excludedBytes;
            int f = files, cf = cloudFiles, ia = inaccessible, xf = excludedFiles, xd = excludedFolders;
            dispatcher.BeginInvoke(() =>
            {
                Exists = exists;
                Bytes = b;
                Files = f;
                CloudBytes = cb;
                CloudFiles = cf;
                InaccessibleFolders = ia;
                ExcludedBytes = xb;
                ExcludedFiles = xf;
                ExcludedFolders = xd;
                if (final)
                {
                    IsRunning = false;
                    CompletedUtc = DateTime.UtcNow;
                }
                // An empty property name tells bindings that every property has changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
                Updated?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}

public static class FolderSizeService
{
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Keys compare without case, so paths that differ only in case share one scan.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FolderScan> _scans = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Resultat existant ou calcul a lancer pour ce dossier et ces exclusions.</summary>
    public static FolderScan Get(string path, CalreZo.Helpers.ExclusionFilter filter)
    {
        var key = Normalize(path) + "|" + filter.Signature;
        // Example: a scan that finished 9 minutes ago is returned, while one that finished 11
        // minutes ago, or one that was cancelled, is replaced by a new scan under the same key.
        if (_scans.TryGetValue(key, out var existing) && !existing.WasCancelled
            && (existing.IsRunning || DateTime.UtcNow - existing.CompletedUtc < CacheDuration))
            return existing;
        var scan = new FolderScan(path, filter);
        _scans[key] = scan;
        // Requires a WPF Application whose dispatcher receives every snapshot.
        scan.Start(System.Windows.Application.Current.Dispatcher);
        return scan;
    }

    /// <summary>Interrompt les calculs en cours et les retire des resultats partages.</summary>
    public static void CancelRunning()
    {
        foreach (var (key, scan) in _scans)
            if (scan.IsRunning) { scan.Cancel(); _scans.TryRemove(key, out _); }
    }

    internal static string Normalize(string path)
    {
        // Example: "C:\Data\" and "c:\data" yield the same key after full-path resolution,
        // trailing-separator trimming and case-insensitive comparison; a path that cannot be
        // resolved is kept as given.
        try { return System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path)); }
        catch { return path; }
    }
}
