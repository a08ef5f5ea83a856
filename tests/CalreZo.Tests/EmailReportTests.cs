/*
 * Sends reports through EmailReportService and checks what arrives by comparing the message files
 * present before and after each call. Configure puts the shared settings singleton into a known
 * state and saves it at the start of every test. The tests cover which backup results are mailed,
 * the verification-problem message, when the weekly summary is sent, and the error texts that a
 * test message returns.
 */
using CalreZo.Models;
using CalreZo.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalreZo.Tests;

/// <summary>
/// Rapports par e-mail vers le serveur SMTP local que tests/run.sh démarre (aiosmtpd,
/// 127.0.0.1:2587, compte calrezo) : chaque message reçu y devient un fichier JSON.
/// </summary>
public class EmailReportTests
{
    private const string MailFolder = "/tmp/calrezo-smtp/mail";

    private static AppSettings Configure()
    {
        // Works on the live settings instance and returns that same object, so a test changes it
        // and saves it again to change the service's behaviour.
        var s = AppSettingsService.Instance.Current;
        (s.EmailReportsEnabled, s.EmailProvider, s.SmtpHost, s.SmtpPort, s.SmtpUseSsl) = (true, "", "127.0.0.1", 2587, false);
        (s.SmtpUser, s.SmtpPassword, s.EmailFrom, s.EmailTo) = ("calrezo", "motdepasse-test", "calrezo@exemple.test", "moi@exemple.test; ");
        (s.EmailOnFailure, s.EmailOnWarning, s.EmailWeeklySummary, s.LastWeeklySummary) = (true, false, true, null);
        // LastWeeklySummary is reset to null so the weekly test starts with no recorded date. The
        // recipient list ends with a separator and a blank.
        AppSettingsService.Instance.Save(s);
        return s;
    }

    /// <summary>Les messages reçus pendant <paramref name="send"/> : (sujet, corps).</summary>
    private static async Task<List<(string Subject, string Body)>> Received(Func<Task> send)
    {
        Directory.CreateDirectory(MailFolder);
        // Snapshot of the existing message files. Only files that appear during send are returned,
        // sorted by file name.
        var before = Directory.GetFiles(MailFolder, "*.json").ToHashSet();
        await send();
        return Directory.GetFiles(MailFolder, "*.json").Where(f => !before.Contains(f)).Order()
            .Select(f => JObject.Parse(File.ReadAllText(f)))
            .Select(m => ((string)m["subject"]!, (string)m["body"]!)).ToList();
    }

    [Fact]
    public async Task RapportDeSauvegarde_SelonLesReglages_SansRepetition()
    {
        var settings = Configure();
        using var email = new EmailReportService(AppSettingsService.Instance, new BackupHistoryService());
        var task = new BackupTask { Name = "Documents" };
        // Every result carries one error and one warning text, so the mail bodies can be checked
        // for them.
        BackupResult Result(BackupStatus status) => new()
        {
            TaskName = task.Name, Status = status, StartTime = DateTime.Now, Errors = { "Disque plein" }, Warnings = { "a.txt illisible" }
        };

        // Five reports and two expected mails. Success is not mailed. The first warning is off by
        // setting. The first error is sent and its repeat is held back. The warning after enabling
        // warnings is sent.
        var mails = await Received(async () =>
        {
            await email.ReportBackupAsync(task, Result(BackupStatus.Success));
            await email.ReportBackupAsync(task, Result(BackupStatus.Warning)); // avertissements non demandés
            await email.ReportBackupAsync(task, Result(BackupStatus.Error));
            await email.ReportBackupAsync(task, Result(BackupStatus.Error)); // déjà signalé il y a moins de 6 h
            settings.EmailOnWarning = true;
            AppSettingsService.Instance.Save(settings);
            await email.ReportBackupAsync(task, Result(BackupStatus.Warning));
        });

        // Failure subject first, then warning subject, each naming the task.
        Assert.Equal(new[] { Loc.F("Email_FailureSubject", "Documents"), Loc.F("Email_WarningSubject", "Documents") },
            mails.Select(m => m.Subject));
        Assert.Contains("Disque plein", mails[0].Body);
        Assert.Contains(Loc.T("Email_Footer"), mails[0].Body);
    }

    [Fact]
    public async Task ProblemeDeVerification_Envoye()
    {
        Configure();
        using var email = new EmailReportService(AppSettingsService.Instance, new BackupHistoryService());

        // The subject names the task, and the body carries both the detail text and the
        // destination line.
        var mails = await Received(() => email.ReportVerificationProblemAsync(
            new BackupTask { Name = "Photos" }, "Disque USB", "3 fichiers altérés"));

        var mail = Assert.Single(mails);
        Assert.Equal(Loc.F("Email_VerificationSubject", "Photos"), mail.Subject);
        Assert.Contains("3 fichiers altérés", mail.Body);
        Assert.Contains(Loc.F("Email_DestinationLine", "Disque USB"), mail.Body);
    }

    [Fact]
    public async Task ResumeHebdomadaire_PoseLEcheancePuisEnvoieApresSeptJours()
    {
        var settings = Configure();
        var history = new BackupHistoryService();
        // Two history entries within the past week, one success and one error with a message, feed
        // the summary counts.
        await history.AddHistoryItemAsync(new BackupResult { TaskName = "Documents", Status = BackupStatus.Success, StartTime = DateTime.Now.AddDays(-2), ProcessedSize = 2048 }, "t1");
        await history.AddHistoryItemAsync(new BackupResult { TaskName = "Photos", Status = BackupStatus.Error, StartTime = DateTime.Now.AddDays(-1), Errors = { "Serveur injoignable" } }, "t2");
        using var email = new EmailReportService(AppSettingsService.Instance, history);

        // With no recorded date, the first check only records one and sends nothing. The second
        // check finds that the summary is not yet due.
        var first = await Received(async () => { await email.CheckWeeklyAsync(); await email.CheckWeeklyAsync(); });
        Assert.Empty(first);
        Assert.NotNull(AppSettingsService.Instance.Current.LastWeeklySummary);

        // Moving the recorded date 8 days back makes the summary due.
        settings.LastWeeklySummary = DateTime.Now.AddDays(-8);
        AppSettingsService.Instance.Save(settings);
        var mail = Assert.Single(await Received(email.CheckWeeklyAsync));
        // The subject carries today's short date, and sending resets the recorded date to now.
        Assert.Equal(Loc.F("Email_WeeklySubject", DateTime.Now.ToString("d")), mail.Subject);
        Assert.Contains(Loc.F("Email_SummarySuccess", 1), mail.Body);
        Assert.Contains(Loc.F("Email_SummaryErrors", 1), mail.Body);
        Assert.Contains("Serveur injoignable", mail.Body);
        Assert.True(DateTime.Now - AppSettingsService.Instance.Current.LastWeeklySummary!.Value < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task MessageDeTest_EnvoyeOuRefusExplique()
    {
        var settings = Configure();
        using var email = new EmailReportService(AppSettingsService.Instance, new BackupHistoryService());

        // SendTestAsync returns null when the message is sent, and an explanatory text otherwise.
        var mails = await Received(async () => Assert.Null(await email.SendTestAsync(settings)));
        Assert.Equal(Loc.T("Email_TestSubject"), Assert.Single(mails).Subject);

        // Later cases change the same settings object without saving. Each error text is checked
        // in turn: the credentials message for a wrong password, then an app-password hint naming
        // the provider, then the no-recipient message.
        settings.SmtpPassword = "mauvais";
        Assert.Equal(Loc.T("Email_ErrorCredentials"), await email.SendTestAsync(settings));
        settings.EmailProvider = "gmail";
        Assert.Equal(Loc.F("Email_ErrorAppPassword", "Gmail"), await email.SendTestAsync(settings));
        settings.EmailTo = "";
        Assert.Equal(Loc.T("Email_NoRecipient"), await email.SendTestAsync(settings));
    }
}
