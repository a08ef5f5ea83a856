/*
 * Exercises the background services: the update checker against a local HTTP listener whose reply
 * can be swapped between calls, terms acceptance through the shared settings singleton, disk
 * matching and run rules in DiskBackupPolicy, the scheduler's handling of a plugged disk, and disk
 * health thresholds. The update and terms tests save into AppSettingsService.Instance and the
 * scheduler test resets the task store, so these tests share persisted state and leave it changed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

/// <summary>Services d'arrière-plan : mises à jour, conditions d'utilisation, disques branchés.</summary>
public class BackgroundServicesTests
{
    [Fact]
    public async Task MiseAJour_VersionPlusRecenteSignaleeUneFois_MemeVersionNon()
    {
        // Binding to port 0 lets the system pick a free port; the probe is stopped at once so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        http.Start();
        // The loop reads this variable on each request, so assigning a new body changes what the
        // next CheckAsync receives without restarting the listener.
        var document = "";
        // Background loop that answers each request with the current document while the listener
        // runs.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(document));
                context.Response.Close();
            }
        });
        var settings = AppSettingsService.Instance.Current;
        settings.UpdateCheckUrl = $"http://127.0.0.1:{port}/version.json";
        AppSettingsService.Instance.Save(settings);
        using var check = new UpdateCheckService(AppSettingsService.Instance, new NotificationService());

        // Publishing the assembly's own version gives null, because CheckAsync only reports a
        // version strictly greater than the current one.
        document = $"{{ \"version\": \"{UpdateService.GetCurrentVersion()}\" }}";
        Assert.Null(await check.CheckAsync());
        // The stub file must publish 9.9.0; the first call returns it and records it as notified,
        // so the repeat call returns null.
        document = File.ReadAllText(Path.Combine(RepoRoot(), "stubs", "update", "version.json"));
        Assert.Equal("9.9.0", await check.CheckAsync());
        Assert.Null(await check.CheckAsync()); // déjà signalée

        // With an empty URL CheckAsync returns before any request, so even the newer 10.0.0
        // document yields null.
        settings.UpdateCheckUrl = "";
        AppSettingsService.Instance.Save(settings);
        document = "{ \"version\": \"10.0.0\" }";
        Assert.Null(await check.CheckAsync());
    }

    /// <summary>
    /// Climbs from the test binaries until it reaches the folder holding CalreZo.sln, which is
    /// where the stub files are found.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "CalreZo.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    [Fact]
    public void Conditions_AccepteesPuisRedemandeesQuandLaVersionChange()
    {
        var service = AppSettingsService.Instance;
        var settings = service.Current;
        // Clearing the accepted version gives a known starting point whatever earlier runs saved.
        settings.AcceptedTermsVersion = null;
        service.Save(settings);
        Assert.False(TermsService.IsAccepted(service.Current));

        TermsService.Accept(service);
        // Reloading before the checks makes them read the settings as saved by Accept, version and
        // date alike.
        service.Reload();
        Assert.True(TermsService.IsAccepted(service.Current));
        Assert.NotNull(service.Current.AcceptedTermsDate);

        settings = service.Current;
        // IsAccepted compares strings for equality, so any other stored version, older ones
        // included, counts as not accepted.
        settings.AcceptedTermsVersion = "0.9";
        service.Save(settings);
        Assert.False(TermsService.IsAccepted(service.Current));
        // GetText falls back to the default language when the Dutch entry is missing; the check
        // only needs the text to mention SMTP.
        Assert.Contains("SMTP", TermsService.GetText("nl"));
    }

    [Fact]
    public void DisqueBranche_ReconnuEtLanceSelonLaPolitique()
    {
        var now = DateTime.Now;
        // known is identified by its volume GUID path; other only by serial and size, and its last
        // success is older so it wins when both are plugged.
        var known = new DestinationDisk { VolumeGuidPath = @"\\?\Volume{a}\", SerialNumber = 7, TotalBytes = 1000, LastSuccessfulRun = now.AddDays(-3) };
        var other = new DestinationDisk { SerialNumber = 9, TotalBytes = 1000, LastSuccessfulRun = now.AddDays(-9) };
        var destination = new BackupDestination { Disks = { known, other }, DiskFolder = "Sauvegardes", RunOnDiskConnect = true };
        var task = new BackupTask { Name = "Photos", IsActive = true, ScheduleType = "manual", Destinations = { destination } };
        VolumeInfo Volume(string guid, uint serial, long size, string root) =>
            new() { VolumeGuidPath = guid, SerialNumber = serial, TotalBytes = size, Root = root };

        // Identifiant fixe d'abord ; sinon la série, à 1 % de taille près.
        Assert.True(DiskBackupPolicy.Matches(known, Volume(@"\\?\VOLUME{A}\", 0, 5, "E:")));
        // Same serial and 1009 is within 1 % of 1000, so it matches; 1200 is 20 % off and is
        // rejected.
        Assert.True(DiskBackupPolicy.Matches(other, Volume("", 9, 1009, "F:")));
        Assert.False(DiskBackupPolicy.Matches(other, Volume("", 9, 1200, "F:")));
        // Deux disques de la destination branchés : le moins récemment servi.
        var resolved = DiskBackupPolicy.Resolve(destination, new[] { Volume(@"\\?\Volume{a}\", 7, 1000, "E:"), Volume("x", 9, 1000, "F:") });
        // Both disks match; other was last served nine days ago against three for known, so it is
        // chosen and its root is joined to DiskFolder.
        Assert.Same(other, resolved!.Disk);
        Assert.Equal(Path.Combine("F:", "Sauvegardes"), resolved.DestinationPath);
        // Serial 8 matches neither disk, so Resolve finds nothing.
        Assert.Null(DiskBackupPolicy.Resolve(destination, new[] { Volume("y", 8, 1000, "G:") }));

        // Branché : une fois par jour réussi ; déjà présent : une fois par jour tenté.
        Assert.True(DiskBackupPolicy.ShouldRunOnDiskPresence(task, destination, true, now, out _));
        // After a success today, plugging the disk again does not start a second run that day.
        destination.LastSuccessfulRun = now;
        Assert.False(DiskBackupPolicy.ShouldRunOnDiskPresence(task, destination, true, now, out _));
        // For a disk already present, the last attempt counts: yesterday's allows a run, today's
        // blocks it.
        destination.LastRun = now.AddDays(-1);
        Assert.True(DiskBackupPolicy.ShouldRunOnDiskPresence(task, destination, false, now, out _));
        destination.LastRun = now;
        Assert.False(DiskBackupPolicy.ShouldRunOnDiskPresence(task, destination, false, now, out _));
        // Rattrapage d'une tâche planifiée qui attendait son disque, même sans lancement au branchement.
        (destination.RunOnDiskConnect, destination.WaitingForDisk, task.ScheduleType) = (false, true, "daily");
        // With run-on-connect off, a daily task flagged WaitingForDisk still runs, with the
        // catch-up reason.
        Assert.True(DiskBackupPolicy.ShouldRunOnDiskPresence(task, destination, false, now, out var reason));
        Assert.Equal(Loc.T("Engine_ReasonCatchUp"), reason);
        // An inactive task is not run even when its disk has just been plugged.
        task.IsActive = false;
        Assert.False(DiskBackupPolicy.ShouldRunOnDiskPresence(task, destination, true, now, out _));
    }

    [Fact]
    public async Task DisqueBranche_LePlanificateurLanceLesTachesDeCeDisque()
    {
        // Resetting leaves only the three tasks added below for the scheduler to consider.
        TaskStoreTests.ResetTasks();
        var manager = new BackupTaskManager();
        using var scheduler = new BackupSchedulerService(manager, new BackupService(), new BackupHistoryService());
        var plugged = new VolumeInfo { VolumeGuidPath = @"\\?\Volume{calrezo-test}\", Label = "USB", Root = TestEnvironment.NewFolder("disque") };
        async Task<BackupTask> Add(string name, bool runOnConnect, string guid) => await manager.AddTaskAsync(new BackupTask
        {
            Name = name, IsActive = true, SourceFolders = { TestEnvironment.NewFolder("source") },
            Destinations = { new BackupDestination { Disks = { new DestinationDisk { VolumeGuidPath = guid } }, RunOnDiskConnect = runOnConnect } }
        });
        // Same disk with run-on-connect, same disk without it, another disk with it: only the
        // first should be launched.
        var onPlug = await Add("Au branchement", true, plugged.VolumeGuidPath);
        await Add("Sans lancement", false, plugged.VolumeGuidPath);
        await Add("Autre disque", true, @"\\?\Volume{autre}\");
        var launched = new List<string>();
        var results = new List<BackupResult>();
        scheduler.Notify = (_, message) => launched.Add(message);
        scheduler.BackupCompleted += (_, e) => results.Add(e.Result);
        var args = new DisksCheckedEventArgs { Connected = [plugged], Arrived = [plugged] };

        // Before Start the scheduler ignores disk events.
        await scheduler.HandleDisksAsync(args); // planificateur arrêté : rien
        Assert.Empty(launched);

        scheduler.Start();
        await scheduler.HandleDisksAsync(args);
        // Exactly one start message, for the first task, carrying the plugged reason.
        Assert.Equal(new[] { Loc.F("Engine_DiskBackupStarted", Loc.Quote(onPlug.Name), Loc.T("Engine_ReasonPlugged")) }, launched);
        // Le moteur relit les volumes de Windows : ici (Linux, sans identifiant de volume) le disque
        // n'y est pas, et l'exécution se termine en « disque absent » plutôt qu'en erreur de copie.
        Assert.True(Assert.Single(results).DiskNotConnected);
    }

    [Fact]
    public void SanteDuDisque_AvisDuMicrologicielEtSeuils()
    {
        // Local helper holding the other Evaluate arguments fixed so each case varies only the
        // readings under test.
        DiskHealthState State(ushort? health, string? win32, int? temperature = null, int? wear = null, long? errors = null) =>
            DiskHealth.Evaluate("Disque", "SSD", health, win32, temperature, wear, 100, errors, false).State;

        Assert.Equal(DiskHealthState.Healthy, State(0, "OK", 40, 10, 0));
        Assert.Equal(DiskHealthState.Unknown, State(null, null));
        // The "Pred Fail" status alone is enough for Failing.
        Assert.Equal(DiskHealthState.Failing, State(0, "Pred Fail"));
        Assert.Equal(DiskHealthState.Failing, State(2, "OK", temperature: 70, errors: 3));
        // A single high reading, wear, temperature or errors, gives Warning rather than Failing.
        Assert.Equal(DiskHealthState.Warning, State(0, "OK", wear: 80));
        Assert.Equal(DiskHealthState.Warning, State(0, "OK", temperature: 60));
        Assert.Equal(DiskHealthState.Warning, State(0, "OK", errors: 1));
        // A path without a drive letter yields null.
        Assert.Null(DiskHealth.DriveLetter("relative/path"));
    }
}
