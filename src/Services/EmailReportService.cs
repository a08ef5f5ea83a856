/*
 * Emails backup anomalies and a weekly summary over SMTP, reading the current settings on every
 * call. ReportBackupAsync and ReportVerificationProblemAsync build a text body from a result and
 * pass it to SendAsync once ShouldSend has let that alert key through. A timer started by Start
 * calls CheckWeeklyAsync every hour; it uses WeeklyDue and BuildWeeklySummary, then saves the send
 * time back into the settings. Every send goes through SendCoreAsync, which checks host,
 * recipients and sender, then holds a one-slot semaphore so sends never overlap. SendTestAsync and
 * FriendlyError turn a failed test into a readable explanation.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using CalreZo.Models;

namespace CalreZo.Services;

/// <summary>
/// Envoie par e-mail les anomalies des sauvegardes et un resume
/// hebdomadaire. Rien n'est envoye si le transport n'est pas configure.
/// </summary>
public sealed class EmailReportService : IDisposable
{
    /// <summary>
    /// This is the minimum gap between two alerts with the same key, enforced in ShouldSend.
    /// </summary>
    private static readonly TimeSpan RepeatDelay = TimeSpan.FromHours(6);
    private static readonly TimeSpan WeeklyPeriod = TimeSpan.FromDays(7);
    /// <summary>
    /// The first weekly check runs four minutes after Start and then every hour; the seven-day
    /// period is measured from the stored timestamp, not from these ticks.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(4);
    private static readonly TimeSpan CheckPeriod = TimeSpan.FromHours(1);

    private readonly AppSettingsService _settings;
    private readonly BackupHistoryService _history;
    private Timer? _timer;
    /// <summary>
    /// Holds the last send time per alert key ("taskId:error", "taskId:warning",
    /// "taskId:verify:destination"); it is locked on itself because reports can arrive from several
    /// threads.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastSent = new();
    /// <summary>
    /// Serialises SendCoreAsync so that backup reports and the weekly summary never send at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public EmailReportService(AppSettingsService settings, BackupHistoryService history)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _history = history ?? throw new ArgumentNullException(nameof(history));
    }

    public void Start()
    {
        // CheckWeeklyAsync catches its own exceptions, so nothing escapes from this async timer
        // callback.
        _timer = new Timer(async _ => await CheckWeeklyAsync(), null, StartupDelay, CheckPeriod);
    }

    public void Stop()
    {
        // Disposing the timer stops future ticks, but a check that is already running carries on.
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose()
    {
        Stop();
        _sendLock.Dispose();
    }

    /// <summary>
    /// The feature counts as configured only when it is enabled, a host is set and at least one
    /// address passes Recipients; the sender is not checked here, so SendCoreAsync can still throw
    /// for a missing sender.
    /// </summary>
    public static bool IsConfigured(AppSettings s) =>
        s.EmailReportsEnabled
        && !string.IsNullOrWhiteSpace(s.SmtpHost)
        && Recipients(s).Count > 0;

    public async Task ReportBackupAsync(BackupTask task, BackupResult result)
    {
        // Settings are read once so that the whole report uses a single snapshot.
        var settings = _settings.Current;
        if (!IsConfigured(settings) || task is null || result is null)
            return;

        var isError = result.Status == BackupStatus.Error;
        var isWarning = result.Status == BackupStatus.Warning;
        if (isError && !settings.EmailOnFailure) return;
        if (isWarning && !settings.EmailOnWarning) return;
        // Only Error and Warning results go further, each behind its own opt-in flag; Success,
        // Cancelled and any other status are dropped.
        if (!isError && !isWarning) return;
        if (result.AlreadyRunning) return;
        // Error and warning keys are separate, so a warning three hours after an error on the same
        // task is still sent.
        var key = $"{task.Id}:{(isError ? "error" : "warning")}";
        if (!ShouldSend(key)) return;

        var lines = new List<string>
        {
            Loc.F("Email_TaskLine", task.Name),
            Loc.F("Email_DateLine", result.StartTime.ToString("f")),
            Loc.F("Email_StatusLine", StatusText(result.Status))
        };
        // AddList caps each list at 20 entries and skips the list when it is empty.
        AddList(lines, Loc.T("Email_Errors"), result.Errors);
        AddList(lines, Loc.T("Email_Warnings"), result.Warnings);
        lines.Add("");
        lines.Add(Loc.F("Email_FilesLine", result.ProcessedFiles,
            Helpers.SizeFormatter.FormatBytes(result.ProcessedSize)));

        // ShouldSend stamps the key before the send, so this failure path has to clear that stamp.
        if (!await SendAsync(settings,
            Loc.F(isError ? "Email_FailureSubject" : "Email_WarningSubject", task.Name),
            string.Join(Environment.NewLine, lines)))
            lock (_lastSent) _lastSent.Remove(key); // non partie : la suivante le sera
    }

    public async Task ReportVerificationProblemAsync(BackupTask task, string destination, string problem)
    {
        var settings = _settings.Current;
        // Verification problems share the failure opt-in; they have no flag of their own.
        if (!IsConfigured(settings) || !settings.EmailOnFailure || task is null) return;
        // The key is built per destination, so problems on two destinations of one task are
        // throttled independently.
        var key = $"{task.Id}:verify:{destination}";
        if (!ShouldSend(key)) return;

        var lines = new List<string>
        {
            Loc.F("Email_TaskLine", task.Name),
            Loc.F("Email_DestinationLine", destination),
            Loc.F("Email_DateLine", DateTime.Now.ToString("f")),
            "",
            problem,
            "",
            Loc.T("Email_VerificationAdvice")
        };

        if (!await SendAsync(settings, Loc.F("Email_VerificationSubject", task.Name),
            string.Join(Environment.NewLine, lines)))
            lock (_lastSent) _lastSent.Remove(key); // non partie : la suivante le sera
    }

    /// <summary>
    /// Example: with the last summary on a Monday at 09:00, the next Monday at 09:00 is exactly
    /// seven days later and counts as due, while 08:59 does not. With no stored date the summary is
    /// due at once, and CheckWeeklyAsync treats that as the first run.
    /// </summary>
    public static bool WeeklyDue(AppSettings settings, DateTime now)
    {
        if (!IsConfigured(settings) || !settings.EmailWeeklySummary) return false;
        if (settings.LastWeeklySummary is null) return true;
        return now - settings.LastWeeklySummary.Value >= WeeklyPeriod;
    }

    public async Task CheckWeeklyAsync()
    {
        try
        {
            var settings = _settings.Current;
            var now = DateTime.Now;
            if (!WeeklyDue(settings, now)) return;

            // Premiere verification : on pose l'echeance sans rien envoyer.
            if (settings.LastWeeklySummary is null)
            {
                // Saving the current time here means the first real summary goes out seven days
                // later and covers those days.
                settings.LastWeeklySummary = now;
                _settings.Save(settings);
                return;
            }

            // The period starts at the last successful summary, so after failed sends the next
            // summary covers the whole gap.
            var since = settings.LastWeeklySummary.Value;
            var body = BuildWeeklySummary(since, now);
            if (await SendAsync(settings,
                Loc.F("Email_WeeklySubject", now.ToString("d")), body))
            {
                // The timestamp moves forward only on success; a failed send is retried on the
                // next hourly tick.
                settings.LastWeeklySummary = now;
                _settings.Save(settings);
            }
        }
        catch (Exception ex)
        {
            // Every exception ends up here, including those from Save or from building the body,
            // so the timer callback never throws.
            Logger.Warning("[E-mail] Resume hebdomadaire non envoye : " + ex.Message);
        }
    }

    public string BuildWeeklySummary(DateTime since, DateTime now)
    {
        // Restore entries are left out completely; verification entries stay in items but are
        // counted apart from backups.
        var items = _history.History.Where(h => h.StartTime >= since && h.TaskId != "RESTORE").ToList();
        var backups = items.Where(h => h.TaskId != "VERIFY").ToList();
        var success = backups.Count(h => h.Status == CalreZo.Models.BackupStatus.Success);
        var warnings = backups.Count(h => h.Status == CalreZo.Models.BackupStatus.Warning);
        var errors = backups.Count(h => h.Status == CalreZo.Models.BackupStatus.Error);
        // The volume is summed over all backups, whatever their status.
        var volume = backups.Sum(h => h.ProcessedSize);

        var lines = new List<string>
        {
            Loc.F("Email_PeriodLine", since.ToString("d"), now.ToString("d")),
            "",
            Loc.F("Email_SummarySuccess", success),
            Loc.F("Email_SummaryWarnings", warnings),
            Loc.F("Email_SummaryErrors", errors),
            Loc.F("Email_SummaryVolume", Helpers.SizeFormatter.FormatBytes(volume))
        };

        var problems = backups
            .Where(h => h.Status is CalreZo.Models.BackupStatus.Error or CalreZo.Models.BackupStatus.Warning)
            .OrderByDescending(h => h.StartTime).Take(10).ToList();
        if (problems.Count > 0)
        {
            lines.Add("");
            lines.Add(Loc.T("Email_SummaryProblems"));
            foreach (var p in problems)
            {
                // The detail is the first error, else the first warning, else empty; TrimEnd then
                // removes the trailing space that an empty detail leaves.
                var detail = p.Errors.FirstOrDefault() ?? p.Warnings.FirstOrDefault() ?? string.Empty;
                lines.Add($"  - {p.StartTime:g}  {p.TaskName} : {StatusText(p.Status)} {detail}".TrimEnd());
            }
        }

        var verifications = items.Where(h => h.TaskId == "VERIFY").ToList();
        if (verifications.Count > 0)
        {
            lines.Add("");
            // Reports the total number of verifications and how many of them succeeded.
            lines.Add(Loc.F("Email_SummaryVerifications", verifications.Count,
                verifications.Count(v => v.Status == CalreZo.Models.BackupStatus.Success)));
        }

        // This note depends on backups only, so a week that has only verifications still gets it.
        if (backups.Count == 0)
        {
            lines.Add("");
            lines.Add(Loc.T("Email_SummaryNothing"));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Envoi de test ; renvoie null en cas de reussite, l'explication sinon.</summary>
    public async Task<string?> SendTestAsync(AppSettings settings)
    {
        try
        {
            // Unlike SendAsync, this lets errors propagate so the caller gets an explanation; it
            // uses the settings passed in, which need not be the saved ones.
            await SendCoreAsync(settings, Loc.T("Email_TestSubject"), Loc.T("Email_TestBody"));
            return null;
        }
        catch (Exception ex)
        {
            Logger.Warning("[E-mail] Test d'envoi echoue : " + ex.Message);
            return FriendlyError(ex, settings);
        }
    }

    public static string FriendlyError(Exception exception, AppSettings settings)
    {
        var provider = MailProviders.ByKey(settings.EmailProvider);
        // The inner exception's text is appended so that the checks below also match the wrapped
        // cause; with no inner exception the text simply ends in a space.
        var message = exception.Message + " " + exception.InnerException?.Message;
        // Le serveur signale un probleme d'authentification.
        if (exception is SmtpException { StatusCode: SmtpStatusCode.ClientNotPermitted or SmtpStatusCode.MustIssueStartTlsFirst or SmtpStatusCode.TransactionFailed }
            || message.Contains("5.7.", StringComparison.Ordinal)
            || message.Contains("535", StringComparison.Ordinal)
            || message.Contains("Authentication", StringComparison.OrdinalIgnoreCase)
            || message.Contains("authentification", StringComparison.OrdinalIgnoreCase))
        {
            // Authentication failures are checked first and explained according to the provider's
            // auth kind, falling back to a generic credentials message.
            if (provider.Auth == MailAuthKind.NotSupported)
                return Loc.F("Email_ErrorProviderRefuses", provider.Name);
            if (provider.Auth == MailAuthKind.AppPassword)
                return Loc.F("Email_ErrorAppPassword", provider.Name);
            return Loc.T("Email_ErrorCredentials");
        }
        // Any failure that is not an authentication failure gets the port message whenever the
        // port is 465, before the host or connection checks and whatever the exception.
        if (settings.SmtpPort == 465)
            return Loc.T("Email_ErrorPort465");
        if (exception is System.Net.Sockets.SocketException
            || message.Contains("No such host", StringComparison.OrdinalIgnoreCase)
            || message.Contains("hote", StringComparison.OrdinalIgnoreCase))
            return Loc.F("Email_ErrorHost", settings.SmtpHost);
        if (exception is SmtpException { StatusCode: SmtpStatusCode.GeneralFailure }
            || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || message.Contains("delai", StringComparison.OrdinalIgnoreCase))
            return Loc.F("Email_ErrorConnection", settings.SmtpHost, settings.SmtpPort);
        // Errors that match none of the patterns fall back to the raw message.
        return exception.Message;
    }

    /// <summary>
    /// Logs and swallows errors and returns false, so the callers decide whether to undo the
    /// throttle stamp or keep the weekly timestamp.
    /// </summary>
    private async Task<bool> SendAsync(AppSettings settings, string subject, string body)
    {
        try
        {
            await SendCoreAsync(settings, subject, body);
            Logger.Info("[E-mail] Envoye : " + subject);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[E-mail] Envoi impossible ({subject}) : " + ex.Message);
            return false;
        }
    }

    private async Task SendCoreAsync(AppSettings settings, string subject, string body)
    {
        // These checks run before the lock is taken, so a misconfigured call throws without
        // waiting for another send.
        var recipients = Recipients(settings);
        if (string.IsNullOrWhiteSpace(settings.SmtpHost))
            throw new InvalidOperationException(Loc.T("Email_NoServer"));
        if (recipients.Count == 0)
            throw new InvalidOperationException(Loc.T("Email_NoRecipient"));
        // The sender falls back to the SMTP user, and the login below falls back to the sender, so
        // one filled field covers both.
        var from = string.IsNullOrWhiteSpace(settings.EmailFrom)
            ? settings.SmtpUser
            : settings.EmailFrom;
        if (string.IsNullOrWhiteSpace(from))
            throw new InvalidOperationException(Loc.T("Email_NoSender"));

        await _sendLock.WaitAsync();
        try
        {
            using var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort)
            {
                EnableSsl = settings.SmtpUseSsl,
                Timeout = 30000
            };
            var login = string.IsNullOrWhiteSpace(settings.SmtpUser) ? from : settings.SmtpUser;
            // Credentials are set only when a password is stored; otherwise the session is
            // unauthenticated.
            if (!string.IsNullOrWhiteSpace(login) && settings.HasSmtpPassword)
                client.Credentials = new NetworkCredential(login, settings.SmtpPassword);

            using var message = new MailMessage
            {
                From = new MailAddress(from, "CalreZo"),
                Subject = subject,
                Body = body + Environment.NewLine + Environment.NewLine + Loc.T("Email_Footer"),
                BodyEncoding = Encoding.UTF8,
                SubjectEncoding = Encoding.UTF8
            };
            foreach (var recipient in recipients)
                message.To.Add(recipient);

            // Timeout ne vaut que pour l'envoi synchrone.
            using var timeout = new CancellationTokenSource(client.Timeout);
            // Reusing client.Timeout gives this async send the same 30-second limit through
            // cancellation.
            await client.SendMailAsync(message, timeout.Token);
        }
        finally
        {
            // The semaphore is released in finally so that a failed or cancelled send never blocks
            // later sends.
            _sendLock.Release();
        }
    }

    public static List<string> Recipients(AppSettings settings)
    {
        // Example: a value holding three entries separated by ";" and ",", one of which has no
        // "@", yields two addresses. Empty parts, blank parts and entries without "@" are dropped;
        // duplicates are kept.
        return (settings.EmailTo ?? string.Empty)
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(a => a.Trim()).Where(a => a.Length > 0 && a.Contains('@')).ToList();
    }

    /// <summary>Anti-rafale : une meme alerte n'est renvoyee qu'a partir de 6 h.</summary>
    private bool ShouldSend(string key)
    {
        lock (_lastSent)
        {
            // The key is reserved at check time, and the callers remove it if the send fails.
            // Example: a send at 10:00 blocks a repeat at 13:00, but a repeat at 16:00 (exactly
            // six hours later) is sent.
            if (_lastSent.TryGetValue(key, out var last) && DateTime.Now - last < RepeatDelay)
            {
                Logger.Debug($"[E-mail] {key} deja signale il y a moins de {RepeatDelay.TotalHours:F0} h.");
                return false;
            }
            _lastSent[key] = DateTime.Now;
            return true;
        }
    }

    private static void AddList(List<string> lines, string title,
        IEnumerable<string>? values)
    {
        // A null list yields an empty list; at most 20 values are shown.
        var list = values?.Take(20).ToList() ?? [];
        if (list.Count == 0) return;
        lines.Add("");
        lines.Add(title);
        foreach (var value in list) lines.Add("  - " + value);
    }

    /// <summary>
    /// Any status not listed falls back to its enum name.
    /// </summary>
    private static string StatusText(CalreZo.Models.BackupStatus status) => status switch
    {
        CalreZo.Models.BackupStatus.Success => Loc.T("Status_Success"),
        CalreZo.Models.BackupStatus.Warning => Loc.T("Status_Warning"),
        CalreZo.Models.BackupStatus.Error => Loc.T("Status_Error"),
        CalreZo.Models.BackupStatus.Cancelled => Loc.T("Status_Cancelled"),
        _ => status.ToString()
    };
}
