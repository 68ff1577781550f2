/*
 * Defines the shared wire vocabulary: the string type names carried by signaling messages, and the
 * enums for connection state, service protocol and NAT classification. Each enum is marked with
 * JsonStringEnumConverter, so JSON holds member names rather than integers.
 */
using System.Text.Json.Serialization;

namespace DorroMex.Protocol.Models;

public static class SignalingMessageTypes
{
    public const string AuthChallenge = "auth_challenge";
    public const string AuthResponse = "auth_response";
    public const string AuthOk = "auth_ok";
    public const string PeerAuthorizations = "peer_authorizations";
    public const string PresenceUpdate = "presence_update";
    public const string PairCreate = "pair_create";
    public const string PairCreated = "pair_created";
    public const string PairAccept = "pair_accept";
    public const string PairAccepted = "pair_accepted";
    public const string SdpOffer = "sdp_offer";
    public const string SdpAnswer = "sdp_answer";
    public const string IceCandidate = "ice_candidate";
    public const string ServiceCatalog = "service_catalog";
    public const string RevokePeer = "revoke_peer";
    public const string Ping = "ping";
    public const string Pong = "pong";
    public const string Error = "error";
}

/// <summary>
/// Because these enums are serialized by name, renaming a member changes the JSON, while reordering
/// members does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PeerConnectionKind
{
    Offline,
    SignalingOnline,
    Connecting,
    LanDirect,
    WanP2P,
    FailedCgnat
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ServiceProtocol
{
    Http,
    Https,
    Tcp
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NatType
{
    Unknown,
    SingleStunUnknown,
    ConeOrOpen,
    SymmetricCgnat,
    UdpBlocked
}
