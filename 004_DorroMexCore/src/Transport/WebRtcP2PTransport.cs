using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using DorroMex.Core.Network;
using DorroMex.Protocol;
using DorroMex.Protocol.Crypto;
using DorroMex.Protocol.Models;
using WebRtcStack;

namespace DorroMex.Core.Transport;

/// <summary>
/// P2P transport over a WebRTC peer connection. Each side signs its DTLS fingerprint with the
/// device key, so a session only comes up with the paired device that holds the stored public key.
/// </summary>
public sealed class WebRtcP2PTransport : IP2PTransport
{
    private readonly DeviceIdentity _identity;
    private readonly ILogger<WebRtcP2PTransport> _logger;

    public WebRtcP2PTransport(DeviceIdentity identity, ILogger<WebRtcP2PTransport> logger)
    {
        _identity = identity;
        _logger = logger;
    }

    public Task<IP2PPeerSession> CreateSessionAsync(
        string remotePeerId,
        string remotePublicKeyBase64,
        bool isInitiator,
        PeerTransportOptions options,
        CancellationToken ct) =>
        Task.FromResult<IP2PPeerSession>(new WebRtcPeerSession(_identity, remotePeerId, remotePublicKeyBase64, isInitiator, options, _logger));
}

/// <summary>
/// One peer connection. The initiator sends the offer and opens the control channel; RTT is
/// measured by ping/pong over that channel, and other channels carry tunnel streams.
/// </summary>
internal sealed class WebRtcPeerSession : IP2PPeerSession
{
    private const byte PingKind = 1;
    private const byte PongKind = 2;
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(2);

    private readonly DeviceIdentity _identity;
    private readonly string _remotePublicKeyBase64;
    private readonly ILogger _logger;
    private readonly RtcPeerConnection _pc;
    private readonly CancellationTokenSource _cts = new();
    private RtcDataChannel? _control;
    private long _bytesSent;
    private long _bytesReceived;
    private volatile bool _disposed;

    public WebRtcPeerSession(DeviceIdentity identity, string remotePeerId, string remotePublicKeyBase64, bool isInitiator, PeerTransportOptions options, ILogger logger)
    {
        _identity = identity;
        _remotePublicKeyBase64 = remotePublicKeyBase64;
        _logger = logger;
        RemotePeerId = remotePeerId;
        IsInitiator = isInitiator;
        HighWaterMarkBytes = options.HighWaterMarkBytes;
        LowWaterMarkBytes = options.LowWaterMarkBytes;
        // STUN URLs are not used: the stack gathers its candidates from the port range and hint.
        _pc = new RtcPeerConnection(options.P2pUdpPortMin, options.P2pUdpPortMax, options.PublicIpHint);
        _pc.OnConnectionStateChange += OnConnectionStateChange;
        _pc.OnDataChannel = OnDataChannelAsync;
    }

    public string RemotePeerId { get; }
    public bool IsInitiator { get; }
    public PeerConnectionKind ConnectionKind { get; private set; }
    public double? RttMs { get; private set; }
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);
    public string LastDiagnosticTr { get; private set; } = "P2P oturumu henüz başlatılmadı.";
    internal int HighWaterMarkBytes { get; }
    internal int LowWaterMarkBytes { get; }

    public event Func<SdpSignalPayload, Task>? OnLocalSdp;
    public event Func<IceCandidatePayload, Task>? OnLocalIce;
    public event Func<IP2PStreamChannel, Task>? OnIncomingStream;
    public event Func<string, Task>? OnControlMessage;
    public event Action<PeerConnectionKind>? OnStateChanged;

    public async Task StartAsync(CancellationToken ct)
    {
        SetState(PeerConnectionKind.Connecting, "P2P bağlantısı kuruluyor...");
        if (IsInitiator)
            await SendLocalDescriptionAsync("offer", _pc.CreateOffer());
    }

    public async Task HandleRemoteSdpAsync(SdpSignalPayload sdp, CancellationToken ct)
    {
        if (!DeviceIdentity.VerifyBase64(_remotePublicKeyBase64, Encoding.UTF8.GetBytes(sdp.DtlsFingerprint ?? string.Empty), sdp.DtlsFingerprintSignature))
            throw Fail("Karşı cihazın DTLS parmak izi imzası doğrulanamadı; bağlantı reddedildi.");

        var sdpFingerprint = sdp.Sdp.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("a=fingerprint:", StringComparison.Ordinal))?["a=fingerprint:".Length..];
        if (!string.Equals(sdpFingerprint, sdp.DtlsFingerprint, StringComparison.OrdinalIgnoreCase))
            throw Fail("SDP içindeki DTLS parmak izi imzalanan parmak iziyle eşleşmiyor; bağlantı reddedildi.");

        _pc.SetRemoteDescription(sdp.Sdp);
        if (!IsInitiator && sdp.SdpType.Equals("offer", StringComparison.OrdinalIgnoreCase))
            await SendLocalDescriptionAsync("answer", _pc.CreateAnswer());
    }

    public Task HandleRemoteIceAsync(IceCandidatePayload ice, CancellationToken ct)
    {
        _pc.AddIceCandidate(ice.Candidate);
        return Task.CompletedTask;
    }

    public Task<IP2PStreamChannel> OpenStreamAsync(string label, CancellationToken ct)
    {
        if (ConnectionKind is not (PeerConnectionKind.LanDirect or PeerConnectionKind.WanP2P))
            throw new InvalidOperationException("P2P oturumu hazır değil.");
        return Task.FromResult<IP2PStreamChannel>(new WebRtcStreamChannel(this, _pc.CreateDataChannel(label)));
    }

    public Task SendControlAsync(string json, CancellationToken ct = default)
    {
        if (_control is not { IsOpen: true })
            throw new InvalidOperationException("P2P kontrol kanalı açık değil.");
        _control.Send(json);
        return Task.CompletedTask;
    }

    internal void CountSent(int bytes) => Interlocked.Add(ref _bytesSent, bytes);
    internal void CountReceived(int bytes) => Interlocked.Add(ref _bytesReceived, bytes);

    /// <summary>The signed fingerprint goes first; candidates follow, since the peer drops candidates for a session it does not have yet.</summary>
    private async Task SendLocalDescriptionAsync(string type, string sdp)
    {
        var fingerprint = _pc.LocalFingerprint;
        var signature = _identity.SignBase64(Encoding.UTF8.GetBytes(fingerprint));
        if (OnLocalSdp is not null)
            await OnLocalSdp(new SdpSignalPayload(RemotePeerId, _identity.DeviceId, type, sdp, fingerprint, signature));
        foreach (var candidate in _pc.GatherCandidates())
        {
            if (OnLocalIce is not null)
                await OnLocalIce(new IceCandidatePayload(RemotePeerId, _identity.DeviceId, candidate, "0", 0));
        }
    }

    private void OnConnectionStateChange(RtcConnectionState state)
    {
        switch (state)
        {
            case RtcConnectionState.Connected when IsInitiator:
                AttachControl(_pc.CreateDataChannel(ProtocolConstants.ControlChannelLabel));
                break;
            case RtcConnectionState.Failed:
                _logger.LogWarning("P2P bağlantısı kurulamadı: {Peer}", RemotePeerId);
                SetState(PeerConnectionKind.FailedCgnat, "P2P bağlantısı kurulamadı: aday adreslerin hiçbirine ulaşılamadı veya DTLS doğrulaması başarısız (Simetrik NAT / CGNAT olabilir).");
                break;
            case RtcConnectionState.Closed:
                SetState(PeerConnectionKind.Offline, "P2P bağlantısı kapandı.");
                break;
        }
    }

    private async Task OnDataChannelAsync(RtcDataChannel channel)
    {
        if (channel.Label == ProtocolConstants.ControlChannelLabel && !IsInitiator)
            AttachControl(channel);
        else if (channel.Label.StartsWith(ProtocolConstants.StreamChannelPrefix, StringComparison.Ordinal) && OnIncomingStream is not null)
            await OnIncomingStream(new WebRtcStreamChannel(this, channel));
        else
            channel.Close();
    }

    private void AttachControl(RtcDataChannel channel)
    {
        _control = channel;
        channel.OnBinaryMessage = HandlePingAsync;
        channel.OnTextMessage = json => OnControlMessage?.Invoke(json) ?? Task.CompletedTask;
        var remote = _pc.RemoteEndPoint;
        if (remote is null || NatDetector.IsPrivateOrLoopback(remote.Address))
            SetState(PeerConnectionKind.LanDirect, $"Yerel ağ üzerinden doğrudan bağlantı ({remote}).");
        else
            SetState(PeerConnectionKind.WanP2P, $"İnternet üzerinden doğrudan P2P bağlantı ({remote}).");
        _ = PingLoopAsync(channel);
    }

    private async Task PingLoopAsync(RtcDataChannel channel)
    {
        try
        {
            while (channel.IsOpen && !_cts.IsCancellationRequested)
            {
                var ping = new byte[9];
                ping[0] = PingKind;
                BinaryPrimitives.WriteInt64BigEndian(ping.AsSpan(1), Stopwatch.GetTimestamp());
                channel.Send(ping);
                await Task.Delay(PingInterval, _cts.Token);
            }
        }
        catch
        {
            // closed or disposed
        }
    }

    private Task HandlePingAsync(byte[] message)
    {
        if (message.Length != 9) return Task.CompletedTask;
        if (message[0] == PingKind && _control is { IsOpen: true } control)
        {
            message[0] = PongKind;
            try { control.Send(message); } catch { /* closed meanwhile */ }
        }
        else if (message[0] == PongKind)
        {
            RttMs = Stopwatch.GetElapsedTime(BinaryPrimitives.ReadInt64BigEndian(message.AsSpan(1))).TotalMilliseconds;
        }

        return Task.CompletedTask;
    }

    private InvalidOperationException Fail(string diagnosticTr)
    {
        _logger.LogWarning("P2P oturumu reddedildi ({Peer}): {Reason}", RemotePeerId, diagnosticTr);
        SetState(PeerConnectionKind.FailedCgnat, diagnosticTr);
        _pc.Close();
        return new InvalidOperationException(diagnosticTr);
    }

    private void SetState(PeerConnectionKind kind, string diagnosticTr)
    {
        if (_disposed) return;
        LastDiagnosticTr = diagnosticTr;
        if (ConnectionKind == kind) return;
        ConnectionKind = kind;
        OnStateChanged?.Invoke(kind);
    }

    public ValueTask DisposeAsync()
    {
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        ConnectionKind = PeerConnectionKind.Offline;
        _cts.Cancel();
        _pc.Close();
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// One tunnel stream. A text message is the peer's FIN: reading ends while sending may go on.
/// </summary>
internal sealed class WebRtcStreamChannel : IP2PStreamChannel
{
    private readonly WebRtcPeerSession _session;
    private readonly RtcDataChannel _channel;
    // Bounded, so a reader that falls behind holds back the sender through the connection.
    private readonly Channel<ReadOnlyMemory<byte>> _incoming = Channel.CreateBounded<ReadOnlyMemory<byte>>(64);
    private TaskCompletionSource? _lowWaiter;

    public WebRtcStreamChannel(WebRtcPeerSession session, RtcDataChannel channel)
    {
        _session = session;
        _channel = channel;
        channel.BufferedAmountLowThreshold = session.LowWaterMarkBytes;
        channel.OnBufferedAmountLow = () => _lowWaiter?.TrySetResult();
        channel.OnBinaryMessage = async data =>
        {
            session.CountReceived(data.Length);
            try { await _incoming.Writer.WriteAsync(data); }
            catch (ChannelClosedException) { /* closed locally; late data is dropped */ }
        };
        channel.OnTextMessage = _ =>
        {
            _incoming.Writer.TryComplete();
            return Task.CompletedTask;
        };
        channel.OnClose = () =>
        {
            _incoming.Writer.TryComplete();
            _lowWaiter?.TrySetResult();
        };
    }

    public Guid StreamId { get; } = Guid.NewGuid();
    public string Label => _channel.Label;
    public bool IsOpen => _channel.IsOpen;

    public async ValueTask SendAsync(ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        for (var offset = 0; offset < payload.Length; offset += ProtocolConstants.StreamChunkBytes)
        {
            // Above the high water mark, sending waits until the buffer drains below the low one.
            while (_channel.IsOpen && _channel.BufferedAmount > _session.HighWaterMarkBytes)
            {
                var low = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _lowWaiter = low;
                if (_channel.BufferedAmount <= _session.LowWaterMarkBytes || !_channel.IsOpen) break;
                await low.Task.WaitAsync(ct);
            }

            if (!_channel.IsOpen) throw new IOException("P2P akışı kapandı.");
            var chunk = payload.Slice(offset, Math.Min(ProtocolConstants.StreamChunkBytes, payload.Length - offset)).ToArray();
            _channel.Send(chunk);
            _session.CountSent(chunk.Length);
        }
    }

    public ValueTask SendFinAsync(CancellationToken ct = default)
    {
        if (_channel.IsOpen) _channel.Send("fin");
        return ValueTask.CompletedTask;
    }

    public IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(CancellationToken ct) => _incoming.Reader.ReadAllAsync(ct);

    public ValueTask CloseAsync()
    {
        Abort();
        return ValueTask.CompletedTask;
    }

    public void Abort()
    {
        _incoming.Writer.TryComplete();
        _channel.Close();
    }

    public ValueTask DisposeAsync() => CloseAsync();
}
