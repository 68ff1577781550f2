/*
 * Immutable records describing local services, services advertised by peer devices, and peer
 * services bound to a local TCP port.
 */
namespace DorroMex.Protocol.Models;

/// <summary>
/// ExpiresAtUtc and RegisteredByApp are optional and default to null when omitted.
/// </summary>
public sealed record LocalServiceRecord(
    string Id,
    string Name,
    string Slug,
    string TargetHost,
    int TargetPort,
    ServiceProtocol Protocol,
    bool Enabled,
    bool IsEphemeral,
    bool AcceptSelfSignedUpstreamTls,
    DateTimeOffset? ExpiresAtUtc = null,
    string? RegisteredByApp = null);

public sealed record RemoteServiceDescriptor(
    string PeerDeviceId,
    string PeerDeviceName,
    string PeerSlug,
    string ServiceId,
    string Name,
    string Slug,
    ServiceProtocol Protocol,
    string? UpstreamHostHeader = null,
    bool AcceptSelfSignedUpstreamTls = false);

/// <summary>
/// Repeats the descriptor's peer and service identity fields but not its upstream host header or
/// self-signed TLS flag.
/// </summary>
public sealed record RemoteServiceBindingDto(
    string PeerDeviceId,
    string PeerDeviceName,
    string PeerSlug,
    string ServiceId,
    string Name,
    string Slug,
    ServiceProtocol Protocol,
    int LocalTcpPort,
    string LocalTcpEndpoint,
    string HostUrl,
    string LocalhostUrl,
    bool HasSlugCollision);
