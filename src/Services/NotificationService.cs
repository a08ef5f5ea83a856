/*
 * Shows Windows tray balloons for backup runs and keeps a tray icon with an Open/Quit menu. The
 * constructor reads settings.json from the local application data folder into _settings.
 * Initialize must then be called with the main window: until it succeeds, every Show method
 * returns without doing anything, because each checks _isInitialized and _notifyIcon.
 * ShowBackupCompleted chooses the title, text, icon and sound from the BackupResult status, and a
 * protection warning takes priority for errors that carry a suspicion report. ReloadSettings
 * rereads the file, and Dispose releases the icon and returns the service to the uninitialized
 * state.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using CalreZo.Models;
using CalreZo.Helpers;

namespace CalreZo.Services
{
    /// <summary>
    /// Service de notifications Windows pour les sauvegardes
    /// Affiche les notifications dans la barre systeme
    /// </summary>
    public class NotificationService
    {
        /// <summary>
        /// Null until Initialize creates it, and null again after Dispose.
        /// </summary>
        private System.Windows.Forms.NotifyIcon? _notifyIcon;
        /// <summary>
        /// Set only as the last step of Initialize, so an exception partway through leaves every
        /// Show method a no-op even if the icon already exists.
        /// </summary>
        private bool _isInitialized = false;
        private System.Windows.Window? _mainWindow;
        /// <summary>
        /// Replaced as a whole by LoadSettings. The Show methods still check for null because
        /// Newtonsoft returns null for a file that holds only null or nothing.
        /// </summary>
        private AppSettings? _settings;
        private readonly string _settingsPath;
        private readonly string _appName = "CalreZo";

        public NotificationService()
        {
            var dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalreZo");
            _settingsPath = Path.Combine(dataFolder, "settings.json");

            LoadSettings();
        }
        
        /// <summary>
        /// A missing file or any read or parse exception falls back to default AppSettings. The
        /// file is only read here, never written.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    _settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(_settingsPath));
                }
                else
                {
                    _settings = new AppSettings();
                }
            }
            catch
            {
                _settings = new AppSettings();
            }
        }

        /// <summary>
        /// Initialise le NotifyIcon dans la barre systeme
        /// </summary>
        public void Initialize(System.Windows.Window mainWindow)
        {
            try
            {
                _mainWindow = mainWindow;

                // The icon becomes visible at once. GetAppIcon catches its own exceptions, so a
                // missing executable icon does not abort initialization.
                _notifyIcon = new System.Windows.Forms.NotifyIcon
                {
                    Visible = true,
                    Icon = GetAppIcon(),
                    Text = _appName
                };

                var contextMenu = new System.Windows.Forms.ContextMenuStrip();
                // The labels are resolved through Loc once, here, so a later language change does
                // not relabel the menu until a new Initialize.
                contextMenu.Items.Add(Loc.T("Notify_Open"), null, (s, e) => ShowMainWindow());
                contextMenu.Items.Add(Loc.T("Notify_Quit"), null, (s, e) => QuitApplication());
                _notifyIcon.ContextMenuStrip = contextMenu;

                _notifyIcon.DoubleClick += (s, e) => ShowMainWindow();

                _isInitialized = true;
                Logger.Log("[NotificationService] Service initialisé");
            }
            catch (Exception ex)
            {
                // After a failure _mainWindow may already be set, but _isInitialized stays false.
                Logger.Log($"[NotificationService] Erreur lors de l'initialisation: {ex.Message}");
            }
        }

        /// <summary>
        /// Affiche une notification de debut de sauvegarde
        /// </summary>
        public void ShowBackupStarted(BackupTask task)
        {
            if (!_isInitialized || _notifyIcon == null || _settings == null) return;

            // Verifier les parametres de notification
            if (!_settings.ShowNotifications) return;

            try
            {
                _notifyIcon.ShowBalloonTip(
                    5000,
                    Loc.T("Notify_StartedTitle"),
                    Loc.F("Notify_Started", Loc.Quote(task.Name)),
                    System.Windows.Forms.ToolTipIcon.Info
                );
                Logger.Log($"[NotificationService] Notification affichée: Sauvegarde '{task.Name}' démarrée");
            }
            catch (Exception ex)
            {
                Logger.Log($"[NotificationService] Erreur lors de l'affichage de la notification: {ex.Message}");
            }
        }

        /// <summary>
        /// Affiche une notification de fin de sauvegarde
        /// </summary>
        public void ShowBackupCompleted(BackupTask task, BackupResult result)
        {
            if (!_isInitialized || _notifyIcon == null || _settings == null) return;

            // Verifier les parametres de notification globaux
            if (!_settings.ShowNotifications) return;

            // Pas de notification pour un disque absent, une sauvegarde en
            // attente, ni pour une execution ignoree parce qu'une autre est
            // deja en cours.
            if (result.DiskNotConnected || result.AlreadyRunning || result.OnHold) return;

            // Protection case, used only when the status is Error and a Suspicion report is
            // attached. It is shown regardless of NotifyErrors, shows only the first reason for 15
            // seconds, and returns before any sound is played.
            if (result.Suspicion != null && result.Status == BackupStatus.Error)
            {
                try
                {
                    _notifyIcon.ShowBalloonTip(
                        15000,
                        Loc.T("Guard_Title"),
                        Loc.F("Guard_Notification", Loc.Quote(task.Name), result.Suspicion.Summary),
                        System.Windows.Forms.ToolTipIcon.Warning);
                }
                catch (Exception ex)
                {
                    Logger.Log($"[NotificationService] Notification de protection impossible : {ex.Message}");
                }
                return;
            }

            try
            {
                string title;
                string message;
                System.Windows.Forms.ToolTipIcon icon;

                switch (result.Status)
                {
                    case BackupStatus.Success:
                        // Notification de succes uniquement si configuree,
                        // sauf pour une sauvegarde sur disque amovible : on
                        // indique toujours quand il peut etre retire.
                        if (!_settings.NotifySuccess && result.DiskRoot == null) return;
                        title = Loc.T("Notify_SucceededTitle");
                        message = Loc.F("Notify_Succeeded", Loc.Quote(task.Name), Loc.Count(result.ProcessedFiles, "Files"), FormatSize(result.ProcessedSize));
                        if (result.DiskLabel != null)
                            message += "\n" + Loc.F("Notify_CanEject", result.DiskLabel);
                        icon = System.Windows.Forms.ToolTipIcon.Info;
                        break;

                    case BackupStatus.Warning:
                        title = Loc.T("Notify_WarningTitle");
                        // Warnings have no separate toggle, so they appear whenever
                        // ShowNotifications is on. The message carries only the number of
                        // warnings.
                        message = Loc.F("Notify_Warning", Loc.Quote(task.Name), result.Warnings.Count);
                        icon = System.Windows.Forms.ToolTipIcon.Warning;
                        break;

                    case BackupStatus.Error:
                        // Notification d'erreur uniquement si configuree
                        if (!_settings.NotifyErrors) return;
                        title = Loc.T("Notify_FailedTitle");
                        // Only the first error is shown. The localized fallback covers an Error
                        // result whose error list is empty.
                        message = Loc.F("Notify_Failed", Loc.Quote(task.Name), result.Errors.Count > 0 ? result.Errors[0] : Loc.T("Notify_UnknownError"));
                        icon = System.Windows.Forms.ToolTipIcon.Error;
                        break;

                    default:
                        // Any other status shows no balloon and plays no sound.
                        return;
                }

                _notifyIcon.ShowBalloonTip(10000, title, message, icon);
                // The sound follows the balloon. PlayNotificationSound logs its own failures, so
                // they never reach the catch below.
                PlayNotificationSound(result.Status);
                Logger.Log($"[NotificationService] Notification affichée: {title} - {message}");
            }
            catch (Exception ex)
            {
                Logger.Log($"[NotificationService] Erreur lors de l'affichage de la notification: {ex.Message}");
            }
        }

        /// <summary>
        /// Affiche une notification de progression
        /// </summary>
        public void ShowBackupProgress(string taskName, BackupProgress progress)
        {
            // The settings are not consulted here, so the tooltip tracks progress even when
            // notifications are turned off.
            if (!_isInitialized || _notifyIcon == null) return;

            try
            {
                // Mettre a jour le texte de l'icone avec la progression
                var text = $"{_appName} - {taskName}: {progress.Percentage}%";
                // Texte raccourci au-dela de 63 caracteres
                if (text.Length > 63)
                {
                    // Example: with a 60-character task name the full text is too long, so the
                    // tooltip becomes "CalreZo - 42%", dropping the task name.
                    text = $"{_appName} - {progress.Percentage}%";
                }
                // Errors here are dropped without logging, unlike in the other methods.
                _notifyIcon.Text = text;
            }
            catch
            {
                // Ignorer les erreurs de progression
            }
        }

        /// <summary>
        /// Affiche une notification personnalisee
        /// </summary>
        public void ShowNotification(string title, string message, System.Windows.Forms.ToolTipIcon icon = System.Windows.Forms.ToolTipIcon.Info)
        {
            // Honors only the global ShowNotifications switch, not NotifySuccess or NotifyErrors,
            // and plays no sound.
            if (!_isInitialized || _notifyIcon == null || _settings == null) return;

            // Verifier les parametres de notification
            if (!_settings.ShowNotifications) return;

            try
            {
                _notifyIcon.ShowBalloonTip(5000, title, message, icon);
                Logger.Log($"[NotificationService] Notification affichée: {title} - {message}");
            }
            catch (Exception ex)
            {
                Logger.Log($"[NotificationService] Erreur lors de l'affichage de la notification: {ex.Message}");
            }
        }

        /// <summary>
        /// Definit si l'icone de la barre systeme est visible
        /// </summary>
        public void SetTrayIconVisible(bool visible)
        {
            // Does nothing before Initialize. It leaves _isInitialized untouched, so the Show
            // methods keep running while the icon is hidden.
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = visible;
            }
        }

        /// <summary>
        /// Recharge les parametres depuis le fichier
        /// </summary>
        public void ReloadSettings()
        {
            LoadSettings();
        }

        /// <summary>
        /// Libere les ressources
        /// </summary>
        public void Dispose()
        {
            // The icon is hidden before it is disposed. Because the field and flag are reset, a
            // later Initialize call builds a fresh icon.
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
            _isInitialized = false;
        }

        /// <summary>
        /// Joue le son associe a l'issue de la sauvegarde, si active dans les
        /// reglages. Echec discret : un poste sans carte son ne doit pas
        /// empecher l'affichage de la notification.
        /// </summary>
        private void PlayNotificationSound(BackupStatus status)
        {
            // Gated by SoundEnabled. The only caller has already passed the ShowNotifications
            // check.
            if (_settings == null || !_settings.SoundEnabled) return;

            try
            {
                // Success maps to Asterisk, Warning to Exclamation and Error to Hand. Any other
                // status stays silent.
                switch (status)
                {
                    case BackupStatus.Success:
                        System.Media.SystemSounds.Asterisk.Play();
                        break;
                    case BackupStatus.Warning:
                        System.Media.SystemSounds.Exclamation.Play();
                        break;
                    case BackupStatus.Error:
                        System.Media.SystemSounds.Hand.Play();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[NotificationService] Son non joue : {ex.Message}");
            }
        }

        /// <summary>
        /// Show comes first so a hidden window becomes visible. Setting Normal then restores a
        /// minimized window, and Activate brings it to the front.
        /// </summary>
        private void ShowMainWindow()
        {
            if (_mainWindow != null)
            {
                _mainWindow.Show();
                _mainWindow.WindowState = System.Windows.WindowState.Normal;
                _mainWindow.Activate();
            }
        }

        private void QuitApplication()
        {
            // The null-conditional makes Quit a no-op when there is no current WPF Application.
            System.Windows.Application.Current?.Shutdown();
        }

        /// <summary>
        /// Uses the icon embedded in the running executable. It falls back to the generic system
        /// application icon when the process path is empty, the file is missing, extraction returns
        /// null or throws.
        /// </summary>
        private System.Drawing.Icon GetAppIcon()
        {
            try
            {
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                {
                    var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                    if (icon != null) return icon;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[NotificationService] Icone non chargee : {ex.Message}");
            }

            return System.Drawing.SystemIcons.Application;
        }

        private static string FormatSize(long bytes) => SizeFormatter.FormatBytes(bytes);
    }
}
