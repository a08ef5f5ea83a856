using System.Text.RegularExpressions;
using CalreZo.Models;

namespace CalreZo.Services;

/// <summary>
/// Fournisseur S3 de la liste de l'éditeur. Le "jeton" est ce que l'utilisateur saisit dans le champ région :
/// la région, ou l'identifiant de compte pour les fournisseurs dont l'adresse en dépend.
/// </summary>
public sealed class StorageProvider(string key, string name, string endpointPattern, string? fixedRegion = null)
{
    public string Key { get; } = key;
    public string Name { get; } = name;
    /// <summary>Modèle d'adresse, {0} pour le jeton ; vide pour la saisie libre.</summary>
    internal string EndpointPattern { get; } = endpointPattern;
    public bool IsManual => EndpointPattern.Length == 0;
    public bool TokenIsRegion => fixedRegion is null;

    public string Endpoint(string token) => string.Format(EndpointPattern, token.Trim().ToLowerInvariant());

    /// <summary>Région de signature des requêtes.</summary>
    public string RegionFor(string token) => fixedRegion ?? token.Trim();
}

public static class StorageProviders
{
    public static readonly IReadOnlyList<StorageProvider> All = new[]
    {
        new StorageProvider("aws", "Amazon S3", "s3.{0}.amazonaws.com"),
        new StorageProvider("b2", "Backblaze B2", "s3.{0}.backblazeb2.com"),
        new StorageProvider("r2", "Cloudflare R2", "{0}.r2.cloudflarestorage.com", "auto"),
        new StorageProvider("wasabi", "Wasabi", "s3.{0}.wasabisys.com"),
        new StorageProvider("scaleway", "Scaleway", "s3.{0}.scw.cloud"),
        new StorageProvider("other", "", "")
    };

    /// <summary>Jamais null : une clé inconnue ou absente désigne la saisie libre.</summary>
    public static StorageProvider ByKey(string? key) => All.FirstOrDefault(p => p.Key == key) ?? All[^1];

    public static string DisplayName(StorageProvider provider) => provider.IsManual ? Loc.T("Storage_OtherProvider") : provider.Name;

    public static string TokenLabel(StorageProvider provider) => Loc.T(provider.TokenIsRegion ? "Storage_TokenRegion" : "Storage_TokenAccount");

    public static string Steps(StorageProvider provider) => Loc.T("Storage_Steps_" + provider.Key);

    /// <summary>Jeton d'une destination enregistrée : lu dans son adresse, sinon le champ région.</summary>
    public static string TokenOf(FtpConfig config) => Detect(config.Host)?.Token ?? config.Region;

    /// <summary>Hôte (et port) d'une adresse saisie avec ou sans schéma ; vide si elle n'en est pas une.</summary>
    public static string HostOf(string? endpoint)
    {
        var text = (endpoint ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return string.Empty;
        }
        return Uri.TryCreate(text.Contains("://") ? text : "https://" + text, UriKind.Absolute, out var uri) && uri.Host.Length > 0
            ? uri.Authority
            : string.Empty;
    }

    public static bool IsPlainHttp(string? endpoint) => (endpoint ?? string.Empty).Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Le fournisseur et le jeton d'une adresse collée, si elle suit l'un des modèles.</summary>
    public static (StorageProvider Provider, string Token)? Detect(string? endpoint)
    {
        var host = HostOf(endpoint);
        foreach (var provider in All.Where(p => !p.IsManual))
        {
            var match = Regex.Match(host, "^" + Regex.Escape(provider.EndpointPattern).Replace(@"\{0}", "([a-z0-9-]+)") + "$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return (provider, match.Groups[1].Value);
            }
        }
        return null;
    }
}

/// <summary>Fournisseur WebDAV de la liste de l'éditeur.</summary>
public sealed class WebDavProvider(string key, string name, string urlPattern)
{
    public string Key { get; } = key;
    public string Name { get; } = name;
    /// <summary>Modèle d'adresse : {0} le serveur, {1} l'identifiant ; vide pour la saisie libre.</summary>
    internal string UrlPattern { get; } = urlPattern;
    public bool IsManual => UrlPattern.Length == 0;
    public bool NeedsServer => UrlPattern.Contains("{0}");

    public string Url(string server, string user)
    {
        var host = StorageProviders.HostOf(server);
        return string.Format(UrlPattern, host.Length > 0 ? host : server.Trim(), Uri.EscapeDataString(user.Trim()));
    }
}

public static class WebDavProviders
{
    public static readonly IReadOnlyList<WebDavProvider> All = new[]
    {
        new WebDavProvider("nextcloud", "Nextcloud", "https://{0}/remote.php/dav/files/{1}/"),
        new WebDavProvider("owncloud", "ownCloud", "https://{0}/remote.php/webdav/"),
        new WebDavProvider("koofr", "Koofr", "https://app.koofr.net/dav/Koofr/"),
        new WebDavProvider("pcloud", "pCloud", "https://webdav.pcloud.com/"),
        new WebDavProvider("dav-other", "", "")
    };

    /// <summary>Jamais null : une clé inconnue ou absente désigne la saisie libre.</summary>
    public static WebDavProvider ByKey(string? key) => All.FirstOrDefault(p => p.Key == key) ?? All[^1];

    public static string DisplayName(WebDavProvider provider) => provider.IsManual ? Loc.T("WebDav_OtherProvider") : provider.Name;

    public static string Steps(WebDavProvider provider) => Loc.T("WebDav_Steps_" + provider.Key);

    public static string HostOf(string? url) => StorageProviders.HostOf(url);

    public static bool IsPlainHttp(string? url) => StorageProviders.IsPlainHttp(url);

    /// <summary>Serveur d'une destination enregistrée, pour les fournisseurs qui en demandent un.</summary>
    public static string ServerOf(FtpConfig config)
        => config.IsWebDav && ByKey(config.ProviderKey).NeedsServer ? HostOf(config.Host) : string.Empty;

    /// <summary>Le fournisseur dont le modèle correspond à l'adresse collée.</summary>
    public static WebDavProvider? Detect(string? url)
    {
        var text = (url ?? string.Empty).Trim();
        return All.Where(p => !p.IsManual).FirstOrDefault(p => Regex.IsMatch(text,
            "^" + Regex.Escape(p.UrlPattern.TrimEnd('/')).Replace("https", "https?").Replace(@"\{0}", "[^/]+").Replace(@"\{1}", "[^/]+") + "(/|$)",
            RegexOptions.IgnoreCase));
    }
}
