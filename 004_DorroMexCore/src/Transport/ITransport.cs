/*
 * Contracts for peer-to-peer links, with no implementation in these files. An IP2PTransport
 * creates one session per remote peer from its id, its public key and whether this side initiates.
 * A session publishes its local SDP and ICE data through events and takes the remote side's
 * through HandleRemoteSdpAsync and HandleRemoteIceAsync, then carries control strings and labelled
 * byte streams.
 */
using DorroMex.Protocol.Models;

namespace DorroMex.Core.Transport;

public interface IP2PTransport
{
    Task<IP2PPeerSession> CreateSessionAsync(
        string remotePeerId,
        string remotePublicKeyBase64,
        bool isInitiator,
        PeerTransportOptions options,
        CancellationToken ct);
}

public interface IP2PPeerSession : IAsyncDisposable
{
    string RemotePeerId { get; }
    bool IsInitiator { get; }
    PeerConnectionKind ConnectionKind { get; }
    double? RttMs { get; }

    event Func<SdpSignalPayload, Task>? OnLocalSdp;
    event Func<IceCandidatePayload, Task>? OnLocalIce;
    event Func<IP2PStreamChannel, Task>? OnIncomingStream;
    event Func<string, Task>? OnControlMessage;
    event Action<PeerConnectionKind>? OnStateChanged;

    long BytesSent { get; }
    long BytesReceived { get; }
    string LastDiagnosticTr { get; }

    Task StartAsync(CancellationToken ct);
    Task HandleRemoteSdpAsync(SdpSignalPayload sdp, CancellationToken ct);
    Task HandleRemoteIceAsync(IceCandidatePayload ice, CancellationToken ct);

    Task<IP2PStreamChannel> OpenStreamAsync(string label, CancellationToken ct);
    Task SendControlAsync(string json, CancellationToken ct = default);
}

/// <summary>
/// ReadAllAsync yields received payloads as an async sequence; of the ways to end a stream, Abort
/// is the only synchronous one.
/// </summary>
public interface IP2PStreamChannel : IAsyncDisposable
{
    Guid StreamId { get; }
    string Label { get; }
    bool IsOpen { get; }

    ValueTask SendAsync(ReadOnlyMemory<byte> payload, CancellationToken ct);
    ValueTask SendFinAsync(CancellationToken ct = default);
    IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(CancellationToken ct);
    ValueTask CloseAsync();
    void Abort();
}
