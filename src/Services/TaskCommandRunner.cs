/*
 * Runs a user command through the system shell, with the task described in environment variables.
 * It collects the command's standard output and error into one buffer, up to a size limit, and
 * stops the command once a timeout passes. Variables builds the name/value map that RunAsync
 * copies into the child's environment, and Timeout turns a minute setting into the allowed
 * duration. A start failure, a timeout, a non-zero exit and a success each come back as a
 * CommandResult; only a cancellation by the caller is rethrown.
 */
using System.Diagnostics;
using System.Text;
using CalreZo.Models;

namespace CalreZo.Services
{
    /// <summary>Bilan d'une commande d'avant ou d'après sauvegarde.</summary>
    public sealed record CommandResult(bool Succeeded, string Output, TimeSpan Duration, string Summary);

    /// <summary>
    /// Commandes d'avant et d'après sauvegarde : lancées par l'interpréteur du système
    /// (cmd.exe /c sous Windows, /bin/sh -c ailleurs), avec la tâche décrite dans des
    /// variables d'environnement CALREZO_*, et arrêtées au-delà du délai.
    /// </summary>
    public static class TaskCommandRunner
    {
        /// <summary>
        /// Limit in characters. The length is checked before each append, so the text can pass 4000
        /// by up to one line; lines after that are dropped without notice.
        /// </summary>
        private const int MaxOutput = 4000;

        /// <summary>
        /// Sources are joined with ';', so folders A and B give "A;B". CALREZO_STATUS and
        /// CALREZO_FILES are only present when status and files are non-null.
        /// </summary>
        public static Dictionary<string, string> Variables(BackupTask task, string destination,
            BackupStatus? status = null, int? files = null)
        {
            var variables = new Dictionary<string, string>
            {
                ["CALREZO_TASK"] = task.Name,
                ["CALREZO_SOURCES"] = string.Join(";", task.SourceFolders),
                ["CALREZO_DESTINATION"] = destination,
                ["CALREZO_TYPE"] = task.BackupType
            };
            if (status != null) variables["CALREZO_STATUS"] = status.Value.ToString();
            if (files != null) variables["CALREZO_FILES"] = files.Value.ToString();
            return variables;
        }

        /// <summary>
        /// Clamped to between 1 and 120 minutes: 0 or a negative value gives one minute, and 300
        /// gives two hours.
        /// </summary>
        public static TimeSpan Timeout(int minutes) => TimeSpan.FromMinutes(Math.Clamp(minutes, 1, 120));

        public static async Task<CommandResult> RunAsync(string command, IReadOnlyDictionary<string, string> variables,
            TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            var windows = OperatingSystem.IsWindows();
            var start = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes the whole command as a single argument, so the shell does the
            // splitting and quoting.
            start.ArgumentList.Add(windows ? "/c" : "-c");
            start.ArgumentList.Add(command);
            // Setting an entry replaces any inherited variable of the same name, for this child
            // process only.
            foreach (var (name, value) in variables)
                start.Environment[name] = value;

            var output = new StringBuilder();
            var clock = Stopwatch.StartNew();
            using var process = new Process { StartInfo = start };
            // Output and error events can arrive on different threads at the same time, so appends
            // are locked. A null Data value marks the end of a stream.
            DataReceivedEventHandler collect = (_, e) =>
            {
                if (e.Data == null) return;
                lock (output)
                    if (output.Length < MaxOutput) output.AppendLine(e.Data);
            };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                return new CommandResult(false, "", clock.Elapsed, Loc.F("Command_StartFailed", ex.Message));
            }
            // Asynchronous reading can only begin once Start has succeeded, which is why it comes
            // after the try.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // The linked source fires on either the caller's token or the timeout; the catch then
            // checks the caller's token to tell the two apart.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(limit.Token);
                await process.WaitForExitAsync(CancellationToken.None); // fin des sorties
            }
            catch (OperationCanceledException)
            {
                // The whole tree is killed, so programs started by the shell stop too. Kill throws
                // InvalidOperationException if the process ended in the meantime, and that is
                // ignored.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                cancellationToken.ThrowIfCancellationRequested();
                // The output collected before the kill is kept. The minutes are truncated, so a
                // 90-second timeout is reported as 1.
                return new CommandResult(false, Text(), clock.Elapsed, Loc.F("Command_TimedOut", (int)timeout.TotalMinutes));
            }

            var duration = clock.Elapsed;
            // The duration is rounded to a tenth of a second, so 12.34 s is reported as 12.3.
            return process.ExitCode == 0
                ? new CommandResult(true, Text(), duration, Loc.F("Command_Succeeded", Math.Round(duration.TotalSeconds, 1)))
                : new CommandResult(false, Text(), duration, Loc.F("Command_ExitCode", process.ExitCode));

            // The lock gives a consistent snapshot even if events are still arriving. Trim removes
            // the newline left by the last AppendLine.
            string Text()
            {
                lock (output) return output.ToString().Trim();
            }
        }
    }
}
