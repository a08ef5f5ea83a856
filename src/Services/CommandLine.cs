/*
 * Turns raw process arguments into a CommandLineRequest and builds the localized help text that
 * goes with it. Parse reads the arguments left to right and lowercases each key after stripping
 * its leading dashes or slashes. A value comes either after "=" or from the next argument, which
 * NextValue consumes by advancing the shared loop index. A later action overrides an earlier one,
 * and the first unrecognised argument ends the scan as Unknown. The exit-code constants are also
 * severity ranks: CommandLineRunner keeps the largest code seen across tasks.
 */
namespace CalreZo.Services;

public sealed record CommandLineRequest
{
    public CommandLineAction Action { get; init; }
    public string TaskName { get; init; } = "";
    public bool AllTasks { get; init; }
    public bool Quiet { get; init; }
    public string? Problem { get; init; }
}

public static class CommandLine
{
    public const int ExitSuccess = 0;
    public const int ExitWarning = 1;
    public const int ExitError = 2;
    public const int ExitUsage = 3;
    public const int ExitAlreadyRunning = 4;

    /// <summary>
    /// True when at least one argument starts with '-' or '/'. A null array, or bare words alone,
    /// give false.
    /// </summary>
    public static bool IsCommandLine(string[] args)
    {
        return args != null && args.Any(a => a.StartsWith('-') || a.StartsWith('/'));
    }

    public static CommandLineRequest Parse(string[] args)
    {
        if (args == null || args.Length == 0)
            return new CommandLineRequest();

        var action = CommandLineAction.None;
        var taskName = "";
        var allTasks = false;
        var quiet = false;
        string? problem = null;

        for (var i = 0; i < args.Length; i++)
        {
            var raw = args[i].Trim();
            // Strips every leading '-' and '/', so "--Backup", "-backup" and "/BACKUP" all become
            // "backup".
            var key = raw.TrimStart('-', '/').ToLowerInvariant();
            string? value = null;

            var equalsIndex = key.IndexOf('=');
            // Requires a non-empty key before "=", so "--=x" is not split and falls to the default
            // case. The value is cut from raw so its case is kept, and the first '=' in raw is the
            // same '=' because the stripped prefix holds none. For example, --sauvegarde="Mes
            // docs" gives the key "sauvegarde" and the value "Mes docs".
            if (equalsIndex > 0)
            {
                value = raw[(raw.IndexOf('=') + 1)..].Trim('"');
                key = key.Substring(0, equalsIndex);
            }

            switch (key)
            {
                case "help":
                case "aide":
                case "?":
                case "h":
                    action = CommandLineAction.Help;
                    break;
                case "version":
                case "v":
                    action = CommandLineAction.Version;
                    break;
                case "list":
                case "liste":
                case "l":
                    action = CommandLineAction.List;
                    break;
                case "etat":
                case "état":
                case "status":
                    action = CommandLineAction.Status;
                    break;
                case "backup":
                case "sauvegarde":
                case "sauvegarder":
                case "b":
                    action = CommandLineAction.Backup;
                    // An explicit "=" value wins even when it is empty, so "--b=" leaves the name
                    // empty and is rejected after the loop.
                    taskName = value ?? NextValue(args, ref i);
                    break;
                case "verify":
                case "verifier":
                case "vérifier":
                case "verification":
                    action = CommandLineAction.Verify;
                    taskName = value ?? NextValue(args, ref i);
                    break;
                case "tout":
                case "toutes":
                case "all":
                    allTasks = true;
                    break;
                case "quiet":
                case "silencieux":
                case "q":
                    quiet = true;
                    break;
                default:
                    // A bare word is taken as the task name only after backup or verify and only
                    // while no name is set yet. A bare word before any action, or a second bare
                    // word, becomes the reported problem.
                    var isTaskName = !raw.StartsWith('-') && !raw.StartsWith('/')
                        && (action is CommandLineAction.Backup or CommandLineAction.Verify);
                    if (isTaskName && string.IsNullOrEmpty(taskName))
                    {
                        taskName = raw;
                    }
                    else
                    {
                        problem = raw;
                        action = CommandLineAction.Unknown;
                    }
                    break;
            }

            // Stopping here keeps Problem set to the first bad argument.
            if (action == CommandLineAction.Unknown)
                break;
        }

        // "--sauvegarde --toutes" passes this check: NextValue does not consume "--toutes", which
        // then sets allTasks.
        if ((action is CommandLineAction.Backup or CommandLineAction.Verify)
            && string.IsNullOrWhiteSpace(taskName) && !allTasks)
        {
            return new CommandLineRequest
            {
                Action = CommandLineAction.Unknown,
                Problem = Loc.T("Cli_MissingTaskName"),
                Quiet = quiet
            };
        }

        return new CommandLineRequest
        {
            Action = action,
            TaskName = taskName.Trim('"'),
            AllTasks = allTasks,
            Quiet = quiet,
            Problem = problem
        };
    }

    /// <summary>
    /// Returns an empty string and leaves index unchanged when there is no next argument or when it
    /// looks like an option. Otherwise it moves index forward so the caller's loop skips the
    /// consumed value.
    /// </summary>
    private static string NextValue(string[] args, ref int index)
    {
        if (index + 1 >= args.Length)
            return "";

        var next = args[index + 1];
        if (next.StartsWith('-') || next.StartsWith('/'))
            return "";

        index++;
        return next;
    }

    public static string HelpText(string version)
    {
        var taskWord = "\"" + Loc.T("Cli_TaskWord") + "\"";
        (string Option, string Description)[] options =
        {
            ("--aide, --help", Loc.T("Cli_HelpHelp")),
            ("--version", Loc.T("Cli_HelpVersion")),
            ("--liste, --list", Loc.T("Cli_HelpList")),
            ("--etat, --status", Loc.T("Cli_HelpStatus")),
            ("--sauvegarde " + taskWord, Loc.T("Cli_HelpBackup")),
            ("--sauvegarde --toutes", Loc.T("Cli_HelpBackupAll")),
            ("--verifier " + taskWord, Loc.T("Cli_HelpVerify")),
            ("--silencieux, --quiet", Loc.T("Cli_HelpQuiet"))
        };

        // Pads every option to the longest one plus two spaces so the descriptions line up in one
        // column; a longest option of 21 characters gives a width of 23.
        var width = options.Max(o => o.Option.Length) + 2;

        var header = new[] { "CalreZo " + version, "", Loc.T("Cli_Usage"), "" };
        var lines = options.Select(o => "  " + o.Option.PadRight(width) + o.Description);
        var footer = new[]
        {
            "",
            Loc.T("Cli_ExitCodes"),
            "  0  " + Loc.T("Cli_Exit0"),
            "  1  " + Loc.T("Cli_Exit1"),
            "  2  " + Loc.T("Cli_Exit2"),
            "  3  " + Loc.T("Cli_Exit3"),
            "  4  " + Loc.T("Cli_Exit4"),
            "",
            Loc.T("Cli_Example"),
            "  CalreZo.exe --sauvegarde \"Mes documents\"",
            "  CalreZo.exe --liste"
        };

        return string.Join(Environment.NewLine, header.Concat(lines).Concat(footer));
    }
}
