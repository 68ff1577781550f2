/*
 * Holds the protocol-wide defaults in one place: the version string, ports, STUN settings, host
 * suffixes, data channel names, token header names, buffer sizes and lifetimes.
 */
namespace DorroMex.Protocol;

public static class ProtocolConstants
{
    public const string ProtocolVersion = "1.0";

    public const int DefaultServerPort = 19410;
    public const int DefaultStunPort = 3478;

    public const int DefaultLocalApiPort = 19400;
    public const int DefaultHostRouterPrimaryPort = 80;
    public const int DefaultHostRouterFallbackPort = 19480;
    public const string DefaultSecondaryStunHost = "stun.cloudflare.com";
    public const int DefaultSecondaryStunPort = 3478;

    public const string AppSubdomainSuffix = "app.example";
    public const string LocalhostSuffix = "localhost";

    public const string ControlChannelLabel = "ixsatro-control";
    public const string StreamChannelPrefix = "stream:";

    public const string AdminTokenHeader = "X-Ixsatro-Admin-Token";
    public const string AppTokenHeader = "X-Ixsatro-Token";

    /// <summary>
    /// The high mark is 512 KiB and the low mark is 128 KiB, a quarter of it. A 24 KiB chunk fits
    /// 21 whole times under the high mark.
    /// </summary>
    public const int HighWaterMarkBytes = 512 * 1024;
    public const int LowWaterMarkBytes = 128 * 1024;
    public const int StreamChunkBytes = 24 * 1024;

    public const int PairingCodeTtlMinutes = 10;
    public const int DefaultEphemeralServiceTtlSeconds = 120;
}
