using System.Collections.Generic;
using DorroMex.Protocol;

namespace DorroMex.Core.Transport;

/// <summary>
/// Values are stored as given, with no range or ordering check. Record equality compares
/// StunUrls by reference, so equal URLs in separate lists compare unequal.
/// </summary>
public sealed record PeerTransportOptions(IReadOnlyList<string> StunUrls, int HighWaterMarkBytes = ProtocolConstants.HighWaterMarkBytes, int LowWaterMarkBytes = ProtocolConstants.LowWaterMarkBytes, int P2pUdpPortMin = 0, int P2pUdpPortMax = 0, string? PublicIpHint = null);
