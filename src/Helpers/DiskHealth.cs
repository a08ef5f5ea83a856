using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using CalreZo.Services;

namespace CalreZo.Helpers;

/// <summary>What the medium's own firmware reports about its condition (S.M.A.R.T.).</summary>
public enum DiskHealthState
{
    Unknown,
    Healthy,
    /// <summary>Signs of ageing — backup MORE often and check frequently.</summary>
    Warning,
    /// <summary>The medium reports failure. Copy everything you need off it now.</summary>
    Failing,
}

/// <summary>
/// A read-only snapshot of a destination medium's SMART data, as Windows exposes it through the
/// storage reliability counters. On drives that do not report SMART (typical budget microSD cards)
/// those rows simply stay null.
/// </summary>
public sealed record DiskHealthInfo
{
    public DiskHealthState State { get; init; }
    public string Model { get; init; } = "";
    public string Media { get; init; } = ""; // localized label : SSD, HDD, USB, SCM or unknown
    public int? TemperatureC { get; init; }
    public int? WearPercent { get; init; }
    public long? PowerOnHours { get; init; }
    public long? UncorrectedErrors { get; init; }
    /// <summary>True when the drive reports nothing usable (microSD, cheap reader, hidden SMART).</summary>
    public bool DetailsUnavailable { get; init; }
    public string Summary { get; init; } = "";
    public DateTime Checked { get; init; } = DateTime.Now;

    /// <summary>True when the UI should warn the user / suggest more frequent backups.</summary>
    public bool NeedsAttention => State is DiskHealthState.Warning or DiskHealthState.Failing;
}

/// <summary>
/// Reads the SMART condition of a JOB'S DESTINATION.
///
/// <para>
/// This *only* raises OPINIONS : it never stops a job, never shows a modal and never throws —
/// an unreadable medium simply yields no reading.
/// </para>
/// </summary>
public static class DiskHealth
{
    /// <summary>
    /// Both thresholds are inclusive: exactly 60 °C or 80 % wear already counts as Warning.
    /// </summary>
    private const int HotTemperature = 60;
    private const int HighWear = 80;

    /// <summary>SMART readings through WMI can be slow on a sleeping drive — cache per volume.
    /// A re-format / replug is picked up once the cached reading expires.</summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Keys are "X:" strings produced by DriveLetter. The comparison ignores case, so "d:" and "D:"
    /// share an entry.
    /// </summary>
    private static readonly Dictionary<string, DiskHealthInfo> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _lock = new();

    /// <summary>
    /// SMART health for the physical disk behind <paramref name="path"/>, cached per volume.
    /// <paramref name="path"/> may be a root folder or a dated session folder — anything that is
    /// not a local drive-letter path (UNC, ssh://, cloud) returns null.
    /// </summary>
    public static DiskHealthInfo? ForPath(string path)
    {
        var letter = DriveLetter(path);
        if (letter == null)
            return null;

        lock (_lock)
        {
            // Only the lookup is locked. The WMI read below runs outside the lock, so two callers
            // may query the same drive concurrently; the last result stored wins.
            if (_cache.TryGetValue(letter, out var cached) && DateTime.Now - cached.Checked < CacheDuration)
                return cached;
        }

        var info = Read(letter);
        // Failed reads are not cached, so an unreadable drive is queried again on every call.
        if (info == null)
            return null;

        lock (_lock)
            _cache[letter] = info;
        return info;
    }

    /// <summary>Drop cached readings (tests, or after a medium was swapped in the same letter).</summary>
    public static void ClearCache()
    {
        lock (_lock)
            _cache.Clear();
    }

    /// <summary>
    /// The drive letter of a local drive-letter path (<c>X:\</c>), or null for anything that is not
    /// one (UNC, ssh:// pseudo-path, cloud, relative path).
    /// </summary>
    public static string? DriveLetter(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                return null;

            // UNC roots ("\\server\share\") are refused : SMART lives on the remote machine,
            // out of reach from WMI.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\"))
                return null;

            var drive = root.TrimEnd('\\', '/');
            // Only the two-character "X:" form is accepted. Any other root shape yields null.
            return drive.Length == 2 && drive[1] == ':' ? drive.ToUpperInvariant() : null;
        }
        catch
        {
            return null; // strict contract : never throw from a safety / UX path
        }
    }

    /// <summary>
    /// Query the storage stack : map the volume to its physical disk, then pull the reliability
    /// counters snapshot. Every field is optional — unexposed counters simply stay null; the result
    /// is always at least the coarse health verdict.
    /// </summary>
    private static DiskHealthInfo? Read(string driveLetter)
    {
        try
        {
            var diskNumber = DiskNumber(driveLetter);
            if (diskNumber == null)
                return null;

            var (model, media, healthStatus) = PhysicalDisk(diskNumber.Value);
            var (temperature, wear, hours, errors, detailsUnavailable) = Reliability(diskNumber.Value);
            var win32Status = Win32Status(diskNumber.Value);

            return Evaluate(model, media, healthStatus, win32Status, temperature, wear, hours, errors, detailsUnavailable);
        }
        catch (Exception ex)
        {
            Logger.Debug($"[Disques] Sante de {driveLetter} illisible : {ex.Message}");
            return null; // illisible = unknown = silent, jamais une panique
        }
    }

    /// <summary>MSFT_Partition → DiskNumber for the letter. Null with no Storage provider.</summary>
    private static uint? DiskNumber(string driveLetter)
    {
        using var query = new ManagementObjectSearcher(StorageScope(),
            new ObjectQuery($"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{driveLetter[0]}'"));
        foreach (ManagementObject partition in query.Get())
        {
            using (partition)
            {
                if (partition["DiskNumber"] is uint number)
                    return number;
            }
        }
        return null;
    }

    /// <summary>MSFT_PhysicalDisk row for a Storage DeviceId : friendly name + coarse MEDIA/HEALTH
    /// classification. DeviceId is the DiskNumber rendered as a string.</summary>
    private static (string Model, string Media, ushort? HealthStatus) PhysicalDisk(uint number)
    {
        using var query = new ManagementObjectSearcher(StorageScope(),
            new ObjectQuery($"SELECT FriendlyName, MediaType, HealthStatus, BusType FROM MSFT_PhysicalDisk WHERE DeviceId = '{number}'"));
        foreach (ManagementObject disk in query.Get())
        {
            using (disk)
            {
                var model = (disk["FriendlyName"] as string ?? "").Trim();
                var media = MediaName(disk["MediaType"] as ushort?, disk["BusType"] as ushort?);
                return (model, media, disk["HealthStatus"] as ushort?);
            }
        }
        return ("", "", null);
    }

    /// <summary>
    /// Fiabilité (TEMPÉRATURE / USURE / HEURES / ERREURS) depuis MSFT_StorageReliabilityCounter.
    /// Les compteurs restent souvent NULL selon le firmware OEM — la fonction ne renvoie alors
    /// qu'un verdict de santé pur (DetailsUnavailable = true).
    /// </summary>
    private static (int? Temperature, int? Wear, long? Hours, long? Errors, bool DetailsUnavailable) Reliability(uint number)
    {
        try
        {
            using var query = new ManagementObjectSearcher(StorageScope(),
                new ObjectQuery("SELECT DeviceId, Temperature, Wear, PowerOnHours, ReadErrorsUncorrected FROM MSFT_StorageReliabilityCounter"));
            foreach (ManagementObject counter in query.Get())
            {
                using (counter)
                {
                    // All counter rows are fetched and filtered here. A row matches when its
                    // string DeviceId equals the disk number as text.
                    if (counter["DeviceId"] is not string deviceId || deviceId != number.ToString())
                        continue;
                    return (
                        ToInt(counter["Temperature"]),
                        ToInt(counter["Wear"]),
                        ToLong(counter["PowerOnHours"]),
                        ToLong(counter["ReadErrorsUncorrected"]),
                        false);
                }
            }
            // No matching counter row: there are no details, but the coarse verdict still stands.
            return (null, null, null, null, true);
        }
        catch (Exception ex)
        {
            Logger.Debug($"[Disques] Compteurs detailles indisponibles : {ex.Message}");
            return (null, null, null, null, true);
        }
    }

    /// <summary>Win32_DiskDrive.Status ("OK" / "Pred Fail" / …) — independent signal from MSFT health.</summary>
    private static string? Win32Status(uint number)
    {
        try
        {
            // This uses the default WMI namespace, not the Storage one. Index is the same disk
            // number found through MSFT_Partition.
            using var query = new ManagementObjectSearcher($"SELECT Status FROM Win32_DiskDrive WHERE Index = {number}");
            foreach (ManagementObject drive in query.Get())
            {
                using (drive)
                {
                    return drive["Status"] as string;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Debug($"[Disques] Etat Win32 illisible : {ex.Message}");
        }
        return null;
    }

    private static ManagementScope StorageScope() => new(@"\\.\root\Microsoft\Windows\Storage");

    /// <summary>
    /// A non-numeric value throws here. In Reliability, that throw is caught and turned into
    /// "details unavailable".
    /// </summary>
    private static int? ToInt(object? value) => value == null ? null : Convert.ToInt32(value);

    private static long? ToLong(object? value) => value == null ? null : Convert.ToInt64(value);

    /// <summary>MediaType (3/4/5) and BusType (7=USB) → human label shown in the drive chip.</summary>
    private static string MediaName(ushort? mediaType, ushort? busType) => mediaType switch
    {
        4 => Loc.T("Disk_MediaSsd"),
        3 => Loc.T("Disk_MediaHdd"),
        5 => Loc.T("Disk_MediaScm"),
        _ when busType == 7 => Loc.T("Disk_MediaUsb"),
        _ => Loc.T("Disk_MediaUnknown"),
    };

    /// <summary>
    /// Turn raw readings into the coarse opinion. Pure function — testable without any drive.
    /// HealthStatus follows MSFT_PhysicalDisk.HealthStatus (0 Healthy, 1 Warning, 2 Unhealthy).
    /// Thresholds : failure at the firmware's word, wear ≥ 80 %, temperature ≥ 60 °C,
    /// any uncorrected read error.
    /// </summary>
    internal static DiskHealthInfo Evaluate(
        string model,
        string media,
        ushort? healthStatus,
        string? win32Status,
        int? temperature,
        int? wear,
        long? hours,
        long? errors,
        bool detailsUnavailable)
    {
        var state = DiskHealthState.Unknown;
        string? reason = null;

        // Any other value, or null, leaves the state Unknown.
        switch (healthStatus)
        {
            case 0: state = DiskHealthState.Healthy; break;
            case 1: state = DiskHealthState.Warning; reason = Loc.T("Disk_ReasonWindowsWarning"); break;
            case 2: state = DiskHealthState.Failing; reason = Loc.T("Disk_ReasonWindowsUnhealthy"); break;
        }

        // Win32_DiskDrive.Status is a second opinion ; "Pred Fail" means the medium predicts its own failure.
        if (string.Equals(win32Status, "Pred Fail", StringComparison.OrdinalIgnoreCase))
        {
            state = DiskHealthState.Failing;
            reason = Loc.T("Disk_ReasonPredictedFailure");
        }

        // Failing is never downgraded. Among the warning checks, the last one that matches sets
        // the reason. For example, errors 3, wear 85 and 62 °C give Warning with the temperature
        // reason.
        if (errors is > 0 && state != DiskHealthState.Failing)
        {
            state = DiskHealthState.Warning;
            reason = Loc.F("Disk_ReasonReadErrors", errors.Value);
        }
        if (wear is >= HighWear && state != DiskHealthState.Failing)
        {
            state = DiskHealthState.Warning;
            reason = Loc.F("Disk_ReasonWear", wear.Value);
        }
        if (temperature is >= HotTemperature && state != DiskHealthState.Failing)
        {
            state = DiskHealthState.Warning;
            reason = Loc.F("Disk_ReasonHot", temperature.Value);
        }

        // Only Healthy carries the detail readings. A drive with counters but no HealthStatus and
        // no threshold hit stays Unknown, with no details.
        var summary = state switch
        {
            DiskHealthState.Failing => Loc.F("Disk_HealthFailing", reason ?? Loc.T("Disk_ReasonPredictedFailure")),
            DiskHealthState.Warning => Loc.F("Disk_HealthWarning", reason ?? ""),
            DiskHealthState.Healthy => Details(Loc.T("Disk_HealthHealthy"), temperature, wear, hours),
            _ => Loc.T("Disk_HealthUnknown"),
        };

        return new DiskHealthInfo
        {
            State = state,
            Model = model,
            Media = media,
            TemperatureC = temperature,
            WearPercent = wear,
            PowerOnHours = hours,
            UncorrectedErrors = errors,
            DetailsUnavailable = detailsUnavailable,
            Summary = summary.Trim(),
        };
    }

    private static string Details(string head, int? temperature, int? wear, long? hours)
    {
        var parts = new List<string> { head };
        // A wear of 0 % is still shown. Temperature and hours appear only when above zero.
        if (wear is >= 0)
            parts.Add(Loc.F("Disk_DetailWear", wear.Value));
        if (temperature is > 0)
            parts.Add(Loc.F("Disk_DetailTemperature", temperature.Value));
        // Power-on hours are shown as days; for example, 8760 hours becomes 365.
        if (hours is > 0)
            parts.Add(Loc.F("Disk_DetailHours", Math.Round(hours.Value / 24d)));
        return string.Join("  ·  ", parts);
    }
}
