/*
 * Drives a restore screen where the user picks a backup (a single file or a whole folder), a
 * destination folder and, for encrypted backups, a password, then restores the backup on a
 * background task. Setting SelectedBackupFile runs LoadBackupFileInfo, which fills the type, size
 * and date shown to the user. For folders it also records whether any .enc file exists and which
 * one was found first. The enablement flags IsEncryptedBackup, CanValidatePassword and
 * CanStartRestore are built from these values. StartRestoreAsync chooses one of four restore
 * routines from the folder check and the file suffix, and shares a CancellationTokenSource with
 * CancelRestore. Every outcome, whether success, cancellation or error, is recorded through the
 * history service.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using CalreZo.Helpers;
using CalreZo.Services;

namespace CalreZo.ViewModels
{
    public class RestoreViewModel : INotifyPropertyChanged
    {
        #region Private Fields
        /// <summary>
        /// Receives one entry per restore attempt from StartRestoreAsync, with a success flag and,
        /// on failure or cancellation, a reason.
        /// </summary>
        private readonly BackupHistoryService _historyService;
        /// <summary>
        /// Holds either a file path or a folder path; the rest of the class tells them apart only
        /// with Directory.Exists.
        /// </summary>
        private string _selectedBackupFile;
        private string _restoreDestination;
        private string _decryptionPassword;
        private string _validationMessage;
        private bool _isPasswordValid;
        private bool _isRestoring;
        private int _restoreProgress;
        private string _currentFile;
        private string _restoreStatus;
        private string _backupType;
        private DateTime? _backupDate;
        private string _backupSize;
        /// <summary>
        /// Created at the start of each StartRestoreAsync run and disposed and set to null in its
        /// finally block; outside a restore it is null, so the restore routines fall back to
        /// CancellationToken.None and CancelRestore does nothing.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// When false, an existing target is left untouched and the restored copy gets a " (n)"
        /// suffix from GetUniqueFileName.
        /// </summary>
        private bool _overwriteExisting = true;
        /// <summary>
        /// Read only by RestoreFolderAsync, which then copies the timestamps and attributes of each
        /// source file onto its restored copy.
        /// </summary>
        private bool _restorePermissions = true;
        // Sauvegardes dossier : présence de fichiers chiffrés (.enc) dans le dossier.
        private bool _folderContainsEncryptedFiles;
        /// <summary>
        /// The first .enc path met during the folder scan, used by ValidatePasswordAsync as the
        /// file to test the password against; LoadBackupFileInfo resets it on every selection.
        /// </summary>
        private string _folderFirstEncryptedFile;
        #endregion

        #region Public Properties
        public string SelectedBackupFile
        {
            get => _selectedBackupFile;
            // The dependent notifications are raised before LoadBackupFileInfo runs, so for a
            // folder IsEncryptedBackup is first reported with the previous scan flag;
            // LoadBackupFileInfo raises the folder-related ones again once the scan is done.
            set
            {
                _selectedBackupFile = value;
                OnPropertyChanged(nameof(SelectedBackupFile));
                OnPropertyChanged(nameof(SelectedBackupFileText));
                OnPropertyChanged(nameof(HasSelectedFile));
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(CanValidatePassword));
                OnPropertyChanged(nameof(IsEncryptedBackup));
                OnPropertyChanged(nameof(IsFolderBackup));
                OnPropertyChanged(nameof(CanStartRestore));
                LoadBackupFileInfo();
            }
        }

        public string RestoreDestination
        {
            get => _restoreDestination;
            set
            {
                _restoreDestination = value;
                OnPropertyChanged(nameof(RestoreDestination));
                OnPropertyChanged(nameof(RestoreDestinationText));
                OnPropertyChanged(nameof(CanStartRestore));
            }
        }

        public string DecryptionPassword
        {
            get => _decryptionPassword;
            set
            {
                _decryptionPassword = value;
                OnPropertyChanged(nameof(DecryptionPassword));
                OnPropertyChanged(nameof(CanValidatePassword));
            }
        }

        public string ValidationMessage
        {
            get => _validationMessage;
            set
            {
                _validationMessage = value;
                OnPropertyChanged(nameof(ValidationMessage));
                OnPropertyChanged(nameof(HasValidationMessage));
            }
        }

        public bool IsPasswordValid
        {
            get => _isPasswordValid;
            // Notifies CanStartRestore as well, because an encrypted backup can only start once
            // this is true.
            set
            {
                _isPasswordValid = value;
                OnPropertyChanged(nameof(IsPasswordValid));
                OnPropertyChanged(nameof(CanStartRestore));
            }
        }

        /// <summary>
        /// Drives the visibility of the validation text; null and empty are both treated as no
        /// message.
        /// </summary>
        public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);

        public bool IsRestoring
        {
            get => _isRestoring;
            set
            {
                _isRestoring = value;
                OnPropertyChanged(nameof(IsRestoring));
            }
        }

        public int RestoreProgress
        {
            get => _restoreProgress;
            set
            {
                _restoreProgress = value;
                OnPropertyChanged(nameof(RestoreProgress));
            }
        }

        public string CurrentFile
        {
            get => _currentFile;
            set
            {
                _currentFile = value;
                OnPropertyChanged(nameof(CurrentFile));
            }
        }

        public string RestoreStatus
        {
            get => _restoreStatus;
            set
            {
                _restoreStatus = value;
                OnPropertyChanged(nameof(RestoreStatus));
            }
        }

        public bool OverwriteExisting
        {
            get => _overwriteExisting;
            set
            {
                _overwriteExisting = value;
                OnPropertyChanged(nameof(OverwriteExisting));
            }
        }

        public bool RestorePermissions
        {
            get => _restorePermissions;
            set
            {
                _restorePermissions = value;
                OnPropertyChanged(nameof(RestorePermissions));
            }
        }

        public string BackupType
        {
            get => _backupType;
            set
            {
                _backupType = value;
                OnPropertyChanged(nameof(BackupType));
            }
        }

        public DateTime? BackupDate
        {
            get => _backupDate;
            set
            {
                _backupDate = value;
                OnPropertyChanged(nameof(BackupDate));
            }
        }

        public string BackupSize
        {
            get => _backupSize;
            set
            {
                _backupSize = value;
                OnPropertyChanged(nameof(BackupSize));
            }
        }

        // Computed display properties
        public string SelectedBackupFileText => SelectedBackupFile ?? Loc.T("Restore_NoFileSelected");
        public string RestoreDestinationText => RestoreDestination ?? Loc.T("Restore_NoDestinationSelected");
        public bool HasSelectedFile => !string.IsNullOrEmpty(SelectedBackupFile);
        /// <summary>
        /// The empty state shows only when nothing is selected and no restore is running.
        /// </summary>
        public bool ShowEmptyState => !HasSelectedFile && !IsRestoring;

        /// <summary>
        /// True when the selected backup is a folder-style (versioned) backup,
        /// i.e. the selected path is a directory.
        /// </summary>
        public bool IsFolderBackup => HasSelectedFile && Directory.Exists(SelectedBackupFile);

        /// <summary>
        /// True when the selected backup is encrypted.
        /// For a file: the .enc extension. For a folder: at least one .enc file inside.
        /// </summary>
        public bool IsEncryptedBackup =>
            HasSelectedFile && (IsFolderBackup
                ? _folderContainsEncryptedFiles
                : SelectedBackupFile.EndsWith(".enc", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Non-encrypted backups can be validated without a password, which simply marks them
        /// valid. Example: a plain .zip with no password gives true, while a .enc file with an
        /// empty password gives false.
        /// </summary>
        public bool CanValidatePassword => HasSelectedFile && !IsRestoring &&
            (!IsEncryptedBackup || !string.IsNullOrEmpty(DecryptionPassword));
        /// <summary>
        /// A destination is always required, and an encrypted backup additionally needs a
        /// successful password check. Example: a .zip with a destination gives true at once, and a
        /// .zip.enc gives true only after ValidatePasswordAsync sets IsPasswordValid.
        /// </summary>
        public bool CanStartRestore => HasSelectedFile && !IsRestoring &&
            !string.IsNullOrEmpty(RestoreDestination) &&
            (IsPasswordValid || !IsEncryptedBackup);
        #endregion

        #region Commands
        public ICommand BrowseBackupFileCommand { get; }
        public ICommand BrowseBackupFolderCommand { get; }
        public ICommand BrowseDestinationCommand { get; }
        public ICommand ValidatePasswordCommand { get; }
        public ICommand StartRestoreCommand { get; }
        public ICommand CancelRestoreCommand { get; }
        public ICommand RefreshCommand { get; }
        #endregion

        /// <summary>
        /// A null history service is rejected at once, so every restore path can call it without
        /// checking.
        /// </summary>
        public RestoreViewModel(BackupHistoryService historyService)
        {
            _historyService = historyService ?? throw new ArgumentNullException(nameof(historyService));
            BrowseBackupFileCommand = new RelayCommand(BrowseBackupFile);
            BrowseBackupFolderCommand = new RelayCommand(BrowseBackupFolder);
            BrowseDestinationCommand = new RelayCommand(BrowseDestination);
            // The async handlers are wrapped in lambdas because RelayCommand takes a plain
            // delegate; their exceptions are handled inside the awaited methods.
            ValidatePasswordCommand = new RelayCommand(async () => await ValidatePasswordAsync());
            StartRestoreCommand = new RelayCommand(async () => await StartRestoreAsync());
            CancelRestoreCommand = new RelayCommand(CancelRestore);
            RefreshCommand = new RelayCommand(Refresh);
        }

        #region Command Handlers
        /// <summary>
        /// Lets the user pick a single backup file and then clears the password, the validation
        /// result and the destination, so a check made for the previous backup cannot unlock the
        /// new one.
        /// </summary>
        private void BrowseBackupFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = Loc.T("Tasks_RestoreSelectFile"),
                Filter = Loc.T("Tasks_RestoreFilter")
            };

            if (dialog.ShowDialog() == true)
            {
                // Assigned first so LoadBackupFileInfo runs before the dependent state is cleared.
                SelectedBackupFile = dialog.FileName;
                IsPasswordValid = false;
                ValidationMessage = null;
                DecryptionPassword = null;
                RestoreDestination = null;
            }
        }

        /// <summary>
        /// Same reset as BrowseBackupFile but for a folder backup; a cancelled dialog returns an
        /// empty result and leaves the current selection unchanged.
        /// </summary>
        private void BrowseBackupFolder()
        {
            var folder = DialogHelper.SelectFolder(Loc.T("Restore_SelectBackupFolder"));
            if (string.IsNullOrEmpty(folder))
                return;

            SelectedBackupFile = folder;
            IsPasswordValid = false;
            ValidationMessage = null;
            DecryptionPassword = null;
            RestoreDestination = null;
        }

        private void BrowseDestination()
        {
            // allowCreate lets the user create a new folder to restore into.
            var folder = DialogHelper.SelectFolder(Loc.T("Tasks_RestoreSelectFolder"), allowCreate: true);
            if (!string.IsNullOrEmpty(folder))
            {
                // The destination is changed only when the dialog returns a folder, so cancelling
                // keeps the previous choice.
                RestoreDestination = folder;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Fills BackupType, BackupSize and BackupDate for the current selection. For folders it
        /// also sets the encrypted flag and the probe file that the password check and the
        /// enablement flags depend on.
        /// </summary>
        private void LoadBackupFileInfo()
        {
            // Reset before any early return so a previous folder's encryption state never carries
            // over to a file or to an empty selection.
            _folderContainsEncryptedFiles = false;
            _folderFirstEncryptedFile = null;

            if (string.IsNullOrEmpty(SelectedBackupFile))
            {
                BackupType = null;
                BackupDate = null;
                BackupSize = null;
                return;
            }

            if (Directory.Exists(SelectedBackupFile))
            {
                try
                {
                    var folder = new DirectoryInfo(SelectedBackupFile);
                    // Recursive listing; an unreadable subfolder throws and lands in the catch
                    // below.
                    var allFiles = folder.GetFiles("*", SearchOption.AllDirectories);
                    long size = 0; int count = 0;
                    foreach (var f in allFiles)
                    {
                        // Encryption sidecar files are left out of the file count and the total
                        // size, since they are not user data.
                        if (f.Name.EndsWith(".enc.info", StringComparison.OrdinalIgnoreCase)) continue;
                        if (f.Name.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                        {
                            _folderContainsEncryptedFiles = true;
                            // ??= keeps the first match. Example: if a\x.enc is listed before
                            // b\y.enc, the password is checked against a\x.enc.
                            _folderFirstEncryptedFile ??= f.FullName;
                        }
                        size += f.Length; count++;
                    }

                    // Example: a folder with 12 files, one of them .enc, gets the encrypted-folder
                    // type label with a count of 12.
                    BackupType = Loc.F(_folderContainsEncryptedFiles ? "Restore_EncryptedFolderType" : "Restore_FolderType", Loc.Count(count, "Files"));
                    BackupSize = FormatFileSize(size);
                    BackupDate = folder.LastWriteTime;
                }
                catch (Exception ex)
                {
                    Logger.Log($"[RestoreViewModel] Lecture du dossier impossible : {ex.Message}");
                    // Only the type is replaced here; size and date keep whatever they held
                    // before.
                    BackupType = Loc.T("Restore_UnreadableFolderType");
                }
                // Raised again after the scan because IsEncryptedBackup for a folder reads the
                // flag set above.
                OnPropertyChanged(nameof(IsFolderBackup));
                OnPropertyChanged(nameof(IsEncryptedBackup));
                OnPropertyChanged(nameof(CanValidatePassword));
                OnPropertyChanged(nameof(CanStartRestore));
            }
            else if (!File.Exists(SelectedBackupFile))
            {
                // The path is neither a folder nor a file, for example if it was removed after
                // being picked, so the info fields are cleared.
                BackupType = null;
                BackupDate = null;
                BackupSize = null;
            }
            else
            {
                try
                {
                    var fileInfo = new FileInfo(SelectedBackupFile);
                    // The file's creation time is used by default and may be replaced below by the
                    // date stored in the sidecar metadata.
                    BackupDate = fileInfo.CreationTime;
                    BackupSize = FormatFileSize(fileInfo.Length);

                    // .zip.enc is tested before .zip and .enc because such a name also ends with
                    // .enc. Example: data.zip.enc is labelled an encrypted archive, not an
                    // encrypted file.
                    if (SelectedBackupFile.EndsWith(".zip.enc", StringComparison.OrdinalIgnoreCase))
                    {
                        BackupType = Loc.T("Restore_EncryptedArchiveType");
                    }
                    else if (SelectedBackupFile.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        BackupType = Loc.T("Restore_ArchiveType");
                    }
                    else if (SelectedBackupFile.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                    {
                        BackupType = Loc.T("Restore_EncryptedFileType");
                    }
                    else
                    {
                        BackupType = Loc.T("Restore_FileType");
                    }

                    // Read original date from encryption metadata if available
                    var metadataPath = $"{SelectedBackupFile}.info";
                    // The sidecar is named "<backup>.info" and holds JSON; its date is used only
                    // when it is set, and any read or parse error is ignored so the type and size
                    // above still show.
                    if (File.Exists(metadataPath))
                    {
                        try
                        {
                            var json = File.ReadAllText(metadataPath);
                            var metadata = Newtonsoft.Json.JsonConvert.DeserializeObject<EncryptedFileMetadata>(json);
                            if (metadata != null && metadata.EncryptionDate != default(DateTime))
                            {
                                BackupDate = metadata.EncryptionDate;
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged, and the fields set before the failure keep their
                    // values.
                    Logger.Log($"[RestoreViewModel] Erreur lors du chargement des infos du fichier : {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Delegates formatting to SizeFormatter so sizes look the same across the app.
        /// </summary>
        private static string FormatFileSize(long bytes) => SizeFormatter.FormatBytes(bytes);

        /// <summary>
        /// Sets IsPasswordValid and a message for the current selection. A non-encrypted backup
        /// passes at once, an empty password leaves the state unchanged, and otherwise one
        /// encrypted file is test-decrypted.
        /// </summary>
        internal async Task ValidatePasswordAsync()
        {
            if (string.IsNullOrEmpty(SelectedBackupFile))
                return;

            if (!IsEncryptedBackup)
            {
                IsPasswordValid = true;
                ValidationMessage = Loc.T("Restore_NotEncrypted");
                return;
            }

            if (string.IsNullOrEmpty(DecryptionPassword))
                return;

            ValidationMessage = Loc.T("Restore_Validating");
            // Cleared before the await so CanStartRestore stays false while the check runs.
            IsPasswordValid = false;

            try
            {
                // Dossier chiffré : on vérifie le mot de passe avec le premier fichier .enc trouvé.
                var probeFile = IsFolderBackup ? _folderFirstEncryptedFile : SelectedBackupFile;
                // With no path to test, the backup is accepted as valid and a message says no
                // encrypted file was found.
                if (string.IsNullOrEmpty(probeFile))
                {
                    IsPasswordValid = true;
                    ValidationMessage = Loc.T("Restore_NoEncryptedFile");
                    return;
                }
                // For a folder only this one file is tested; files encrypted with another password
                // show up later as per-file failures in RestoreFolderAsync.
                var isValid = await EncryptionHelper.VerifyPasswordAsync(probeFile, DecryptionPassword);
                IsPasswordValid = isValid;
                ValidationMessage = isValid ? Loc.T("Restore_PasswordValid") : Loc.T("Restore_PasswordInvalid");
            }
            catch (Exception ex)
            {
                // Any exception from the check counts as an invalid password, and the exception
                // text is shown to the user.
                IsPasswordValid = false;
                ValidationMessage = Loc.F("Restore_ErrorStatus", ex.Message);
            }
        }

        /// <summary>
        /// Runs one restore from start to finish: it sets the busy state, runs the matching routine
        /// off the UI thread, records the result in history and tells the user.
        /// </summary>
        private async Task StartRestoreAsync()
        {
            // Re-checked here because the command can be invoked whatever the current state.
            if (!CanStartRestore)
                return;

            IsRestoring = true;
            RestoreProgress = 0;
            CurrentFile = Loc.T("Restore_Preparing");
            RestoreStatus = Loc.T("Restore_Initializing");
            // A fresh source per run; the routines read its token through the field, so
            // CancelRestore reaches the run in progress.
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                await Task.Run(async () =>
                {
                    // The folder check comes first, then the suffixes from most to least specific.
                    // Example: notes.txt.enc goes to RestoreEncryptedFileAsync, backup.zip.enc to
                    // RestoreEncryptedArchiveAsync, and backup.zip to RestoreArchiveAsync.
                    if (IsFolderBackup)
                    {
                        // Sauvegarde dossier/versionnée : restauration fichier par fichier en conservant l'arborescence.
                        await RestoreFolderAsync();
                    }
                    else if (SelectedBackupFile.EndsWith(".zip.enc", StringComparison.OrdinalIgnoreCase))
                    {
                        await RestoreEncryptedArchiveAsync();
                    }
                    else if (SelectedBackupFile.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                    {
                        await RestoreEncryptedFileAsync();
                    }
                    else if (SelectedBackupFile.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        await RestoreArchiveAsync();
                    }
                    else
                    {
                        throw new InvalidOperationException(Loc.T("Restore_UnsupportedFormat"));
                    }
                }, _cancellationTokenSource.Token);
                
                // Reached only when the routine returns normally. RestoreFolderAsync throws when
                // any file fails, so a partial folder restore is recorded as a failure.
                await _historyService.AddRestoreEntryAsync(SelectedBackupFile, RestoreDestination, true, null);
                
                // After the user dismisses the message, Explorer opens the destination and the
                // selection is cleared. Clearing the selection also clears the type, size and date
                // through LoadBackupFileInfo.
                MessageBox.Show(
                    Loc.F("Restore_DoneIn", RestoreDestination),
                    Loc.T("Restore_DoneTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Open destination folder
                System.Diagnostics.Process.Start("explorer.exe", RestoreDestination);
                
                // Reset form after successful restore
                SelectedBackupFile = null;
            }
            catch (OperationCanceledException)
            {
                // Catches cancellations raised by the per-file check, by the extraction loop and
                // by the decryption calls.
                RestoreStatus = Loc.T("Restore_Cancelled");
                await _historyService.AddRestoreEntryAsync(SelectedBackupFile, RestoreDestination, false, Loc.T("Restore_CancelledByUser"));
            }
            catch (Exception ex)
            {
                // The message is shown in the status line, written to history and shown in a
                // dialog.
                RestoreStatus = Loc.F("Restore_ErrorStatus", ex.Message);
                await _historyService.AddRestoreEntryAsync(SelectedBackupFile, RestoreDestination, false, ex.Message);
                MessageBox.Show(
                    Loc.F("Restore_Error", ex.Message),
                    Loc.T("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every outcome so the screen leaves the busy state and CancelRestore
                // stops reaching a disposed source.
                IsRestoring = false;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Decrypts the archive to a temporary zip file and then extracts it. Progress moves to 10,
        /// then 40 after decryption, and then from 40 to 100 during extraction.
        /// </summary>
        internal async Task RestoreEncryptedArchiveAsync()
        {
            CurrentFile = Loc.T("Restore_DecryptingArchive");
            RestoreProgress = 10;
            
            // A GUID in the name keeps concurrent or leftover temporary files from colliding.
            var tempZipPath = Path.Combine(Path.GetTempPath(), $"NexRestore_{Guid.NewGuid()}.zip");
            
            try
            {
                // Decrypt to temp file
                await EncryptionHelper.DecryptFileAsync(
                    SelectedBackupFile, 
                    tempZipPath, 
                    DecryptionPassword,
                    _cancellationTokenSource?.Token ?? CancellationToken.None);
                
                // The decryption call reports no progress of its own, so the bar jumps from 10 to
                // 40 once it finishes.
                RestoreProgress = 40;
                CurrentFile = Loc.T("Restore_ExtractingFiles");
                
                // Extract
                await ExtractArchiveWithProgress(tempZipPath, RestoreDestination);
                
            }
            finally
            {
                // Cleanup of temp file
                if (File.Exists(tempZipPath))
                {
                    // Runs after success, failure and cancellation alike; if deletion fails, the
                    // file is left in the temp folder without an error.
                    try { File.Delete(tempZipPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Decrypts one .enc file into the destination, naming it after the original name in the
        /// sidecar metadata or, failing that, after the encrypted name minus its extension.
        /// </summary>
        internal async Task RestoreEncryptedFileAsync()
        {
            CurrentFile = Loc.T("Restore_DecryptingFile");
            RestoreProgress = 20;
            
            // Try to read original filename from metadata
            var metadataPath = $"{SelectedBackupFile}.info";
            string originalFileName;
            
            if (File.Exists(metadataPath))
            {
                var json = File.ReadAllText(metadataPath);
                var metadata = Newtonsoft.Json.JsonConvert.DeserializeObject<EncryptedFileMetadata>(json);
                // A missing name in the metadata falls back to a fixed default name.
                originalFileName = metadata?.OriginalFileName ?? "decrypted_file";
            }
            else
            {
                // Fallback: remove .enc extension
                var encryptedName = Path.GetFileName(SelectedBackupFile);
                // Example: report.pdf.enc becomes report.pdf; the last four characters are exactly
                // ".enc".
                originalFileName = encryptedName.EndsWith(".enc", StringComparison.OrdinalIgnoreCase) 
                    ? encryptedName.Substring(0, encryptedName.Length - 4) 
                    : "decrypted_file";
            }
            
            // A trailing separator is added so the prefix check below cannot match a sibling
            // folder. Example: for root C:\Out\, the path C:\Out2\x fails the test.
            var destinationRoot = Path.GetFullPath(RestoreDestination);
            if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar))
                destinationRoot += Path.DirectorySeparatorChar;
            // GetFullPath resolves any ".." in the stored name. Example: a name of ..\evil.txt
            // resolves outside the root and is refused with a SecurityException.
            var outputPath = Path.GetFullPath(Path.Combine(destinationRoot, originalFileName));

            // Le fichier restauré doit rester sous le dossier de destination.
            if (!outputPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException(Loc.F("Restore_PathRefused", originalFileName));
            
            // Handle existing file
            if (File.Exists(outputPath) && !OverwriteExisting)
            {
                // Without overwrite, an existing file is kept and the output goes to the next free
                // " (n)" name.
                outputPath = GetUniqueFileName(outputPath);
            }
            
            // Progress stays at 20 until decryption finishes, then jumps to 100.
            await EncryptionHelper.DecryptFileAsync(
                SelectedBackupFile, 
                outputPath, 
                DecryptionPassword,
                _cancellationTokenSource?.Token ?? CancellationToken.None);
            
            RestoreProgress = 100;
            CurrentFile = Loc.F("Restore_FileRestored", originalFileName);
        }

        /// <summary>
        /// Extracts a plain zip straight from the selected file; progress goes from the 0 set at
        /// start to the 40–100 range of the extraction.
        /// </summary>
        internal async Task RestoreArchiveAsync()
        {
            CurrentFile = Loc.T("Restore_ExtractingArchive");
            await ExtractArchiveWithProgress(SelectedBackupFile, RestoreDestination);
        }

        /// <summary>
        /// Restaure une sauvegarde dossier / versionnée : parcourt l'arborescence source
        /// et recopie chaque fichier vers la destination en conservant les sous-dossiers,
        /// en déchiffrant les fichiers .enc au passage (l'extension .enc est retirée).
        /// </summary>
        internal async Task RestoreFolderAsync()
        {
            // Full paths are needed so GetRelativePath and the prefix checks compare like with
            // like.
            var sourceRoot = Path.GetFullPath(SelectedBackupFile);
            var destRoot = Path.GetFullPath(RestoreDestination);
            if (!destRoot.EndsWith(Path.DirectorySeparatorChar))
                destRoot += Path.DirectorySeparatorChar;
            // Creates the destination up front so restoring into a folder that does not exist yet
            // works.
            Directory.CreateDirectory(destRoot);

            CurrentFile = Loc.T("Restore_ScanningFolder");
            RestoreProgress = 5;

            // Liste des fichiers à restaurer (hors archive des versions + fichiers .info orphelins).
            var allFilesArr = await Task.Run(() => Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories));
            // Files inside the top-level versions folder, metadata files named
            // BackupService.MetadataFile at any depth, encryption sidecars and the catalog folder
            // are all left out. Example: a path relative to the root that starts with the versions
            // folder name and a separator is skipped.
            var versionsPrefix = BackupService.VersionsFolder + Path.DirectorySeparatorChar;
            var filesArr = allFilesArr
                .Where(f => !f.EndsWith(".enc.info", StringComparison.OrdinalIgnoreCase))
                .Where(f => !string.Equals(Path.GetFileName(f), BackupService.MetadataFile, StringComparison.OrdinalIgnoreCase))
                .Where(f => !Path.GetRelativePath(sourceRoot, f).StartsWith(versionsPrefix, StringComparison.OrdinalIgnoreCase))
                // Catalogues d'indexation : artefacts internes, pas des fichiers de l'utilisateur.
                .Where(f => !Path.GetRelativePath(sourceRoot, f)
                    .StartsWith(BackupCatalog.FolderName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // A folder with nothing left after filtering is an error, so it is recorded as a
            // failed restore rather than an empty success.
            if (filesArr.Length == 0)
                throw new InvalidOperationException(Loc.T("Restore_EmptyFolder"));
            int written = 0, failed = 0;
            var errors = new List<string>();

            foreach (var sourceFile in filesArr)
            {
                // Checked between files; a file already being decrypted is stopped by the token
                // passed to DecryptFileAsync.
                _cancellationTokenSource?.Token.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(sourceRoot, sourceFile);
                // Example: docs\a.txt.enc is marked encrypted and restored as docs\a.txt; other
                // files keep their relative path unchanged.
                var encrypted = relative.EndsWith(".enc", StringComparison.OrdinalIgnoreCase);
                // Nom final : le fichier source sans l'extension .enc (si chiffré)
                var finalRelative = encrypted ? relative[..^4] : relative;
                // A path that resolves outside destRoot is counted as failed and skipped, while
                // the remaining files are still restored.
                var targetPath = Path.GetFullPath(Path.Combine(destRoot, finalRelative));

                // Protection path-traversal : le chemin de destination doit rester sous destRoot.
                if (!targetPath.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(Loc.F("Restore_PathRefused", relative));
                    failed++;
                    continue;
                }

                try
                {
                    var targetDir = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrEmpty(targetDir))
                        Directory.CreateDirectory(targetDir);

                    // After this a new name never exists yet, so File.Copy with overwrite false
                    // does not fail on it.
                    if (File.Exists(targetPath) && !OverwriteExisting)
                        targetPath = GetUniqueFileName(targetPath);

                    CurrentFile = Loc.F("Restore_RestoringFile", Path.GetFileName(finalRelative));

                    if (encrypted)
                    {
                        // Without a password each encrypted file fails on its own and is listed
                        // among the errors, while unencrypted files are still copied.
                        if (string.IsNullOrEmpty(DecryptionPassword))
                            throw new InvalidOperationException(Loc.T("Restore_PasswordRequired"));
                        await EncryptionHelper.DecryptFileAsync(sourceFile, targetPath, DecryptionPassword,
                            _cancellationTokenSource?.Token ?? CancellationToken.None);
                    }
                    else
                    {
                        // Copied on the thread pool so large files do not hold up the loop's
                        // continuation.
                        await Task.Run(() => File.Copy(sourceFile, targetPath, OverwriteExisting));
                    }

                    // Conserver les dates/attributs d'origine si demandé
                    if (RestorePermissions)
                        TryRestoreFileMetadata(sourceFile, targetPath);
                    // Counted even when TryRestoreFileMetadata failed, because that method only
                    // logs its errors.
                    written++;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so a cancellation stops the whole restore instead of being counted
                    // as one failed file.
                    throw;
                }
                catch (Exception ex)
                {
                    errors.Add($"{relative} : {ex.Message}");
                    failed++;
                }

                // Processed files are mapped onto the range 5 to 95. Example: 3 of 6 files gives 5
                // + 45 = 50, and the last file gives 95 before the final 100.
                RestoreProgress = 5 + (int)((written + failed) * 90.0 / filesArr.Length);
                RestoreStatus = Loc.F("Restore_FilesRestored", written, filesArr.Length);
            }

            RestoreProgress = 100;
            if (failed > 0)
            {
                Logger.Log($"[Restauration] {failed} echec(s) sur {filesArr.Length} fichier(s).");
                // Reporter au moins un échantillon des motifs réels (ex : échec de déchiffrement)
                // au lieu de ne signaler que le compte — l'utilisateur doit pouvoir agir.
                var detail = string.Join("\n", errors.Take(10));
                if (errors.Count > 10) detail += "\n" + Loc.F("Restore_MoreErrors", errors.Count - 10);
                throw new InvalidOperationException(
                    Loc.F("Restore_SomeFailed", failed, filesArr.Length, detail));
            }
            CurrentFile = Loc.F("Restore_AllRestored", Loc.Count(filesArr.Length, "Files"));
        }

        /// <summary>
        /// Extracts every file entry under destinationPath. Entries that would land outside it are
        /// skipped and counted, and after the loop those blocked entries raise a SecurityException.
        /// </summary>
        private async Task ExtractArchiveWithProgress(string archivePath, string destinationPath)
        {
            await Task.Run(() =>
            {
                var destinationRoot = Path.GetFullPath(destinationPath);
                if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar))
                {
                    destinationRoot += Path.DirectorySeparatorChar;
                }

                // Directory.CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(destinationRoot);

                using var archive = System.IO.Compression.ZipFile.OpenRead(archivePath);
                var totalFiles = archive.Entries.Count;
                var extractedFiles = 0;
                var blocked = 0;

                foreach (var entry in archive.Entries)
                {
                    // The shared source is checked before each entry; cancelling leaves the
                    // entries already extracted in place.
                    if (_cancellationTokenSource?.IsCancellationRequested ?? false)
                        throw new OperationCanceledException();

                    // Counted before directory entries are skipped, so folders count towards
                    // progress too. Example: with 4 entries, the second sets progress to 40 + 30 =
                    // 70.
                    extractedFiles++;

                    if (totalFiles > 0)
                    {
                        RestoreProgress = 40 + (int)((extractedFiles / (double)totalFiles) * 60);
                        RestoreStatus = Loc.F("Restore_FilesExtracted", extractedFiles, totalFiles);
                    }

                    // Directory entries have an empty Name; their folders are created when a file
                    // inside them is written.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;

                    // Protection ZipSlip : le chemin de destination DOIT rester dans la destination
                    var entryDestination = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
                    // A blocked entry does not stop the loop, so the legitimate entries are still
                    // written before the exception below.
                    if (!entryDestination.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        blocked++;
                        Logger.Log($"[Restauration] Entree REFUSEE (hors du dossier cible) : {entry.FullName}");
                        continue;
                    }

                    var destinationDir = Path.GetDirectoryName(entryDestination);
                    if (!string.IsNullOrEmpty(destinationDir))
                    {
                        Directory.CreateDirectory(destinationDir);
                    }

                    CurrentFile = Loc.F("Restore_ExtractingFile", entry.Name);

                    // Handle existing file
                    if (File.Exists(entryDestination) && !OverwriteExisting)
                    {
                        entryDestination = GetUniqueFileName(entryDestination);
                    }

                    // The overwrite flag matches OverwriteExisting; when it is false the path
                    // above was already made unique.
                    entry.ExtractToFile(entryDestination, OverwriteExisting);
                }

                if (blocked > 0)
                    throw new SecurityException(Loc.F("Restore_ZipSlip", blocked));
            });
        }

        /// <summary>
        /// Copies the creation time, write time and attributes of the source onto the restored
        /// file; errors are logged as warnings and never stop the restore.
        /// </summary>
        private static void TryRestoreFileMetadata(string sourceFile, string restoredFile)
        {
            try
            {
                if (!File.Exists(restoredFile))
                    return;

                var source = new FileInfo(sourceFile);
                // UTC values are used so the times carry over unchanged whatever the local time
                // zone.
                File.SetCreationTimeUtc(restoredFile, source.CreationTimeUtc);
                File.SetLastWriteTimeUtc(restoredFile, source.LastWriteTimeUtc);

                // Retirer ReadOnly pour que le fichier restauré reste immédiatement modifiable.
                var attributes = source.Attributes
                    & ~FileAttributes.ReadOnly
                    & ~FileAttributes.ReparsePoint; // un point d'analyse ne s'applique pas à une copie ordinaire

                File.SetAttributes(restoredFile, attributes);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[Restauration] Attributs non restaures pour {restoredFile} : {ex.Message}");
            }
        }

        /// <summary>
        /// Finds a free name by adding " (n)" before the extension. Example: report.pdf becomes
        /// report (1).pdf, then report (2).pdf if that one exists too, each time starting again
        /// from the original base name.
        /// </summary>
        private string GetUniqueFileName(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            var extension = Path.GetExtension(filePath);
            var counter = 1;

            while (File.Exists(filePath))
            {
                // The directory comes from the original path, so every candidate stays in the same
                // folder.
                filePath = Path.Combine(directory, $"{fileNameWithoutExt} ({counter}){extension}");
                counter++;
            }

            return filePath;
        }

        /// <summary>
        /// Only signals the token; the running routine notices it at its next check and the
        /// unwinding happens in StartRestoreAsync.
        /// </summary>
        private void CancelRestore()
        {
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Clears the selection, password and progress, but keeps the overwrite and permission
        /// options as the user set them.
        /// </summary>
        private void Refresh()
        {
            SelectedBackupFile = null;
            RestoreDestination = null;
            DecryptionPassword = null;
            ValidationMessage = null;
            IsPasswordValid = false;
            RestoreProgress = 0;
            CurrentFile = null;
            RestoreStatus = null;
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers pass nameof values explicitly, so computed properties can be notified from other
        /// setters.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
