using CalreZo.Helpers;
using CalreZo.Models;

namespace CalreZo.Services;

/// <summary>
/// Un disque de sauvegarde que l'on vient de repérer sur l'ordinateur, et
/// le chemin de destination qu'il porte.
/// </summary>
public sealed record ResolvedDisk(DestinationDisk Disk, VolumeInfo Volume, string DestinationPath);

/// <summary>
/// Les règles qui relient un volume énuméré au disque stocké d'une
/// destination : l'identifiant fixe du volume (<c>\\?\Volume{guid}\</c>)
/// est le premier critère, le numéro de série (avec la taille) le second.
/// </summary>
public static class DiskBackupPolicy
{
    /// <summary>Reconnaît un disque énuméré : l'identifiant fixe d'abord, puis le numéro de série, avec une taille à 1 % près quand elle est connue.</summary>
    public static bool Matches(DestinationDisk disk, VolumeInfo volume)
    {
        if (!string.IsNullOrEmpty(disk.VolumeGuidPath)
            && string.Equals(disk.VolumeGuidPath, volume.VolumeGuidPath,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A zero serial counts as unknown and never matches. The size tolerance uses integer
        // division: a stored 500,000,000,000 bytes accepts ±5,000,000,000. A stored size of 0
        // skips the size check.
        return disk.SerialNumber != 0
            && disk.SerialNumber == volume.SerialNumber
            && (disk.TotalBytes == 0
                || Math.Abs(disk.TotalBytes - volume.TotalBytes) <= disk.TotalBytes / 100);
    }

    /// <summary>Le disque d'un volume vu pour la première fois : identifiant fixe, série, libellé, taille, dernier montage.</summary>
    public static DestinationDisk CreateDisk(VolumeInfo volume) => new()
    {
        VolumeGuidPath = volume.VolumeGuidPath,
        SerialNumber = volume.SerialNumber,
        Label = volume.Label,
        TotalBytes = volume.TotalBytes,
        LastRoot = volume.Root
    };

    /// <summary>Le chemin du dossier relatif à la racine du support.</summary>
    public static string FolderInsideDisk(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        var root = System.IO.Path.GetPathRoot(full) ?? "";
        // Example: "D:\Backups\Pc\" has root "D:\", leaving "Backups\Pc". Trim drops separators
        // left at either end.
        return full[root.Length..].Trim('\\');
    }

    /// <summary>Le bon disque parmi ceux montés : s'il y en a plusieurs, le moins récemment servi.</summary>
    public static ResolvedDisk? Resolve(BackupDestination destination, IEnumerable<VolumeInfo> connected)
    {
        var candidates = new List<ResolvedDisk>();
        foreach (var volume in connected)
        {
            var disk = destination.Disks.FirstOrDefault(d => Matches(d, volume));
            if (disk is not null)
            {
                candidates.Add(new ResolvedDisk(disk, volume,
                    System.IO.Path.Combine(volume.Root, destination.DiskFolder)));
            }
        }

        // A disk that has never succeeded sorts first through DateTime.MinValue. Ties keep the
        // enumeration order because OrderBy is stable.
        return candidates.OrderBy(c => c.Disk.LastSuccessfulRun ?? DateTime.MinValue).FirstOrDefault();
    }

    /// <summary>Indique si la tâche doit partir parce que le disque de la destination est présent.</summary>
    public static bool ShouldRunOnDiskPresence(BackupTask task,
        BackupDestination destination, bool justConnected, DateTime now, out string reason)
    {
        reason = "";
        if (!task.IsActive || !destination.Enabled || !destination.IsDisk)
        {
            return false;
        }

        // This catch-up check comes before RunOnDiskConnect, so it fires even when that option is
        // off. Manual tasks are excluded.
        if (destination.WaitingForDisk && task.ScheduleType != "manual")
        {
            reason = Loc.T("Engine_ReasonCatchUp");
            return true;
        }

        if (!destination.RunOnDiskConnect)
        {
            return false;
        }

        if (justConnected)
        {
            reason = Loc.T("Engine_ReasonPlugged");
            // On a fresh plug-in, the task runs unless it already succeeded today.
            return destination.LastSuccessfulRun?.Date != now.Date;
        }

        reason = Loc.T("Engine_ReasonConnected");
        // On later passes, any run today, even a failed one, blocks another attempt until the next
        // day.
        return destination.LastRun?.Date != now.Date;
    }
}
