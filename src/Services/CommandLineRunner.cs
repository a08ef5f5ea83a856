/*
 * Runs one parsed command-line request on a console and turns its outcome into a process exit
 * code. RunAsync attaches the console, dispatches on the action, and always releases the console
 * in finally. Any exception is logged and reported as ExitError. List, status, backup and verify
 * each obtain tasks and history through ServicesFactory. Backup and verify resolve their target
 * tasks through Select, then run each task in turn and keep the most severe exit code. The static
 * _lastStep is shared by every progress event in the process.
 */
using CalreZo.Helpers;
using CalreZo.Models;

namespace CalreZo.Services;

public static class CommandLineRunner
{
    /// <summary>
    /// Internal and replaceable. Each handler calls it once, so the default loads tasks and history
    /// from storage on every run.
    /// </summary>
    internal static Func<Task<(BackupTaskManager, BackupHistoryService)>> ServicesFactory = DefaultServicesAsync;

    /// <summary>
    /// Starts at -1 so that the first event, at step 0, prints. It is not reset between tasks, so a
    /// new task's first event prints only if its tens step differs from the last one printed.
    /// </summary>
    private static int _lastStep = -1;

    private static async Task<(BackupTaskManager, BackupHistoryService)> DefaultServicesAsync()
    {
        var manager = new BackupTaskManager();
        await manager.LoadTasksAsync();
        var history = new BackupHistoryService();
        await history.LoadHistoryAsync();
        return (manager, history);
    }

    public static async Task<int> RunAsync(string[] args)
    {
        // Attached before any output; the finally block releases it on every return path,
        // including the early ones.
        ConsoleHost.Attach();
        var request = CommandLine.Parse(args);
        var version = UpdateService.GetCurrentVersion();

        try
        {
            switch (request.Action)
            {
                case CommandLineAction.Version:
                    ConsoleHost.WriteLine("CalreZo " + version);
                    return CommandLine.ExitSuccess;
                case CommandLineAction.Help:
                    ConsoleHost.WriteLine(CommandLine.HelpText(version));
                    return CommandLine.ExitSuccess;
                case CommandLineAction.Unknown:
                    ConsoleHost.WriteLine(Loc.F("Cli_BadArgument", request.Problem ?? ""));
                    ConsoleHost.WriteLine("");
                    ConsoleHost.WriteLine(CommandLine.HelpText(version));
                    return CommandLine.ExitUsage;
                case CommandLineAction.List:
                    return await ListAsync();
                case CommandLineAction.Status:
                    return await StatusAsync();
                case CommandLineAction.Backup:
                    return await BackupAsync(request);
                case CommandLineAction.Verify:
                    return await VerifyAsync(request);
                // Reached for CommandLineAction.None, for example when only --toutes or --quiet
                // was given.
                default:
                    ConsoleHost.WriteLine(CommandLine.HelpText(version));
                    return CommandLine.ExitUsage;
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[Ligne de commande] {ex}");
            ConsoleHost.WriteLine(Loc.F("Cli_Failed", ex.Message));
            return CommandLine.ExitError;
        }
        finally
        {
            // The finally block runs after the return value is chosen, so this blank line follows
            // every kind of output.
            ConsoleHost.WriteLine("");
            ConsoleHost.Release();
        }
    }

    private static async Task<int> ListAsync()
    {
        var (manager, _) = await ServicesFactory();

        if (manager.Tasks.Count == 0)
        {
            ConsoleHost.WriteLine(Loc.T("Cli_NoTask"));
            return CommandLine.ExitSuccess;
        }

        ConsoleHost.WriteLine(Loc.F("Cli_TaskCount", manager.Tasks.Count));
        ConsoleHost.WriteLine("");

        foreach (var task in manager.Tasks)
        {
            // "interval" tasks show their hour count; every other schedule type shows its
            // localized name.
            var schedule = task.ScheduleType == "interval"
                ? Loc.F("Schedule_EveryHours", task.ScheduleIntervalHours)
                : Loc.ScheduleType(task.ScheduleType);

            // A missing or default date shows as never. The "g" format follows the current
            // culture.
            var lastSuccess = task.LastSuccessfulRun is DateTime last && last != default
                ? last.ToString("g")
                : Loc.T("Common_Never");

            ConsoleHost.WriteLine("  " + (task.IsActive ? "[*]" : "[ ]") + " " + task.Name);
            ConsoleHost.WriteLine("      " + schedule + " · " + Loc.F("Cli_LastSuccess", lastSuccess));
            ConsoleHost.WriteLine("      " + Loc.F("Cli_Destinations", DestinationSummary(task)));
        }

        return CommandLine.ExitSuccess;
    }

    private static async Task<int> StatusAsync()
    {
        var (manager, history) = await ServicesFactory();
        var settings = AppSettingsService.Instance.Current;

        var lateTasks = 0;

        foreach (var task in manager.Tasks.Where(t => t.IsActive))
        {
            var toleratedDays = BackupHealthService.ToleratedDays(task, settings.StaleBackupDays);
            var lastSuccess = task.LastSuccessfulRun;

            // A task counts as late when it has no success or its last success is older than the
            // tolerated days. With 3 tolerated days, a success 4.5 days ago is late, while one 2
            // days ago is skipped.
            if (lastSuccess.HasValue && !((DateTime.Now - lastSuccess.Value).TotalDays > toleratedDays))
                continue;

            lateTasks++;
            var lastText = lastSuccess is DateTime last && last != default
                ? last.ToString("d")
                : Loc.T("Common_Never");
            ConsoleHost.WriteLine("  ! " + Loc.F("Cli_TaskLate", task.Name, lastText));
        }

        // Covers the last seven days and leaves out entries whose TaskId is "RESTORE".
        var lastWeek = history.History
            .Where(h => h.StartTime >= DateTime.Now.AddDays(-7) && h.TaskId != "RESTORE")
            .ToList();
        var failures = lastWeek.Count(h =>
            h.Status is Models.BackupStatus.Warning or Models.BackupStatus.Error);

        ConsoleHost.WriteLine("");
        ConsoleHost.WriteLine(Loc.F("Cli_StatusTasks", manager.Tasks.Count(t => t.IsActive), manager.Tasks.Count));
        ConsoleHost.WriteLine(Loc.F("Cli_StatusWeek", lastWeek.Count, failures));

        // A single late task or a single warning or error in the week is enough to return
        // ExitWarning.
        if (lateTasks > 0)
            return CommandLine.ExitWarning;

        return failures > 0 ? CommandLine.ExitWarning : CommandLine.ExitSuccess;
    }

    private static async Task<int> BackupAsync(CommandLineRequest request)
    {
        var (manager, history) = await ServicesFactory();

        var tasks = Select(manager, request, out var error);
        // Select has already printed the reason; error is ExitUsage in that case.
        if (tasks == null)
            return error;

        var scheduler = new BackupSchedulerService(manager, new BackupService(null), history);
        var email = new EmailReportService(AppSettingsService.Instance, history);
        var worst = CommandLine.ExitSuccess;
        // With --quiet, no progress handler is attached and only the start and result lines
        // appear.
        if (!request.Quiet)
            scheduler.BackupProgress += (_, e) => Progress(e);

        foreach (var task in tasks)
        {
            ConsoleHost.WriteLine(Loc.F("Cli_BackupStarting", task.Name));

            // Tasks run one after another, and CancellationToken.None means this loop cannot
            // cancel them.
            var result = await scheduler.ExecuteTaskAsync(task, CancellationToken.None, BackupTrigger.Manual, null, null, false);

            if (result.AlreadyRunning)
            {
                ConsoleHost.WriteLine("  " + Loc.F("Cli_TaskBusy", task.Name));
                // A busy task sends no email and ranks highest. For example, a Warning task (1)
                // followed by a busy task (4) returns 4.
                worst = Math.Max(worst, CommandLine.ExitAlreadyRunning);
            }
            else
            {
                await email.ReportBackupAsync(task, result);
                ConsoleHost.WriteLine("  " + Describe(result));
                // Cancelled maps to ExitError through ExitCode.
                worst = Math.Max(worst, ExitCode(result.Status));
            }
        }

        return worst;
    }

    private static async Task<int> VerifyAsync(CommandLineRequest request)
    {
        var (manager, history) = await ServicesFactory();

        var tasks = Select(manager, request, out var error);
        if (tasks == null)
            return error;

        var scheduler = new BackupSchedulerService(manager, new BackupService(null), history);
        var verification = new BackupVerificationService(manager, scheduler, history, null, AppSettingsService.Instance);
        var worst = CommandLine.ExitSuccess;

        foreach (var task in tasks)
        {
            ConsoleHost.WriteLine(Loc.F("Cli_VerifyStarting", task.Name));

            var reports = await verification.VerifyNowAsync(task);
            // No reports means nothing could be checked. The enabled destinations are named, and
            // the task ranks as a warning.
            if (reports.Count == 0)
            {
                ConsoleHost.WriteLine("  " + Loc.F("Cli_VerifyImpossible", DestinationSummary(task)));
                worst = Math.Max(worst, CommandLine.ExitWarning);
                continue;
            }

            foreach (var report in reports)
            {
                ConsoleHost.WriteLine("  " + (report.IsHealthy
                    ? Loc.F("Cli_VerifyOk", report.Checked)
                    : Loc.F("Cli_VerifyProblem", report.Damaged + report.Missing, report.FatalError ?? "")));

                // A single unhealthy report makes the whole run end with ExitError or higher.
                if (!report.IsHealthy)
                    worst = Math.Max(worst, CommandLine.ExitError);
            }
        }

        return worst;
    }

    /// <summary>
    /// Returns null with error set to ExitUsage when nothing matches, and otherwise a non-empty
    /// list with error set to ExitSuccess. --toutes picks the active tasks; otherwise it takes the
    /// first task whose name matches ignoring case.
    /// </summary>
    private static List<BackupTask>? Select(BackupTaskManager manager, CommandLineRequest request, out int error)
    {
        error = CommandLine.ExitSuccess;

        if (request.AllTasks)
        {
            var active = manager.Tasks.Where(t => t.IsActive).ToList();
            if (active.Count == 0)
            {
                ConsoleHost.WriteLine(Loc.T("Cli_NoActiveTask"));
                error = CommandLine.ExitUsage;
                return null;
            }
            return active;
        }

        var task = manager.Tasks.FirstOrDefault(t =>
            string.Equals(t.Name, request.TaskName, StringComparison.OrdinalIgnoreCase));
        if (task != null)
            return new List<BackupTask> { task };

        ConsoleHost.WriteLine(Loc.F("Cli_TaskNotFound", request.TaskName));
        // Lists every task, active or not, so the user can retype the name.
        if (manager.Tasks.Count > 0)
        {
            ConsoleHost.WriteLine(Loc.T("Cli_AvailableTasks"));
            foreach (var available in manager.Tasks)
                ConsoleHost.WriteLine("  " + available.Name);
        }

        error = CommandLine.ExitUsage;
        return null;
    }

    private static void Progress(BackupProgressEventArgs e)
    {
        if (e.Progress == null)
            return;

        // Integer division groups percentages by tens: 37 and 39 give step 3, so 39 is not
        // printed, and 40 gives step 4 and prints.
        var step = e.Progress.Percentage / 10;
        if (step == _lastStep)
            return;

        _lastStep = step;
        ConsoleHost.WriteLine($"  {e.Progress.Percentage,3} %  {e.Progress.Status}");
    }

    private static string Describe(BackupResult result)
    {
        var status = result.Status switch
        {
            BackupStatus.Success => Loc.T("Status_Success"),
            BackupStatus.Warning => Loc.T("Status_Warning"),
            BackupStatus.Cancelled => Loc.T("Status_Cancelled"),
            _ => Loc.T("Status_Error")
        };

        var text = Loc.F("Cli_BackupDone",
            status,
            result.ProcessedFiles,
            SizeFormatter.FormatBytes(result.ProcessedSize),
            Math.Round(result.Duration.TotalSeconds));

        // Errors and warnings are capped at five each to keep the console summary short.
        foreach (var err in result.Errors.Take(5))
            text += Environment.NewLine + "    ! " + err;

        foreach (var warning in result.Warnings.Take(5))
            text += Environment.NewLine + "    - " + warning;

        return text;
    }

    /// <summary>
    /// Anything other than Success or Warning, such as Cancelled, maps to ExitError.
    /// </summary>
    private static int ExitCode(BackupStatus status)
    {
        return status switch
        {
            BackupStatus.Success => CommandLine.ExitSuccess,
            BackupStatus.Warning => CommandLine.ExitWarning,
            _ => CommandLine.ExitError
        };
    }

    private static string DestinationSummary(BackupTask task)
    {
        // Called before Destinations is read. Only enabled destinations are named, and the
        // localized "no destination" text appears when none are enabled.
        task.EnsureDestinations();
        var names = task.Destinations
            .Where(d => d.Enabled)
            .Select(d => d.ShortName)
            .ToList();

        return names.Count != 0 ? string.Join(", ", names) : Loc.T("Cli_NoDestination");
    }
}
