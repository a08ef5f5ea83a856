using System.Windows;

namespace CalreZo.Windows
{
    /// <summary>
    /// Boîte de dialogue de restauration d'un dossier, offrant de choisir entre :
    /// - Restaurer un seul fichier
    /// - Restaurer tout le dossier
    /// </summary>
    public partial class RestoreFolderDialog : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Indique si l'utilisateur a choisi de restaurer un seul fichier.
        /// </summary>
        public bool RestoreSingleFileSelected => RestoreSingleFile.IsChecked == true;

        /// <summary>
        /// Indique si l'utilisateur a choisi de restaurer tout le dossier.
        /// </summary>
        public bool RestoreAllFilesSelected => RestoreAllFiles.IsChecked == true;

        /// <summary>
        /// Initialise une nouvelle instance de la boîte de dialogue.
        /// </summary>
        public RestoreFolderDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gère le clic sur le bouton "Continuer".
        /// </summary>
        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            // After a true result, the caller reads RestoreSingleFileSelected or
            // RestoreAllFilesSelected.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Gère le clic sur le bouton "Annuler".
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller to ignore the radio buttons.
            DialogResult = false;
            Close();
        }
    }
}
