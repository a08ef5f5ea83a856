namespace CalreZo.Helpers
{
    /// <summary>
    /// Limiteur de débit par seau à jetons, partagé par tous les envois (réglage
    /// « Limite d'upload ») ; 0 octet par seconde = sans limite.
    /// </summary>
    public sealed class RateLimiter
    {
        public static RateLimiter Upload { get; } = new();

        private readonly object _lock = new();
        private double _tokens;
        private DateTime _refilled = DateTime.UtcNow;

        public long BytesPerSecond { get; set; }

        /// <summary>Attend que <paramref name="bytes"/> octets puissent passer.</summary>
        public async Task WaitAsync(int bytes, CancellationToken ct)
        {
            while (true)
            {
                TimeSpan delay;
                lock (_lock)
                {
                    var rate = BytesPerSecond;
                    if (rate <= 0)
                        return;
                    var now = DateTime.UtcNow;
                    // Le seau contient au plus une seconde de débit.
                    _tokens = Math.Min(rate, _tokens + (now - _refilled).TotalSeconds * rate);
                    _refilled = now;
                    if (_tokens >= Math.Min(bytes, rate))
                    {
                        _tokens -= bytes;
                        return;
                    }
                    delay = TimeSpan.FromSeconds((Math.Min(bytes, rate) - _tokens) / rate);
                }
                await Task.Delay(delay, ct);
            }
        }
    }
}
