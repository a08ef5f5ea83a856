using System.Windows;
using Microsoft.Win32;
using CalreZo.Services;

namespace CalreZo.Windows
{
    public partial class PasswordDialog : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>Demander d'emblée le formulaire de secours (sauvegarde dont le mot de passe a été oublié).</summary>
        public bool StartWithRecovery { get; set; }

        // Mot de passe saisi
        public string Password { get; private set; } = string.Empty;
        
        // Constructeur par défaut
        public PasswordDialog()
        {
            InitializeComponent();

            // StartWithRecovery is read only once the window has loaded, so it can be set after
            // construction as long as that happens before the window is shown.
            Loaded += (s, e) =>
            {
                if (StartWithRecovery)
                {
                    TxtDialogTitle.Text = Loc.T("Recovery_EnterTitle");
                    TxtDialogSubtitle.Text = Loc.T("Recovery_OrPassword");
                    OpenRecoveryPanel();
                    TxtRecoveryKey.Focus();
                }
                else
                {
                    PasswordBox.Focus();
                }
            };
        }
        
        // Événement pour le bouton OK
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Only the visible field is current. The hidden one holds whatever was copied at the
            // last toggle.
            Password = PasswordBox.Visibility == Visibility.Visible ? PasswordBox.Password : PasswordTextBox.Text;
            
            // An empty password keeps the dialog open and leaves DialogResult unset.
            if (string.IsNullOrEmpty(Password))
            {
                MessageBox.Show(Loc.T("Dialog_PasswordRequired"), Loc.T("Dialog_PasswordTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            DialogResult = true;
            Close();
        }
        
        // Événement pour le bouton Annuler
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        
        // Événement pour la touche Entrée
        private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Enter goes through the same empty check as the OK button.
                Ok_Click(sender, e);
            }
        }

        private void PasswordText_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Même traitement que pour le champ masqué
            PasswordBox_PasswordChanged(sender, e);
        }
        
        private void TogglePasswordVisibility_Click(object sender, RoutedEventArgs e)
        {
            if (PasswordBox.Visibility == Visibility.Visible)
            {
                // The value is copied before swapping, so the field that becomes visible holds
                // what was typed. The reverse branch does the same.
                PasswordTextBox.Text = PasswordBox.Password;
                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordTextBox.Visibility = Visibility.Visible;
                PasswordTextBox.Focus();
                PasswordTextBox.SelectAll();
                
                VisibilityIcon.Kind = MahApps.Metro.IconPacks.PackIconMaterialKind.EyeOff;
            }
            else
            {
                PasswordBox.Password = PasswordTextBox.Text;
                PasswordTextBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                PasswordBox.Focus();
                
                VisibilityIcon.Kind = MahApps.Metro.IconPacks.PackIconMaterialKind.Eye;
            }
        }

        // Mot de passe oublié, formulaire de secours

        /// <summary>Dossier de la sauvegarde : s'il y est, la clef de secours est retrouvée toute seule.</summary>
        public string BackupPath { get; set; }

        /// <summary>
        /// Once recovery succeeds this stays true, so field changes no longer trigger recovery.
        /// That includes the ones Recover_Click makes itself.
        /// </summary>
        private bool _recoveryDone;
        /// <summary>
        /// Set only by the locate button. It takes precedence over searching BackupPath.
        /// </summary>
        private string _keyFilePath;

        private void OpenRecoveryPanel()
        {
            RecoveryPanel.Visibility = Visibility.Visible;
            BtnUseRecovery.Visibility = Visibility.Collapsed;
        }

        private void UseRecovery_Click(object sender, RoutedEventArgs e)
        {
            OpenRecoveryPanel();
            TxtRecoveryKey.Focus();
        }

        /// <summary>
        /// Si l'on colle une clef de secours à la place du mot de passe (c'est un réflexe),
        /// on la reconnaît et on déroule la récupération, plutôt que de laisser le programme
        /// dire "mot de passe incorrect".
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // RecoveryPanel is null while the XAML is still loading, so changes raised then are
            // ignored.
            if (_recoveryDone || RecoveryPanel == null) return;

            var typed = PasswordBox.Visibility == Visibility.Visible ? PasswordBox.Password : PasswordTextBox.Text;
            if (!RecoveryKeyService.LooksLikeKey(typed)) return;

            OpenRecoveryPanel();
            TxtRecoveryKey.Text = RecoveryKeyService.Format(typed);
            // On vide les champs du mot de passe pour ne pas garder la clef en clair à l'écran.
            PasswordBox.Clear();
            PasswordTextBox.Clear();
            // Recovery runs at once, without waiting for a click.
            Recover_Click(sender, e);
        }

        private void RecoveryKey_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter) Recover_Click(sender, e);
        }

        private void LocateKeyFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Loc.T("Recovery_Locate"),
                Filter = Loc.T("Recovery_FileFilter") + " (*.nexkey)|*.nexkey",
                FileName = RecoveryKeyService.FileName,
            };
            // ShowDialog returns a nullable bool, and only an explicit true counts as a choice.
            if (dlg.ShowDialog(this) == true)
            {
                _keyFilePath = dlg.FileName;
                Recover_Click(sender, e);
            }
        }

        private void Recover_Click(object sender, RoutedEventArgs e)
        {
            var recoveryKey = TxtRecoveryKey.Text;
            if (!RecoveryKeyService.LooksValid(recoveryKey))
            {
                ShowRecoveryStatus(Loc.T("Recovery_KeyTooShort"), success: false);
                return;
            }

            // A file picked by hand wins over the one found in the backup folder.
            var keyFile = _keyFilePath ?? RecoveryKeyService.FindFile(BackupPath);
            if (keyFile == null)
            {
                ShowRecoveryStatus(Loc.T("Recovery_FileMissing"), success: false);
                return;
            }

            var wrapped = RecoveryKeyService.Read(keyFile);
            // An unreadable file and a wrong key end in the same refusal message.
            var password = wrapped == null ? null : RecoveryKeyService.Unwrap(wrapped, recoveryKey);
            if (password == null)
            {
                ShowRecoveryStatus(Loc.T("Recovery_KeyRefused"), success: false);
                return;
            }

            // Récupéré : on remplit le champ mot de passe avec le mot de passe retrouvé.
            _recoveryDone = true;
            // Both fields get the password, so it shows whichever one is visible.
            PasswordBox.Password = password;
            PasswordTextBox.Text = password;
            PasswordBox.Tag = string.Empty;
            PasswordTextBox.Tag = string.Empty;
            ShowRecoveryStatus(Loc.T("Recovery_Recovered"), success: true);
            // After a success, further attempts are blocked.
            TxtRecoveryKey.IsEnabled = false;
            BtnRecover.IsEnabled = false;
            BtnLocateKeyFile.IsEnabled = false;
            OkButton.Focus();
        }

        private void ShowRecoveryStatus(string text, bool success)
        {
            TxtRecoveryStatus.Text = text;
            // FindResource throws if either brush key is missing from the resources.
            TxtRecoveryStatus.Foreground = (System.Windows.Media.Brush)FindResource(
                success ? "ModernSuccessBrush" : "ModernErrorBrush");
            TxtRecoveryStatus.Visibility = Visibility.Visible;
        }
    }
}
