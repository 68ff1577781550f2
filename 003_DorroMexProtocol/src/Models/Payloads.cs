/*
 * Positional records, one per message payload, that carry data only and get value equality from
 * record semantics.
 */
namespace DorroMex.Protocol.Models;

// --- Pairing ---
public sealed record PairAcceptPayload(string PairingCode);

public sealed record PairAcceptedPayload(
    string PeerDeviceId,
    string PeerDeviceName,
    string PeerPublicKeyBase64,
    PeerAclScope GrantedOutboundAcl,
    bool IsCreator
);

// --- WebRTC Signaling ---
public sealed record SdpSignalPayload(
    string TargetDeviceId,
    string FromDeviceId,
    string SdpType,
    string Sdp,
    string DtlsFingerprint,
    string DtlsFingerprintSignature
);

/// <summary>
/// SdpMLineIndex is a ushort, so a negative media line index cannot be represented.
/// </summary>
public sealed record IceCandidatePayload(
    string TargetDeviceId,
    string FromDeviceId,
    string Candidate,
    string SdpMid,
    ushort SdpMLineIndex
);

// --- Service Discovery & Lifecycle ---
public sealed record ServiceCatalogPayload(
    string TargetDeviceId,
    string FromDeviceId,
    string FromDeviceName,
    List<RemoteServiceDescriptor> Services
);

/// <summary>
/// FromDeviceId may be omitted: its default is null with the null-forgiving operator, so despite
/// the non-nullable type, code reading it must allow for null.
/// </summary>
public sealed record RevokePeerPayload(
    string TargetDeviceId,
    string FromDeviceId = null!
);

public sealed record ErrorPayload(string Code, string Message);
