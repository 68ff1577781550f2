using DorroMex.Protocol.Models;

namespace DorroMex.Core.Storage;

/// <summary>One paired device as stored in peer_trusts.</summary>
public sealed record PeerTrustRecord(
    string PeerDeviceId,
    string PeerDeviceName,
    string PeerSlug,
    string PeerPublicKeyBase64,
    PeerAclScope OutboundAcl,
    bool KeepAlive,
    DateTimeOffset PairedAtUtc);
