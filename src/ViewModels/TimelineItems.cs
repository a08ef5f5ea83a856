using System;
using System.IO;
using MahApps.Metro.IconPacks;
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;

namespace CalreZo.ViewModels
{
    /// <summary>Etat d'un fichier du point affiche par rapport a la sauvegarde la plus recente.</summary>
    public enum TimelineEntryState { Unchanged, Changed, Deleted }

    /// <summary>
    /// A destination offered in the timeline selector, local or remote.
    /// </summary>
    public sealed class TimelineDestinationItem
    {
        /// <summary>Label shown in the selector.</summary>
        public string Label { get; init; } = "";

        /// <summary>A readable folder to browse, or null for a remote destination.</summary>
        public string? Path { get; init; }

        /// <summary>A remote archive to read, or null for a local destination.</summary>
        public BackupDestination? Remote { get; init; }

        /// <summary>Why this destination cannot be browsed, or null when it can.</summary>
        public string? Problem { get; init; }

        /// <summary>
        /// A destination can be browsed when it has a local path or a remote archive. Otherwise
        /// Problem holds the reason.
        /// </summary>
        public bool IsAvailable => Path != null || Remote != null;

        public override string ToString() => Label;
    }

    /// <summary>
    /// One entry of the strip.
    /// </summary>
    public sealed class TimelinePointItem : ObservableItem
    {
        private bool _isCurrent;

        public TimelinePointItem(TimelinePoint point, int index)
        {
            Point = point;
            Index = index;
        }

        public TimelinePoint Point { get; }
        public int Index { get; }

        public string DayText => DayLabel(Point.Date);
        public string TimeText => Point.Date.ToString("t");

        /// <summary>
        /// Catalog points show only the full date. Other sources add a second line naming where the
        /// point came from.
        /// </summary>
        public string ToolTipText => Point.Source == TimelineSource.Catalog
            ? Point.Date.ToString("F")
            : Point.Date.ToString("F") + "\n" + Loc.T(Point.Source == TimelineSource.Archive
                ? "Timeline_FromArchive" : "Timeline_FromCurrentCopy");

        /// <summary>The point under the position slider.</summary>
        public bool IsCurrent
        {
            get => _isCurrent;
            set
            {
                // The notification is raised only on a real change, so setting the same value
                // again does not refresh the strip.
                if (_isCurrent != value)
                {
                    _isCurrent = value;
                    OnPropertyChanged(nameof(IsCurrent));
                }
            }
        }

        internal static string DayLabel(DateTime date)
        {
            var today = DateTime.Today;
            // "Today" and "yesterday" are relative to the local date when the label is read.
            if (date.Date == today)
                return Loc.T("History_Today");
            if (date.Date == today.AddDays(-1))
                return Loc.T("History_Yesterday");

            // The year is omitted for dates in the current year. The first letter is raised
            // because some cultures write day names in lowercase. Neither format can produce an
            // empty string, so label[0] always exists.
            string label = date.ToString(date.Year == today.Year ? "ddd d MMM" : "d MMM yyyy");
            return char.ToUpper(label[0], System.Globalization.CultureInfo.CurrentCulture) + label[1..];
        }
    }

    /// <summary>
    /// The folder currently being browsed, shown in the crumb.
    /// </summary>
    /// <param name="Label">Text shown in the crumb.</param>
    /// <param name="Path">Path of the folder.</param>
    public sealed record BreadcrumbItem(string Label, string Path);

    /// <summary>
    /// One row of the browser: a folder or a file of the selected point.
    /// </summary>
    public sealed class TimelineEntryItem : ObservableItem
    {
        public bool IsFolder { get; init; }

        /// <summary>Name of the folder or file.</summary>
        public string Name { get; init; } = "";

        /// <summary>Path of the folder or file.</summary>
        public string RelativePath { get; init; } = "";

        /// <summary>The catalog entry of the row, if any.</summary>
        public CatalogEntry? Entry { get; init; }

        public long Size { get; init; }
        public int FileCount { get; init; }
        public DateTime? Modified { get; init; }
        public TimelineEntryState State { get; init; }

        /// <summary>The destination the archive comes from.</summary>
        public string? Location { get; init; }

        public PackIconMaterialKind Icon => IsFolder ? PackIconMaterialKind.Folder : IconFor(Name);

        /// <summary>
        /// Folders show their file count and files show their size, so Size is ignored for folders.
        /// </summary>
        public string SizeText => IsFolder
            ? Loc.Count(FileCount, "Files")
            : SizeFormatter.FormatBytes(Size);

        public string ModifiedText => Modified?.ToString("g") ?? string.Empty;

        /// <summary>
        /// Unchanged rows get no text, which matches HasState being false.
        /// </summary>
        public string StateText => State switch
        {
            TimelineEntryState.Changed => Loc.T("Timeline_StateChanged"),
            TimelineEntryState.Deleted => Loc.T("Timeline_StateDeleted"),
            _ => string.Empty
        };

        public bool HasState => State != TimelineEntryState.Unchanged;
        public bool HasLocation => !string.IsNullOrEmpty(Location);

        private static PackIconMaterialKind IconFor(string name)
        {
            // The extension is lowercased first, so ".JPG" matches ".jpg". A name with no
            // extension, or an unlisted one, gets the generic file icon.
            return Path.GetExtension(name).ToLowerInvariant() switch
            {
                ".jpg" or ".png" or ".gif" or ".bmp" or ".raw" or ".cr2" or ".nef"
                    or ".jpeg" or ".heic" or ".webp" => PackIconMaterialKind.FileImage,
                ".mp4" or ".wmv" or ".mov" or ".avi" or ".mkv" => PackIconMaterialKind.FileVideo,
                ".mp3" or ".wav" or ".m4a" or ".ogg" or ".flac" => PackIconMaterialKind.FileMusic,
                ".pdf" => PackIconMaterialKind.FilePdfBox,
                ".doc" or ".docx" or ".odt" or ".rtf" => PackIconMaterialKind.FileWord,
                ".xls" or ".xlsx" or ".ods" or ".csv" => PackIconMaterialKind.FileExcel,
                ".ppt" or ".pptx" or ".odp" => PackIconMaterialKind.FilePowerpoint,
                ".zip" or ".7z" or ".rar" => PackIconMaterialKind.FolderZip,
                ".txt" or ".log" or ".md" => PackIconMaterialKind.FileDocument,
                _ => PackIconMaterialKind.FileOutline
            };
        }
    }

    /// <summary>
    /// One stored version of a file, shown in the history list.
    /// </summary>
    public sealed class TimelineVersionItem : ObservableItem
    {
        public FileVersion Version { get; init; } = null!;

        /// <summary>The restore point this version belongs to.</summary>
        public int PointIndex { get; init; }

        /// <summary>True for the version the file has in the selected point.</summary>
        public bool IsCurrent { get; init; }

        public string PeriodText
        {
            get
            {
                string first = $"{TimelinePointItem.DayLabel(Version.FirstSeen)} {Version.FirstSeen:t}";
                // A version seen at only one instant shows a single timestamp instead of a range.
                if (Version.FirstSeen == Version.LastSeen)
                    return first;

                string last = $"{TimelinePointItem.DayLabel(Version.LastSeen)} {Version.LastSeen:t}";
                return Loc.F("Timeline_VersionPeriod", first, last);
            }
        }

        public string DetailText =>
            SizeFormatter.FormatBytes(Version.Entry.Size) + " · " +
            Loc.F("Timeline_ModifiedOn", Version.Entry.Modified.ToString("g"));
    }
}
