/*
 * Settings screen. Each time the view loads, View_Loaded copies
 * AppSettingsService.Instance.Current into the controls; while it runs, _loading keeps the
 * provider handler from overwriting the SMTP fields. ReadEmailForm writes the email section into
 * whichever AppSettings it is given: a fresh throwaway for provider defaults and test sends, or
 * the current settings when saving. Save_Click fills in the remaining fields, applies language and
 * startup changes immediately, saves, and then has the notification service reload its copy.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CalreZo.Models;
using CalreZo.Services;
using CalreZo.Windows;

namespace CalreZo.Views;

/// <summary>
/// Écran Paramètres : les contrôles sont remplis depuis les réglages enregistrés à chaque
/// affichage, et recopiés dans les réglages par « Enregistrer ».
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// True only while View_Loaded fills the controls. Setting the provider's SelectedIndex then
    /// fires EmailProvider_Changed, which must not replace the saved host, port and SSL values.
    /// </summary>
    private bool _loading;

    public SettingsView()
    {
        InitializeComponent();
        CmbLanguage.ItemsSource = LocalizationManager.Languages;
        // The names are listed in the same order as MailProviders.All, so a SelectedIndex maps
        // straight to a provider and back.
        CmbEmailProvider.ItemsSource = MailProviders.All.Select(MailProviders.DisplayName).ToList();
    }

    private App? CurrentApp => Application.Current as App;

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        _loading = true;
        var s = AppSettingsService.Instance.Current;
        // A saved code that matches no language leaves nothing selected; Save then leaves the
        // language unchanged.
        CmbLanguage.SelectedItem = LocalizationManager.Languages.FirstOrDefault(l => l.Code == LocalizationManager.Instance.CurrentLanguage);
        ChkMinimizeToTray.IsChecked = s.MinimizeToTray;
        ChkStartWithWindows.IsChecked = s.StartWithWindows;
        TxtUpdateCheckUrl.Text = s.UpdateCheckUrl;

        ChkShowNotifications.IsChecked = s.ShowNotifications;
        ChkNotifySuccess.IsChecked = s.NotifySuccess;
        ChkNotifyErrors.IsChecked = s.NotifyErrors;
        ChkSound.IsChecked = s.SoundEnabled;

        ChkEmailEnabled.IsChecked = s.EmailReportsEnabled;
        TxtEmailFrom.Text = s.EmailFrom;
        TxtEmailTo.Text = s.EmailTo;
        // IndexOf gives -1 when the provider is not found in All, which leaves the combo empty;
        // SelectedProvider reads that as Manual.
        CmbEmailProvider.SelectedIndex = MailProviders.All.ToList().IndexOf(MailProviders.ByKey(s.EmailProvider));
        TxtSmtpHost.Text = s.SmtpHost;
        NumSmtpPort.Value = s.SmtpPort;
        ChkSmtpSsl.IsChecked = s.SmtpUseSsl;
        TxtSmtpUser.Text = s.SmtpUser;
        PwdSmtp.Password = s.SmtpPassword;
        ChkEmailOnFailure.IsChecked = s.EmailOnFailure;
        ChkEmailOnWarning.IsChecked = s.EmailOnWarning;
        ChkEmailWeekly.IsChecked = s.EmailWeeklySummary;
        TxtEmailTest.Text = "";

        ChkVerifyQuick.IsChecked = s.VerifyQuickEnabled;
        NumVerifyQuickDays.Value = s.VerifyQuickDays;
        ChkVerifyFull.IsChecked = s.VerifyFullEnabled;
        NumVerifyFullDays.Value = s.VerifyFullDays;
        ChkStaleAlert.IsChecked = s.StaleBackupAlert;
        NumStaleDays.Value = s.StaleBackupDays;

        CmbBufferSize.SelectedIndex = s.BufferSizeIndex;
        NumThreads.Value = s.ThreadCount;
        NumUploadLimit.Value = s.UploadLimitKbPerSecond;
        CmbLogRetention.SelectedIndex = s.LogRetentionIndex;
        CmbLogLevel.SelectedIndex = s.LogLevelIndex;
        TxtSaved.Text = "";
        ShowProviderHelp();
        // Cleared before the await, so anything the user changes from here on goes through the
        // handlers.
        _loading = false;

        // La clé de démarrage peut avoir changé hors de CalreZo : on montre l'état réel.
        ChkStartWithWindows.IsChecked = await StartupService.GetStateAsync() == StartupState.Enabled;
    }

    private MailProvider SelectedProvider
        => CmbEmailProvider.SelectedIndex >= 0 ? MailProviders.All[CmbEmailProvider.SelectedIndex] : MailProviders.Manual;

    private void ShowProviderHelp()
    {
        TxtEmailSteps.Text = MailProviders.Steps(SelectedProvider);
        TxtSmtpPasswordLabel.Text = MailProviders.PasswordLabel(SelectedProvider);
    }

    /// <summary>Un fournisseur choisi remplit le serveur, le port et le chiffrement (modifiables).</summary>
    private void EmailProvider_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // A fresh AppSettings keeps the current settings untouched until Save. Apply sets the
        // provider's values on this copy, and only host, port and SSL are copied back to the
        // controls.
        var form = ReadEmailForm(new AppSettings());
        MailProviders.Apply(SelectedProvider, form);
        TxtSmtpHost.Text = form.SmtpHost;
        NumSmtpPort.Value = form.SmtpPort;
        ChkSmtpSsl.IsChecked = form.SmtpUseSsl;
        ShowProviderHelp();
    }

    /// <summary>Adresse d'un fournisseur connu : il est choisi tant que rien ne l'a été.</summary>
    private void EmailFrom_LostFocus(object sender, RoutedEventArgs e)
    {
        // Fires only while the provider is Manual and the host is empty, so an explicit choice or
        // a typed server is never overridden. The new SelectedIndex then fires
        // EmailProvider_Changed, which fills in the server.
        if (SelectedProvider == MailProviders.Manual && string.IsNullOrWhiteSpace(TxtSmtpHost.Text)
            && MailProviders.Detect(TxtEmailFrom.Text) is { } detected)
        {
            CmbEmailProvider.SelectedIndex = MailProviders.All.ToList().IndexOf(detected);
        }
    }

    private AppSettings ReadEmailForm(AppSettings s)
    {
        s.EmailReportsEnabled = ChkEmailEnabled.IsChecked == true;
        s.EmailFrom = TxtEmailFrom.Text.Trim();
        s.EmailTo = TxtEmailTo.Text.Trim();
        s.EmailProvider = SelectedProvider.Key;
        s.SmtpHost = TxtSmtpHost.Text.Trim();
        // An empty port field falls back to 587.
        s.SmtpPort = (int)(NumSmtpPort.Value ?? 587);
        s.SmtpUseSsl = ChkSmtpSsl.IsChecked == true;
        s.SmtpUser = TxtSmtpUser.Text.Trim();
        s.SmtpPassword = PwdSmtp.Password;
        s.EmailOnFailure = ChkEmailOnFailure.IsChecked == true;
        s.EmailOnWarning = ChkEmailOnWarning.IsChecked == true;
        s.EmailWeeklySummary = ChkEmailWeekly.IsChecked == true;
        return s;
    }

    private async void TestEmail_Click(object sender, RoutedEventArgs e)
    {
        // Without an email service the click does nothing.
        if (CurrentApp?.GetEmailService() is not { } email) return;
        // Disabled until the send finishes, so tests cannot overlap.
        BtnTestEmail.IsEnabled = false;
        TxtEmailTest.Foreground = (System.Windows.Media.Brush)FindResource("ModernSubTextBrush");
        TxtEmailTest.Text = Loc.T("Settings_EmailTestSending");
        // Le test porte sur le formulaire tel qu'il est, enregistré ou non.
        var problem = await email.SendTestAsync(ReadEmailForm(new AppSettings()));
        // A null result means the test succeeded; otherwise the returned text is shown in the
        // error colour.
        TxtEmailTest.Foreground = (System.Windows.Media.Brush)FindResource(problem == null ? "ModernSuccessBrush" : "ModernErrorBrush");
        TxtEmailTest.Text = problem ?? Loc.T("Settings_EmailTestOk");
        BtnTestEmail.IsEnabled = true;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Writes into the live settings object, so every field below is set on Current itself
        // before Save.
        var s = ReadEmailForm(AppSettingsService.Instance.Current);
        s.MinimizeToTray = ChkMinimizeToTray.IsChecked == true;
        s.UpdateCheckUrl = TxtUpdateCheckUrl.Text.Trim();
        s.ShowNotifications = ChkShowNotifications.IsChecked == true;
        s.NotifySuccess = ChkNotifySuccess.IsChecked == true;
        s.NotifyErrors = ChkNotifyErrors.IsChecked == true;
        s.SoundEnabled = ChkSound.IsChecked == true;
        s.VerifyQuickEnabled = ChkVerifyQuick.IsChecked == true;
        // Empty numeric fields fall back to 7, 30, 7, 4 and 0 days, threads or KB/s.
        s.VerifyQuickDays = (int)(NumVerifyQuickDays.Value ?? 7);
        s.VerifyFullEnabled = ChkVerifyFull.IsChecked == true;
        s.VerifyFullDays = (int)(NumVerifyFullDays.Value ?? 30);
        s.StaleBackupAlert = ChkStaleAlert.IsChecked == true;
        s.StaleBackupDays = (int)(NumStaleDays.Value ?? 7);
        s.BufferSizeIndex = CmbBufferSize.SelectedIndex;
        s.ThreadCount = (int)(NumThreads.Value ?? 4);
        s.UploadLimitKbPerSecond = (int)(NumUploadLimit.Value ?? 0);
        s.LogRetentionIndex = CmbLogRetention.SelectedIndex;
        s.LogLevelIndex = CmbLogLevel.SelectedIndex;

        // The language is switched immediately, and only when its code differs from the saved one.
        if (CmbLanguage.SelectedItem is LanguageOption language && language.Code != s.Language)
        {
            s.Language = language.Code;
            s.LanguageIndex = null;
            LocalizationManager.Instance.SetLanguage(language.Code);
        }

        bool startup = ChkStartWithWindows.IsChecked == true;
        // The comparison uses the real startup state, not the saved flag. The state returned by
        // SetEnabledAsync is what gets stored and shown, so a change that fails leaves the box
        // unchecked.
        if (startup != (await StartupService.GetStateAsync() == StartupState.Enabled))
        {
            s.StartWithWindows = await StartupService.SetEnabledAsync(startup) == StartupState.Enabled;
            ChkStartWithWindows.IsChecked = s.StartWithWindows;
        }

        AppSettingsService.Instance.Save(s);

        // Les services qui ont leur propre copie des réglages la relisent.
        if (CurrentApp?.GetNotificationService() is { } notifications)
        {
            notifications.ReloadSettings();
            // The tray icon stays visible as long as either option needs it.
            notifications.SetTrayIconVisible(s.MinimizeToTray || s.ShowNotifications);
        }
        TxtSaved.Text = Loc.T("Settings_Saved");
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        var folder = Logger.GetLogDirectory();
        // Creating the folder first means it can be opened before any log exists; the call does
        // nothing if the folder is already there.
        Directory.CreateDirectory(folder);
        // UseShellExecute hands the folder path to the shell, which opens it.
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    private void Terms_Click(object sender, RoutedEventArgs e) => TermsWindow.ShowReadOnly(Window.GetWindow(this));
}
