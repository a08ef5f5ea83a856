/*
 * Shows a modal warning that lists the reasons and examples of suspicious activity for a task, and
 * reports whether the user chose to go ahead. The two static entry points build the dialog from
 * either a SuspicionReport (before a backup) or a ProtectionHold (a held scheduled task). Each
 * then anchors it to a visible owner or centres it on screen, blocks on ShowDialog, and returns
 * Proceed. Proceed becomes true only after a second Yes/No confirmation, so Stop or the window's
 * close button returns false.
 */
using System.Collections.Generic;
using System.Windows;
using MahApps.Metro.Controls;
using CalreZo.Services;

namespace CalreZo.Windows
{
    /// <summary>Pop-up d'avertissement d'activité suspecte.</summary>
    public partial class SuspiciousActivityDialog : MetroWindow
    {
        /// <summary>VRAI si l'utilisateur confirme qu'il veut continuer malgré l'alerte.</summary>
        public bool Proceed { get; private set; }

        /// <summary>
        /// Private so that only the two static helpers create it; beforeBackup picks both the
        /// subtitle and the label of the stop button.
        /// </summary>
        private SuspiciousActivityDialog(string taskName, IEnumerable<string> reasons,
            IEnumerable<string> examples, bool beforeBackup)
        {
            InitializeComponent();

            TxtTitle.Text = Loc.F("Guard_DialogTitle", Loc.Quote(taskName));
            TxtSubtitle.Text = Loc.T(beforeBackup ? "Guard_DialogBefore" : "Guard_DialogOnHold");
            ReasonsList.ItemsSource = reasons;
            ExamplesList.ItemsSource = examples;
            TxtAdvice.Text = Loc.T("Guard_DialogAdvice");
            TxtProceed.Text = Loc.T("Guard_ItIsNormal");
            TxtStop.Text = Loc.T(beforeBackup ? "Guard_StopBackup" : "Common_Close");

            // Played on Loaded rather than in the constructor so the sound coincides with the
            // window actually appearing.
            Loaded += (_, _) => System.Media.SystemSounds.Exclamation.Play();
        }

        /// <summary>Alerte avant une sauvegarde : VRAI si on la lance quand même.</summary>
        public static bool AskBeforeBackup(Window? owner, string taskName, SuspicionReport report)
        {
            var dialog = new SuspiciousActivityDialog(taskName, report.Reasons,
                report.Examples, beforeBackup: true);
            // A null or hidden owner is not attached; the dialog is centred on the screen instead.
            if (owner != null && owner.IsVisible) dialog.Owner = owner;
            else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowDialog();
            // Read after ShowDialog returns; still false unless Proceed_Click ran to completion.
            return dialog.Proceed;
        }

        /// <summary>Alerte sur une tâche planifiée en attente : VRAI si elle est quand même lancée.</summary>
        public static bool ShowHold(Window? owner, string taskName, Models.ProtectionHold hold)
        {
            var dialog = new SuspiciousActivityDialog(taskName, hold.Reasons, hold.Examples, beforeBackup: false);
            if (owner != null && owner.IsVisible) dialog.Owner = owner;
            else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowDialog();
            return dialog.Proceed;
        }

        private void Proceed_Click(object sender, RoutedEventArgs e)
        {
            // No is the default answer, and any answer other than Yes returns here, leaving the
            // dialog open with Proceed unchanged.
            if (MessageBox.Show(this, Loc.T("Guard_ConfirmNormal"), Loc.T("Guard_Title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            Proceed = true;
            Close();
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            // Set explicitly, although closing with the window button also leaves it false.
            Proceed = false;
            Close();
        }
    }
}
