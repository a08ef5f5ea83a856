/*
 * These tests run against local FTP, FTPS, SFTP, S3 and WebDAV servers. RemoteServers builds a
 * connection config in a fresh remote folder, and TrustedAsync approves whatever server identity
 * it is shown. The tests cover the connection test, identity approval, the basic storage
 * operations and storage-provider URL detection. Two-pass remote backups are read back with the
 * local rules and through TimelineViewModel. Other cases cover a refused password, a copy already
 * gone from the server, and a temp folder inside the source.
 */
using CalreZo.Models;
using CalreZo.Services;
using CalreZo.ViewModels;
using Xunit;

namespace CalreZo.Tests;

/// <summary>Serveurs locaux démarrés par tests/run.sh (mêmes ports et identifiants).</summary>
public static class RemoteServers
{
    /// <summary>
    /// FTP, SFTP and WebDAV share these credentials; S3 uses its own key pair set in Config.
    /// </summary>
    public const string User = "calrezo", Password = "calrezo-test";

    /// <summary>Réglages d'une destination comme l'éditeur les enregistre, dans un dossier neuf.</summary>
    public static FtpConfig Config(string protocol)
    {
        // Eight hex characters of a new Guid give each config its own remote folder, so tests do
        // not see each other's files.
        var folder = "tests-" + Guid.NewGuid().ToString("N")[..8];
        var config = protocol switch
        {
            "s3" => new FtpConfig { Host = "127.0.0.1:9443", Bucket = "calrezo", Username = "AKIACALREZOTEST12345", Password = "calrezo-secret", ProviderKey = "other" },
            "webdav" => new FtpConfig { Host = "https://127.0.0.1:8443/", ProviderKey = "dav-other" },
            _ => new FtpConfig { Host = "127.0.0.1", Port = protocol switch { "ftp" => 2121, "ftps" => 2990, _ => 2222 } }
        };
        config.Protocol = protocol;
        config.RemotePath = folder;
        // For S3 the access key and secret set above are kept.
        if (protocol != "s3") (config.Username, config.Password) = (User, Password);
        return config;
    }

    /// <summary>Réglages dont l'identité du serveur a été approuvée, comme après la question de l'éditeur.</summary>
    public static async Task<FtpConfig> TrustedAsync(string protocol)
    {
        var config = Config(protocol);
        var first = await RemoteTransferService.TestAsync(config);
        // The fingerprint is stored only when the server's identity was untrusted; otherwise the
        // config is returned unchanged.
        if (first.UntrustedIdentity) config.TrustedFingerprint = first.PresentedFingerprint;
        return config;
    }
}

public class RemoteTests
{
    [Theory]
    [InlineData("ftp", "Remote_FtpAuthFailed")]
    [InlineData("sftp", "Remote_SftpAuthFailed")]
    [InlineData("s3", "Storage_AuthFailed")]
    [InlineData("webdav", "WebDav_AuthFailed")]
    public async Task TestConnexion_ReussitEtDitClairementUnMauvaisMotDePasse(string protocol, string key)
    {
        // The config starts trusted, so the second test can fail only on the password;
        // UntrustedIdentity false confirms the refusal is about credentials.
        var config = await RemoteServers.TrustedAsync(protocol);
        var ok = await RemoteTransferService.TestAsync(config);
        Assert.True(ok.Success, ok.Message);

        config.Password = "mauvais";
        var refused = await RemoteTransferService.TestAsync(config);
        Assert.False(refused.Success);
        Assert.False(refused.UntrustedIdentity);
        // Each protocol reports its own localised authentication message, given by the theory's
        // key.
        Assert.Equal(Loc.T(key), refused.Message);
    }

    [Theory]
    [InlineData("ftps")]
    [InlineData("sftp")]
    [InlineData("s3")]
    [InlineData("webdav")]
    public async Task TestConnexion_IdentiteInconnue_EmpreinteMontreePuisApprouvee(string protocol)
    {
        // This config carries no approved fingerprint.
        var config = RemoteServers.Config(protocol);
        // SFTP retient la clé à la première connexion : l'inconnue est alors une clé qui a changé.
        if (protocol == "sftp") config.TrustedFingerprint = "SHA256:autre";

        var first = await RemoteTransferService.TestAsync(config);
        Assert.False(first.Success);
        Assert.True(first.UntrustedIdentity, first.Message);
        // The presented fingerprint starts with "SHA256:" and appears in the message shown to the
        // user.
        Assert.StartsWith("SHA256:", first.PresentedFingerprint);
        Assert.Contains(first.PresentedFingerprint!, first.Message);

        // Copying the presented fingerprint in is what the editor does after the user approves it.
        config.TrustedFingerprint = first.PresentedFingerprint;
        var second = await RemoteTransferService.TestAsync(config);
        Assert.True(second.Success, second.Message);
    }

    [Theory]
    [InlineData("ftp")]
    [InlineData("sftp")]
    [InlineData("s3")]
    [InlineData("webdav")]
    public async Task Stockage_EnvoieListeDeplaceTelechargeEtEfface(string protocol)
    {
        var ct = CancellationToken.None;
        var local = TestEnvironment.NewFolder("stockage");
        using var storage = await RemoteTransferService.OpenStorageAsync(await RemoteServers.TrustedAsync(protocol), ct);

        // The final name has a subfolder, a space and an accented letter, checking path handling
        // on every protocol.
        const string name = "a/c/fichier é.txt";
        // The upload takes a stream factory rather than a stream.
        await storage.UploadAsync(() => new MemoryStream("bonjour"u8.ToArray()), "a/b/fichier.tmp", ct);
        await storage.MoveAsync("a/b/fichier.tmp", name, ct);
        // Une nouvelle tentative après un déplacement déjà fait n'échoue pas.
        await storage.MoveAsync("a/b/fichier.tmp", name, ct);
        Assert.True(await storage.FileExistsAsync(name, ct));
        Assert.False(await storage.FileExistsAsync("a/b/fichier.tmp", ct));

        Assert.Contains(await storage.ListAsync("a", ct), i => i.IsDirectory && i.Name == "c");
        var file = Assert.Single(await storage.ListAsync("a/c", ct));
        // name[4..] drops "a/c/", and "bonjour" is 7 bytes.
        Assert.Equal((name[4..], false, 7L), (file.Name, file.IsDirectory, file.Size));
        // Listing a folder that does not exist gives an empty list rather than an error.
        Assert.Empty(await storage.ListAsync("absent", ct));

        await storage.DownloadAsync(name, Path.Combine(local, "f.txt"), ct);
        Assert.Equal("bonjour", File.ReadAllText(Path.Combine(local, "f.txt")));
        // Downloading a missing file throws FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => storage.DownloadAsync("a/absent.txt", Path.Combine(local, "g"), ct));

        // Deleting "a" also removes the file two levels down.
        await storage.DeleteDirectoryAsync("a", ct);
        Assert.False(await storage.FileExistsAsync(name, ct));
    }

    [Fact]
    public void Fournisseurs_AdresseColleeReconnueEtRecomposee()
    {
        // The pasted endpoint gives the provider key "r2" and the account token before the host's
        // domain; that provider's region is "auto" whatever the token.
        var r2 = StorageProviders.Detect("https://0123abcd.r2.cloudflarestorage.com/");
        Assert.Equal(("r2", "0123abcd", "auto"), (r2!.Value.Provider.Key, r2.Value.Token, r2.Value.Provider.RegionFor(r2.Value.Token)));
        // The endpoint is built with an upper-case region and detected back in lower case.
        var aws = StorageProviders.Detect(StorageProviders.ByKey("aws").Endpoint("EU-WEST-3"));
        Assert.Equal(("aws", "eu-west-3"), (aws!.Value.Provider.Key, aws.Value.Token));
        // A bare IP endpoint matches no provider, and an unknown key falls back to the manual
        // provider.
        Assert.Null(StorageProviders.Detect("http://127.0.0.1:9000"));
        Assert.True(StorageProviders.ByKey("inconnu").IsManual);

        // The provider URL joins the server base and the user name, with the space
        // percent-encoded.
        var url = WebDavProviders.ByKey("nextcloud").Url("https://cloud.exemple.fr/", "jean dupont");
        Assert.Equal("https://cloud.exemple.fr/remote.php/dav/files/jean%20dupont/", url);
        Assert.Equal("nextcloud", WebDavProviders.Detect(url)?.Key);
        // ServerOf reduces the stored URL to its host name.
        Assert.Equal("cloud.exemple.fr", WebDavProviders.ServerOf(new FtpConfig { Protocol = "webdav", ProviderKey = "nextcloud", Host = url }));
        // A URL with no recognised layout matches no WebDAV provider.
        Assert.Null(WebDavProviders.Detect("https://nas.local:5006/"));
    }

    /// <summary>
    /// Each of the four protocols runs plain and as encrypted archives, giving 8 rows; the added
    /// SFTP row brings the total to 9.
    /// </summary>
    public static IEnumerable<object[]> Sauvegardes() =>
        (from protocol in new[] { "ftp", "sftp", "s3", "webdav" }
         from secured in new[] { false, true }
         select new object[] { protocol, secured, secured })
        .Append(new object[] { "sftp", false, true }); // copie simple chiffrée : fichiers .enc envoyés un à un

    /// <summary>Copie simple en clair ou chiffrée, ou archives chiffrées : deux passages, puis relecture de chaque instant comme en local.</summary>
    [Theory]
    [MemberData(nameof(Sauvegardes))]
    public async Task Sauvegarde_DeuxPassages_MemeDispositionQuEnLocal(string protocol, bool zip, bool secured)
    {
        // The recovery key is created only for encrypted tasks, before the first run.
        var task = BackupEngineTests.NewTask("incremental", zip, encrypted: secured);
        var destination = new BackupDestination { Type = "ftp", Ftp = await RemoteServers.TrustedAsync(protocol) };
        var recoveryKey = secured ? await RecoveryKeyService.CreateAsync(task, task.EncryptionPassword) : null;
        Task<BackupResult> Run() => new RemoteBackupService().PerformBackupAsync(task, destination,
            ct => RemoteTransferService.OpenStorageAsync(destination.Ftp, ct), CancellationToken.None);

        var first = await Run();
        Assert.True(first.Status == BackupStatus.Success, string.Join("\n", first.Errors));
        // After the first run, the task's remote folder is named from ArchiveBaseName of the task
        // name.
        Assert.Equal(BackupService.ArchiveBaseName(task.Name), destination.RemoteFolder);

        var a = Path.Combine(task.SourceFolders[0], "a.txt");
        BackupEngineTests.Write(a, "a v2");
        // a.txt changes in the first source and c.txt disappears from the second, so the second
        // run processes exactly one file.
        File.Delete(Path.Combine(task.SourceFolders[1], "c.txt"));
        await Task.Delay(1100); // un catalogue par seconde
        var second = await Run();
        Assert.True(second.Status == BackupStatus.Success, string.Join("\n", second.Errors));
        Assert.Equal(1, second.ProcessedFiles);

        using var storage = await RemoteBackupService.OpenTaskStorageAsync(task, destination, CancellationToken.None);
        var catalogs = await RemoteBackupService.ListCatalogsAsync(storage, CancellationToken.None);
        Assert.Equal(2, catalogs.Count);
        // Catalogs are listed newest first.
        Assert.True(catalogs[0].Date > catalogs[1].Date);
        var now = await RemoteBackupService.DownloadCatalogAsync(storage, catalogs[0], task.EncryptionPassword, CancellationToken.None);
        var then = await RemoteBackupService.DownloadCatalogAsync(storage, catalogs[1], task.EncryptionPassword, CancellationToken.None);
        Assert.Equal(secured, now.Encrypted);
        // The newest catalog no longer lists c.txt, while the older one still restores it below.
        Assert.DoesNotContain(now.Files, f => f.Path.EndsWith("c.txt"));

        // Le dossier de la tâche rapatrié se relit avec les règles de la sauvegarde locale.
        var local = await DownloadAllAsync(storage);
        // No ".calrezo-tmp" file is left on the server after either run.
        Assert.Empty(Directory.EnumerateFiles(local, "*.calrezo-tmp", SearchOption.AllDirectories));
        var aPath = Path.Combine("A", "a.txt");
        // ReadBackAsync reads from the downloaded copy through each catalog, returning the new and
        // the old content of a.txt.
        Assert.Equal("a v2", await BackupEngineTests.ReadBackAsync(local, now, aPath, task.EncryptionPassword));
        Assert.Equal("a v1", await BackupEngineTests.ReadBackAsync(local, then, aPath, task.EncryptionPassword));
        Assert.Equal("c v1", await BackupEngineTests.ReadBackAsync(local, then, Path.Combine("B", "c.txt"), task.EncryptionPassword));

        // Tâche chiffrée : son fichier de récupération est déposé à la racine et rend le mot de passe.
        var deposited = RecoveryKeyService.Read(Path.Combine(local, RecoveryKeyService.FileName));
        if (secured) Assert.Equal(task.EncryptionPassword, RecoveryKeyService.Unwrap(deposited, recoveryKey!));
        else Assert.Null(deposited);

        // La frise ouvre la destination comme le programme : deux points, le plus récent d'abord, et l'ancien
        // restaure a.txt d'alors ; tâche chiffrée dont le mot de passe n'est pas enregistré ici : il est demandé.
        var (password, asked) = (task.EncryptionPassword, 0);
        (task.EncryptionPassword, task.Destinations) = ("", new List<BackupDestination> { destination });
        using var vm = new TimelineViewModel(task, null) { AskPassword = () => { asked++; return password; } };
        await vm.OpenAsync(vm.Destinations.Single());
        // Points are ordered newest first, and their dates equal each run's StartTime.
        Assert.Equal(new[] { second.StartTime, first.StartTime }, vm.Points.Select(p => p.Point.Date));
        await vm.GoToAsync(1);
        vm.OpenFolder("A");
        Assert.Equal("a v1", await RestoreTests.RestoreToFolderAsync(vm, "a.txt"));
        // The password prompt is used only for encrypted tasks.
        Assert.Equal(secured, asked > 0);
    }

    [Fact]
    public async Task Sauvegarde_MotDePasseRefuse_ErreurClaireSansRienEcrire()
    {
        var task = BackupEngineTests.NewTask("full", zip: false, encrypted: false);
        // The config is not passed through TrustedAsync, since plain FTP needs no identity
        // approval.
        var destination = new BackupDestination { Type = "ftp", Ftp = RemoteServers.Config("ftp") };
        destination.Ftp.Password = "mauvais";
        var result = await new RemoteBackupService().PerformBackupAsync(task, destination,
            ct => RemoteTransferService.OpenStorageAsync(destination.Ftp, ct), CancellationToken.None);
        Assert.Equal(BackupStatus.Error, result.Status);
        // The result holds exactly one error, the localised FTP authentication message.
        Assert.Equal(Loc.T("Remote_FtpAuthFailed"), Assert.Single(result.Errors));
    }

    /// <summary>Copie modifiée déjà absente du serveur (effacée, passage interrompu) : rien à ranger dans les versions.</summary>
    [Fact]
    public async Task Sauvegarde_CopieModifieeAbsenteDuServeur_NouvelleVersionEnvoyee()
    {
        var task = BackupEngineTests.NewTask("incremental", zip: false, encrypted: false);
        var destination = new BackupDestination { Type = "ftp", Ftp = RemoteServers.Config("ftp") };
        Task<BackupResult> Run() => new RemoteBackupService().PerformBackupAsync(task, destination,
            ct => RemoteTransferService.OpenStorageAsync(destination.Ftp, ct), CancellationToken.None);
        Assert.Equal(BackupStatus.Success, (await Run()).Status);
        // The remote copy of A/a.txt is deleted between runs, so the changed file has nothing on
        // the server to move aside.
        using (var storage = await RemoteBackupService.OpenTaskStorageAsync(task, destination, CancellationToken.None))
            await storage.DeleteFileAsync("A/a.txt", CancellationToken.None);

        BackupEngineTests.Write(Path.Combine(task.SourceFolders[0], "a.txt"), "a v2 plus longue");
        await Task.Delay(1100); // un catalogue par seconde
        var second = await Run();
        Assert.True(second.Status == BackupStatus.Success, string.Join("\n", second.Errors));
        // The changed a.txt is uploaded anew.
        Assert.Equal(1, second.ProcessedFiles);
    }

    /// <summary>Source contenant le dossier temporaire (le profil entier sous Windows) : le transit se fait ailleurs.</summary>
    [Fact]
    public async Task Sauvegarde_CompresseeAvecTemporaireDansLaSource_TransitHorsDesSources()
    {
        var task = BackupEngineTests.NewTask("full", zip: true, encrypted: false);
        // A "Temp" folder inside the first source becomes TMPDIR, which .NET uses for the temp
        // path on Unix.
        var temp = Directory.CreateDirectory(Path.Combine(task.SourceFolders[0], "Temp")).FullName;
        var destination = new BackupDestination { Type = "ftp", Ftp = RemoteServers.Config("ftp") };
        var saved = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        BackupResult result;
        try
        {
            result = await new RemoteBackupService().PerformBackupAsync(task, destination,
                ct => RemoteTransferService.OpenStorageAsync(destination.Ftp, ct), CancellationToken.None);
        }
        finally
        {
            // TMPDIR is restored in finally, even if the backup throws.
            Environment.SetEnvironmentVariable("TMPDIR", saved);
        }
        Assert.True(result.Status == BackupStatus.Success, string.Join("\n", result.Errors));
        using var storage = await RemoteBackupService.OpenTaskStorageAsync(task, destination, CancellationToken.None);
        var catalog = await RemoteBackupService.DownloadCatalogAsync(storage,
            (await RemoteBackupService.ListCatalogsAsync(storage, CancellationToken.None))[0], null, CancellationToken.None);
        // The catalog holds 3 files, nothing from Temp, and Temp is left empty, so the archive was
        // built outside the sources.
        Assert.Equal(3, catalog.Files.Count);
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp));
    }

    /// <summary>Tout le dossier de la tâche, téléchargé dans un dossier local.</summary>
    private static async Task<string> DownloadAllAsync(IBackupStorage storage)
    {
        // DownloadAllAsync copies the task's whole remote folder into a fresh local folder at the
        // same relative paths.
        var local = TestEnvironment.NewFolder("rapatrie");
        async Task Walk(string directory)
        {
            foreach (var item in await storage.ListAsync(directory, CancellationToken.None))
            {
                // The path is rebuilt with StoragePath.Combine, so it stays relative to the task
                // folder.
                var path = StoragePath.Combine(directory, item.Name);
                if (item.IsDirectory)
                {
                    await Walk(path);
                    continue;
                }
                var target = Path.Combine(local, path);
                // The parent folders are created before each download.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await storage.DownloadAsync(path, target, CancellationToken.None);
            }
        }
        // The walk starts at the empty path, the root of the task's storage.
        await Walk(string.Empty);
        return local;
    }
}
