/*
 * Lists the computer's fixed and removable drives as VolumeInfo records and can eject one of them,
 * using Windows volume and device APIs through P/Invoke. GetConnected walks every drive and passes
 * each ready one to Read. Read takes the volume's GUID path and serial number from kernel32 and
 * adds an external flag, which IsUsb works out from the storage bus type. FromPath finds a path's
 * volume by running the full enumeration again. Eject opens the volume as a device and sends lock,
 * dismount, media-removal and eject requests in that order.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using CalreZo.Services;
using Microsoft.Win32.SafeHandles;

namespace CalreZo.Helpers
{
    /// <summary>Un volume monté : sa racine ("E:\"), son identifiant fixe, sa série et sa taille.</summary>
    public sealed class VolumeInfo
    {
        public string Root { get; init; } = "";
        /// <summary>Identifiant fixe de Windows, "\\?\Volume{guid}\".</summary>
        public string VolumeGuidPath { get; init; } = "";
        /// <summary>
        /// Filled from GetVolumeInformation's out value, and Read ignores whether that call
        /// succeeded.
        /// </summary>
        public uint SerialNumber { get; init; }
        public string Label { get; init; } = "";
        public long TotalBytes { get; init; }
        public long FreeBytes { get; init; }
        /// <summary>Support amovible (clé, disque USB).</summary>
        public bool IsExternal { get; init; }

        /// <summary>
        /// With Label "Sauvegarde" and Root "E:\" this gives "Sauvegarde (E:)". With a blank label
        /// it gives "E:".
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Label)
            ? Root.TrimEnd('\\')
            : $"{Label} ({Root.TrimEnd('\\')})";
    }

    /// <summary>
    /// Les volumes de l'ordinateur, lus par les API de volumes de Windows. Ailleurs (tests sous
    /// Linux), aucun volume n'a d'identifiant : la liste est vide.
    /// </summary>
    public static class Volumes
    {
        public static List<VolumeInfo> GetConnected()
        {
            var list = new List<VolumeInfo>();
            // Off Windows the list stays empty.
            if (!OperatingSystem.IsWindows())
                return list;

            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Network, optical and RAM drives are skipped, as are drives with no medium,
                    // which are not ready.
                    if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable))
                        continue;
                    var info = Read(drive);
                    if (info != null)
                        list.Add(info);
                }
                catch (Exception ex)
                {
                    // One unreadable drive is logged at debug level and skipped, so the others
                    // still reach the list.
                    Logger.Debug($"[Disques] {drive.Name} illisible : {ex.Message}");
                }
            }
            return list;
        }

        /// <summary>Le volume qui porte <paramref name="path"/>, ou null.</summary>
        public static VolumeInfo? FromPath(string path)
        {
            try
            {
                // GetFullPath resolves relative paths first. For example, "e:\dossier\f.txt" gives
                // root "e:\", which matches "E:\" because case is ignored.
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                return string.IsNullOrEmpty(root)
                    ? null
                    : GetConnected().FirstOrDefault(v => string.Equals(v.Root, root, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Invalid paths and enumeration failures both come back as null, the same as "not
                // on a connected volume".
                return null;
            }
        }

        private static VolumeInfo? Read(DriveInfo drive)
        {
            var guid = new StringBuilder(64);
            // A drive that has no volume GUID (Windows returns none) is left out of the list.
            if (!GetVolumeNameForVolumeMountPoint(drive.RootDirectory.FullName, guid, guid.Capacity))
                return null;
            // Only the serial number is wanted: the name and file-system buffers are null with
            // length 0, and the other out values are discarded.
            GetVolumeInformation(drive.RootDirectory.FullName, null, 0, out var serial, out _, out _, null, 0);

            return new VolumeInfo
            {
                Root = drive.RootDirectory.FullName,
                VolumeGuidPath = guid.ToString(),
                SerialNumber = serial,
                Label = drive.VolumeLabel,
                TotalBytes = drive.TotalSize,
                FreeBytes = drive.AvailableFreeSpace,
                IsExternal = drive.DriveType == DriveType.Removable || IsUsb(drive.RootDirectory.FullName)
            };
        }

        /// <summary>
        /// Démonte et éjecte le support de <paramref name="root"/>. Rend null quand il peut être
        /// retiré, sinon la raison du refus de Windows.
        /// </summary>
        public static string? Eject(string root)
        {
            if (!OperatingSystem.IsWindows())
                return Loc.T("Disk_EjectUnsupported");

            // "E:\" becomes "\\.\E:", the device path of the volume itself rather than its root
            // folder.
            var device = @"\\.\" + root.TrimEnd('\\');
            using var handle = CreateFile(device, GenericRead | GenericWrite, FileShareRead | FileShareWrite,
                IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            // The handle is disposed on every return, so the volume lock taken below is held only
            // during this method.
            if (handle.IsInvalid)
                return new Win32Exception(Marshal.GetLastWin32Error()).Message;

            // One-byte input buffer holding 0, sent with the media-removal request.
            var prevent = new byte[] { 0 };
            // The lock fails while files on the volume are open, so that case gets its own
            // localized message.
            if (!DeviceIoControl(handle, FsctlLockVolume, null, 0, null, 0, out _, IntPtr.Zero))
                return Loc.T("Disk_EjectInUse");
            // Short-circuit evaluation stops at the first failing request, and GetLastWin32Error
            // then reports that request's error.
            if (!DeviceIoControl(handle, FsctlDismountVolume, null, 0, null, 0, out _, IntPtr.Zero)
                || !DeviceIoControl(handle, IoctlStorageMediaRemoval, prevent, 1, null, 0, out _, IntPtr.Zero)
                || !DeviceIoControl(handle, IoctlStorageEjectMedia, null, 0, null, 0, out _, IntPtr.Zero))
                return new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return null;
        }

        /// <summary>Un disque fixe branché en USB (disque dur externe) compte comme externe.</summary>
        private static bool IsUsb(string root)
        {
            // Access 0 opens the device for queries only, without read or write rights.
            using var handle = CreateFile(@"\\.\" + root.TrimEnd('\\'), 0, FileShareRead | FileShareWrite,
                IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (handle.IsInvalid)
                return false;

            // STORAGE_PROPERTY_QUERY (StorageDeviceProperty, PropertyStandardQuery)
            var query = new byte[12];
            var descriptor = new byte[1024];
            // If the query fails, the drive counts as not USB, so a fixed drive stays internal.
            if (!DeviceIoControl(handle, IoctlStorageQueryProperty, query, query.Length, descriptor, descriptor.Length, out _, IntPtr.Zero))
                return false;
            const int BusTypeOffset = 28; // STORAGE_DEVICE_DESCRIPTOR.BusType
            const int BusTypeUsb = 7;
            // The bus type is read as a 32-bit integer at byte 28 of the returned descriptor and
            // compared with the USB value.
            return BitConverter.ToInt32(descriptor, BusTypeOffset) == BusTypeUsb;
        }

        private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
        private const uint FileShareRead = 1, FileShareWrite = 2, OpenExisting = 3;
        private const uint FsctlLockVolume = 0x00090018, FsctlDismountVolume = 0x00090020;
        private const uint IoctlStorageMediaRemoval = 0x002D4804, IoctlStorageEjectMedia = 0x002D4808;
        private const uint IoctlStorageQueryProperty = 0x002D1400;

        /// <summary>
        /// Fills the StringBuilder with the "\\?\Volume{guid}\" form and returns false when the
        /// mount point has no volume name.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetVolumeNameForVolumeMountPointW")]
        private static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volumeName, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetVolumeInformationW")]
        private static extern bool GetVolumeInformation(string root, StringBuilder? name, int nameLength, out uint serial,
            out uint maxComponent, out uint flags, StringBuilder? fileSystem, int fileSystemLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
            uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[]? input, int inputSize,
            byte[]? output, int outputSize, out int returned, IntPtr overlapped);
    }
}
