/*
 * Exposes an S3-compatible bucket through the engine's storage interface by mapping
 * slash-separated relative paths onto object keys under a configured prefix. OpenAsync builds the
 * SDK client around the HttpClient owned by TlsTrust, handed over through the nested Factory, so
 * certificate checks accept an approved fingerprint. It then lists one key as a connection check;
 * if that fails, the storage is disposed and a refused certificate is reported as an untrusted
 * server. Listings follow continuation tokens page by page, with directories derived from common
 * prefixes. Moves copy and then delete, and deleting a directory removes every key under its
 * prefix in batches.
 */
using System.Net;
using System.Net.Http;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using CalreZo.Helpers;
using CalreZo.Models;

namespace CalreZo.Services;

/// <summary>
/// Stockage objet compatible S3 : Host est le point d'accès, Username la clé d'accès, Password le secret, Bucket le
/// bucket et RemotePath le préfixe sous lequel tout est rangé.
/// </summary>
public sealed class S3Storage : IBackupStorage
{
    private readonly TlsTrust _trust;
    private readonly AmazonS3Client _client;
    private readonly string _bucket;
    private readonly string _prefix;

    private S3Storage(FtpConfig config)
    {
        _bucket = config.Bucket.Trim();
        // Normalises backslashes and outer slashes, so "\site\saves/" becomes "site/saves" and an
        // empty or null path means the bucket root.
        _prefix = (config.RemotePath ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
        _trust = new TlsTrust(config);

        var host = StorageProviders.HostOf(config.Host);
        var provider = StorageProviders.ByKey(config.ProviderKey);
        var region = provider.RegionFor(config.Region);
        // An empty region falls back to "us-east-1" for request signing.
        _client = new AmazonS3Client(new BasicAWSCredentials(config.Username.Trim(), config.Password), new AmazonS3Config
        {
            ServiceURL = (StorageProviders.IsPlainHttp(config.Host) ? "http://" : "https://") + host,
            AuthenticationRegion = region.Length > 0 ? region : "us-east-1",
            // Adresse "bucket.hôte" chez Amazon ; les autres services acceptent tous "hôte/bucket".
            ForcePathStyle = !host.EndsWith(".amazonaws.com", StringComparison.OrdinalIgnoreCase),
            // Les sommes de contrôle ajoutées par défaut ne sont pas comprises de tous les services compatibles.
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
            HttpClientFactory = new Factory(_trust.Client)
        });
    }

    /// <summary>
    /// With no prefix, the description shows "/" to mean the whole bucket.
    /// </summary>
    public string Description => $"S3 {_bucket} : {(_prefix.Length > 0 ? _prefix : "/")}";

    public static Task<RemoteConnectionResult> TestAsync(FtpConfig config, CancellationToken cancellationToken)
        => TlsTrust.TestAsync(!StorageProviders.IsPlainHttp(config.Host), () => OpenAsync(config, cancellationToken), Describe);

    /// <summary>Ouvre le bucket et vérifie clés et bucket par une première lecture.</summary>
    public static async Task<IBackupStorage> OpenAsync(FtpConfig config, CancellationToken cancellationToken)
    {
        var storage = new S3Storage(config);
        // MaxKeys = 1 keeps the check to a single cheap request that still exercises the
        // credentials, the bucket name and the TLS handshake.
        return await storage._trust.ConnectAsync(storage, () =>
            storage._client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = storage._bucket, MaxKeys = 1 }, cancellationToken));
    }

    /// <summary>Erreur passagère (réseau, serveur surchargé) qui vaut une reconnexion.</summary>
    public static bool IsTemporary(Exception ex) => ex is AmazonServiceException service
        ? (int)service.StatusCode is 0 or 408 or 429 or >= 500 || service.InnerException is HttpRequestException or IOException
        : ex is HttpRequestException or IOException;

    /// <summary>
    /// Turns common S3 error codes and network failures into localized messages for the connection
    /// test; anything else keeps its own message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        AmazonS3Exception { ErrorCode: "InvalidAccessKeyId" or "SignatureDoesNotMatch" or "AccessDenied" } => Loc.T("Storage_AuthFailed"),
        AmazonS3Exception { ErrorCode: "NoSuchBucket" } => Loc.T("Storage_BucketMissing"),
        HttpRequestException or AmazonServiceException { InnerException: HttpRequestException } => Loc.F("Remote_Unreachable", ex.GetBaseException().Message),
        _ => ex.Message
    };

    private string Key(string path)
    {
        path = path.Trim('/');
        // With prefix "backups", "/a/b.txt" gives "backups/a/b.txt" and "" gives "backups"; with
        // no prefix, the trimmed path is used as is.
        return _prefix.Length == 0 ? path : path.Length == 0 ? _prefix : $"{_prefix}/{path}";
    }

    private string Folder(string directory)
    {
        var key = Key(directory);
        // The trailing slash stops the listing of "job" from also matching keys such as "jobs/…";
        // the root stays "" so the whole bucket is listed.
        return key.Length == 0 ? string.Empty : key + "/";
    }

    /// <summary>Toutes les pages d'une liste.</summary>
    private async Task<List<ListObjectsV2Response>> ListPagesAsync(string prefix, string? delimiter, CancellationToken cancellationToken)
    {
        var pages = new List<ListObjectsV2Response>();
        var request = new ListObjectsV2Request { BucketName = _bucket, Prefix = prefix, Delimiter = delimiter };
        ListObjectsV2Response page;
        do
        {
            page = await _client.ListObjectsV2Async(request, cancellationToken);
            pages.Add(page);
            request.ContinuationToken = page.NextContinuationToken;
        } while (page.IsTruncated == true);
        return pages;
    }

    public async Task<List<StorageItem>> ListAsync(string directory, CancellationToken cancellationToken)
    {
        var prefix = Folder(directory);
        var items = new List<StorageItem>();
        foreach (var page in await ListPagesAsync(prefix, "/", cancellationToken))
        {
            // With prefix "backups/", the common prefix "backups/job/" becomes the directory
            // "job"; directories carry no size or date.
            items.AddRange((page.CommonPrefixes ?? new()).Select(p => new StorageItem(p[prefix.Length..].TrimEnd('/'), true, 0, DateTime.MinValue)));
            // Skips the object whose key equals the prefix itself, such as an empty folder marker,
            // so no item gets an empty name.
            items.AddRange((page.S3Objects ?? new()).Where(o => o.Key.Length > prefix.Length)
                .Select(o => new StorageItem(o.Key[prefix.Length..], false, o.Size ?? 0, o.LastModified?.ToUniversalTime() ?? DateTime.MinValue)));
        }
        return items;
    }

    public async Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // Only a 404 means the file is absent; any other error propagates to the caller.
            await _client.GetObjectMetadataAsync(_bucket, Key(path), cancellationToken);
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public async Task UploadAsync(Func<Stream> openContent, string path, CancellationToken cancellationToken)
    {
        // L'envoi en plusieurs parties prend le relais pour les gros fichiers (un envoi simple s'arrête à 5 Go).
        await using var content = ThrottledStream.Wrap(openContent(), null, cancellationToken);
        // AutoCloseStream is false because the await using above already owns and disposes the
        // content stream.
        await new TransferUtility(_client).UploadAsync(new TransferUtilityUploadRequest
        {
            BucketName = _bucket,
            Key = Key(path),
            InputStream = content,
            AutoCloseStream = false
        }, cancellationToken);
    }

    public async Task DownloadAsync(string path, string localFile, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _client.GetObjectAsync(_bucket, Key(path), cancellationToken);
            // Passing false means an existing local file is overwritten rather than appended to.
            await response.WriteResponseStreamToFileAsync(localFile, false, cancellationToken);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // Meets the interface contract of FileNotFoundException for a missing remote file.
            throw new FileNotFoundException(path);
        }
    }

    public async Task MoveAsync(string from, string to, CancellationToken cancellationToken)
    {
        // Comme pour FTP/SFTP : une tentative interrompue après la copie a déjà fait le travail.
        if (!await FileExistsAsync(from, cancellationToken))
        {
            if (await FileExistsAsync(to, cancellationToken))
            {
                return;
            }
            throw new FileNotFoundException(from);
        }
        // Copying before deleting means an interruption between the two steps leaves the source in
        // place, so a retry copies again instead of losing data.
        await _client.CopyObjectAsync(_bucket, Key(from), _bucket, Key(to), cancellationToken);
        await _client.DeleteObjectAsync(_bucket, Key(from), cancellationToken);
    }

    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
        => await _client.DeleteObjectAsync(_bucket, Key(path), cancellationToken);

    public async Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        // A null delimiter makes the listing recursive, so keys in every subfolder are gathered;
        // an empty folder sends no delete request.
        var keys = (await ListPagesAsync(Folder(path), null, cancellationToken))
            .SelectMany(p => p.S3Objects ?? new()).Select(o => new KeyVersion { Key = o.Key }).ToList();
        // S3 accepts at most 1000 keys per multi-object delete request.
        foreach (var batch in keys.Chunk(1000))
        {
            await _client.DeleteObjectsAsync(new DeleteObjectsRequest { BucketName = _bucket, Objects = batch.ToList() }, cancellationToken);
        }
    }

    public void Dispose()
    {
        _client.Dispose();
        // The SDK is told not to dispose the shared HttpClient, so it is released here.
        _trust.Client.Dispose();
    }

    /// <summary>Le client HTTP du stockage, pour que le SDK passe par sa vérification de certificat.</summary>
    private sealed class Factory(HttpClient http) : HttpClientFactory
    {
        /// <summary>
        /// Always returns the same TlsTrust client, so every SDK request goes through its
        /// certificate callback.
        /// </summary>
        public override HttpClient CreateHttpClient(IClientConfig clientConfig) => http;
        public override bool UseSDKHttpClientCaching(IClientConfig clientConfig) => false;
        /// <summary>
        /// Prevents the SDK from disposing the shared client after use; it must stay open until
        /// this storage is disposed.
        /// </summary>
        public override bool DisposeHttpClientsAfterUse(IClientConfig clientConfig) => false;
    }
}
