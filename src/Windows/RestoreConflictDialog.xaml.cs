using System;
using System.IO;
using System.Windows;
using CalreZo.Helpers;
using CalreZo.Services;
using CalreZo.ViewModels;

namespace CalreZo.Windows
{
    /// <summary>
    /// Pour un fichier restauré qui existe déjà à destination : remplacer, garder les deux, ou passer.
    /// </summary>
    public partial class RestoreConflictDialog : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>Le choix fait ; passer ce fichier si la fenêtre a été fermée sans répondre.</summary>
        public RestoreConflictAnswer Answer { get; private set; } = new(RestoreConflictChoice.Skip, false);

        public RestoreConflictDialog(string path)
        {
            InitializeComponent();
            TxtQuestion.Text = Loc.F("Timeline_ConflictText", Path.GetFileName(path));
            // Only the folder is shown here, because the file name is already in the question.
            TxtPath.Text = Path.GetDirectoryName(path);

            // Le fichier actuel, pour pouvoir décider en connaissance de cause.
            try
            {
                // If the file vanished or can't be read, the size/date line is hidden instead of
                // failing.
                var info = new FileInfo(path);
                TxtCurrent.Text = Loc.F("Timeline_ConflictCurrent",
                    SizeFormatter.FormatBytes(info.Length),
                    info.LastWriteTime.ToString("g"));
            }
            catch { TxtCurrent.Visibility = Visibility.Collapsed; }
        }

        private void Choose(RestoreConflictChoice choice)
        {
            // "Apply to all" is read at the moment of the click.
            Answer = new RestoreConflictAnswer(choice, ChkApplyToAll.IsChecked == true);
            // In WPF, setting DialogResult closes the window, so no Close call is needed.
            DialogResult = true;
        }

        private void Replace_Click(object sender, RoutedEventArgs e) => Choose(RestoreConflictChoice.Replace);
        private void KeepBoth_Click(object sender, RoutedEventArgs e) => Choose(RestoreConflictChoice.KeepBoth);
        private void Skip_Click(object sender, RoutedEventArgs e) => Choose(RestoreConflictChoice.Skip);
    }
}
