using CalreZo.Models;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

/// <summary>Serveurs locaux démarrés par tests/run.sh (mêmes ports et identifiants).</summary>
public static class RemoteServers
{
    public const string User = "calrezo", Password = "calrezo-test";

    /// <summary>Réglages d'une destination comme l'éditeur les enregistre, dans un dossier neuf.</summary>
    public static FtpConfig Config(string protocol)
    {
        var folder = "tests-" + Guid.NewGuid().ToString("N")[..8];
        var config = protocol switch
        {
            "s3" => new FtpConfig { Host = "127.0.0.1:9443", Bucket = "calrezo", Username = "AKIACALREZOTEST12345", Password = "calrezo-secret", ProviderKey = "other" },
            "webdav" => new FtpConfig { Host = "https://127.0.0.1:8443/", ProviderKey = "dav-other" },
            _ => new FtpConfig { Host = "127.0.0.1", Port = protocol switch { "ftp" => 2121, "ftps" => 2990, _ => 2222 } }
        };
        config.Protocol = protocol;
        config.RemotePath = folder;
        if (protocol != "s3") (config.Username, config.Password) = (User, Password);
        return config;
    }

    /// <summary>Réglages dont l'identité du serveur a été approuvée, comme après la question de l'éditeur.</summary>
    public static async Task<FtpConfig> TrustedAsync(string protocol)
    {
        var config = Config(protocol);
        var first = await RemoteTransferService.TestAsync(config);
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
        var config = await RemoteServers.TrustedAsync(protocol);
        var ok = await RemoteTransferService.TestAsync(config);
        Assert.True(ok.Success, ok.Message);

        config.Password = "mauvais";
        var refused = await RemoteTransferService.TestAsync(config);
        Assert.False(refused.Success);
        Assert.False(refused.UntrustedIdentity);
        Assert.Equal(Loc.T(key), refused.Message);
    }

    [Theory]
    [InlineData("ftps")]
    [InlineData("sftp")]
    [InlineData("s3")]
    [InlineData("webdav")]
    public async Task TestConnexion_IdentiteInconnue_EmpreinteMontreePuisApprouvee(string protocol)
    {
        var config = RemoteServers.Config(protocol);
        // SFTP retient la clé à la première connexion : l'inconnue est alors une clé qui a changé.
        if (protocol == "sftp") config.TrustedFingerprint = "SHA256:autre";

        var first = await RemoteTransferService.TestAsync(config);
        Assert.False(first.Success);
        Assert.True(first.UntrustedIdentity, first.Message);
        Assert.StartsWith("SHA256:", first.PresentedFingerprint);
        Assert.Contains(first.PresentedFingerprint!, first.Message);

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

        const string name = "a/c/fichier é.txt";
        await storage.UploadAsync(() => new MemoryStream("bonjour"u8.ToArray()), "a/b/fichier.tmp", ct);
        await storage.MoveAsync("a/b/fichier.tmp", name, ct);
        // Une nouvelle tentative après un déplacement déjà fait n'échoue pas.
        await storage.MoveAsync("a/b/fichier.tmp", name, ct);
        Assert.True(await storage.FileExistsAsync(name, ct));
        Assert.False(await storage.FileExistsAsync("a/b/fichier.tmp", ct));

        Assert.Contains(await storage.ListAsync("a", ct), i => i.IsDirectory && i.Name == "c");
        var file = Assert.Single(await storage.ListAsync("a/c", ct));
        Assert.Equal((name[4..], false, 7L), (file.Name, file.IsDirectory, file.Size));
        Assert.Empty(await storage.ListAsync("absent", ct));

        await storage.DownloadAsync(name, Path.Combine(local, "f.txt"), ct);
        Assert.Equal("bonjour", File.ReadAllText(Path.Combine(local, "f.txt")));
        await Assert.ThrowsAsync<FileNotFoundException>(() => storage.DownloadAsync("a/absent.txt", Path.Combine(local, "g"), ct));

        await storage.DeleteDirectoryAsync("a", ct);
        Assert.False(await storage.FileExistsAsync(name, ct));
    }
}
