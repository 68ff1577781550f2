using System.Collections.Generic;

namespace DorroMex.Core.Transport;

public sealed record PeerTransportOptions
{
    /// <summary>
    /// Defaults are 524288 bytes high and 131072 bytes low. Values are stored as given, with no
    /// range or ordering check.
    /// </summary>
    public PeerTransportOptions(IReadOnlyList<string> StunUrls, int HighWaterMarkBytes = 512 * 1024, int LowWaterMarkBytes = 128 * 1024, int P2pUdpPortMin = 0, int P2pUdpPortMax = 0, string? PublicIpHint = null) {
        this.StunUrls = StunUrls;
        this.HighWaterMarkBytes = HighWaterMarkBytes;
        this.LowWaterMarkBytes = LowWaterMarkBytes;
        this.P2pUdpPortMin = P2pUdpPortMin;
        this.P2pUdpPortMax = P2pUdpPortMax;
        this.PublicIpHint = PublicIpHint;
    }

    /// <summary>
    /// Record equality compares this list by reference, so equal URLs in separate lists compare
    /// unequal.
    /// </summary>
    public IReadOnlyList<string> StunUrls { get; init; }

    public int HighWaterMarkBytes { get; init; }

    public int LowWaterMarkBytes { get; init; }

    public int P2pUdpPortMin { get; init; }

    public int P2pUdpPortMax { get; init; }

    public string? PublicIpHint { get; init; }

    /// <summary>
    /// Output order matches the constructor's parameters; keep both in step.
    /// </summary>
    public void Deconstruct(out IReadOnlyList<string> StunUrls, out int HighWaterMarkBytes, out int LowWaterMarkBytes, out int P2pUdpPortMin, out int P2pUdpPortMax, out string? PublicIpHint) {
        StunUrls = this.StunUrls;
        HighWaterMarkBytes = this.HighWaterMarkBytes;
        LowWaterMarkBytes = this.LowWaterMarkBytes;
        P2pUdpPortMin = this.P2pUdpPortMin;
        P2pUdpPortMax = this.P2pUdpPortMax;
        PublicIpHint = this.PublicIpHint;
    }
}
