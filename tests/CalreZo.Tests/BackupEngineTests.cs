/*
 * Runs the backup engine end to end on real folders. NewTask builds two source trees and a task,
 * PerformBackupAsync writes to a fresh destination, and the catalogs it leaves are read back file
 * by file through ReadBackAsync. The main theory runs two backups, with one file changed and one
 * deleted in between, for all 16 combinations of type, compression and encryption. The other tests
 * cover retention limits, an unreadable file, forced recopy, wrong passwords, tampered ciphertext,
 * a destination inside a source, and cancellation. NewTask, Write and ReadBackAsync are internal
 * so that other test classes reuse them.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using CalreZo.Helpers;
using CalreZo.Models;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

public class BackupEngineTests
{
    /// <summary>
    /// Passed to catalog reads in every theory case, including unencrypted runs, whose catalogs are
    /// asserted to be unencrypted.
    /// </summary>
    private const string Password = "secret-42";

    /// <summary>Deux dossiers sources : A (a.txt, sub/b.txt, x.tmp exclu) et B (c.txt).</summary>
    internal static BackupTask NewTask(string type, bool zip, bool encrypted, int versions = 3)
    {
        // The *.tmp pattern set below removes x.tmp, so a first run is expected to see 3 of the 4
        // files written here.
        var root = TestEnvironment.NewFolder("sources");
        Write(Path.Combine(root, "A", "a.txt"), "a v1");
        Write(Path.Combine(root, "A", "sub", "b.txt"), "b v1");
        Write(Path.Combine(root, "A", "x.tmp"), "temporaire");
        Write(Path.Combine(root, "B", "c.txt"), "c v1");
        return new BackupTask
        {
            Name = "Essai " + type,
            SourceFolders = { Path.Combine(root, "A"), Path.Combine(root, "B") },
            BackupType = type,
            CompressionEnabled = zip,
            EncryptionEnabled = encrypted,
            EncryptionPassword = encrypted ? Password : "",
            ExclusionPatterns = new List<string> { "*.tmp" },
            VersionsToKeep = versions,
            VerifyAfterBackup = true
        };
    }

    internal static void Write(string path, string text)
    {
        // Creates any missing parent folders first, so nested paths such as A/sub/b.txt can be
        // written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // Backdates the modification time by a random 10 to 999 seconds, so each write leaves a
        // past time that varies from one write to the next.
        File.SetLastWriteTime(path, DateTime.Now.AddSeconds(-Random.Shared.Next(10, 1000)));
    }

    /// <summary>
    /// Builds relative paths with the platform separator, which is the form the tests compare
    /// against catalog entries.
    /// </summary>
    private static string Rel(params string[] parts) => Path.Combine(parts);

    /// <summary>Relit un fichier d'un catalogue comme le fait la frise : archive, ou versions postérieures puis copie courante.</summary>
    internal static async Task<string> ReadBackAsync(string dest, BackupCatalog catalog, string relative, string? password)
    {
        // Single throws if the catalog lists the path zero or several times, and that fails the
        // calling test.
        var entry = catalog.Files.Single(f => f.Path == relative);
        var temp = Path.Combine(TestEnvironment.NewFolder("relecture"), "f");
        if (entry.Archive != null)
        {
            // The archive path is relative to the destination. An .enc suffix means the whole zip
            // is encrypted, so it is first decrypted to a temporary .zip and then opened.
            var archive = Path.Combine(dest, entry.Archive);
            if (archive.EndsWith(".enc"))
            {
                await EncryptionHelper.DecryptFileAsync(archive, temp + ".zip", password!, default);
                archive = temp + ".zip";
            }
            using var zip = ZipFile.OpenRead(archive);
            // Zip entry names use forward slashes, so the platform separator in the catalog path
            // is converted before the lookup.
            using var reader = new StreamReader(zip.GetEntry(relative.Replace(Path.DirectorySeparatorChar, '/'))!.Open());
            return await reader.ReadToEndAsync();
        }

        // Without an archive, the content a file had when the catalog was made is looked for in a
        // fixed order. First come the version folders whose names sort after the catalog stamp, in
        // name order. The destination itself comes last, so the earliest later snapshot wins over
        // the current copy.
        var versions = Path.Combine(dest, "CalreZo-Versions");
        var folders = Directory.Exists(versions)
            ? Directory.GetDirectories(versions).Where(d => string.CompareOrdinal(Path.GetFileName(d), catalog.Stamp) > 0).Order().ToList()
            : new List<string>();
        folders.Add(dest);
        // In encrypted catalogs each copy has an .enc suffix. First throws if none of the
        // candidate folders holds the file.
        var copy = folders.Select(f => Path.Combine(f, relative) + (catalog.Encrypted ? ".enc" : "")).First(File.Exists);
        if (!catalog.Encrypted) return await File.ReadAllTextAsync(copy);
        // Encrypted copies are decrypted to the temporary file before their text is read.
        await EncryptionHelper.DecryptFileAsync(copy, temp, password!, default);
        return await File.ReadAllTextAsync(temp);
    }

    /// <summary>
    /// 4 backup types × compression on/off × encryption on/off gives 16 cases.
    /// </summary>
    public static IEnumerable<object[]> Cases() =>
        from type in new[] { "mirror", "full", "incremental", "differential" }
        from zip in new[] { false, true }
        from encrypted in new[] { false, true }
        select new object[] { type, zip, encrypted };

    [Theory]
    [MemberData(nameof(Cases))]
    public async Task DeuxSauvegardes_GardentLAncienContenu_EtLeCatalogueDecritLaSource(string type, bool zip, bool encrypted)
    {
        var task = NewTask(type, zip, encrypted);
        var dest = TestEnvironment.NewFolder("destination");
        var progress = new List<int>();
        // SyncProgress runs the callback inline, so the list keeps percentages in report order and
        // its last element is the final report.
        var engine = new BackupService(new SyncProgress(p => progress.Add(p.Percentage)));

        var first = await engine.PerformBackupAsync(task, dest, CancellationToken.None);
        Assert.Equal(BackupStatus.Success, first.Status);
        // Three files are counted and processed: a.txt, sub/b.txt and c.txt.
        Assert.Equal((3, 3), (first.TotalFiles, first.ProcessedFiles));
        Assert.Equal(100, progress.Last());

        await Task.Delay(1100); // un autre horodatage
        var a = Path.Combine(task.SourceFolders[0], "a.txt");
        // The new text is longer than "a v1", so both the size and the content change.
        Write(a, "a v2 plus longue");
        // Deleting c.txt leaves 2 source files for the second run.
        File.Delete(Path.Combine(task.SourceFolders[1], "c.txt"));
        var second = await engine.PerformBackupAsync(task, dest, CancellationToken.None);
        Assert.Equal(BackupStatus.Success, second.Status);
        // Full counts both remaining files (2), and a zipped mirror also counts 2. Mirror without
        // zip, incremental and differential count only the changed a.txt (1).
        Assert.Equal(type == "full" || (zip && type == "mirror") ? 2 : 1, second.ProcessedFiles);

        // Catalogs are expected newest first, which the two reads below rely on.
        var catalogs = BackupCatalog.List(dest);
        Assert.Equal(2, catalogs.Count);
        Assert.All(catalogs, c => Assert.Equal(encrypted, c.Encrypted));
        var newer = await BackupCatalog.ReadAsync(catalogs[0], Password, default);
        var older = await BackupCatalog.ReadAsync(catalogs[1], Password, default);
        // The newer catalog describes the source as it now stands, without the deleted c.txt,
        // while the older one still lists all 3 files.
        Assert.Equal(new[] { Rel("A", "a.txt"), Rel("A", "sub", "b.txt") }, newer.Files.Select(f => f.Path).Order());
        Assert.Equal(3, older.Files.Count);
        // OriginalPath maps the top folder name of a relative path back to its source folder.
        Assert.Equal(task.SourceFolders[0], newer.OriginalPath(Rel("A")));

        // Every mode must keep the older contents reachable after the second run, whether they
        // were archived or kept in version folders.
        Assert.Equal("a v2 plus longue", await ReadBackAsync(dest, newer, Rel("A", "a.txt"), Password));
        Assert.Equal("b v1", await ReadBackAsync(dest, newer, Rel("A", "sub", "b.txt"), Password));
        Assert.Equal("a v1", await ReadBackAsync(dest, older, Rel("A", "a.txt"), Password));
        Assert.Equal("c v1", await ReadBackAsync(dest, older, Rel("B", "c.txt"), Password));
        // Hash holds the uppercase hexadecimal SHA-256 of the file content, in the form
        // Convert.ToHexString produces.
        Assert.Equal(Convert.ToHexString(SHA256.HashData("a v2 plus longue"u8)), newer.Files.Single(f => f.Path == Rel("A", "a.txt")).Hash);
    }

    [Fact]
    public async Task Conservation_VersionsEtArchivesAuDelaDuNombreSupprimees()
    {
        // The same retention scenario runs once for folder copies and once for zip archives.
        foreach (var zip in new[] { false, true })
        {
            // versions: 1 keeps at most one older set across the three runs below.
            var task = NewTask("full", zip, false, versions: 1);
            var dest = TestEnvironment.NewFolder("conservation");
            var engine = new BackupService();
            for (var run = 1; run <= 3; run++)
            {
                // a.txt becomes "a v1", "a v2" and then "a v3", so the content read back shows
                // which run survived.
                Write(Path.Combine(task.SourceFolders[0], "a.txt"), "a v" + run);
                Assert.Equal(BackupStatus.Success, (await engine.PerformBackupAsync(task, dest, default)).Status);
                await Task.Delay(1100);
            }
            // Zipped runs are counted as task archives, and unzipped runs as subfolders of the
            // versions directory.
            var kept = zip ? BackupService.ListTaskArchives(dest, task.Name).Count
                           : Directory.GetDirectories(Path.Combine(dest, "CalreZo-Versions")).Length;
            Assert.Equal(1, kept);
            // Le plus ancien catalogue n'a plus son contenu : il est retiré.
            var catalogs = BackupCatalog.List(dest);
            // Without zip, the latest catalog and one older one remain. The read below finds the
            // older one's a.txt ("a v2") in the one kept version folder. With zip, only the third
            // run's catalog remains, so it reads "a v3". The password is null because nothing is
            // encrypted.
            Assert.Equal(zip ? 1 : 2, catalogs.Count);
            Assert.Equal("a v" + (zip ? 3 : 2), await ReadBackAsync(dest, await BackupCatalog.ReadAsync(catalogs[^1], null, default), Rel("A", "a.txt"), null));
        }
    }

    [Fact]
    public async Task FichierIlisible_Avertissement_DestinationDansSource_Refusee_MotDePasseFaux()
    {
        // Mirror with encryption stores each copy at its relative path with an .enc suffix, which
        // the tampering step below relies on.
        var task = NewTask("mirror", false, true);
        var broken = Path.Combine(task.SourceFolders[1], "lien.txt");
        // A symbolic link whose target does not exist cannot be read. It must end the run with
        // Warning, one failed file, a warning naming it and a catalog entry marked Failed.
        File.CreateSymbolicLink(broken, "/nulle/part");
        var dest = TestEnvironment.NewFolder("destination");
        var result = await new BackupService().PerformBackupAsync(task, dest, default);
        Assert.Equal(BackupStatus.Warning, result.Status);
        Assert.Equal(1, result.FailedFiles);
        Assert.Contains(result.Warnings, w => w.Contains(Rel("B", "lien.txt")));
        var catalog = await BackupCatalog.ReadAsync(BackupCatalog.List(dest)[0], Password, default);
        Assert.True(catalog.Files.Single(f => f.Path == Rel("B", "lien.txt")).Failed);

        // Copie signalée abîmée par la vérification : recopiée même inchangée.
        var again = await new BackupService { ForceRecopy = new() { Rel("A", "a.txt") } }.PerformBackupAsync(task, dest, default);
        Assert.Equal(1, again.ProcessedFiles);

        // A wrong password on a catalog raises the dedicated password exception.
        await Assert.ThrowsAsync<InvalidBackupPasswordException>(() => BackupCatalog.ReadAsync(BackupCatalog.List(dest)[0], "faux", default));
        var copy = Path.Combine(dest, "A", "a.txt.enc");
        Assert.False(await EncryptionHelper.VerifyPasswordAsync(copy, "faux"));
        var bytes = File.ReadAllBytes(copy);
        // Flips one bit 40 bytes before the end of the encrypted copy.
        bytes[^40] ^= 1;
        File.WriteAllBytes(copy, bytes);
        // Tampered data must raise a cryptographic error of a different type than
        // InvalidBackupPasswordException, so damage is not reported as a wrong password.
        var damaged = await Assert.ThrowsAnyAsync<CryptographicException>(() => EncryptionHelper.DecryptToHashAsync(copy, Password, default));
        Assert.IsNotType<InvalidBackupPasswordException>(damaged);

        // The destination is a subfolder of source A. The run ends with Error, and the folder is
        // not created.
        var inside = await new BackupService().PerformBackupAsync(task, Path.Combine(task.SourceFolders[0], "copie"), default);
        Assert.Equal(BackupStatus.Error, inside.Status);
        Assert.False(Directory.Exists(Path.Combine(task.SourceFolders[0], "copie")));

        // A token cancelled before the call must make the run throw. ThrowsAnyAsync also accepts
        // derived types such as TaskCanceledException.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new BackupService().PerformBackupAsync(task, dest, cancelled.Token));
    }

    /// <summary>Progress&lt;T&gt; rapporte sur le pool : ici tout de suite, dans l'ordre.</summary>
    internal sealed class SyncProgress(Action<BackupProgress> report) : IProgress<BackupProgress>
    {
        /// <summary>
        /// Calls the delegate synchronously on the thread that reports.
        /// </summary>
        public void Report(BackupProgress value) => report(value);
    }
}
