/*
 * Wraps one backup history entry for display in a recent-operations list. From the entry's fields
 * it derives the icon, colour, localized status, relative time, detail line and message. The
 * entry's TaskId marks restores and verifications, and these change the icon, status text and
 * detail line. Colours come from four shared frozen brushes. WhenText is computed on every read,
 * so RefreshTime lets the owner re-announce it as the entry ages.
 */
using System.Windows.Media;
using MahApps.Metro.IconPacks;
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;

namespace CalreZo.ViewModels;

public sealed class RecentBackupItem : ObservableItem
{
    /// <summary>
    /// Freezing makes the shared static brushes unmodifiable, so every item and any thread can use
    /// them.
    /// </summary>
    private static readonly SolidColorBrush Success = Frozen("#00D25B");
    private static readonly SolidColorBrush Warning = Frozen("#FFAB00");
    private static readonly SolidColorBrush Failure = Frozen("#FC424A");
    private static readonly SolidColorBrush Neutral = Frozen("#8B92A9");

    public RecentBackupItem(BackupHistoryItem entry)
    {
        Entry = entry;
        // Restores and verifications are recognised only by these exact TaskId values. Any other
        // id is treated as a backup.
        IsRestore = entry.TaskId == "RESTORE";
        IsVerification = entry.TaskId == "VERIFY";
    }

    public BackupHistoryItem Entry { get; }
    public bool IsRestore { get; }
    public bool IsVerification { get; }
    public string Title => Entry.TaskName;
    /// <summary>
    /// A restore always gets the same icon whatever its status. A verification splits only on
    /// Error, so a cancelled verification or one with a warning still shows the check shield.
    /// </summary>
    public PackIconMaterialKind Icon => IsRestore
        ? PackIconMaterialKind.BackupRestore
        : IsVerification
            ? Entry.Status == BackupStatus.Error ? PackIconMaterialKind.ShieldAlertOutline : PackIconMaterialKind.ShieldCheckOutline
            : Entry.Status switch
            {
                BackupStatus.Success => PackIconMaterialKind.Check,
                BackupStatus.Warning => PackIconMaterialKind.Alert,
                BackupStatus.Error => PackIconMaterialKind.Close,
                _ => PackIconMaterialKind.Cancel
            };

    public Brush StatusBrush => Entry.Status switch
    {
        BackupStatus.Success => Success,
        BackupStatus.Warning => Warning,
        BackupStatus.Error => Failure,
        _ => Neutral
    };

    /// <summary>
    /// A new brush is built on each read from the status colour at 15% opacity, so the frozen
    /// shared brush is never touched. The cast holds because all four status brushes are
    /// SolidColorBrush.
    /// </summary>
    public Brush StatusBackground => new SolidColorBrush(((SolidColorBrush)StatusBrush).Color)
    {
        Opacity = 0.15
    };

    public string StatusText => Entry.Status switch
    {
        BackupStatus.Success => Loc.T(IsRestore ? "Status_Restored" : IsVerification ? "Status_Verified" : "Status_Success"),
        BackupStatus.Warning => Loc.T("Status_Warning"),
        BackupStatus.Error => Loc.T("Status_Error"),
        _ => Loc.T("Status_Cancelled")
    };

    /// <summary>
    /// When EndTime holds its default value, the start time is shown instead.
    /// </summary>
    public string WhenText => FormatWhen(Entry.EndTime == default ? Entry.StartTime : Entry.EndTime, DateTime.Now);

    public string DetailText
    {
        get
        {
            if (IsRestore)
                return Loc.T("Dashboard_RestoreDetail");

            if (IsVerification)
                return $"{Loc.Count(Entry.TotalFiles, "Files")} · {SizeFormatter.FormatBytes(Entry.ProcessedSize)} · {FormatDuration(Entry.Duration)}";

            // The backup type always comes first, and unknown types read as Full. The file count
            // is added when files were processed or the run succeeded, so a successful run with 0
            // files shows 0. Size appears only when positive, and duration only when above zero.
            var parts = new List<string>
            {
                Entry.BackupType switch
                {
                    BackupType.Incremental => Loc.T("BackupType_Incremental"),
                    BackupType.Differential => Loc.T("BackupType_Differential"),
                    BackupType.Mirror => Loc.T("BackupType_Mirror"),
                    _ => Loc.T("BackupType_Full")
                }
            };
            if (Entry.ProcessedFiles > 0 || Entry.Status == BackupStatus.Success)
                parts.Add(Loc.Count(Entry.ProcessedFiles, "Files"));
            if (Entry.ProcessedSize > 0)
                parts.Add(SizeFormatter.FormatBytes(Entry.ProcessedSize));
            if (Entry.Duration > TimeSpan.Zero)
                parts.Add(FormatDuration(Entry.Duration));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Error and Warning entries show the first error, else the first warning, else nothing. Other
    /// statuses never carry a message.
    /// </summary>
    public string MessageText => Entry.Status == BackupStatus.Error
        ? Entry.Errors.FirstOrDefault() ?? Entry.Warnings.FirstOrDefault() ?? string.Empty
        : Entry.Status == BackupStatus.Warning
            ? Entry.Errors.FirstOrDefault() ?? Entry.Warnings.FirstOrDefault() ?? string.Empty
            : string.Empty;
    public bool HasMessage => MessageText.Length > 0;

    public void RefreshTime() => OnPropertyChanged(nameof(WhenText));

    /// <summary>
    /// The checks run in order and the first match wins. With now at 14:00, 13:20 gives minutes ago
    /// (40) and 09:00 the same day gives hours ago (5). Otherwise the result is yesterday, then a
    /// weekday within seven days, then a full date if the year differs, else month and day with the
    /// time. A future time has a negative age and so reads as just now.
    /// </summary>
    public static string FormatWhen(DateTime when, DateTime now)
    {
        var age = now - when;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var time = when.ToString("t", culture);

        if (age < TimeSpan.FromMinutes(1))
            return Loc.T("Time_JustNow");
        if (age < TimeSpan.FromHours(1))
            return Loc.F("Time_MinutesAgo", (int)age.TotalMinutes);
        if (when.Date == now.Date)
            return Loc.F("Time_HoursAgo", (int)age.TotalHours);
        if (when.Date == now.Date.AddDays(-1))
            return Loc.F("Time_YesterdayAt", time);
        if (age < TimeSpan.FromDays(7))
            return Loc.F("Time_DayAt", when.ToString("dddd", culture), time);
        if (when.Year != now.Year)
            return Loc.F("Time_Date", when.ToString("d", culture));
        return Loc.F("Time_DateAt", when.ToString(culture.DateTimeFormat.MonthDayPattern, culture), time);
    }

    /// <summary>
    /// Durations under a minute round to seconds but show at least 1 s: 0.3 s gives "1 s", 125 s
    /// gives "2 min 05 s", and 3725 s gives "1 h 02", dropping the seconds.
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.FromMinutes(1))
            return $"{Math.Max(1, (int)Math.Round(duration.TotalSeconds))} s";
        if (duration < TimeSpan.FromHours(1))
            return $"{(int)duration.TotalMinutes} min {duration.Seconds:00} s";
        return $"{(int)duration.TotalHours} h {duration.Minutes:00}";
    }

    private static SolidColorBrush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
