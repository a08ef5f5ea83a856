/*
 * These tests drive the Restore screen and the timeline against backups made by the real engine.
 * TwoRunsAsync makes two backups into a local folder, and a.txt changes between them. The Restore
 * screen test calls the same methods its commands dispatch to, for each kind of backup. The
 * timeline tests cover which points appear and reading an archive when its catalog is gone. They
 * also cover browsing, search, versions, restore conflicts, password prompts and an unreadable
 * catalog. RestoreToFolderAsync restores one item into an empty folder and returns its text.
 */
using CalreZo.Models;
using CalreZo.Services;
using CalreZo.ViewModels;
using Xunit;
using static CalreZo.Tests.BackupEngineTests;

namespace CalreZo.Tests;

/// <summary>
/// Écran Restaurer et frise (Remonter le temps), sur des sauvegardes faites par le moteur. Les commandes
/// de l'écran ouvrent des boîtes de dialogue : on passe par les méthodes qu'elles appellent.
/// </summary>
public class RestoreTests
{
    /// <summary>
    /// The restore screen accepts this as the decryption password, so it must match the password
    /// BackupEngineTests.NewTask gives encrypted tasks.
    /// </summary>
    private const string Password = "secret-42";

    private static string Rel(params string[] parts) => Path.Combine(parts);

    /// <summary>Une sauvegarde (« a v1 »), puis une seconde où a.txt devient « a v2 » ; rend la destination et la 1re date.</summary>
    private static async Task<(string Dest, DateTime First)> TwoRunsAsync(BackupTask task)
    {
        var dest = TestEnvironment.NewFolder("destination");
        // The task gets this folder as its only destination, so the timeline's
        // Destinations.Single() finds it.
        task.Destinations = new List<BackupDestination> { new() { Type = "local", Path = dest } };
        var first = await new BackupService().PerformBackupAsync(task, dest, default);
        Assert.Equal(BackupStatus.Success, first.Status);
        // The wait gives the second run a catalog of its own, since catalogs are one per second.
        await Task.Delay(1100);
        // a.txt grows from 4 characters ("a v1") to 16, the sizes checked in the versions list.
        Write(Path.Combine(task.SourceFolders[0], "a.txt"), "a v2 plus longue");
        Assert.Equal(BackupStatus.Success, (await new BackupService().PerformBackupAsync(task, dest, default)).Status);
        return (dest, first.StartTime);
    }

    [Fact]
    public async Task EcranRestaurer_DossierZipZipEncEtEnc_MotDePasseVerifie_RestaureAvecProgression()
    {
        var history = new BackupHistoryService();
        async Task<(BackupTask Task, string Dest)> BackupAsync(bool zip, bool encrypted)
        {
            var task = NewTask("full", zip, encrypted);
            var dest = TestEnvironment.NewFolder("sauvegarde");
            Assert.Equal(BackupStatus.Success, (await new BackupService().PerformBackupAsync(task, dest, default)).Status);
            return (task, dest);
        }
        var (_, plainDest) = await BackupAsync(false, false);
        var (zip, zipDest) = await BackupAsync(true, false);
        var (zipEnc, zipEncDest) = await BackupAsync(true, true);
        var (_, encDest) = await BackupAsync(false, true);

        // The cases are a plain folder, a zip, an encrypted zip, a single ".enc" file and an
        // encrypted folder. Type is null for folder backups, and Restored is the path expected
        // under the restore folder: a single file lands there as "b.txt".
        var cases = new (string Path, string? Type, bool Encrypted, string Restored)[]
        {
            (plainDest, null, false, Rel("A", "sub", "b.txt")),
            (BackupService.ListTaskArchives(zipDest, zip.Name)[0].Path, Loc.T("Restore_ArchiveType"), false, Rel("A", "sub", "b.txt")),
            (BackupService.ListTaskArchives(zipEncDest, zipEnc.Name)[0].Path, Loc.T("Restore_EncryptedArchiveType"), true, Rel("A", "sub", "b.txt")),
            (Path.Combine(encDest, "A", "sub", "b.txt.enc"), Loc.T("Restore_EncryptedFileType"), true, "b.txt"),
            (encDest, null, true, Rel("A", "sub", "b.txt")),
        };
        foreach (var (path, type, encrypted, restored) in cases)
        {
            var vm = new RestoreViewModel(history) { SelectedBackupFile = path };
            Assert.Equal((encrypted, type == null), (vm.IsEncryptedBackup, vm.IsFolderBackup));
            if (type != null) Assert.Equal(type, vm.BackupType);
            vm.RestoreDestination = TestEnvironment.NewFolder("restauration");
            if (encrypted)
            {
                // Validation stays unavailable until a password is typed; a wrong one gives the
                // invalid message and keeps restore disabled.
                Assert.False(vm.CanValidatePassword);
                vm.DecryptionPassword = "faux";
                await vm.ValidatePasswordAsync();
                Assert.Equal((false, Loc.T("Restore_PasswordInvalid"), false), (vm.IsPasswordValid, vm.ValidationMessage, vm.CanStartRestore));
                vm.DecryptionPassword = Password;
            }
            // Unencrypted backups pass this validation without a password.
            await vm.ValidatePasswordAsync();
            Assert.True(vm.IsPasswordValid && vm.CanStartRestore);

            var progress = new List<int>();
            // Every RestoreProgress change is recorded; the checks below require more than one
            // report, ending at 100.
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.RestoreProgress)) progress.Add(vm.RestoreProgress); };
            // Même aiguillage que StartRestoreAsync
            if (vm.IsFolderBackup) await vm.RestoreFolderAsync();
            else if (path.EndsWith(".zip.enc")) await vm.RestoreEncryptedArchiveAsync();
            else if (path.EndsWith(".enc")) await vm.RestoreEncryptedFileAsync();
            else await vm.RestoreArchiveAsync();

            Assert.Equal("b v1", File.ReadAllText(Path.Combine(vm.RestoreDestination, restored)));
            Assert.True(progress.Count > 1 && progress.Last() == 100);
            // Catalogues, versions et métadonnées du moteur ne sont pas des fichiers de l'utilisateur.
            Assert.False(Directory.Exists(Path.Combine(vm.RestoreDestination, "CalreZo-Catalogue")));
        }

        // Ce que StartRestoreAsync inscrit une fois la restauration faite
        await history.AddRestoreEntryAsync(cases[3].Path, "/tmp/ailleurs", true, null);
        // The entry uses the selected file's name as TaskName and "RESTORE" as TaskId.
        var entry = history.History.Last();
        Assert.Equal(("RESTORE", "b.txt.enc", BackupStatus.Success), (entry.TaskId, entry.TaskName, entry.Status));
    }

    [Fact]
    public async Task Frise_PointsDeCataloguesArchivesEtCopieCourante_DuPlusRecentAuPlusAncien()
    {
        // Archives sans catalogue (le plus ancien a disparu) : l'archive apporte son point.
        var zip = NewTask("incremental", true, false);
        var (zipDest, first) = await TwoRunsAsync(zip);
        // The catalog list is newest first, so [^1] deletes the first run's catalog; the first zip
        // archive then supplies that point.
        File.Delete(BackupCatalog.List(zipDest)[^1].Path);
        var vm = new TimelineViewModel(zip, null);
        await vm.OpenAsync(vm.Destinations.Single());
        Assert.Equal(new[] { TimelineSource.Catalog, TimelineSource.Archive }, vm.Points.Select(p => p.Point.Source));
        Assert.Equal(first, vm.Points[1].Point.Date);
        await vm.GoToAsync(1);
        Assert.Contains(Loc.T("Timeline_FromArchive"), vm.Points[1].ToolTipText);
        // The newest point's tooltip is a single line, while the archive point mentions where it
        // came from.
        Assert.DoesNotContain("\n", vm.Points[0].ToolTipText);
        vm.OpenFolder("A");
        Assert.Equal("a v1", await RestoreToFolderAsync(vm, "a.txt"));

        // Copie miroir sans catalogue : un seul point, celui de la dernière exécution.
        var mirror = NewTask("mirror", false, false);
        var (mirrorDest, _) = await TwoRunsAsync(mirror);
        // Without catalogs, the mirror copy offers only the current files, restored with the
        // second run's content.
        Directory.Delete(Path.Combine(mirrorDest, BackupCatalog.FolderName), true);
        using var copy = new TimelineViewModel(mirror, null);
        await copy.OpenAsync(copy.Destinations.Single());
        var point = Assert.Single(copy.Points).Point;
        Assert.Equal(TimelineSource.CurrentCopy, point.Source);
        copy.OpenFolder("A");
        Assert.Equal("a v2 plus longue", await RestoreToFolderAsync(copy, "a.txt"));
    }

    internal static async Task<string> RestoreToFolderAsync(TimelineViewModel vm, string name)
    {
        // The target folder is empty, so the conflict callback throws if it is ever called.
        var target = TestEnvironment.NewFolder("vers");
        var summary = await vm.RestoreAsync(vm.Items.Where(i => i.Name == name).ToList(), target, _ => throw new Exception(), null, default);
        // No progress is reported, and exactly one file must be restored.
        Assert.Equal(1, summary.Restored);
        return File.ReadAllText(Path.Combine(target, name));
    }

    [Fact]
    public async Task Frise_ParcoursRechercheVersions_RestaurationDUnPointAncien_RemplacerGarderLesDeuxPasser()
    {
        var task = NewTask("incremental", false, false);
        var (_, first) = await TwoRunsAsync(task);
        var history = new BackupHistoryService();
        using var vm = new TimelineViewModel(task, history);
        await vm.OpenAsync(vm.Destinations.Single());

        // Deux sources : la racine montre leurs deux dossiers ; on descend dans A.
        Assert.Equal(new[] { "A", "B" }, vm.Items.Select(i => i.Name));
        vm.OpenFolder("A");
        // Folders are listed before files.
        Assert.Equal(new[] { "sub", "a.txt" }, vm.Items.Select(i => i.Name));
        // The breadcrumb shows the root as "" and then A.
        Assert.Equal(new[] { "", "A" }, vm.Breadcrumb.Select(b => b.Path));
        // At the newest point no item carries a changed state.
        Assert.All(vm.Items, i => Assert.False(i.HasState));
        // Search ignores case and looks into subfolders; Location gives the folder where the match
        // was found.
        vm.SearchText = "B.TXT";
        var found = Assert.Single(vm.Items);
        Assert.Equal(Rel("A", "sub"), found.Location);
        vm.SearchText = "";

        await vm.LoadVersionsAsync(vm.Items.Single(i => i.Name == "a.txt"));
        // Versions run newest first, 16 bytes then 4, and the first is the current one.
        Assert.Equal(new long[] { 16, 4 }, vm.Versions.Select(v => v.Version.Entry.Size));
        Assert.True(vm.Versions[0].IsCurrent);

        // Le point d'avant : a.txt y est marqué modifié, et se restaure avec son contenu d'alors (écart 9.9).
        await vm.GoToAsync(vm.Versions[1].PointIndex);
        Assert.Equal(first, vm.CurrentPoint!.Point.Date);
        var a = vm.Items.Single(i => i.Name == "a.txt");
        Assert.Equal(TimelineEntryState.Changed, a.State);
        Assert.Equal("a v1", await RestoreToFolderAsync(vm, "a.txt"));

        // À sa place d'origine, où a.txt existe déjà : passer, garder les deux, remplacer.
        var source = Path.Combine(task.SourceFolders[0], "a.txt");
        var asked = new List<string>();
        // Answer records each path it is asked about and returns the choice, with the flag to
        // apply it to all following conflicts.
        Func<string, Task<RestoreConflictAnswer>> Answer(RestoreConflictChoice choice, bool all = false) =>
            path => { asked.Add(path); return Task.FromResult(new RestoreConflictAnswer(choice, all)); };

        // A null target restores to the original place, where a.txt already exists, so the user is
        // asked.
        var skipped = await vm.RestoreAsync(new[] { a }, null, Answer(RestoreConflictChoice.Skip), null, default);
        Assert.Equal((0, 1), (skipped.Restored, skipped.Skipped));
        Assert.Equal(new[] { source }, asked);
        Assert.Equal("a v2 plus longue", File.ReadAllText(source));

        // Keep both restores the old text under the original name and keeps the current text under
        // the name with the suffix added before ".txt".
        var both = await vm.RestoreAsync(new[] { a }, null, Answer(RestoreConflictChoice.KeepBoth), null, default);
        Assert.Equal((1, source), (both.Restored, both.LastTarget));
        Assert.Equal("a v1", File.ReadAllText(source));
        Assert.Equal("a v2 plus longue", File.ReadAllText(Path.Combine(task.SourceFolders[0], "a" + Loc.T("Timeline_BeforeRestoreSuffix") + ".txt")));

        // The file gets new text so the replace can be seen overwriting it.
        File.WriteAllText(source, "a v3");
        var replaced = await vm.RestoreAsync(new[] { a }, null, Answer(RestoreConflictChoice.Replace), null, default);
        Assert.Equal(1, replaced.Restored);
        Assert.Equal("a v1", File.ReadAllText(source));

        // Un dossier entier, « faire de même pour les suivants » : une seule question.
        asked.Clear();
        var progress = new List<(int, int)>();
        // Restoring the whole folder with skip-to-all asks once, skips both conflicts and reports
        // (2, 2) last.
        var folder = await vm.RestoreAsync(vm.Items.ToList(), null,
            Answer(RestoreConflictChoice.Skip, all: true), new Collect<(int, int)>(progress.Add), default);
        Assert.Equal((0, 2), (folder.Restored, folder.Skipped));
        Assert.Single(asked);
        Assert.Equal((2, 2), progress.Last());

        var entries = history.History.Where(h => h.TaskId == "RESTORE" && h.TaskName == task.Name).ToList();
        // Only the three restores that restored a file left an entry; the two that skipped
        // everything did not.
        Assert.Equal(new[] { 1, 1, 1 }, entries.Select(e => e.ProcessedFiles));
    }

    [Fact]
    public async Task Frise_SauvegardeChiffree_DemandeLeMotDePasse_EtRedemandeSIlEstFaux()
    {
        var task = NewTask("full", true, true);
        await TwoRunsAsync(task);
        task.EncryptionPassword = ""; // tâche dont le mot de passe n'est pas enregistré ici
        // null cancels the prompt on open. On GoToAsync, "faux" is refused and the prompt repeats
        // until the correct password empties the queue.
        var answers = new Queue<string?>(new[] { null, "faux", Password });
        using var vm = new TimelineViewModel(task, null) { AskPassword = () => answers.Dequeue() };

        await vm.OpenAsync(vm.Destinations.Single());
        Assert.Equal(Loc.T("Timeline_PasswordNeeded"), vm.StatusText);
        // Without a password, opening leaves no snapshot and shows the password-needed status.
        Assert.Null(vm.Snapshot);

        await vm.GoToAsync(0);
        Assert.Empty(answers);
        Assert.Equal("", vm.StatusText);
        vm.OpenFolder("A");
        Assert.Equal("a v2 plus longue", await RestoreToFolderAsync(vm, "a.txt"));
    }

    [Fact]
    public async Task Frise_PointIllisible_NeMontrePlusLePrecedent_EtSeRelitEnsuite()
    {
        var task = NewTask("incremental", false, false);
        var (dest, first) = await TwoRunsAsync(task);
        using var vm = new TimelineViewModel(task, null);
        await vm.OpenAsync(vm.Destinations.Single());
        // [^1] is the oldest catalog, the first run's point at index 1.
        var catalog = BackupCatalog.List(dest)[^1].Path;
        var content = File.ReadAllBytes(catalog);
        // The catalog is corrupted after opening, so the failure appears only when moving to that
        // point.
        File.WriteAllText(catalog, "{ illisible");

        await vm.GoToAsync(1);
        // An unreadable point shows no snapshot and no items, rather than the contents of the
        // point shown before.
        Assert.Null(vm.Snapshot);
        Assert.Empty(vm.Items);

        // Le même point, redevenu lisible, se relit.
        File.WriteAllBytes(catalog, content);
        await vm.GoToAsync(1);
        Assert.Equal(first, vm.CurrentPoint!.Point.Date);
        vm.OpenFolder("A");
        Assert.Equal("a v1", await RestoreToFolderAsync(vm, "a.txt"));
    }

    /// <summary>Progress&lt;T&gt; rapporte sur le pool : ici tout de suite, dans l'ordre.</summary>
    private sealed class Collect<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Report calls the delegate at once on the caller's thread, so the list is complete and in
        /// order when RestoreAsync returns.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
