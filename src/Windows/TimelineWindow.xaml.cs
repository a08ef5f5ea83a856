/*
 * Browses a task's backup points, destination by destination, and restores from them. Loading,
 * navigation and the restore itself are done by TimelineViewModel. This window passes list
 * selections on to it, supplies the password and conflict dialogs as callbacks, and runs a restore
 * with a progress bar and cancellation. _syncingPoint breaks the loop between the model's index
 * changes and PointsList's selection. _passwordGiven turns a repeated password request into an
 * "invalid password" prompt until another destination is chosen. Closing the window cancels any
 * running restore and disposes the model.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;
using CalreZo.ViewModels;

namespace CalreZo.Windows
{
    /// <summary>
    /// « Remonter le temps » : les sauvegardes d'une tâche, point par point, pour parcourir et restaurer.
    /// </summary>
    public partial class TimelineWindow : MahApps.Metro.Controls.MetroWindow
    {
        private readonly TimelineViewModel _viewModel;
        /// <summary>
        /// Set only while a restore runs, so Closed can cancel it.
        /// </summary>
        private CancellationTokenSource? _restoreCts;
        // Le point choisi suit la position du modèle sans relancer de chargement
        private bool _syncingPoint;
        // Un mot de passe déjà saisi : une nouvelle demande veut dire qu'il était faux
        private bool _passwordGiven;

        public TimelineWindow(BackupTask task, DateTime? initialDate = null)
        {
            InitializeComponent();
            Title += " — " + task.Name;

            // The history service is null when the current application is not App.
            _viewModel = new TimelineViewModel(task, (Application.Current as App)?.GetHistoryService());
            _viewModel.AskPassword = AskPassword;
            _viewModel.CurrentIndexChanged += (_, _) =>
            {
                // The flag surrounds the programmatic selection, so PointsList_SelectionChanged
                // does not call GoToAsync again for the point the model has just moved to.
                _syncingPoint = true;
                PointsList.SelectedIndex = _viewModel.CurrentIndex;
                PointsList.ScrollIntoView(PointsList.SelectedItem);
                _syncingPoint = false;
            };
            DataContext = _viewModel;

            Loaded += async (_, _) =>
            {
                // The first available destination is opened, or else the first in the list; with
                // no destinations at all, nothing is opened.
                var first = _viewModel.Destinations.FirstOrDefault(d => d.IsAvailable) ?? _viewModel.Destinations.FirstOrDefault();
                if (first != null) await _viewModel.OpenAsync(first, initialDate);
            };
            Closed += (_, _) =>
            {
                _restoreCts?.Cancel();
                _viewModel.Dispose();
            };
        }

        private string? AskPassword()
        {
            var dialog = new PasswordDialog { Owner = this, BackupPath = _viewModel.SelectedDestination?.Path };
            // Reaching this line again after a password was returned means the model asked once
            // more, so the previous password is reported as wrong.
            if (_passwordGiven) dialog.TxtDialogSubtitle.Text = Loc.T("Restore_PasswordInvalid");
            // Cancelling returns null to the model.
            if (dialog.ShowDialog() != true) return null;
            _passwordGiven = true;
            return dialog.Password;
        }

        /// <summary>
        /// The dialog is modal, so the answer is ready on return; it is wrapped in a completed task
        /// to fit the model's asynchronous callback.
        /// </summary>
        private Task<RestoreConflictAnswer> AskConflict(string path)
        {
            var dialog = new RestoreConflictDialog(path) { Owner = this };
            dialog.ShowDialog();
            return Task.FromResult(dialog.Answer);
        }

        private async void DestinationBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The comparison keeps the destination that is already open from being reopened.
            if (DestinationBox.SelectedItem is TimelineDestinationItem destination && destination != _viewModel.SelectedDestination)
            {
                _passwordGiven = false; // autre destination : la première demande n'est pas un refus
                await _viewModel.OpenAsync(destination);
            }
        }

        private async void PointsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is -1 when the list is cleared or has no selection.
            if (!_syncingPoint && PointsList.SelectedIndex >= 0)
                await _viewModel.GoToAsync(PointsList.SelectedIndex);
        }

        private void Parent_Click(object sender, RoutedEventArgs e) => _viewModel.OpenParentFolder();

        private void Crumb_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: string path }) _viewModel.OpenFolder(path);
        }

        private async void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Versions are only loaded when exactly one file is selected; a folder or a multiple
            // selection clears the list.
            if (ItemsList.SelectedItems.Count == 1 && ItemsList.SelectedItem is TimelineEntryItem { IsFolder: false } item)
                await _viewModel.LoadVersionsAsync(item);
            else
                _viewModel.Versions.Clear();
        }

        private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ItemsList.SelectedItem is not TimelineEntryItem item) return;
            if (item.IsFolder) _viewModel.OpenFolder(item.RelativePath);
            else await PreviewAsync(item);
        }

        private async void VersionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (VersionsList.SelectedItem is not TimelineVersionItem version) return;
            // Le point change, la liste des fichiers est refaite : le même fichier est resélectionné,
            // ce qui recharge ses versions avec la version choisie marquée courante.
            var path = (ItemsList.SelectedItem as TimelineEntryItem)?.RelativePath;
            // GoToAsync rebuilds Items, so the old file object is gone. The file is found again by
            // path, ignoring case; if it is absent at that point, nothing is selected.
            await _viewModel.GoToAsync(version.PointIndex);
            ItemsList.SelectedItem = _viewModel.Items.FirstOrDefault(i => string.Equals(i.RelativePath, path, StringComparison.OrdinalIgnoreCase));
        }

        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (ItemsList.SelectedItem is TimelineEntryItem { IsFolder: false } item) await PreviewAsync(item);
        }

        /// <summary>Copie en lecture seule dans le dossier temporaire, ouverte avec le programme associé.</summary>
        private async Task PreviewAsync(TimelineEntryItem item)
        {
            try
            {
                var path = await _viewModel.PreviewAsync(item, CancellationToken.None);
                // A null path means there is nothing to open.
                if (path != null) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The handler is async void, so errors are shown here instead of propagating.
                MessageBox.Show(this, Loc.F("Timeline_ReadError", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Restaure la sélection à sa place d'origine, ou dans un dossier choisi (« Restaurer vers… »).</summary>
        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            var selection = ItemsList.SelectedItems.OfType<TimelineEntryItem>().ToList();
            if (selection.Count == 0)
            {
                MessageBox.Show(this, Loc.T("Timeline_SelectToRestore"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string? target = null;
            // One handler serves both buttons. Only "Restore to…" asks for a folder, and
            // cancelling that dialog stops the restore; a null target sends files back to their
            // original places.
            if (sender == BtnRestoreTo)
            {
                target = DialogHelper.SelectFolder(Loc.T("Tasks_RestoreSelectFolder"), allowCreate: true);
                if (target == null) return;
            }

            _restoreCts = new CancellationTokenSource();
            BtnRestore.IsEnabled = BtnRestoreTo.IsEnabled = false;
            RestoreBar.Visibility = Visibility.Visible;
            var progress = new Progress<(int done, int total)>(p =>
            {
                // A Maximum of at least 1 keeps the bar valid when the total is 0.
                RestoreBar.Maximum = Math.Max(1, p.total);
                RestoreBar.Value = p.done;
            });
            try
            {
                // Cancellation, for instance when the window closes, ends quietly without a
                // message.
                var summary = await _viewModel.RestoreAsync(selection, target, AskConflict, progress, _restoreCts.Token);
                ShowSummary(summary);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                MessageBox.Show(this, Loc.F("Restore_Error", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnRestore.IsEnabled = BtnRestoreTo.IsEnabled = true;
                RestoreBar.Visibility = Visibility.Collapsed;
                // Disposed and cleared in every case, so Closed only ever cancels a live source.
                _restoreCts?.Dispose();
                _restoreCts = null;
            }
        }

        private void ShowSummary(TimelineRestoreSummary summary)
        {
            var text = Loc.F("Timeline_RestoreSummary", summary.Restored, SizeFormatter.FormatBytes(summary.Bytes), summary.Skipped, summary.Failed);
            // At most ten errors are listed and the rest are counted: 13 errors show ten lines
            // followed by "3 more".
            if (summary.Errors.Count > 0)
                text += "\n\n" + string.Join("\n", summary.Errors.Take(10));
            if (summary.Errors.Count > 10)
                text += "\n" + Loc.F("Restore_MoreErrors", summary.Errors.Count - 10);
            // The warning icon appears when at least one item failed.
            MessageBox.Show(this, text, Loc.T("Restore_DoneTitle"), MessageBoxButton.OK,
                summary.Failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
