/*
 * Backup storage over WebDAV, built on the HttpClient held by TlsTrust. PROPFIND is used for
 * listings and existence checks, MKCOL for folders, PUT and GET for content, and MOVE and DELETE
 * for the rest. Callers pass paths relative to the backup folder; Url and At escape each segment
 * and resolve it against the server's base address. Collections that have been created or
 * confirmed are cached in _knownDirectories, so later uploads skip MKCOL for them; deletions
 * remove the matching entries. The constructor is private, so instances only come from OpenAsync,
 * which checks the credentials on the base address before creating the backup folder.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using CalreZo.Helpers;
using CalreZo.Models;

namespace CalreZo.Services;

/// <summary>
/// Stockage WebDAV sur HttpClient : Host est l'adresse du serveur (avec le chemin que donne le fournisseur),
/// RemotePath le dossier des sauvegardes sous cette adresse.
/// </summary>
public sealed class WebDavStorage : IBackupStorage
{
    /// <summary>
    /// Elements in PROPFIND responses belong to this namespace. Names must be qualified with it, or
    /// Descendants finds nothing.
    /// </summary>
    private static readonly XNamespace Dav = "DAV:";
    /// <summary>
    /// Asks for exactly the three properties that ReadEntriesAsync reads.
    /// </summary>
    private const string PropfindBody =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><propfind xmlns=\"DAV:\"><prop><resourcetype/><getcontentlength/><getlastmodified/></prop></propfind>";

    private readonly TlsTrust _trust;
    private readonly Uri _base;
    private readonly string _folder;
    /// <summary>Collections déjà vues ou créées pendant cette connexion.</summary>
    private readonly HashSet<string> _knownDirectories = new(StringComparer.Ordinal);

    private WebDavStorage(FtpConfig config)
    {
        var url = config.Host.Trim();
        // A host with no scheme gets https. A final slash is added so that relative Uris resolve
        // beneath the host's path instead of replacing its last segment.
        _base = new Uri((url.Contains("://") ? url : "https://" + url).TrimEnd('/') + "/");
        // Backslashes become slashes and outer slashes are removed, so "\backups\calrezo\" becomes
        // "backups/calrezo"; a null path becomes empty.
        _folder = (config.RemotePath ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
        _trust = new TlsTrust(config);
        // The Basic header is sent with every request. The user name is trimmed, the password is
        // used exactly as typed, and the pair is UTF-8 encoded, then Base64.
        _trust.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{config.Username.Trim()}:{config.Password}")));
    }

    /// <summary>
    /// Shows the server authority and the decoded path of the backup folder itself; the empty path
    /// with the collection flag gives that folder's address.
    /// </summary>
    public string Description => $"WebDAV {_base.Authority} : {Uri.UnescapeDataString(Url(string.Empty, true).AbsolutePath)}";

    /// <summary>
    /// A TLS check is expected unless the host is plain HTTP. A 401 maps to the authentication
    /// message, a network failure to the innermost exception's message, and anything else is shown
    /// as it is.
    /// </summary>
    public static Task<RemoteConnectionResult> TestAsync(FtpConfig config, CancellationToken cancellationToken)
        => TlsTrust.TestAsync(!WebDavProviders.IsPlainHttp(config.Host), () => OpenAsync(config, cancellationToken), ex => ex switch
        {
            WebDavException { Status: HttpStatusCode.Unauthorized } => Loc.T("WebDav_AuthFailed"),
            HttpRequestException => Loc.F("Remote_Unreachable", ex.GetBaseException().Message),
            _ => ex.Message
        });

    /// <summary>Se connecte (identifiants vérifiés) et crée au besoin le dossier des sauvegardes.</summary>
    public static async Task<IBackupStorage> OpenAsync(FtpConfig config, CancellationToken cancellationToken)
    {
        var storage = new WebDavStorage(config);
        // Depth 0 asks about the base address alone. If Check throws there, the backup folder is
        // never created.
        return await storage._trust.ConnectAsync(storage, async () =>
        {
            // L'adresse du serveur d'abord : elle existe, seuls les identifiants peuvent y être refusés.
            using (var response = await storage.PropfindAsync(storage._base, "0", cancellationToken))
            {
                storage.Check(response, string.Empty);
            }
            // With an empty directory, each segment of _folder is created in turn.
            await storage.EnsureDirectoryAsync(string.Empty, cancellationToken);
        });
    }

    /// <summary>Erreur passagère (réseau, serveur surchargé) qui vaut une reconnexion.</summary>
    public static bool IsTemporary(Exception ex) => ex is WebDavException dav
        ? (int)dav.Status is 408 or 429 or >= 500
        : ex is HttpRequestException or IOException;

    /// <summary>Adresse d'un chemin relatif à la racine des sauvegardes ; <paramref name="collection"/> ajoute le '/' final.</summary>
    private Uri Url(string path, bool collection = false) => At($"{_folder}/{path}", collection);

    /// <summary>Adresse d'un chemin relatif à l'adresse du serveur.</summary>
    private Uri At(string fullPath, bool collection)
    {
        // Each segment is escaped separately, so slashes stay as separators while spaces and '#'
        // are escaped; empty segments are dropped, so "a//b c" gives "a/b%20c".
        var relative = string.Join("/", fullPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        // An empty path gets no trailing slash and resolves to the base address itself.
        return new Uri(_base, collection && relative.Length > 0 ? relative + "/" : relative);
    }

    private Task<HttpResponseMessage> SendAsync(string method, Uri url, CancellationToken cancellationToken, Action<HttpRequestMessage>? prepare = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), url);
        prepare?.Invoke(request);
        // ResponseHeadersRead returns once the headers arrive. The body is read later by
        // ReadEntriesAsync or CopyToAsync, so the response must stay undisposed until then.
        return _trust.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    private Task<HttpResponseMessage> PropfindAsync(Uri url, string depth, CancellationToken cancellationToken)
        => SendAsync("PROPFIND", url, cancellationToken, r =>
        {
            // "0" covers the resource alone; "1" also covers its direct children.
            r.Headers.Add("Depth", depth);
            r.Content = new StringContent(PropfindBody, Encoding.UTF8, "application/xml");
        });

    private void Check(HttpResponseMessage response, string path)
    {
        if (!response.IsSuccessStatusCode)
        {
            // The status code travels with the exception so that IsTemporary and TestAsync can
            // classify it.
            throw new WebDavException(response.StatusCode, Loc.F("WebDav_HttpError", (int)response.StatusCode, response.ReasonPhrase ?? string.Empty, path));
        }
    }

    /// <summary>Crée la collection et ses parentes sous le dossier des sauvegardes.</summary>
    private async Task EnsureDirectoryAsync(string directory, CancellationToken cancellationToken)
    {
        // Prefixes are built from the server root: with _folder "b" and directory "x/y", MKCOL is
        // sent for "b", then "b/x", then "b/x/y".
        var current = string.Empty;
        foreach (var part in $"{_folder}/{directory}".Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = StoragePath.Combine(current, part);
            // Add returns false when a prefix is already known, which skips its request. Cache
            // entries include _folder, in the same form that DeleteAsync removes.
            if (!_knownDirectories.Add(current))
            {
                continue;
            }
            using var response = await SendAsync("MKCOL", At(current, true), cancellationToken);
            // 405 : la collection existe déjà.
            if (response.StatusCode != HttpStatusCode.MethodNotAllowed)
            {
                Check(response, current);
            }
        }
    }

    private static string ParentOf(string path)
    {
        // "a/b/c.zip" gives "a/b", and "c.zip" gives the empty string, which is the backup folder
        // itself.
        var index = path.Trim('/').LastIndexOf('/');
        return index > 0 ? path.Trim('/')[..index] : string.Empty;
    }

    public async Task<List<StorageItem>> ListAsync(string directory, CancellationToken cancellationToken)
    {
        var url = Url(directory, true);
        using var response = await PropfindAsync(url, "1", cancellationToken);
        // A missing folder is listed as empty rather than reported as an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<StorageItem>();
        }
        Check(response, directory);
        // A Depth 1 answer also includes the folder itself. Hrefs are resolved against url,
        // decoded and stripped of their final slash before being compared, so relative, absolute
        // and differently escaped forms all match.
        var self = Uri.UnescapeDataString(url.AbsolutePath).TrimEnd('/');
        return (await ReadEntriesAsync(response, cancellationToken))
            .Where(e => Uri.UnescapeDataString(new Uri(url, e.Href).AbsolutePath).TrimEnd('/') != self)
            .Select(e => e.Item)
            .ToList();
    }

    /// <summary>Réponses d'un PROPFIND : adresse et élément.</summary>
    private static async Task<List<(string Href, StorageItem Item)>> ReadEntriesAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var document = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return document.Descendants(Dav + "response").Select(r =>
        {
            var href = (string?)r.Element(Dav + "href") ?? string.Empty;
            // The name is the last decoded segment of the href; the trailing slash of a collection
            // is removed first, so "/b/x%20y/" gives "x y".
            var name = Uri.UnescapeDataString(href.TrimEnd('/').Split('/')[^1]);
            var isDirectory = r.Descendants(Dav + "collection").Any();
            // A missing or unreadable length leaves the size at 0.
            long.TryParse((string?)r.Descendants(Dav + "getcontentlength").FirstOrDefault(), out var size);
            // The date is read in the invariant culture and kept in UTC. A missing or unreadable
            // date becomes DateTime.MinValue.
            var modified = DateTime.TryParse((string?)r.Descendants(Dav + "getlastmodified").FirstOrDefault(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : DateTime.MinValue;
            return (href, new StorageItem(name, isDirectory, size, modified));
        }).ToList();
    }

    public async Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
    {
        using var response = await PropfindAsync(Url(path), "0", cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
        Check(response, path);
        // PROPFIND on a folder returns a collection entry, so an existing folder reports false.
        return (await ReadEntriesAsync(response, cancellationToken)).Any(e => !e.Item.IsDirectory);
    }

    public async Task UploadAsync(Func<Stream> openContent, string path, CancellationToken cancellationToken)
    {
        // The parent collections exist before the PUT; for a file at the root, ParentOf gives "",
        // which only covers _folder.
        await EnsureDirectoryAsync(ParentOf(path), cancellationToken);
        // The content is opened only after the folders exist, and it is disposed once the request
        // completes.
        await using var content = ThrottledStream.Wrap(openContent(), null, cancellationToken);
        using var response = await SendAsync("PUT", Url(path), cancellationToken, r => r.Content = new StreamContent(content));
        Check(response, path);
    }

    public async Task DownloadAsync(string path, string localFile, CancellationToken cancellationToken)
    {
        using var response = await SendAsync("GET", Url(path), cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 becomes FileNotFoundException; the local file is only created after the status
            // is checked.
            throw new FileNotFoundException(path);
        }
        Check(response, path);
        // FileMode.Create truncates any existing local file.
        await using var target = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None);
        await response.Content.CopyToAsync(target, cancellationToken);
    }

    public async Task MoveAsync(string from, string to, CancellationToken cancellationToken)
    {
        await EnsureDirectoryAsync(ParentOf(to), cancellationToken);
        using var response = await SendAsync("MOVE", Url(from), cancellationToken, r =>
        {
            // Destination must be an absolute URI; Overwrite "T" lets the move replace an existing
            // target.
            r.Headers.Add("Destination", Url(to).AbsoluteUri);
            r.Headers.Add("Overwrite", "T");
        });
        // Comme pour FTP/SFTP : une tentative interrompue après le déplacement a déjà fait le travail.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // A missing source counts as success when the target already exists as a file.
            if (await FileExistsAsync(to, cancellationToken))
            {
                return;
            }
            throw new FileNotFoundException(from);
        }
        Check(response, from);
    }

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken) => DeleteAsync(Url(path), path, cancellationToken);

    /// <summary>
    /// A directory is addressed with a trailing slash.
    /// </summary>
    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken) => DeleteAsync(Url(path, true), path, cancellationToken);

    private async Task DeleteAsync(Uri url, string path, CancellationToken cancellationToken)
    {
        using var response = await SendAsync("DELETE", url, cancellationToken);
        // A 404 counts as already deleted, so a repeated delete succeeds.
        if (response.StatusCode != HttpStatusCode.NotFound)
        {
            Check(response, path);
        }
        var full = StoragePath.Combine(_folder, path.Trim('/'));
        // The path and everything beneath it are evicted from the cache: deleting "old" removes
        // "b/old" and "b/old/x" but not "b/older", thanks to the "/" suffix.
        _knownDirectories.RemoveWhere(d => d == full || d.StartsWith(full + "/", StringComparison.Ordinal));
    }

    public void Dispose() => _trust.Client.Dispose();
}
