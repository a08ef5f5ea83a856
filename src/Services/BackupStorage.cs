using System.Net;
using System.Net.Http;
using System.Net.Security;
using CalreZo.Models;

namespace CalreZo.Services;

/// <summary>
/// Stockage distant vu par le moteur : chemins relatifs à la racine de la destination, séparés par '/',
/// "" désignant la racine.
/// </summary>
public interface IBackupStorage : IDisposable
{
    string Description { get; }
    Task<List<StorageItem>> ListAsync(string directory, CancellationToken cancellationToken);
    Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken);
    /// <summary>Envoie le contenu ouvert par <paramref name="openContent"/> (rappelé à chaque nouvelle tentative).</summary>
    Task UploadAsync(Func<Stream> openContent, string path, CancellationToken cancellationToken);
    /// <summary>Télécharge vers un fichier local ; FileNotFoundException si le fichier distant manque.</summary>
    Task DownloadAsync(string path, string localFile, CancellationToken cancellationToken);
    Task MoveAsync(string from, string to, CancellationToken cancellationToken);
    Task DeleteFileAsync(string path, CancellationToken cancellationToken);
    Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken);
}

public record StorageItem(string Name, bool IsDirectory, long Size, DateTime ModifiedUtc);

public static class StoragePath
{
    /// <summary>Chemin relatif local (séparateur du système) en chemin de stockage.</summary>
    public static string FromRelative(string relativePath)
        => relativePath.Replace(Path.DirectorySeparatorChar, '/').Replace('\\', '/').Trim('/');

    public static string Combine(string basePath, string name)
        => basePath.Length == 0 ? name : $"{basePath.TrimEnd('/')}/{name.TrimStart('/')}";
}

public class RemoteConnectionResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>Certificat TLS ou clé SSH inconnus : l'utilisateur peut approuver <see cref="PresentedFingerprint"/>.</summary>
    public bool UntrustedIdentity { get; set; }
    public string? PresentedFingerprint { get; set; }
}

public class UntrustedServerException(string message, string fingerprint) : Exception(message)
{
    public string Fingerprint { get; } = fingerprint;
}

/// <summary>Un fichier source illisible pendant l'envoi : ni coupure réseau, ni nouvelle tentative.</summary>
public class SourceReadException(string message, Exception inner) : IOException(message, inner);

public class WebDavException(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}

/// <summary>
/// Connexion HTTP(S) des stockages S3 et WebDAV : accepte un certificat valide ou celui dont l'empreinte a été
/// approuvée, comme les connexions FTPS.
/// </summary>
internal sealed class TlsTrust
{
    /// <summary>Empreinte du certificat refusé lors de la dernière connexion.</summary>
    private string? _rejected;

    /// <summary>Client HTTP sans délai global (gros envois), 20 s pour se connecter.</summary>
    public HttpClient Client { get; }

    public TlsTrust(FtpConfig config)
    {
        var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(20) };
        Client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
        {
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }
            var presented = RemoteTransferService.CertificateFingerprint(certificate);
            if (string.Equals(presented, config.TrustedFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            _rejected = presented;
            return false;
        };
    }

    /// <summary>
    /// Première requête d'un stockage qui s'ouvre ; en cas d'échec le stockage est fermé, et un certificat refusé devient
    /// la question posée par l'éditeur.
    /// </summary>
    public async Task<IBackupStorage> ConnectAsync(IBackupStorage storage, Func<Task> check)
    {
        try
        {
            await check();
            return storage;
        }
        catch
        {
            storage.Dispose();
            if (_rejected is not null)
            {
                throw new UntrustedServerException(Loc.F("Remote_UntrustedCertificate", _rejected), _rejected);
            }
            throw;
        }
    }

    /// <summary>Test de connexion commun à S3 et WebDAV : le stockage ouvert par <paramref name="open"/> dit où vont les sauvegardes.</summary>
    public static async Task<RemoteConnectionResult> TestAsync(bool encrypted, Func<Task<IBackupStorage>> open, Func<Exception, string> describe)
    {
        try
        {
            using var storage = await open();
            return new RemoteConnectionResult
            {
                Success = true,
                Message = Loc.T(encrypted ? "Remote_ConnectedEncrypted" : "Remote_ConnectedPlain") + "\n\n" + Loc.F("Remote_BackupsGoTo", storage.Description)
            };
        }
        catch (UntrustedServerException ex)
        {
            return new RemoteConnectionResult { Message = ex.Message, UntrustedIdentity = true, PresentedFingerprint = ex.Fingerprint };
        }
        catch (Exception ex)
        {
            return new RemoteConnectionResult { Message = describe(ex) };
        }
    }
}
