using Newtonsoft.Json;

namespace CalreZo.Models
{
    /// <summary>
    /// Réglages d'une destination distante. Les mêmes champs servent à tous les protocoles :
    /// pour S3, Host est le point d'accès, Username la clé d'accès, Password le secret et
    /// RemotePath le préfixe ; pour WebDAV, Host est l'adresse du serveur.
    /// </summary>
    public class FtpConfig
    {
        /// <summary>"ftp", "ftps", "ftps-implicit", "sftp", "s3" ou "webdav".</summary>
        public string Protocol { get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string RemotePath { get; set; } = "";
        /// <summary>Ancien réglage, avant <see cref="Protocol"/> : FTP chiffré ou non.</summary>
        public bool SecureConnection { get; set; }
        /// <summary>Empreinte du certificat TLS ou de la clé SSH acceptée par l'utilisateur.</summary>
        public string? TrustedFingerprint { get; set; }
        /// <summary>Fournisseur choisi dans la liste S3 ou WebDAV.</summary>
        public string? ProviderKey { get; set; }
        public string Bucket { get; set; } = "";
        public string Region { get; set; } = "";

        [JsonIgnore]
        public bool IsObjectStorage => Protocol == "s3";

        [JsonIgnore]
        public bool IsWebDav => Protocol == "webdav";

        [JsonIgnore]
        public bool HasPassword => !string.IsNullOrEmpty(Password);

        /// <summary>Complète le protocole d'un ancien fichier d'après SecureConnection.</summary>
        public void NormalizeProtocol()
        {
            Protocol = string.IsNullOrWhiteSpace(Protocol)
                ? (SecureConnection ? "ftps" : "ftp")
                : Protocol.Trim().ToLowerInvariant();
        }

        public static int DefaultPort(string? protocol) => protocol switch
        {
            "sftp" => 22,
            "ftps-implicit" => 990,
            "s3" or "webdav" => 443,
            _ => 21
        };

        public static string ProtocolLabel(string? protocol) => protocol switch
        {
            "ftps" => "FTPS",
            "ftps-implicit" => "FTPS (implicite)",
            "sftp" => "SFTP",
            "s3" => "S3",
            "webdav" => "WebDAV",
            _ => "FTP"
        };
    }
}
