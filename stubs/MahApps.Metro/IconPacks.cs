// Stand-in des icônes MahApps.Metro.IconPacks (non servies par les registres) : un emplacement vide
// de la taille demandée, et les seules valeurs d'icône que CalreZo nomme.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.IconPacks
{
    public enum PackIconMaterialKind
    {
        None,
        Account, Alert, BackupRestore, Calendar, CalendarBlank, CalendarRemove, Cancel, Check, ChevronLeft, ChevronRight,
        Clock, ClockOutline, Close, Download, Eye, EyeOff, FileDocument, FileExcel, FileImage, FileMusic, FileOutline,
        FilePdfBox, FilePowerpoint, FileVideo, FileWord, Folder, FolderNetwork, FolderZip, HarddiskExternal,
        Monitor, ServerNetwork, ShieldAlertOutline, ShieldCheckOutline
    }

    /// <summary>Icône : place réservée, sans dessin.</summary>
    public class PackIconMaterial : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconMaterialKind), typeof(PackIconMaterial), new PropertyMetadata(PackIconMaterialKind.None));

        public PackIconMaterialKind Kind
        {
            get => (PackIconMaterialKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }
}
