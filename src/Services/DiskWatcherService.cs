using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using CalreZo.Helpers;

namespace CalreZo.Services;

/// <summary>
/// Ce qu'observe <see cref="DiskWatcherService"/> à chacune de ses passes.
/// </summary>
public sealed class DisksCheckedEventArgs : EventArgs
{
    /// <summary>Les lecteurs montés à cet instant.</summary>
    public IReadOnlyList<VolumeInfo> Connected { get; init; } = [];

    /// <summary>Les volumes branchés depuis la passe précédente.</summary>
    public IReadOnlyList<VolumeInfo> Arrived { get; init; } = [];
}

/// <summary>
/// Surveille les volumes de stockage : réagit à chaque branchement ou
/// retrait d'un volume (<c>WM_DEVICECHANGE</c>) et refait un passage
/// toutes les 30 s. Chaque passage lève <see cref="DisksChecked"/>.
/// </summary>
public sealed class DiskWatcherService : IDisposable
{
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVTYP_VOLUME = 2;

    private static readonly TimeSpan PollPeriod = TimeSpan.FromSeconds(30);

    private HwndSource? _hwndSource;
    private Timer? _pollTimer;
    private bool _firstCheckDone;

    /// <summary>Les volumes montés à l'instant du dernier passage ; vide avant le premier.</summary>
    public IReadOnlyList<VolumeInfo> Connected { get; private set; } = [];

    /// <summary>Levé en fin de passage, sur le dispatcher de l'application.</summary>
    public event EventHandler<DisksCheckedEventArgs>? DisksChecked;

    /// <summary>
    /// Accroche le hook des messages de périphérique à <paramref name="window"/>
    /// et arme le passage périodique après <paramref name="firstCheckDelay"/>.
    /// </summary>
    public void Start(Window window, TimeSpan firstCheckDelay)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        _hwndSource = HwndSource.FromHwnd(hwnd);
        _hwndSource?.AddHook(WndProc);
        _pollTimer = new Timer(_ => _ = CheckAsync(), null, firstCheckDelay, PollPeriod);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
        ref bool handled)
    {
        if (msg == WM_DEVICECHANGE && lParam != IntPtr.Zero)
        {
            var eventType = wParam.ToInt32();
            if (eventType == DBT_DEVICEARRIVAL || eventType == DBT_DEVICEREMOVECOMPLETE)
            {
                // Offset 4 of DEV_BROADCAST_HDR is dbch_devicetype, which follows dbch_size.
                var deviceType = Marshal.ReadInt32(lParam, 4);
                if (deviceType == DBT_DEVTYP_VOLUME)
                {
                    // Léger délai le temps que chaque volume soit bien monté.
                    _ = Task.Delay(TimeSpan.FromSeconds(3))
                        .ContinueWith(_ => CheckAsync());
                }
            }
        }
        // handled is left false and zero is returned, so other hooks and default processing still
        // receive the message.
        return IntPtr.Zero;
    }

    private readonly SemaphoreSlim _checkLock = new(1, 1);
    private HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Refait un passage maintenant, sauf si un autre est déjà en cours.</summary>
    public async Task CheckAsync()
    {
        // This is a zero-timeout attempt. A timer tick or device message that arrives during a
        // pass is dropped, not queued.
        if (!await _checkLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            var connected = await Task.Run(Volumes.GetConnected);
            var connectedGuids = connected.Select(v => v.VolumeGuidPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The first pass reports no arrivals, so volumes already mounted at startup are not
            // treated as newly plugged.
            var arrived = _firstCheckDone
                ? connected.Where(v => !_known.Contains(v.VolumeGuidPath)).ToList()
                : [];
            // The known set is replaced on each pass. A volume unplugged and plugged back between
            // two passes is not reported as arrived.
            _known = connectedGuids;
            _firstCheckDone = true;
            Connected = connected;

            foreach (var volume in arrived)
            {
                Logger.Info("[Disques] Branche : " + volume.DisplayName
                    + (volume.IsExternal ? " (externe)" : ""));
            }

            var args = new DisksCheckedEventArgs { Connected = connected, Arrived = arrived };
            // With no dispatcher, the state above is still updated but no event is raised.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                // Awaiting while holding the lock means handlers finish before another pass can
                // start.
                await dispatcher.InvokeAsync(() => DisksChecked?.Invoke(this, args));
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[Disques] Verification impossible : " + ex.Message);
        }
        finally
        {
            _checkLock.Release();
        }
    }

    public void Dispose()
    {
        _pollTimer?.Dispose();
        _hwndSource?.RemoveHook(WndProc);
        _checkLock.Dispose();
    }
}
