/*
 * Shows the terms text either for acceptance or read-only, and in acceptance mode reports whether
 * the user accepted. AskAcceptance opens it modally with no owner and returns Accepted.
 * ShowReadOnly hides the accept, decline and language controls, shows Close and, if known, the
 * acceptance date. In acceptance mode, choosing a language switches the app language, saves it to
 * the settings, and reloads both the intro and the terms text. _closingAllowed lets Accept and a
 * confirmed Decline close silently; any other close in acceptance mode asks the user to confirm
 * declining and is cancelled on No.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using CalreZo.Services;

namespace CalreZo.Windows
{
    /// <summary>Fenêtre des conditions d'utilisation, multilingue.</summary>
    public partial class TermsWindow : MetroWindow
    {
        /// <summary>
        /// Fixed at construction; decides both the layout and whether closing needs confirmation.
        /// </summary>
        private readonly bool _acceptance;
        /// <summary>
        /// Raised just before a programmatic Close so OnClosing does not prompt a second time.
        /// </summary>
        private bool _closingAllowed;

        /// <summary>VRAI si l'utilisateur a accepté les conditions.</summary>
        public bool Accepted { get; private set; }

        private TermsWindow(bool acceptance)
        {
            InitializeComponent();
            _acceptance = acceptance;

            foreach (var lang in LocalizationManager.Languages)
                CmbLanguage.Items.Add(new ComboBoxItem { Content = lang.NativeName, Tag = lang.Code });
            // Preselects the current language; with no match, FirstOrDefault yields null and
            // nothing is selected. This selection happens before Loaded, so the IsLoaded guard in
            // the handler ignores it.
            CmbLanguage.SelectedItem = CmbLanguage.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == LocalizationManager.Instance.CurrentLanguage);

            var current = AppSettingsService.Instance.Current;
            if (acceptance)
            {
                // A null accepted version means the terms were never accepted, so the first-time
                // intro is shown; otherwise the changed-terms intro is shown.
                TxtIntro.Text = Loc.T(current.AcceptedTermsVersion == null ? "Terms_Intro" : "Terms_Changed");
            }
            else
            {
                TxtIntro.Text = Loc.T("Terms_ReadOnlyIntro");
                // The chained assignment collapses all three controls at once.
                ChkAccept.Visibility = BtnAccept.Visibility = BtnDecline.Visibility = Visibility.Collapsed;
                BtnClose.Visibility = Visibility.Visible;
                CmbLanguage.Visibility = Visibility.Collapsed;
                if (current.AcceptedTermsDate is { } date)
                {
                    // The "g" format gives the short date and time in the current culture.
                    TxtAcceptedOn.Text = Loc.F("Terms_AcceptedOn", date.ToString("g"));
                    TxtAcceptedOn.Visibility = Visibility.Visible;
                }
            }

            LoadText();
        }

        /// <summary>Montre les conditions en lecture seule (depuis le menu Aide).</summary>
        public static void ShowReadOnly(Window? owner)
        {
            var window = new TermsWindow(acceptance: false);
            // With no visible owner, the window keeps its default startup location.
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            window.ShowDialog();
        }

        /// <summary>Affiche les conditions et retourne VRAI si l'utilisateur les a acceptées.</summary>
        public static bool AskAcceptance()
        {
            var window = new TermsWindow(acceptance: true);
            window.ShowDialog();
            return window.Accepted;
        }

        private void LoadText()
        {
            TxtTerms.Text = TermsService.GetText(LocalizationManager.Instance.CurrentLanguage);
            // Resets the scroll position so that switching language starts the new text at the
            // top.
            TxtTerms.ScrollToHome();
        }

        private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also ignores a selection that is not a ComboBoxItem with a string code.
            if (!IsLoaded || CmbLanguage.SelectedItem is not ComboBoxItem { Tag: string code }) return;
            // Reselecting the active language changes nothing and saves nothing.
            if (code == LocalizationManager.Instance.CurrentLanguage) return;

            LocalizationManager.Instance.SetLanguage(code);

            var settings = AppSettingsService.Instance.Current;
            // Saved so that the chosen language persists beyond this window.
            settings.Language = code;
            AppSettingsService.Instance.Save(settings);

            // Recomputed because the intro text depends on the newly active language.
            TxtIntro.Text = Loc.T(AppSettingsService.Instance.Current.AcceptedTermsVersion == null
                ? "Terms_Intro" : "Terms_Changed");
            LoadText();
        }

        private void ChkAccept_Changed(object sender, RoutedEventArgs e)
        {
            BtnAccept.IsEnabled = ChkAccept.IsChecked == true;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            // Re-checked even though the button is disabled while the box is unchecked.
            if (ChkAccept.IsChecked != true) return;
            TermsService.Accept(AppSettingsService.Instance);
            // Both flags are set before Close so OnClosing lets the window close without a prompt.
            Accepted = true;
            _closingAllowed = true;
            Close();
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            if (ConfirmDecline())
            {
                _closingAllowed = true;
                Close();
            }
        }

        /// <summary>
        /// Used only in read-only mode, where OnClosing never prompts because _acceptance is false.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private bool ConfirmDecline()
        {
            // No is the default answer, so only an explicit Yes counts as declining.
            return MessageBox.Show(this, Loc.T("Terms_DeclineConfirm"),
                Loc.T("Terms_WindowTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) ==
                MessageBoxResult.Yes;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // For example, closing with the window button in acceptance mode asks for
            // confirmation: No cancels the close, Yes closes with Accepted still false.
            if (_acceptance && !_closingAllowed && !Accepted && !ConfirmDecline()) e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
