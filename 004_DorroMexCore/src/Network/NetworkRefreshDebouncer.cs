/*
 * Coalesces bursts of network-change signals into one refresh, reported only after no new signal
 * has arrived for the quiet period.
 */
namespace DorroMex.Core.Network;

/// <summary>
/// Ağ arabirimi değişimlerini kısa süre biriktirip tek seferlik yeniden başlatmaya indirger.
/// </summary>
public sealed class NetworkRefreshDebouncer
{
    private readonly TimeSpan _quietPeriod;
    private readonly object _gate = new();
    private DateTimeOffset? _changedAt;

    public NetworkRefreshDebouncer(TimeSpan quietPeriod)
    {
        _quietPeriod = quietPeriod;
    }

    public void Signal(DateTimeOffset now)
    {
        lock (_gate)
            _changedAt = now;
    }

    /// <summary>
    /// Example with a 2 s quiet period: signals at t=0 and t=1 make t=2.5 return false and t=3
    /// true, once; clearing _changedAt makes later calls false until the next Signal.
    /// </summary>
    public bool TryConsume(DateTimeOffset now, bool networkAvailable)
    {
        lock (_gate)
        {
            if (!networkAvailable || _changedAt is null)
                return false;

            if (now - _changedAt.Value < _quietPeriod)
                return false;

            _changedAt = null;
            return true;
        }
    }
}
