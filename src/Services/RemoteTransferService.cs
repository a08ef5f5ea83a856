/*
 * Connects a backup run to a remote server over FTP, explicit or implicit FTPS, or SFTP, and hands
 * object storage and WebDAV configurations to S3Storage and WebDavStorage. TestAsync and
 * OpenStorageAsync are the entry points, and both route on the configuration. The FTP-family paths
 * open a client through OpenFtpAsync or OpenSftp, each of which checks the server's certificate or
 * host key against the fingerprint held in the configuration. Each opened storage keeps one client
 * plus a resolved root folder, and every operation goes through RunAsync, which asks
 * IsConnectionFailure whether to reconnect and retry. DescribeError and Describe turn exceptions
 * into localized messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Exceptions;
using CalreZo.Helpers;
using Renci.SshNet;
using Renci.SshNet.Common;
using FtpConfig = CalreZo.Models.FtpConfig;

namespace CalreZo.Services;

/// <summary>
/// Transport distant : FTP, FTPS explicite, FTPS implicite et SFTP ; le stockage objet et WebDAV sont confiés à leurs propres stockages.
/// </summary>
public static class RemoteTransferService
{
    /// <summary>
    /// Used as both the connect and read timeout for FTP, converted to milliseconds, and as the
    /// per-operation timeout for SFTP.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>Teste la connexion sans bloquer l'interface.</summary>
    public static async Task<RemoteConnectionResult> TestAsync(FtpConfig config, CancellationToken cancellationToken = default)
    {
        config.NormalizeProtocol();
        // Object storage and WebDAV have their own test routines, so only the FTP family reaches
        // the code below.
        if (config.IsObjectStorage)
        {
            return await S3Storage.TestAsync(config, cancellationToken);
        }
        if (config.IsWebDav)
        {
            return await WebDavStorage.TestAsync(config, cancellationToken);
        }
        try
        {
            string folder;
            if (config.Protocol == "sftp")
            {
                // Résolution et création du dossier distant sur une seule connexion.
                folder = await Task.Run(() =>
                {
                    // The SFTP client calls are blocking, so the whole sequence runs on the thread
                    // pool; the client is disconnected explicitly and then disposed when the
                    // lambda returns.
                    using var client = OpenSftp(config);
                    // Resolution may rebase an absolute path onto the login directory, so the
                    // folder reported to the user is the resolved path, not the configured text.
                    var root = ResolveSftpRoot(client, RemoteRoot(config));
                    EnsureSftpDirectory(client, root);
                    client.Disconnect();
                    return root;
                }, cancellationToken);
            }
            else
            {
                // Une seule connexion FTP pour créer le dossier distant et le retrouver.
                using var client = await OpenFtpAsync(config, cancellationToken);
                var root = RemoteRoot(config);
                if (root.Length > 0)
                {
                    // The true argument asks FluentFTP to create every missing level of the path
                    // in one call.
                    await client.CreateDirectory(root, true, cancellationToken);
                }
                // With no configured folder, the server's current working directory is reported as
                // the destination.
                folder = root.Length > 0 ? root : await client.GetWorkingDirectory(cancellationToken);
                await client.Disconnect(cancellationToken);
            }
            // Only plain "ftp" gets the unencrypted wording; every other protocol reaching here,
            // SFTP included, is reported as encrypted.
            return new RemoteConnectionResult
            {
                Success = true,
                Message = Loc.T(config.Protocol == "ftp" ? "Remote_ConnectedPlain" : "Remote_ConnectedEncrypted") + "\n\n"
                          + Loc.F("Remote_BackupsGoTo", folder)
            };
        }
        catch (UntrustedServerException ex)
        {
            // Reaching here means the server presented a certificate or host key that did not
            // match the stored fingerprint; the presented fingerprint is returned so the caller
            // can show it.
            return new RemoteConnectionResult { Message = ex.Message, UntrustedIdentity = true, PresentedFingerprint = ex.Fingerprint };
        }
        catch (Exception ex)
        {
            // Any other failure becomes a localized message instead of an exception.
            return new RemoteConnectionResult { Message = DescribeError(ex) };
        }
    }

    /// <summary>Ouvre le stockage choisi pour un thread. Chaque thread possède sa propre connexion.</summary>
    public static async Task<IBackupStorage> OpenStorageAsync(FtpConfig config, CancellationToken cancellationToken)
    {
        // Same routing order as TestAsync: object storage, then WebDAV, then SFTP, with every
        // other protocol falling through to FTP/FTPS.
        if (config.IsObjectStorage)
        {
            return await S3Storage.OpenAsync(config, cancellationToken);
        }
        if (config.IsWebDav)
        {
            return await WebDavStorage.OpenAsync(config, cancellationToken);
        }
        if (config.Protocol == "sftp")
        {
            return await SftpStorage.OpenAsync(config, cancellationToken);
        }
        return await FtpStorage.OpenAsync(config, cancellationToken);
    }

    /// <summary>
    /// An IOException that wraps an inner exception and has a non-empty message is shown as is;
    /// every other exception goes through the localized mapping in DescribeError.
    /// </summary>
    public static string Describe(Exception ex)
        => ex is IOException && ex.InnerException is not null && ex.Message.Length > 0 ? ex.Message : DescribeError(ex);

    /// <summary>
    /// Distingue le réseau qui a cédé (qu'on reconnecte) des erreurs de protocole, terminales aussi bien sur FTP que sur
    /// SFTP.
    /// </summary>
    internal static bool IsConnectionFailure(Exception ex)
    {
        // Missing files, source read failures and an untrusted server identity are final, because
        // reconnecting would not change them.
        if (ex is SourceReadException or FileNotFoundException or DirectoryNotFoundException or UntrustedServerException)
        {
            return false;
        }
        // Cloud and WebDAV errors defer to their own storage's notion of a temporary failure.
        if (ex is Amazon.Runtime.AmazonServiceException)
        {
            return S3Storage.IsTemporary(ex);
        }
        if (ex is WebDavException or HttpRequestException)
        {
            return WebDavStorage.IsTemporary(ex);
        }
        // Socket, SSH, timeout and disposed-object errors, and any IOException, count as a dropped
        // link worth a reconnect.
        if (ex is SshConnectionException or SocketException or TimeoutException or SshOperationTimeoutException
            or ObjectDisposedException or IOException)
        {
            return true;
        }
        // Une réponse du serveur FTP (permission refusée, etc.) n'est pas une coupure réseau.
        if (ex is FtpException && ex is not FtpCommandException)
        {
            // FluentFTP exceptions other than FtpCommandException are treated as transport
            // failures. An FtpCommandException skips this branch and is judged only by its inner
            // exception below.
            return true;
        }
        // Otherwise the decision follows the inner exception chain recursively; an exception with
        // no inner exception is terminal.
        return ex.InnerException is not null && IsConnectionFailure(ex.InnerException);
    }

    // ------------------------------------------------------------------ connexions

    private static async Task<AsyncFtpClient> OpenFtpAsync(FtpConfig config, CancellationToken cancellationToken)
    {
        // An explicit port wins, and zero or a negative value falls back to FtpConfig.DefaultPort
        // for the protocol. The encryption mode maps "ftps" to explicit TLS, "ftps-implicit" to
        // implicit TLS, and anything else to none.
        var client = new AsyncFtpClient(
            config.Host.Trim(),
            config.Username,
            config.Password,
            config.Port > 0 ? config.Port : FtpConfig.DefaultPort(config.Protocol))
        {
            Config =
            {
                ConnectTimeout = (int)Timeout.TotalMilliseconds,
                ReadTimeout = (int)Timeout.TotalMilliseconds,
                EncryptionMode = config.Protocol switch
                {
                    "ftps" => FtpEncryptionMode.Explicit,
                    "ftps-implicit" => FtpEncryptionMode.Implicit,
                    _ => FtpEncryptionMode.None
                }
            }
        };

        // Accepte un certificat valide ou celui dont l'empreinte a été approuvée ; refuse tout autre.
        string? rejectedFingerprint = null;
        // The handler is attached before Connect so the TLS handshake consults it.
        client.ValidateCertificate += (_, e) =>
        {
            if (e.PolicyErrors == SslPolicyErrors.None)
            {
                e.Accept = true;
                return;
            }
            var presented = CertificateFingerprint(e.Certificate);
            // A certificate with policy errors is accepted only when its fingerprint equals the
            // stored one, with hex case ignored. With no stored fingerprint the comparison fails
            // and the certificate is rejected.
            e.Accept = string.Equals(presented, config.TrustedFingerprint, StringComparison.OrdinalIgnoreCase);
            if (!e.Accept)
            {
                // Captured so the catch filter below can tell that the connection failed because
                // of this rejection.
                rejectedFingerprint = presented;
            }
        };

        try
        {
            await client.Connect(cancellationToken);
            return client;
        }
        catch (Exception) when (rejectedFingerprint is not null)
        {
            // The client is disposed on both failure paths, so callers never receive a half-open
            // client.
            client.Dispose();
            throw new UntrustedServerException(Loc.F("Remote_UntrustedCertificate", rejectedFingerprint), rejectedFingerprint);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Empreinte SHA256 du certificat présenté.
    /// </summary>
    internal static string CertificateFingerprint(X509Certificate? certificate)
    {
        if (certificate is null)
        {
            // A missing certificate yields this literal text instead of a hash, so it lacks the
            // "SHA256:" prefix that real fingerprints carry.
            return "inconnue";
        }
        using var cert2 = new X509Certificate2(certificate);
        // The hash is uppercase hex without separators, prefixed with "SHA256:", the same prefix
        // given to the SFTP host key fingerprint.
        return "SHA256:" + cert2.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);
    }

    private static SftpClient OpenSftp(FtpConfig config)
    {
        // Keyboard-interactive authentication answers every server prompt with the configured
        // password. It is offered alongside plain password authentication, so servers accepting
        // either method can be reached.
        var auth = new KeyboardInteractiveAuthenticationMethod(config.Username);
        auth.AuthenticationPrompt += (_, e) =>
        {
            foreach (var prompt in e.Prompts)
            {
                prompt.Response = config.Password;
            }
        };

        var client = new SftpClient(new ConnectionInfo(
            config.Host.Trim(),
            config.Port > 0 ? config.Port : FtpConfig.DefaultPort(config.Protocol),
            config.Username,
            new PasswordAuthenticationMethod(config.Username, config.Password),
            auth))
        {
            // Bounds each SFTP operation by the shared 20-second timeout.
            OperationTimeout = Timeout
        };

        string? rejected = null;
        client.HostKeyReceived += (_, e) =>
        {
            var fingerprint = "SHA256:" + e.FingerPrintSHA256;
            // With no fingerprint stored yet, the first key seen is accepted and written back into
            // the configuration object, so later connections made with the same object compare
            // against it.
            if (string.IsNullOrEmpty(config.TrustedFingerprint))
            {
                e.CanTrust = true;
                config.TrustedFingerprint = fingerprint;
                Logger.Info($"[SFTP] Clé du serveur {config.Host} mémorisée : {fingerprint}");
                return;
            }
            // Unlike the FTPS certificate check, this comparison is case-sensitive.
            e.CanTrust = string.Equals(fingerprint, config.TrustedFingerprint, StringComparison.Ordinal);
            if (!e.CanTrust)
            {
                // Captured for the catch filter below, which turns the failed connect into
                // UntrustedServerException.
                rejected = fingerprint;
            }
        };

        try
        {
            client.Connect();
            return client;
        }
        catch (Exception) when (rejected is not null)
        {
            client.Dispose();
            throw new UntrustedServerException(Loc.F("Remote_HostKeyChanged", rejected), rejected);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Chemin absolu sous lequel agit cette connexion SFTP. Un chemin vide ou relatif se rapporte au répertoire de départ ;
    /// un chemin absolu situé sous ce répertoire est accepté tel quel ; sinon, si sa première partie n'existe pas sur le
    /// serveur (connexion confinée), il est rebasé sur le répertoire de départ.
    /// </summary>
    private static string ResolveSftpRoot(SftpClient client, string root)
    {
        // The trailing slash is removed, so a working directory of "/" becomes empty here.
        var workingDirectory = client.WorkingDirectory.TrimEnd('/');
        if (root.Length == 0)
        {
            // For an empty configured path the login directory is used, or "/" when that directory
            // is the filesystem root.
            return workingDirectory.Length == 0 ? "/" : workingDirectory;
        }
        if (!root.StartsWith('/'))
        {
            // Example: working directory /home/u and root data give /home/u/data.
            return $"{workingDirectory}/{root}";
        }
        // Example: /home/u/backups under working directory /home/u is kept unchanged.
        if (root == workingDirectory || root.StartsWith($"{workingDirectory}/", StringComparison.Ordinal))
        {
            return root;
        }
        // Example: for root /backups/site and working directory /home/u, the probe is /backups.
        var firstComponent = "/" + root.Split('/', StringSplitOptions.RemoveEmptyEntries)[0];
        bool firstComponentExists;
        try
        {
            firstComponentExists = client.Exists(firstComponent);
        }
        catch (SshException)
        {
            // A probe that fails with an SSH error counts as absent, which leads to the rebased
            // path.
            firstComponentExists = false;
        }
        // Continuing the example: if /backups does not exist the result is /home/u/backups/site;
        // if it does, /backups/site is kept.
        var adapted = firstComponentExists ? root : workingDirectory + root;
        if (adapted != root)
        {
            Logger.Info($"[SFTP] Dossier distant {root} compris comme {adapted} (espace de connexion).");
        }
        return adapted;
    }

    private static void EnsureSftpDirectory(SftpClient client, string path)
    {
        // Creates each missing level of the path with one Exists check per level; an empty path
        // does nothing.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        // Absolute paths start from an empty prefix, giving /a and then /a/b. Relative paths use
        // "." as a marker, so the first level is the bare name a, then a/b.
        var current = path.StartsWith('/') ? "" : ".";
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = current == "." ? part : $"{current}/{part}";
            if (!client.Exists(current))
            {
                client.CreateDirectory(current);
            }
        }
    }

    private static string RemoteRoot(FtpConfig config)
    {
        // Backslashes become slashes, and surrounding spaces and trailing slashes are removed: for
        // example \bk\ becomes /bk, and a lone "/" ends up empty, meaning the server's default
        // folder.
        var path = (config.RemotePath ?? string.Empty).Trim().Replace('\\', '/').TrimEnd('/');
        return path == "/" ? string.Empty : path;
    }

    /// <summary>
    /// Arms are tested in order and the first matching type wins; anything unmatched shows its raw
    /// message.
    /// </summary>
    private static string DescribeError(Exception ex) => ex switch
    {
        SshAuthenticationException => Loc.T("Remote_SftpAuthFailed"),
        SftpPermissionDeniedException => Loc.T("Remote_SftpPermissionDenied"),
        FtpSecurityNotAvailableException => Loc.T("Remote_FtpsNotAvailable"),
        SshConnectionException => Loc.F("Remote_SftpConnectionLost", ex.Message),
        SocketException => Loc.F("Remote_Unreachable", ex.Message),
        FtpAuthenticationException => Loc.T("Remote_FtpAuthFailed"),
        AuthenticationException => Loc.T("Remote_TlsFailed"),
        TimeoutException or SshOperationTimeoutException => Loc.T("Remote_Timeout"),
        _ => ex.Message
    };

    // ------------------------------------------------------------------ stockages distants

    private abstract class RemoteStorageBase : IBackupStorage
    {
        /// <summary>
        /// Shared base for the SFTP and FTP storages. It holds the configuration, the resolved Root
        /// and a per-transfer folder cache, plus the retry loop that every public operation of the
        /// subclasses passes through.
        /// </summary>
        public abstract string Description { get; }

        /// <summary>Attempts per operation, connection included. Enough to survive the servers that drop an idle or overlapping connection.</summary>
        private const int Attempts = 3;

        /// <summary>
        /// Shared with OpenSftp, which can write a newly accepted host key fingerprint into it.
        /// </summary>
        protected readonly FtpConfig Config;
        /// <summary>Folders already listed or created during this transfer.</summary>
        private readonly HashSet<string> _knownDirectories = new(StringComparer.Ordinal);

        protected RemoteStorageBase(FtpConfig config)
        {
            Config = config;
        }

        /// <summary>
        /// Set by each subclass's ConnectAsync; when empty, paths stay relative to the server's
        /// starting folder.
        /// </summary>
        protected string Root = string.Empty;

        /// <summary>New connection after a sudden disconnection.</summary>
        protected abstract Task ReconnectAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Example: Root /bk and path /a/b.zip give /bk/a/b.zip, and Root /bk with an empty path
        /// gives /bk. An empty Root with an empty path gives "." so callers still get a non-empty
        /// path.
        /// </summary>
        protected string Full(string path)
        {
            path = path.Trim('/');
            if (Root.Length == 0)
            {
                return path.Length == 0 ? "." : path;
            }
            return path.Length == 0 ? Root : $"{Root.TrimEnd('/')}/{path}";
        }

        /// <summary>
        /// Unified retry policy. Some servers drop a connection after several minutes of inactivity or if it overlaps with
        /// another one; best to reconnect then than to fail at the last file of a ten-minute backup.
        /// </summary>
        protected async Task<T> RunAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken)
        {
            // Trace with Attempts = 3: a failure on attempt 1 waits 2 s and reconnects, and a
            // failure on attempt 2 waits 4 s and reconnects. A failure on attempt 3 is rethrown
            // because the filter no longer matches. Errors that are not connection failures, or
            // that arrive after cancellation, are rethrown at once.
            for (var attempt = 1;; attempt++)
            {
                // Checked before every attempt, so a cancellation that arrives between attempts
                // stops the loop before the operation runs again.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return await operation();
                }
                catch (Exception ex) when (attempt < Attempts && IsConnectionFailure(ex) && !cancellationToken.IsCancellationRequested)
                {
                    Logger.Warning($"[Distant] Connexion interrompue ({ex.Message}), nouvelle tentative {attempt + 1}/{Attempts}.");
                    // Folders cached before the drop are forgotten, so the next attempt verifies
                    // them again on the new connection.
                    _knownDirectories.Clear();
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt), cancellationToken);
                    try
                    {
                        // On attempt 1, a reconnect that fails with a connection error is
                        // swallowed and the loop moves on to the next attempt. On attempt 2 such
                        // an error is rethrown, as is any reconnect error that is not a connection
                        // failure.
                        await ReconnectAsync(cancellationToken);
                    }
                    catch (Exception reconnectError) when (attempt + 1 < Attempts && IsConnectionFailure(reconnectError))
                    {
                        // The next attempt tries again; the last one lets the error through.
                    }
                }
            }
        }

        /// <summary>
        /// Adapts a void operation to the generic loop by returning a dummy true.
        /// </summary>
        protected Task RunAsync(Func<Task> operation, CancellationToken cancellationToken)
            => RunAsync<bool>(async () => { await operation(); return true; }, cancellationToken);

        /// <summary>
        /// Creates each branch of a folder if needed. Does nothing once a folder has been listed or created here during this
        /// transfer: many uploads into the same folder would otherwise repeat the same checks.
        /// </summary>
        protected async Task EnsureDirectoryAsync(string fullDirectory, Func<string, Task<bool>> exists, Func<string, Task> create)
        {
            // Empty, ".", "/" and already-known folders need no work.
            if (string.IsNullOrEmpty(fullDirectory) || fullDirectory == "." || fullDirectory == "/" || _knownDirectories.Contains(fullDirectory))
            {
                return;
            }
            var parts = fullDirectory.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // null marks a relative path, so its first level is the bare name; an empty string
            // makes absolute paths rebuild as /a, then /a/b.
            string? current = fullDirectory.StartsWith('/') ? string.Empty : null;
            foreach (var part in parts)
            {
                current = current is null ? part : $"{current}/{part}";
                // Known ancestors are skipped, but deeper levels are still checked: with /bk
                // known, /bk/x is still probed.
                if (_knownDirectories.Contains(current))
                {
                    continue;
                }
                if (!await exists(current))
                {
                    try
                    {
                        await create(current);
                    }
                    catch
                    {
                        // The folder may have been created meanwhile; we stop only if it is really missing.
                        if (!await exists(current))
                        {
                            throw;
                        }
                    }
                }
                // Recorded whether it already existed or was just created, so later uploads in
                // this transfer skip it.
                _knownDirectories.Add(current);
            }
        }

        protected static string ParentOf(string fullPath)
        {
            var index = fullPath.LastIndexOf('/');
            // Examples: /bk/a.zip gives /bk, /a.zip gives /, and a.zip gives an empty string,
            // which EnsureDirectoryAsync ignores.
            return index > 0 ? fullPath[..index] : index == 0 ? "/" : string.Empty;
        }

        public abstract Task<List<StorageItem>> ListAsync(string directory, CancellationToken cancellationToken);
        public abstract Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken);
        public abstract Task UploadAsync(Func<Stream> openContent, string path, CancellationToken cancellationToken);
        public abstract Task DownloadAsync(string path, string localFile, CancellationToken cancellationToken);
        public abstract Task MoveAsync(string from, string to, CancellationToken cancellationToken);
        public abstract Task DeleteFileAsync(string path, CancellationToken cancellationToken);
        public abstract Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken);
        public abstract void Dispose();
    }

    /// <summary>
    /// SFTP storage with one blocking SftpClient, whose calls run through Task.Run inside RunAsync;
    /// Root is the absolute path produced by ResolveSftpRoot.
    /// </summary>
    private sealed class SftpStorage : RemoteStorageBase
    {
        /// <summary>
        /// Null only until ConnectAsync has run; OpenAsync returns the storage only after a
        /// successful connect, which is why operations dereference it with !.
        /// </summary>
        private SftpClient? _client;

        private SftpStorage(FtpConfig config) : base(config)
        {
        }

        public override string Description => $"SFTP {Config.Host} : {Root}";

        public static async Task<SftpStorage> OpenAsync(FtpConfig config, CancellationToken cancellationToken)
        {
            var storage = new SftpStorage(config);
            try
            {
                await storage.ConnectAsync(cancellationToken);
            }
            catch
            {
                // A failed connect disposes the partial storage before rethrowing, so the caller
                // never gets an unconnected instance.
                storage.Dispose();
                throw;
            }
            return storage;
        }

        private Task ConnectAsync(CancellationToken cancellationToken) => Task.Run(() =>
        {
            // Reconnecting repeats the whole sequence: host key check, root resolution and root
            // folder creation.
            _client = OpenSftp(Config);
            Root = ResolveSftpRoot(_client, RemoteRoot(Config));
            EnsureSftpDirectory(_client, Root);
        }, cancellationToken);

        protected override async Task ReconnectAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Errors while discarding the dead client only go to debug output, so they cannot
                // block the new connection.
                _client?.Dispose();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
            await ConnectAsync(cancellationToken);
        }

        /// <summary>
        /// Wraps the blocking Exists and CreateDirectory calls as tasks so the shared cache logic
        /// in EnsureDirectoryAsync can drive them.
        /// </summary>
        private Task Ensure(string fullDirectory) => EnsureDirectoryAsync(
            fullDirectory,
            p => Task.FromResult(_client!.Exists(p)),
            p =>
            {
                _client!.CreateDirectory(p);
                return Task.CompletedTask;
            });

        public override Task<List<StorageItem>> ListAsync(string directory, CancellationToken cancellationToken)
            => RunAsync(() => Task.Run(() =>
            {
                var full = Full(directory);
                // A missing folder lists as empty rather than failing.
                if (!_client!.Exists(full))
                {
                    return new List<StorageItem>();
                }
                // Symbolic links and other special entries are dropped, and directories report a
                // size of 0.
                return _client.ListDirectory(full)
                    .Where(f => f.Name != "." && f.Name != ".." && (f.IsDirectory || f.IsRegularFile))
                    .Select(f => new StorageItem(f.Name, f.IsDirectory, f.IsDirectory ? 0 : f.Length, f.LastWriteTimeUtc))
                    .ToList();
            }, cancellationToken), cancellationToken);

        public override Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
            => RunAsync(() => Task.Run(() =>
            {
                var full = Full(path);
                // True only for an existing entry that is not a directory.
                return _client!.Exists(full) && !_client.GetAttributes(full).IsDirectory;
            }, cancellationToken), cancellationToken);

        public override Task UploadAsync(Func<Stream> openContent, string path, CancellationToken cancellationToken)
            => RunAsync(() => Task.Run(async () =>
            {
                var full = Full(path);
                await Ensure(ParentOf(full));
                // openContent is called inside the retried lambda, so each attempt opens a fresh
                // source stream from the start.
                using var source = ThrottledStream.Wrap(openContent(), null, cancellationToken);
                // canOverride replaces any file already at the target path.
                _client!.UploadFile(source, full, canOverride: true);
            }, cancellationToken), cancellationToken);

        public override Task DownloadAsync(string path, string localFile, CancellationToken cancellationToken)
            => RunAsync(() => Task.Run(() =>
            {
                var full = Full(path);
                try
                {
                    // FileMode.Create truncates any existing local file, so a retried download
                    // starts over.
                    using var target = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None);
                    _client!.DownloadFile(full, target);
                }
                catch (SftpPathNotFoundException)
                {
                    // A missing file is not an error worth retrying.
                    throw new FileNotFoundException(path);
                }
            }, cancellationToken), cancellationToken);

        public override Task MoveAsync(string from, string to, CancellationToken cancellationToken)
            => RunAsync(() => Task.Run(async () =>
            {
                var source = Full(from);
                var target = Full(to);
                // Interrupted retry: if the first attempt renamed the temporary file before losing its connection,
                // the second one goes on (the source is gone because it was already renamed).
                if (!_client!.Exists(source))
                {
                    if (_client.Exists(target))
                    {
                        return;
                    }
                    throw new FileNotFoundException(from);
                }
                await Ensure(ParentOf(target));
                // An existing target is removed first so the rename can take its place.
                if (_client.Exists(target))
                {
                    _client.DeleteFile(target);
                }
                _client.RenameFile(source, target);
            }, cancellationToken), cancellationToken);

        public override Task DeleteFileAsync(string path, CancellationToken cancellationToken)
            => RunAsync(() => Task.Run(() =>
            {
                var full = Full(path);
                if (_client!.Exists(full))
                {
                    _client.DeleteFile(full);
                }
            }, cancellationToken), cancellationToken);

        public override Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken)
            => RunAsync(() => Task.Run(() =>
            {
                var full = Full(path);
                if (_client!.Exists(full))
                {
                    DeleteSftpTree(full);
                }
            }, cancellationToken), cancellationToken);

        private void DeleteSftpTree(string full)
        {
            // Depth-first: the contents of each folder are removed before the folder itself, since
            // DeleteDirectory is called only after the loop.
            foreach (var item in _client!.ListDirectory(full).Where(f => f.Name is not "." and not ".."))
            {
                if (item.IsDirectory)
                {
                    DeleteSftpTree(item.FullName);
                }
                else
                {
                    _client.DeleteFile(item.FullName);
                }
            }
            _client.DeleteDirectory(full);
        }

        public override void Dispose()
        {
            try
            {
                // Disconnects only a live client; any error during teardown is written to debug
                // output and swallowed.
                if (_client?.IsConnected == true)
                {
                    _client.Disconnect();
                }
                _client?.Dispose();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }
    }

    private sealed class FtpStorage : RemoteStorageBase
    {
        /// <summary>
        /// FTP and FTPS storage on FluentFTP's asynchronous client. Root is the configured path as
        /// cleaned by RemoteRoot, and may be empty or relative.
        /// </summary>
        private FluentFTP.AsyncFtpClient? _client;

        private FtpStorage(FtpConfig config) : base(config)
        {
        }

        /// <summary>
        /// An empty Root is shown as "/".
        /// </summary>
        public override string Description => $"{FtpConfig.ProtocolLabel(Config.Protocol)} {Config.Host} : {(Root.Length > 0 ? Root : "/")}";

        public static async Task<FtpStorage> OpenAsync(FtpConfig config, CancellationToken cancellationToken)
        {
            var storage = new FtpStorage(config);
            try
            {
                await storage.ConnectAsync(cancellationToken);
            }
            catch
            {
                storage.Dispose();
                throw;
            }
            return storage;
        }

        private async Task ConnectAsync(CancellationToken cancellationToken)
        {
            _client = await OpenFtpAsync(Config, cancellationToken);
            Root = RemoteRoot(Config);
            if (Root.Length > 0)
            {
                // Every connect and reconnect creates the full root, so the folder exists before
                // the first upload; with an empty Root nothing is created.
                await _client.CreateDirectory(Root, true, cancellationToken);
            }
        }

        protected override async Task ReconnectAsync(CancellationToken cancellationToken)
        {
            try
            {
                _client?.Dispose();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
            await ConnectAsync(cancellationToken);
        }

        /// <summary>
        /// Both callbacks pass the operation's token. CreateDirectory is called with the force
        /// flag, but EnsureDirectoryAsync already walks the path one level at a time.
        /// </summary>
        private async Task Ensure(string fullDirectory, CancellationToken cancellationToken) => await EnsureDirectoryAsync(
            fullDirectory,
            p => _client!.DirectoryExists(p, cancellationToken),
            p => _client!.CreateDirectory(p, true, cancellationToken));

        public override Task<List<StorageItem>> ListAsync(string directory, CancellationToken cancellationToken)
            => RunAsync(async () =>
            {
                var full = Full(directory);
                // For "." the existence check is skipped and the listing is requested with an
                // empty path.
                if (full != "." && !await _client!.DirectoryExists(full, cancellationToken))
                {
                    return new List<StorageItem>();
                }
                var items = await _client!.GetListing(full == "." ? string.Empty : full, FtpListOption.AllFiles, cancellationToken);
                // Links and other entry types are dropped. The Modified time is only relabelled as
                // UTC, not converted.
                return
                    items.Where(i => i.Name is not "." and not ".." && i.Type is FtpObjectType.File or FtpObjectType.Directory)
                        .Select(i => new StorageItem(i.Name, i.Type == FtpObjectType.Directory, i.Type == FtpObjectType.File ? i.Size : 0, DateTime.SpecifyKind(i.Modified, DateTimeKind.Utc)))
                        .ToList();
            }, cancellationToken);

        public override Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
            => RunAsync(() => _client!.FileExists(Full(path), cancellationToken), cancellationToken);

        public override Task UploadAsync(Func<Stream> openContent, string path, CancellationToken cancellationToken)
            => RunAsync(async () =>
            {
                var full = Full(path);
                // Parent folders are ensured here, so UploadStream is told not to create them.
                await Ensure(ParentOf(full), cancellationToken);
                // Opened anew on each retry; await using disposes it asynchronously when the
                // attempt ends.
                await using var content = ThrottledStream.Wrap(openContent(), null, cancellationToken);
                // The call returns a status instead of throwing when the server refuses the file: without this check,
                // the failed upload would pass unnoticed.
                var status = await _client!.UploadStream(
                    content,
                    full,
                    FtpRemoteExists.Overwrite,
                    createRemoteDir: false,
                    token: cancellationToken);
                if (status == FtpStatus.Failed)
                {
                    // Raised as FtpCommandException with no inner exception, so
                    // IsConnectionFailure treats the refusal as final and RunAsync does not retry
                    // it.
                    throw new FtpCommandException("550", Loc.F("Remote_UploadRefused", full));
                }
            }, cancellationToken);

        public override Task DownloadAsync(string path, string localFile, CancellationToken cancellationToken)
            => RunAsync(async () =>
            {
                var full = Full(path);
                // The explicit check turns a missing remote file into FileNotFoundException, which
                // IsConnectionFailure never retries.
                if (!await _client!.FileExists(full, cancellationToken))
                {
                    throw new FileNotFoundException(path);
                }
                // A Failed status is also reported as not found; verification is turned off and
                // any local file is overwritten.
                if (await _client.DownloadFile(localFile, full, FtpLocalExists.Overwrite, FtpVerify.None, token: cancellationToken) == FtpStatus.Failed)
                {
                    throw new FileNotFoundException(path);
                }
            }, cancellationToken);

        public override Task MoveAsync(string from, string to, CancellationToken cancellationToken)
            => RunAsync(async () =>
            {
                var source = Full(from);
                var target = Full(to);
                if (!await _client!.FileExists(source, cancellationToken))
                {
                    // Already moved by the first interrupted attempt: the operation holds, no need to give up.
                    if (await _client.FileExists(target, cancellationToken))
                    {
                        return;
                    }
                    throw new FileNotFoundException(from);
                }
                await Ensure(ParentOf(target), cancellationToken);
                // Removing the target first lets the rename replace an existing file.
                if (await _client.FileExists(target, cancellationToken))
                {
                    await _client.DeleteFile(target, cancellationToken);
                }
                await _client.Rename(source, target, cancellationToken);
            }, cancellationToken);

        public override Task DeleteFileAsync(string path, CancellationToken cancellationToken)
            => RunAsync(async () =>
            {
                var full = Full(path);
                if (await _client!.FileExists(full, cancellationToken))
                {
                    await _client.DeleteFile(full, cancellationToken);
                }
            }, cancellationToken);

        public override Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken)
            => RunAsync(async () =>
            {
                var full = Full(path);
                // The existence check makes deleting a missing folder a no-op.
                if (await _client!.DirectoryExists(full, cancellationToken))
                {
                    await _client.DeleteDirectory(full, cancellationToken);
                }
            }, cancellationToken);

        public override void Dispose()
        {
            try
            {
                // Disposing the client ends the session; failures are only written to debug
                // output.
                _client?.Dispose();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }
    }
}
