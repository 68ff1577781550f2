/*
 * Holds one agent's settings as an immutable record: device, server, invite token, STUN hosts,
 * router ports, UDP range and daily refresh time.
 */
namespace DorroMex.Core.Storage;

/// <summary>
/// Callers may omit the trailing parameters; omitted, the UDP port bounds are 0, the IP hint is
/// null, and the daily refresh is enabled for 3:00.
/// </summary>
public sealed record AgentConfigRecord(
    string DeviceName,
    string ServerUrl,
    string InviteToken,
    string PrimaryStunHost,
    int PrimaryStunPort,
    bool EnableSecondaryStun,
    string SecondaryStunHost,
    int SecondaryStunPort,
    int HostRouterPrimaryPort,
    int HostRouterFallbackPort,
    int P2pUdpPortMin = 0,
    int P2pUdpPortMax = 0,
    string? PublicIpHint = null,
    bool DailyRefreshEnabled = true,
    int DailyRefreshHour = 3,
    int DailyRefreshMinute = 0);
