/*
 * These tests check the guard that stops a backup when the sources look encrypted by ransomware.
 * NewDocs builds a source of 19 text files and one PDF. A first backup of it serves as the
 * baseline. Encrypt then overwrites, renames and adds files in a single pass, so the next run
 * compares the damaged folder with the last backup. The tests cover three cases: a scheduled run
 * that is held, then released by the user; the ConfirmSuspicious callback deciding for local and
 * remote backups; and ordinary edits that must raise no alert. CheckHeader is also tested directly
 * on file signatures.
 */
using System.Security.Cryptography;
using CalreZo.Models;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

public class GuardTests
{
    /// <summary>Un dossier de 19 textes (doc0..doc18.txt) et un PDF, sauvegardé une première fois.</summary>
    private static BackupTask NewDocs()
    {
        // The source folder is named "A" inside a fresh folder, and the copy keeps that name,
        // which is why the destination path later reads dest/A/doc0.txt.
        var source = Path.Combine(TestEnvironment.NewFolder("documents"), "A");
        for (var i = 0; i < 19; i++)
            BackupEngineTests.Write(Path.Combine(source, $"doc{i}.txt"), Text(i));
        // The PDF starts with a genuine "%PDF" signature, so once Encrypt overwrites it with
        // random bytes its header no longer matches its extension.
        BackupEngineTests.Write(Path.Combine(source, "rapport.pdf"), "%PDF-1.4\n" + Text(99));
        // The task has a single source folder and no destination yet; each test adds its own
        // destination or passes one to the service.
        return new BackupTask { Name = "Garde", SourceFolders = { source }, BackupType = "mirror", VersionsToKeep = 2 };
    }

    /// <summary>
    /// The sentence embeds i and is repeated 40 times, so every file has different, readable text
    /// content.
    /// </summary>
    private static string Text(int i) => string.Concat(Enumerable.Repeat($"Compte rendu {i} : la réunion s'est bien passée. ", 40));

    /// <summary>Chiffrement par un rançongiciel : 12 textes et le PDF chiffrés sur place, 5 textes chiffrés et
    /// renommés en .locked, un message de rançon.</summary>
    private static void Encrypt(BackupTask task)
    {
        var source = task.SourceFolders[0];
        // doc0 to doc11 plus rapport.pdf are 13 files changed in place, which is the ChangedFiles
        // count expected later.
        foreach (var name in Enumerable.Range(0, 12).Select(i => $"doc{i}.txt").Append("rapport.pdf"))
            File.WriteAllBytes(Path.Combine(source, name), RandomNumberGenerator.GetBytes(4096));
        // doc12 to doc16 are rewritten under a ".locked" name and the originals deleted, giving 5
        // renamed files with a known extension; doc17 and doc18 stay untouched.
        for (var i = 12; i < 17; i++)
        {
            var path = Path.Combine(source, $"doc{i}.txt");
            File.WriteAllBytes(path + ".locked", RandomNumberGenerator.GetBytes(4096));
            File.Delete(path);
        }
        // A single ransom note in the one source folder accounts for RansomNoteFolders = 1.
        File.WriteAllText(Path.Combine(source, "HOW_TO_DECRYPT_FILES.txt"), "Payez en bitcoins.");
    }

    [Fact]
    public async Task DegatsMassifs_TachePlanifieeSuspendueSansToucherLaCopie_PuisLibereeEtSauvegardee()
    {
        // The scheduler path is used here, unlike the other tests, so the hold written onto the
        // task can be checked.
        var (manager, _, scheduler) = await SchedulerTests.ServicesAsync();
        var task = NewDocs();
        var dest = TestEnvironment.NewFolder("garde");
        task.Destinations.Add(new BackupDestination { Path = dest });
        await manager.AddTaskAsync(task);
        // This first run records the intact files as the baseline that the guard compares against.
        Assert.Equal(BackupStatus.Success, (await scheduler.ExecuteTaskAsync(task)).Status);
        Encrypt(task);
        // The wait puts the next run in a later second, since catalogs are one per second.
        await Task.Delay(1100);

        // The Scheduled trigger is passed explicitly; the release run below uses Manual with the
        // check skipped.
        var stopped = await scheduler.ExecuteTaskAsync(task, default, BackupTrigger.Scheduled);

        Assert.Equal(BackupStatus.Error, stopped.Status);
        var report = stopped.Suspicion!;
        Assert.True(report.IsSuspicious);
        // The previous run had 20 files (19 texts and the PDF). There are now 21: 13 overwritten,
        // 5 ".locked", 2 untouched and the note. Nothing counts as deleted because the 5 vanished
        // names are matched as renames. The 18 sampled files are the 13 changed and the 5 renamed,
        // and all 18 are unreadable.
        Assert.Equal((20, 21, 13, 0, 5, 5, 1, 18, 18), (report.PreviousFiles, report.CurrentFiles, report.ChangedFiles, report.DeletedFiles,
            report.RenamedFiles, report.KnownExtensionFiles, report.RansomNoteFolders, report.SampledFiles, report.UnreadableFiles));
        // The summary uses the unreadable-files reason with both counts at 18; the ransom-note
        // reason is still listed among the reasons.
        Assert.Equal(Loc.F("Guard_ReasonUnreadable", 18, 18), report.Summary);
        Assert.Contains(Loc.F("Guard_ReasonRansomNotes", 1), report.Reasons);
        // Ten examples are kept out of the 18 flagged files, and none of them is one of the two
        // untouched files.
        Assert.Equal(10, report.Examples.Count);
        Assert.DoesNotContain(report.Examples, e => e.EndsWith("doc17.txt") || e.EndsWith("doc18.txt"));
        Assert.Contains(stopped.Errors, e => e.Contains(Loc.F("Guard_Stopped", report.Summary)));
        // The hold stored on the task carries the same reasons and examples as the report, so the
        // user can read them after the run has ended.
        Assert.Equal(report.Reasons, task.ProtectionHold!.Reasons);
        Assert.Equal(report.Examples, task.ProtectionHold.Examples);
        // The destination still holds the original plain text and a single catalog, proving the
        // stopped run wrote nothing.
        Assert.Equal(Text(0), File.ReadAllText(Path.Combine(dest, "A", "doc0.txt")));
        Assert.Single(BackupCatalog.List(dest));

        // Libération par l'utilisateur (TasksViewModel) : suspension levée, copie relancée sans nouveau contrôle.
        task.ProtectionHold = null;
        // The delay gives the release run its own second for its catalog.
        await Task.Delay(1100);
        // skipRansomwareCheck lets the released run copy the encrypted files without being stopped
        // again.
        var released = await scheduler.ExecuteTaskAsync(task, default, BackupTrigger.Manual, skipRansomwareCheck: true);
        Assert.Equal(BackupStatus.Success, released.Status);
        Assert.Null(released.Suspicion);
        Assert.Null(task.ProtectionHold);
        // After release, the destination holds the same bytes as the damaged source.
        Assert.Equal(File.ReadAllBytes(Path.Combine(task.SourceFolders[0], "doc0.txt")), File.ReadAllBytes(Path.Combine(dest, "A", "doc0.txt")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Suspect_SansReponseRienNEstEcrit_ConfirmeLaSauvegardeContinue(bool remote)
    {
        // With remote false the local BackupService writes into dest; with remote true
        // RemoteBackupService writes to an approved FTP server.
        var task = NewDocs();
        var dest = TestEnvironment.NewFolder("garde");
        var destination = new BackupDestination { Type = "ftp", Ftp = await RemoteServers.TrustedAsync("ftp") };
        // Run takes the confirmation callback; null means there is nobody to ask.
        Task<BackupResult> Run(Func<SuspicionReport, Task<bool>>? confirm) => remote
            ? new RemoteBackupService { ConfirmSuspicious = confirm }.PerformBackupAsync(task, destination,
                ct => RemoteTransferService.OpenStorageAsync(destination.Ftp, ct), CancellationToken.None)
            : new BackupService { ConfirmSuspicious = confirm }.PerformBackupAsync(task, dest, CancellationToken.None);
        // Catalogs counts the catalogs at the destination. Locally it reads the folder, and
        // remotely it opens the task's storage and lists them there.
        async Task<int> Catalogs()
        {
            if (!remote) return BackupCatalog.List(dest).Count;
            using var storage = await RemoteBackupService.OpenTaskStorageAsync(task, destination, CancellationToken.None);
            return (await RemoteBackupService.ListCatalogsAsync(storage, CancellationToken.None)).Count;
        }
        Assert.Equal(BackupStatus.Success, (await Run(null)).Status);
        Encrypt(task);
        await Task.Delay(1100);

        // With no callback the suspicious run ends in error, and the catalog count stays at 1, so
        // nothing was written.
        var refused = await Run(null);
        Assert.Equal(BackupStatus.Error, refused.Status);
        Assert.True(refused.Suspicion!.IsSuspicious);
        Assert.Equal(1, await Catalogs());

        SuspicionReport? asked = null;
        // The callback answers yes, and captures the report it was shown so it can be compared
        // with the result's Suspicion.
        var accepted = await Run(r => { asked = r; return Task.FromResult(true); });
        Assert.True(accepted.Status == BackupStatus.Success, string.Join("\n", accepted.Errors));
        Assert.Same(asked, accepted.Suspicion);
        // 19 files processed: 13 changed in place, plus the 5 ".locked" files and the ransom note
        // as new files.
        Assert.Equal(19, accepted.ProcessedFiles);
        Assert.Equal(2, await Catalogs());
    }

    [Fact]
    public async Task SauvegardeOrdinaire_FichiersModifiesLisibles_PasDAlerte()
    {
        var task = NewDocs();
        var dest = TestEnvironment.NewFolder("garde");
        Assert.Equal(BackupStatus.Success, (await new BackupService().PerformBackupAsync(task, dest, default)).Status);
        var source = task.SourceFolders[0];
        // Fifteen texts gain a sentence but stay readable text, so their content still looks like
        // text.
        for (var i = 0; i < 15; i++)
            BackupEngineTests.Write(Path.Combine(source, $"doc{i}.txt"), Text(i) + " Relu et corrigé.");
        File.Move(Path.Combine(source, "doc18.txt"), Path.Combine(source, "doc18.txt.bak"));
        File.Delete(Path.Combine(source, "doc17.txt"));
        BackupEngineTests.Write(Path.Combine(source, "LISEZMOI.txt"), "Nouveau dossier.");
        await Task.Delay(1100);

        // The callback throws, so it acts as a tripwire: a Success result with no Suspicion shows
        // the guard never had to ask.
        var result = await new BackupService { ConfirmSuspicious = _ => throw new InvalidOperationException() }
            .PerformBackupAsync(task, dest, default);

        Assert.Equal(BackupStatus.Success, result.Status);
        Assert.Null(result.Suspicion);
        // 17 processed: the 15 edited texts, the ".bak" file and LISEZMOI.txt; the deleted doc17
        // is not counted.
        Assert.Equal(17, result.ProcessedFiles);
    }

    [Fact]
    public void CheckHeader_EnteteQuiNeCorrespondPlusAuType()
    {
        var dir = TestEnvironment.NewFolder("entetes");
        // F writes the bytes under the given name in the folder and returns the full path.
        string F(string name, byte[] bytes) { var p = Path.Combine(dir, name); File.WriteAllBytes(p, bytes); return p; }

        Assert.True(RansomwareGuard.CheckHeader(F("doc.pdf", "%PDF-1.7\n..."u8.ToArray())));
        Assert.True(RansomwareGuard.CheckHeader(F("note.docx", "PK\x03\x04 contenu"u8.ToArray())));
        // The ".JPG" case passes, so the extension is matched regardless of case.
        Assert.True(RansomwareGuard.CheckHeader(F("photo.JPG", new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2 })));
        // CheckHeader returns true when the header fits the extension and false when it does not;
        // random bytes in a ".pdf" fail.
        Assert.False(RansomwareGuard.CheckHeader(F("chiffre.pdf", RandomNumberGenerator.GetBytes(64))));
        // A GIF signature in a ".png" file fails, because the header belongs to a different type.
        Assert.False(RansomwareGuard.CheckHeader(F("image.png", "GIF89a"u8.ToArray())));
        // null means no verdict: there is no signature to check for ".txt", the file is empty, or
        // the file does not exist.
        Assert.Null(RansomwareGuard.CheckHeader(F("texte.txt", "bonjour"u8.ToArray())));
        Assert.Null(RansomwareGuard.CheckHeader(F("vide.pdf", Array.Empty<byte>())));
        Assert.Null(RansomwareGuard.CheckHeader(Path.Combine(dir, "absent.pdf")));
    }
}
