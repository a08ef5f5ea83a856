/*
 * Drives CommandLineRunner.RunAsync as a process would. Real task and history services are
 * injected through ServicesFactory, and console output is captured in a deliberately slow writer.
 * Tests add tasks to the manager and then change those same task objects between runs, and later
 * runs reflect the changes. Each test checks the exit code constant and the output text; backup
 * runs also check the destination files and the history entries.
 */
using CalreZo.Models;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

public class CommandLineRunnerTests
{
    /// <summary>Services réels sur le dossier de données des tests, sans tâche ni historique.</summary>
    private static (BackupTaskManager Manager, BackupHistoryService History) Services()
    {
        // Clears stored tasks before a new manager is built, so each test starts with none.
        TaskStoreTests.ResetTasks();
        var manager = new BackupTaskManager();
        var history = new BackupHistoryService();
        // The factory hands back these exact instances, so the runner and the test share one
        // manager and one history.
        CommandLineRunner.ServicesFactory = () => Task.FromResult((manager, history));
        return (manager, history);
    }

    private static async Task<(int Code, string Output)> RunAsync(params string[] args)
    {
        // Console.Out is swapped for the capture writer, and the finally block restores it even if
        // the runner throws.
        var output = new SlowConsole();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            var code = await CommandLineRunner.RunAsync(args);
            await Task.Delay(300); // la progression est postée : laisser arriver les dernières lignes
            return (code, output.ToString());
        }
        finally
        {
            Console.SetOut(previous);
        }
    }

    /// <summary>Console lente : les lignes de progression, postées sur d'autres fils, s'y chevauchent.</summary>
    private sealed class SlowConsole : StringWriter
    {
        public override void WriteLine(string? value)
        {
            // The pause before each line lengthens every write, so progress lines coming from
            // other threads have time to interleave or repeat if nothing orders them.
            Thread.Sleep(20);
            base.WriteLine(value);
        }
    }

    private static async Task<BackupTask> AddAsync(BackupTaskManager manager, string name, bool active = true)
    {
        // Reuses the engine fixture: three files to copy, incremental mode, no zip or encryption,
        // plus one fresh destination per task.
        var task = BackupEngineTests.NewTask("incremental", zip: false, encrypted: false);
        task.Name = name;
        task.IsActive = active;
        task.Destinations.Add(new BackupDestination { Path = TestEnvironment.NewFolder("cli") });
        await manager.AddTaskAsync(task);
        return task;
    }

    private static string[] ProgressLines(string output) =>
        output.Split(Environment.NewLine).Where(l => l.Contains(" %  ")).ToArray();

    [Fact]
    public async Task AideVersionEtArgumentInconnu()
    {
        // French verbs here and English ones in other tests (--list, --status, --backup) select
        // the same actions.
        var help = await RunAsync("--aide");
        Assert.Equal(CommandLine.ExitSuccess, help.Code);
        Assert.Contains("Utilisation :", help.Output);
        Assert.Contains("--sauvegarde --toutes", help.Output);

        var version = await RunAsync("-v");
        Assert.Equal(CommandLine.ExitSuccess, version.Code);
        Assert.StartsWith("CalreZo " + UpdateService.GetCurrentVersion(), version.Output);

        // A valid verb followed by an unknown flag still gives the usage exit code, echoes the
        // flag and prints the usage text.
        var unknown = await RunAsync("--liste", "--nimportequoi");
        Assert.Equal(CommandLine.ExitUsage, unknown.Code);
        Assert.Contains("Ligne de commande incorrecte : --nimportequoi", unknown.Output);
        Assert.Contains("Utilisation :", unknown.Output);
    }

    [Fact]
    public async Task ListeEtEtat_TachesRetardsEtEchecsDeLaSemaine()
    {
        var (manager, history) = Services();
        // With no tasks, the list says none are configured.
        Assert.Contains("Aucune tâche configurée.", (await RunAsync("--liste")).Output);

        // Four tasks. Récente is daily with a success one day ago. Oubliée last succeeded 20 days
        // ago. Jamais faite runs on an interval and has never succeeded. Arrêtée is inactive.
        var recent = await AddAsync(manager, "Récente");
        recent.ScheduleType = "daily";
        recent.LastSuccessfulRun = DateTime.Now.AddDays(-1);
        (await AddAsync(manager, "Oubliée")).LastSuccessfulRun = DateTime.Now.AddDays(-20);
        (await AddAsync(manager, "Jamais faite")).ScheduleType = "interval";
        await AddAsync(manager, "Arrêtée", active: false);

        var list = await RunAsync("--list");
        Assert.Equal(CommandLine.ExitSuccess, list.Code);
        Assert.Contains("Tâches configurées : 4", list.Output);
        Assert.Contains("[*] Récente", list.Output);
        Assert.Contains("[ ] Arrêtée", list.Output);
        // An interval task with no success shows its period and "Jamais" as its last success.
        Assert.Contains("Toutes les 4 h · dernière réussite : Jamais", list.Output);

        var status = await RunAsync("--etat");
        // Any late active task turns status into a warning. The inactive task is kept out of the
        // report but still counts in the total of 4.
        Assert.Equal(CommandLine.ExitWarning, status.Code);
        Assert.Contains("\"Oubliée\" en retard", status.Output);
        Assert.Contains("\"Jamais faite\" en retard (dernière réussite : Jamais)", status.Output);
        Assert.DoesNotContain("\"Récente\" en retard", status.Output);
        Assert.DoesNotContain("Arrêtée", status.Output);
        Assert.Contains("Tâches actives : 3 sur 4", status.Output);

        // Plus de retard, mais un échec dans la semaine : encore un avertissement.
        foreach (var task in manager.Tasks)
            task.LastSuccessfulRun = DateTime.Now;
        // With every last success set to now, status returns success.
        Assert.Equal(CommandLine.ExitSuccess, (await RunAsync("--status")).Code);
        // One error in the history within the past week is enough to bring the warning back.
        await history.AddHistoryItemAsync(new BackupResult { TaskName = "Oubliée", Status = BackupStatus.Error, StartTime = DateTime.Now }, "x");
        status = await RunAsync("--status");
        Assert.Equal(CommandLine.ExitWarning, status.Code);
        Assert.Contains("(avec un problème : 1)", status.Output);
    }

    [Fact]
    public async Task Sauvegarde_CodeDeSortieSelonLeResultat_NomInconnuRefuse()
    {
        var (manager, history) = Services();
        var task = await AddAsync(manager, "Mes documents");

        // Name lookup ignores case: the lowercase argument matches "Mes documents".
        var ok = await RunAsync("--sauvegarde", "mes documents");
        Assert.Equal(CommandLine.ExitSuccess, ok.Code);
        Assert.Contains("Réussie · fichiers : 3", ok.Output);
        Assert.NotEmpty(ProgressLines(ok.Output));
        // Each copied file lands under its source folder name inside the destination.
        Assert.True(File.Exists(Path.Combine(task.Destinations[0].Path, "A", "a.txt")));
        Assert.Equal(BackupStatus.Success, history.History.Single(h => h.TaskId == task.Id).Status);

        // Source disparue : avertissement, et rien de la progression en silencieux.
        task.SourceFolders.Add(Path.Combine(task.SourceFolders[0], "disparu"));
        // Inline -b= name with -q: a quiet run prints no progress lines.
        var warning = await RunAsync("-b=Mes documents", "-q");
        Assert.Equal(CommandLine.ExitWarning, warning.Code);
        Assert.Contains("Avec avertissements", warning.Output);
        Assert.Empty(ProgressLines(warning.Output));

        // A pre-command that exits with a non-zero code makes the run return the error exit code.
        task.PreCommand = "exit 3";
        Assert.Equal(CommandLine.ExitError, (await RunAsync("--backup", "Mes documents", "--quiet")).Code);

        // An unknown name is a usage error that lists the available task names.
        var unknown = await RunAsync("--sauvegarde", "Photos");
        Assert.Equal(CommandLine.ExitUsage, unknown.Code);
        Assert.Contains("Tâche introuvable : \"Photos\"", unknown.Output);
        Assert.Contains("Tâches disponibles :" + Environment.NewLine + "  Mes documents", unknown.Output);
        // Three runs were recorded (success, warning, error); the unknown name adds no entry.
        Assert.Equal(3, history.History.Count);
    }

    [Fact]
    public async Task Toutes_ChaqueTacheActive_ProgressionAfficheeUneFois()
    {
        var (manager, _) = Services();
        // --toutes with no tasks configured is a usage error.
        Assert.Equal(CommandLine.ExitUsage, (await RunAsync("--sauvegarde", "--toutes")).Code);
        var tasks = new[] { await AddAsync(manager, "Un"), await AddAsync(manager, "Deux"), await AddAsync(manager, "Trois") };
        var inactive = await AddAsync(manager, "Arrêtée", active: false);
        // Deux destinations : chaque ligne de progression porte le nom de la sienne, donc est unique.
        foreach (var task in tasks)
            task.Destinations.Add(new BackupDestination { Path = TestEnvironment.NewFolder("cli") });

        var all = await RunAsync("--sauvegarde", "--toutes");

        Assert.Equal(CommandLine.ExitSuccess, all.Code);
        Assert.All(tasks.SelectMany(t => t.Destinations), d => Assert.True(File.Exists(Path.Combine(d.Path, "B", "c.txt"))));
        // The inactive task is skipped, so its destination stays empty.
        Assert.Empty(Directory.GetFileSystemEntries(inactive.Destinations[0].Path));
        var lines = ProgressLines(all.Output);
        Assert.NotEmpty(lines);
        // Comparing the distinct lines with all lines fails if any progress line appears twice.
        Assert.Equal(lines.Distinct(), lines);
    }

    [Fact]
    public async Task Verifier_LesCopiesDeLaTache()
    {
        var (manager, _) = Services();
        var task = await AddAsync(manager, "Photos");
        // With its only destination disabled, verify has nothing to check and returns a warning.
        task.Destinations[0].Enabled = false;
        var none = await RunAsync("--verifier", "Photos");
        Assert.Equal((CommandLine.ExitWarning, true), (none.Code, none.Output.Contains("Aucune copie à vérifier (aucune).")));

        task.Destinations[0].Enabled = true;
        Assert.Equal(CommandLine.ExitSuccess, (await RunAsync("--sauvegarde", "Photos", "-q")).Code);

        // After one backup, verification rereads each copy and reports them intact.
        var intact = await RunAsync("--verifier", "Photos");
        Assert.Equal(CommandLine.ExitSuccess, intact.Code);
        Assert.Contains("Vérification de \"Photos\"…", intact.Output);
        Assert.Contains("Copies intactes", intact.Output);

        // Une copie écrasée : relue, elle ne correspond plus au fichier sauvegardé.
        File.WriteAllText(Directory.EnumerateFiles(task.Destinations[0].Path, "c.txt", SearchOption.AllDirectories).Single(), "abîmé");
        var damaged = await RunAsync("--verifier", "Photos");
        Assert.Equal(CommandLine.ExitError, damaged.Code);
        Assert.Contains("Copies abîmées ou manquantes : 1.", damaged.Output);

        // Dossier de destination disparu : le service le signale sans relire, la copie est en défaut.
        Directory.Delete(task.Destinations[0].Path, true);
        // The verb also takes the task name after an equals sign.
        var missing = await RunAsync("--verifier=Photos");
        Assert.Equal(CommandLine.ExitError, missing.Code);
        Assert.Contains("Copies abîmées ou manquantes", missing.Output);
    }
}
