/*
 * View-model rows and tiles for the backup lists, each deriving from ObservableItem so that
 * property setters can notify bindings. Source folder rows and quick-pick tiles get a FolderScan
 * from FolderSizeService when they are built, and a later result can be swapped in through Scan.
 * Destination rows work out their icon, title and detail text from a BackupDestination on every
 * read, so Refresh has to be called after that destination changes. Disk rows build their detail
 * and health text once in the constructor, so changed disk state only shows up in a newly built
 * row.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;

using MahApps.Metro.IconPacks;

namespace CalreZo.ViewModels;

/// <summary>
/// Shared notification plumbing. Raises the standard PropertyChanged event.
/// </summary>
public abstract class ObservableItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, which is why setters can call this
    /// with no argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// One source folder the user is backing up. Owns its own size scan.
/// </summary>
public sealed class SourceFolderItem : ObservableItem
{
    private FolderScan _scan;

    public SourceFolderItem(string path, KnownFolder? known, ExclusionFilter filter)
    {
        Path = path;
        // A known folder's label takes precedence; otherwise the name comes from the path itself.
        DisplayName = known?.Label ?? GetFolderName(path);
        // A path starting with two backslashes gets the network icon. A path that is its own root,
        // such as "D:\", gets the external-disk icon. Anything else gets a plain folder icon.
        Icon = known?.Icon ?? (path.StartsWith(@"\\") ? PackIconMaterialKind.FolderNetwork
             : System.IO.Path.GetPathRoot(path) == path ? PackIconMaterialKind.HarddiskExternal
             : PackIconMaterialKind.Folder);

        // The scan is fetched once here, and any newer result must be assigned through Scan so
        // that bindings are notified.
        _scan = FolderSizeService.Get(path, filter);
    }

    public string Path { get; }
    public string DisplayName { get; }
    public PackIconMaterialKind Icon { get; }

    public FolderScan Scan { get => _scan; set { _scan = value; OnPropertyChanged(); } }

    private static string GetFolderName(string path)
    {
        var trimmed = System.IO.Path.TrimEndingDirectorySeparator(path);
        var name = System.IO.Path.GetFileName(trimmed);
        if (!string.IsNullOrEmpty(name))
            return name;

        // GetFileName returns empty for a root. For "E:\", the trimmed value keeps its separator,
        // TrimEnd reduces it to "E", and the localized drive-root text receives "E:". A path
        // starting with two backslashes shows the trimmed path unchanged.
        return path.StartsWith(@"\\") ? trimmed : Loc.F("Source_DriveRoot", trimmed.TrimEnd('\\', '/', ':') + ":");
    }
}

/// <summary>
/// One destination in the list — a local folder, a server or a plugged-in disk — with the
/// checkbox that decides whether this run writes to it, and an icon naming what kind it is.
/// </summary>
public sealed class DestinationRow : ObservableItem
{
    private bool _isSelected;
    private bool _canRemove;

    public DestinationRow(BackupDestination destination) => Destination = destination;

    public BackupDestination Destination { get; }

    /// <summary>
    /// This setter raises PropertyChanged on every assignment, even when the value is the same.
    /// </summary>
    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }

    public bool CanRemove { get => _canRemove; set { _canRemove = value; OnPropertyChanged(); } }

    public PackIconMaterialKind Icon => Destination.IsRemote ? PackIconMaterialKind.ServerNetwork
                                      : Destination.IsDisk ? PackIconMaterialKind.HarddiskExternal
                                      : PackIconMaterialKind.Folder;

    public string Title => Destination.ShortName;

    public string Detail
    {
        // The text is rebuilt on each read, so it stays current only if Refresh prompts bindings
        // to read it again.
        get
        {
            var d = Destination;
            var parts = new List<string>();

            if (d.IsRemote)
            {
                var f = d.Ftp;
                parts.Add(string.IsNullOrWhiteSpace(f?.RemotePath) ? "/" : f!.RemotePath);
                if (!string.IsNullOrWhiteSpace(f?.Username)) parts.Add(f.Username);
                // The unencrypted note appears only when the protocol is exactly "ftp".
                if (f?.Protocol == "ftp") parts.Add(Loc.T("Dest_Unencrypted"));
            }
            else if (d.IsDisk)
            {
                parts.Add(string.IsNullOrEmpty(d.DiskFolder) ? Loc.T("Dest_DiskRoot") : d.DiskFolder);
                if (d.RunOnDiskConnect) parts.Add(Loc.T("Dest_OnDiskConnect"));
            }
            else if (string.IsNullOrWhiteSpace(d.Path))
            {
                // Returning early means a local destination with a blank path shows only the hint
                // and no last-run text.
                return Loc.T("Dest_ChooseHint");
            }

            // "d" is the current culture's short date pattern. This part always comes last, after
            // the type-specific parts.
            parts.Add(d.LastSuccessfulRun is { } last ? Loc.F("Dest_LastSuccess", last.ToString("d")) : Loc.T("Dest_NeverBackedUp"));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Re-raises every property so the bindings re-read the destination.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}

/// <summary>
/// A registered backup-disk row in the Disks tab, with whether it is plugged in, its size,
/// free space, last backup and, when connected, its health.
/// </summary>
public sealed class DiskRow : ObservableItem
{
    private bool _canRemove;

    public DiskRow(DestinationDisk disk, VolumeInfo? connected, DiskHealthInfo? health = null)
    {
        Disk = disk;
        Name = disk.DisplayName;

        // The plugged-in state is always the first part, and the drive root is shown without its
        // trailing backslash.
        var parts = new List<string>
        {
            connected is not null ? Loc.F("Disk_PluggedIn", connected.Root.TrimEnd('\\')) : Loc.T("Disk_NotPluggedIn")
        };

        // The size is omitted when it is zero or negative, which treats it as unknown.
        if (disk.TotalBytes > 0)
            parts.Add(SizeFormatter.FormatBytes(disk.TotalBytes));
        if (connected is not null)
            parts.Add(Loc.F("Disk_Free", SizeFormatter.FormatBytes(connected.FreeBytes)));
        parts.Add(disk.LastSuccessfulRun is { } last
            ? Loc.F("Disk_LastBackup", last.ToString("d"))
            : Loc.T("Disk_NoBackupYet"));

        Detail = string.Join(" · ", parts);

        if (connected is not null)
        {
            // A health result passed in by the caller is used as it is; otherwise health is
            // queried only for a connected disk.
            health ??= DiskHealth.ForPath(connected.Root);
            // An Unknown state leaves Health empty, so HasHealth stays false and none of the
            // health text is set.
            if (health is { State: not DiskHealthState.Unknown } h)
            {
                Health              = h.Summary;
                HealthNeedsAttention = h.NeedsAttention;
                HealthTooltip       = h.DetailsUnavailable ? Loc.T("Disk_HealthAdminNote") : h.Model;
            }
        }
    }

    public DestinationDisk Disk { get; }

    public string Name { get; }

    public string Detail { get; }

    public string Health { get; private set; } = "";

    public bool HasHealth => !string.IsNullOrEmpty(Health);

    public bool HealthNeedsAttention { get; private set; }

    public string HealthTooltip { get; private set; } = "";

    public bool CanRemove { get => _canRemove; set { _canRemove = value; OnPropertyChanged(); } }
}

/// <summary>One of the quick-pick tiles on the Source card: a well-known folder with its size.</summary>
public sealed class QuickFolderTile : ObservableItem
{
    private bool _isSelected;
    private bool _isCovered;
    private FolderScan _scan;

    public QuickFolderTile(KnownFolder folder, ExclusionFilter filter)
    {
        Folder = folder;
        _scan = FolderSizeService.Get(folder.Path, filter);
    }

    public KnownFolder Folder { get; }

    public FolderScan Scan { get => _scan; set { _scan = value; OnPropertyChanged(); } }

    public bool IsSelected
    {
        get => _isSelected;
        // Notifies only on a real change, and also raises StateText alongside the property itself.
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); OnPropertyChanged(nameof(StateText)); } }
    }

    public bool IsCovered
    {
        get => _isCovered;
        set { if (_isCovered != value) { _isCovered = value; OnPropertyChanged(); OnPropertyChanged(nameof(StateText)); } }
    }

    /// <summary>
    /// Only IsCovered affects this text, yet the IsSelected setter raises it as well.
    /// </summary>
    public string StateText => IsCovered
        ? Loc.T("Source_AlreadyIncluded")
        : string.Empty;
}
