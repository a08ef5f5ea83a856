using System.Diagnostics;

namespace CalreZo.Helpers;

/// <summary>Limite de débit partagée par tous les envois en cours (réglage UploadLimitKbPerSecond).</summary>
public sealed class RateLimiter
{
    public static RateLimiter Upload { get; } = new();

    /// <summary>0 : pas de limite.</summary>
    public long BytesPerSecond { get; set; }

    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private TimeSpan _nextFree;

    /// <summary>Attend le temps que prennent <paramref name="bytes"/> octets à la limite réglée.</summary>
    public Task WaitAsync(int bytes, CancellationToken cancellationToken)
    {
        var rate = BytesPerSecond;
        if (rate <= 0 || bytes <= 0)
        {
            return Task.CompletedTask;
        }
        TimeSpan delay;
        lock (_gate)
        {
            var now = _clock.Elapsed;
            if (_nextFree < now)
            {
                _nextFree = now;
            }
            delay = _nextFree - now;
            _nextFree += TimeSpan.FromSeconds((double)bytes / rate);
        }
        return delay > TimeSpan.Zero ? Task.Delay(delay, cancellationToken) : Task.CompletedTask;
    }
}
