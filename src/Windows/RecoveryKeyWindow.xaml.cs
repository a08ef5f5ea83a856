using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CalreZo.Services;

namespace CalreZo.Windows
{
    /// <summary>
    /// Affiche la clef de récupération créée pour une nouvelle tâche, et oblige à la noter
    /// avant de continuer.
    /// </summary>
    public partial class RecoveryKeyWindow : MahApps.Metro.Controls.MetroWindow
    {
        private readonly string _taskName;
        private readonly string _key;
        private readonly List<string> _backupFolders;

        public RecoveryKeyWindow(string taskName, string recoveryKey, IEnumerable<string>? backupFolders = null)
        {
            InitializeComponent();
            _taskName = taskName;
            _key = recoveryKey;
            // Blank entries are dropped and a null list becomes empty. With no folders,
            // IsInsideBackupFolder always returns false.
            _backupFolders = backupFolders?.Where(f => !string.IsNullOrWhiteSpace(f)).ToList() ?? new List<string>();
            TxtSubtitle.Text = Loc.F("Recovery_Subtitle", taskName);
            TxtKey.Text = RecoveryKeyService.Format(recoveryKey);
        }

        /// <summary>Affiche la clef dans une fenêtre modale, rattachée à la fenêtre donnée si elle est visible.</summary>
        public static void Show(Window owner, string taskName, string recoveryKey, IEnumerable<string>? backupFolders = null)
        {
            var dialog = new RecoveryKeyWindow(taskName, recoveryKey, backupFolders);
            // WPF refuses as owner a window that has never been shown. Otherwise the dialog opens
            // unowned.
            if (owner != null && owner.IsVisible) dialog.Owner = owner;
            dialog.ShowDialog();
        }

        /// <summary>Le fichier enregistré se trouve-t-il dans l'un des dossiers sauvegardés ?</summary>
        private bool IsInsideBackupFolder(string filePath)
        {
            try
            {
                // A trailing separator is put on both sides so that sibling folders don't match.
                // For example, "C:\Data2\" does not start with "C:\Data\". The comparison ignores
                // case, as Windows paths do.
                var folder = Path.GetFullPath(Path.GetDirectoryName(filePath) ?? "")
                             .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return _backupFolders.Any(b =>
                    folder.StartsWith(Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar)
                                      + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Chemin impossible à comprendre : on ne crie pas au loup inutilement.
                return false;
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // On copie la clef présentée (en blocs), facile à retaper.
                Clipboard.SetText(RecoveryKeyService.Format(_key));
                Feedback(Loc.T("Recovery_Copied"), success: true);
            }
            catch (Exception ex)
            {
                Feedback(ex.Message, success: false);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Characters invalid in file names become underscores, so "a/b:c" gives "a_b_c".
            var safe = string.Join("_", _taskName.Split(Path.GetInvalidFileNameChars()));
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = Loc.T("Recovery_FileDialogTitle"),
                FileName = Loc.F("Recovery_FileName", safe),
                DefaultExt = ".txt",
                Filter = "Texte (*.txt)|*.txt",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            };
            // Cancelling the save dialog changes nothing, not even the checkbox.
            if (dialog.ShowDialog(this) != true) return;

            // La clef dans le dossier sauvegardé : avec lui, elle ouvre tout. On dit la vérité,
            // une fois, à voix haute, plutôt que de laisser ce piège se refermer en silence.
            if (IsInsideBackupFolder(dialog.FileName))
            {
                // No is the default button, and any answer other than Yes abandons the save.
                var answer = MessageBox.Show(this, Loc.T("Recovery_SaveInBackupWarning"),
                    Loc.T("Recovery_Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes) return;
            }

            try
            {
                File.WriteAllText(dialog.FileName, RecoveryKeyService.Sheet(_taskName, _key));
                Feedback(Loc.F("Recovery_Saved", Path.GetFileName(dialog.FileName)), success: true);
                // Enregistrer vaut aussi confirmation : pas besoin de cocher en plus.
                ChkStored.IsChecked = true;
            }
            catch (Exception ex)
            {
                Feedback(Loc.F("Recovery_SaveFailed", ex.Message), success: false);
            }
        }

        private void Feedback(string text, bool success)
        {
            TxtFeedback.Text = text;
            TxtFeedback.Foreground = (System.Windows.Media.Brush)FindResource(
                success ? "ModernSuccessBrush" : "ModernErrorBrush");
        }

        private void Stored_Changed(object sender, RoutedEventArgs e)
        {
            if (BtnClose == null) return; // pas encore créé à l'initialisation
            // Close is enabled only while the box is ticked. Saving ticks it too.
            BtnClose.IsEnabled = ChkStored.IsChecked == true;
            BtnClose.Opacity = BtnClose.IsEnabled ? 1 : 0.4;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
