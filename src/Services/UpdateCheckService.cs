using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace CalreZo.Services;

/// <summary>
/// Cherche une version plus récente de CalreZo : lit le petit document JSON
/// <c>{ "version": "1.2.0" }</c> publié à l'adresse du réglage UpdateCheckUrl (vide : aucune
/// vérification) et signale une seule fois chaque nouvelle version dans la barre système.
/// </summary>
public sealed class UpdateCheckService : IDisposable
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan CheckPeriod = TimeSpan.FromHours(24);
    /// <summary>
    /// One client is shared by all checks. The 30-second timeout bounds each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly AppSettingsService _settings;
    private readonly NotificationService _notifications;
    private Timer? _timer;
    /// <summary>
    /// Kept in memory only, so after a restart the same version is announced again.
    /// </summary>
    private Version? _notified;

    public UpdateCheckService(AppSettingsService settings, NotificationService notifications)
    {
        _settings = settings;
        _notifications = notifications;
    }

    public void Start()
    {
        // The first check runs 2 minutes after Start, then every 24 hours. The async lambda
        // behaves like async void, so CheckAndNotifyAsync must catch everything or a failure would
        // bring down the process.
        _timer = new Timer(async _ => await CheckAndNotifyAsync(), null, StartupDelay, CheckPeriod);
    }

    /// <summary>
    /// Lit le document ; rend la version publiée quand elle est plus récente que celle-ci et pas
    /// encore signalée, sinon null.
    /// </summary>
    public async Task<string?> CheckAsync(CancellationToken ct = default)
    {
        var url = _settings.Current.UpdateCheckUrl;
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // Network and JSON errors propagate to the caller. The periodic path logs them.
        var json = await Http.GetStringAsync(url.Trim(), ct);
        var latest = JObject.Parse(json).Value<string>("version")?.Trim();
        // A missing or malformed version returns null. Comparison is by Version, not by string:
        // "1.10.0" is newer than "1.9.0", and "1.2" ranks below "1.2.0".
        if (!Version.TryParse(latest, out var published)
            || published <= Version.Parse(UpdateService.GetCurrentVersion())
            || published == _notified)
            return null;

        // Recorded before returning, so the next periodic check does not notify again.
        _notified = published;
        Logger.Info($"[Mises a jour] Version {latest} disponible");
        return latest;
    }

    private async Task CheckAndNotifyAsync()
    {
        try
        {
            if (await CheckAsync() is { } latest)
                Notify(latest);
        }
        catch (Exception ex)
        {
            Logger.Warning("[Mises a jour] Verification impossible : " + ex.Message);
        }
    }

    private void Notify(string latest) =>
        _notifications.ShowNotification(Loc.T("Update_AvailableTitle"),
            Loc.F("Update_Available", latest, UpdateService.GetCurrentVersion()));

    public void Dispose()
    {
        // Stops further ticks. A check already in progress still finishes.
        _timer?.Dispose();
        _timer = null;
    }
}
