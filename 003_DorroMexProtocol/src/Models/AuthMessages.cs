/*
 * Immutable records for the JSON payloads of authentication, peer presence and pairing messages,
 * with each JsonPropertyName attribute fixing the wire field name whatever the C# property is
 * called. The challenge carries a nonce, and the response answers it with a public key and a
 * signature of that nonce. The other records carry device identity, peer summaries and pairing
 * data.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorroMex.Protocol.Models;

// Carried in AUTH messages. Payload of AUTH_CHALLENGE from agent to client:
//   { "nonce": "base64", "serverVersion": "1.0.0", "primaryStunUrl": "..." }
public sealed record AuthChallengePayload(
    [property: JsonPropertyName("nonce")] string NonceBase64,
    [property: JsonPropertyName("serverVersion")] string ServerVersion,
    [property: JsonPropertyName("primaryStunUrl")] string PrimaryStunUrl
);

// Client → Agent: 'AUTH_RESPONSE'
public sealed record AuthResponsePayload(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("publicKey")] string PublicKeyBase64,
    [property: JsonPropertyName("nonceSignature")] string NonceSignatureBase64,
    [property: JsonPropertyName("inviteToken")] string? InviteToken,
    [property: JsonPropertyName("protocolVersion")] string ProtocolVersion,
    // Existing clients default false.
    [property: JsonPropertyName("supportsPortalLeases")] bool SupportsPortalLeases = false
);

/// <summary>
/// Echoes the device's id and name and the STUN URL, along with a summary of each paired peer.
/// </summary>
public sealed record AuthOkPayload(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("primaryStunUrl")] string PrimaryStunUrl,
    [property: JsonPropertyName("pairedPeers")] List<PeerSummaryFromServer> PairedPeers
);

/// <summary>
/// The Peer-prefixed properties map to the plain names deviceId, deviceName and publicKey on the
/// wire. When grantedOutboundAcl is absent from the JSON, the parameter default leaves it null.
/// </summary>
public sealed record PeerSummaryFromServer(
    [property: JsonPropertyName("deviceId")] string PeerDeviceId,
    [property: JsonPropertyName("deviceName")] string PeerDeviceName,
    [property: JsonPropertyName("publicKey")] string PeerPublicKeyBase64,
    [property: JsonPropertyName("isOnline")] bool IsOnline,
    [property: JsonPropertyName("grantedOutboundAcl")] PeerAclScope? GrantedOutboundAcl = null
);

/// <summary>
/// Uses the same wire names as a peer summary but carries only identity and online state, with no
/// key or ACL.
/// </summary>
public sealed record PeerPresencePayload(
    [property: JsonPropertyName("deviceId")] string PeerDeviceId,
    [property: JsonPropertyName("deviceName")] string PeerDeviceName,
    [property: JsonPropertyName("isOnline")] bool IsOnline
);

/// <summary>
/// Holds the ACL scope to be granted by the requested pairing.
/// </summary>
public sealed record PairCreatePayload(
    [property: JsonPropertyName("aclScope")] PeerAclScope AclScope
);

/// <summary>
/// System.Text.Json writes ExpiresAtUtc as an ISO 8601 string that includes its offset.
/// </summary>
public sealed record PairCreatedPayload(
    [property: JsonPropertyName("pairingCode")] string PairingCode,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc
);
