// STAND-IN: a plain replacement for a WebRTC stack, which no registry here serves for .NET. It is
// not DorroMex code and holds no project logic. One TCP connection between the two candidates
// replaces ICE/DTLS/SCTP: a handshake proves that each end holds the key whose fingerprint its
// SDP named, then a small framing carries ordered, reliable, labelled channels. STUN servers are
// ignored: only host candidates on 127.0.0.1 (plus one for the public IP hint) are gathered.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace WebRtcStack;

/// <summary>
/// Emulates a WebRTC peer connection over one loopback TCP link: the SDP carries a key fingerprint,
/// candidates name the local listener port, the offering side dials every candidate it is given,
/// and the first link to pass the signed-nonce handshake carries the framed channel traffic. Unlike
/// the W3C RTCPeerConnectionState, there is no Disconnected state: a read or write failure on the
/// link goes straight to Closed, which the W3C API reaches only through close().
/// </summary>
public enum RtcConnectionState { New, Connecting, Connected, Failed, Closed }

public sealed class RtcPeerConnection
{
    internal const byte FrameOpen = 1, FrameBinary = 2, FrameText = 3, FrameClose = 4;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly byte[] _publicKey;
    private readonly int _portMin, _portMax;
    private readonly string? _publicIpHint;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<uint, RtcDataChannel> _channels = new();
    private readonly Channel<(RtcDataChannel? Channel, byte Kind, uint Id, byte[] Payload)> _outgoing =
        Channel.CreateUnbounded<(RtcDataChannel?, byte, uint, byte[])>();
    private readonly List<IPEndPoint> _remoteCandidates = new();
    private readonly object _gate = new();
    private TcpListener? _listener;
    private NetworkStream? _stream;
    private TcpClient? _tcp;
    private string? _remoteFingerprint;
    private bool _active;
    private int _dialed;
    private uint _nextChannelId;

    public RtcPeerConnection(int portMin, int portMax, string? publicIpHint)
    {
        _publicKey = _key.ExportSubjectPublicKeyInfo();
        LocalFingerprint = Fingerprint(_publicKey);
        _portMin = portMin;
        _portMax = portMax;
        _publicIpHint = publicIpHint;
    }

    /// <summary>"sha-256 AB:CD:..." over the connection key.</summary>
    public string LocalFingerprint { get; }
    /// <summary>
    /// ConnectionState is private here, so callers learn the state only through
    /// OnConnectionStateChange, whereas the W3C RTCPeerConnection exposes connectionState for
    /// reading.
    /// </summary>
    private RtcConnectionState ConnectionState { get; set; } = RtcConnectionState.New;
    public IPEndPoint? RemoteEndPoint { get; private set; }
    public event Action<RtcConnectionState>? OnConnectionStateChange;
    /// <summary>Awaited by the receive loop before the channel's first message is handled.</summary>
    public Func<RtcDataChannel, Task>? OnDataChannel { get; set; }

    /// <summary>The offerer dials the answerer's candidates; the answerer accepts.</summary>
    public string CreateOffer()
    {
        _active = true;
        _nextChannelId = 0;
        return BuildSdp("active");
    }

    public string CreateAnswer()
    {
        _nextChannelId = 1;
        return BuildSdp("passive");
    }

    public void SetRemoteDescription(string sdp)
    {
        _remoteFingerprint = sdp.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("a=fingerprint:", StringComparison.Ordinal))?["a=fingerprint:".Length..]
            ?? throw new FormatException("SDP has no fingerprint.");
        DialPending();
    }

    /// <summary>Binds the local port and returns the candidate lines to hand to the peer.</summary>
    public IReadOnlyList<string> GatherCandidates()
    {
        _listener = BindListener();
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync(_listener);
        SetState(RtcConnectionState.Connecting);
        _ = FailIfNotConnectedAsync();
        var candidates = new List<string> { $"candidate:1 1 tcp 2130706431 127.0.0.1 {port} typ host" };
        if (_publicIpHint is not null)
            candidates.Add($"candidate:2 1 tcp 1694498815 {_publicIpHint} {port} typ srflx raddr 127.0.0.1 rport {port}");
        return candidates;
    }

    public void AddIceCandidate(string candidate)
    {
        var parts = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 6 || !IPAddress.TryParse(parts[4], out var ip) || !int.TryParse(parts[5], out var port)) return;
        lock (_gate) _remoteCandidates.Add(new IPEndPoint(ip, port));
        DialPending();
    }

    public RtcDataChannel CreateDataChannel(string label)
    {
        // This stub throws until the link is Connected, unlike the W3C createDataChannel, which
        // may be called before negotiation and opens the channel once the transport is up.
        if (ConnectionState != RtcConnectionState.Connected) throw new InvalidOperationException("Not connected.");
        var id = Interlocked.Add(ref _nextChannelId, 2) - 2;
        var channel = new RtcDataChannel(this, id, label);
        _channels[id] = channel;
        Enqueue(null, FrameOpen, id, Encoding.UTF8.GetBytes(label));
        return channel;
    }

    public void Close()
    {
        if (ConnectionState == RtcConnectionState.Closed) return;
        ConnectionState = RtcConnectionState.Closed;
        Shutdown();
    }

    internal void Enqueue(RtcDataChannel? channel, byte kind, uint id, byte[] payload) =>
        _outgoing.Writer.TryWrite((channel, kind, id, payload));

    internal void Forget(uint id) => _channels.TryRemove(id, out _);

    private string BuildSdp(string setup) =>
        $"v=0\r\no=- {Random.Shared.NextInt64(1, long.MaxValue)} 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n" +
        $"m=application 9 TCP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\na=setup:{setup}\r\na=fingerprint:{LocalFingerprint}\r\n";

    private static string Fingerprint(byte[] publicKey) =>
        "sha-256 " + BitConverter.ToString(SHA256.HashData(publicKey)).Replace('-', ':');

    private TcpListener BindListener()
    {
        if (_portMin <= 0 || _portMax < _portMin)
        {
            var any = new TcpListener(IPAddress.Loopback, 0);
            any.Start();
            return any;
        }

        for (var port = _portMin; port <= _portMax; port++)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return listener;
            }
            catch (SocketException)
            {
                listener.Dispose();
            }
        }

        throw new InvalidOperationException($"No free port in {_portMin}-{_portMax}.");
    }

    private void DialPending()
    {
        if (!_active || _remoteFingerprint is null) return;
        List<IPEndPoint> toDial;
        lock (_gate)
        {
            toDial = _remoteCandidates.Skip(_dialed).ToList();
            _dialed = _remoteCandidates.Count;
        }

        foreach (var endpoint in toDial)
            _ = DialAsync(endpoint);
    }

    private async Task DialAsync(IPEndPoint endpoint)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(endpoint, _cts.Token).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch
        {
            client.Dispose();
            return;
        }

        await HandshakeAsync(client, endpoint);
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            client.NoDelay = true;
            _ = HandshakeAsync(client, (IPEndPoint)client.Client.RemoteEndPoint!);
        }
    }

    /// <summary>
    /// Both ends send their public key and a nonce, then sign the other's nonce. A key whose hash
    /// is not the fingerprint from the remote SDP, or a bad signature, fails the connection.
    /// </summary>
    private async Task HandshakeAsync(TcpClient client, IPEndPoint remote)
    {
        var stream = client.GetStream();
        var nonce = RandomNumberGenerator.GetBytes(32);
        try
        {
            await WriteBlockAsync(stream, _publicKey);
            await WriteBlockAsync(stream, nonce);
            var peerKey = await ReadBlockAsync(stream);
            var peerNonce = await ReadBlockAsync(stream);
            if (!string.Equals(Fingerprint(peerKey), _remoteFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                client.Dispose();
                SetState(RtcConnectionState.Failed);
                return;
            }

            await WriteBlockAsync(stream, _key.SignData(peerNonce, HashAlgorithmName.SHA256));
            var signature = await ReadBlockAsync(stream);
            using var verifier = ECDsa.Create();
            verifier.ImportSubjectPublicKeyInfo(peerKey, out _);
            if (!verifier.VerifyData(nonce, signature, HashAlgorithmName.SHA256))
            {
                client.Dispose();
                SetState(RtcConnectionState.Failed);
                return;
            }
        }
        catch
        {
            client.Dispose();
            return;
        }

        lock (_gate)
        {
            if (_stream is not null || ConnectionState is RtcConnectionState.Closed or RtcConnectionState.Failed)
            {
                client.Dispose();
                return;
            }

            _tcp = client;
            _stream = stream;
            RemoteEndPoint = remote;
        }

        _ = WriteLoopAsync(stream);
        SetState(RtcConnectionState.Connected);
        _ = ReadLoopAsync(stream);
    }

    private async Task FailIfNotConnectedAsync()
    {
        try { await Task.Delay(ConnectTimeout, _cts.Token); }
        catch (OperationCanceledException) { return; }
        if (ConnectionState == RtcConnectionState.Connecting) SetState(RtcConnectionState.Failed);
    }

    private async Task WriteLoopAsync(NetworkStream stream)
    {
        var header = new byte[9];
        try
        {
            await foreach (var frame in _outgoing.Reader.ReadAllAsync(_cts.Token))
            {
                header[0] = frame.Kind;
                BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(1), frame.Id);
                BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(5), (uint)frame.Payload.Length);
                await stream.WriteAsync(header, _cts.Token);
                await stream.WriteAsync(frame.Payload, _cts.Token);
                frame.Channel?.Sent(frame.Payload.Length);
            }
        }
        catch
        {
            Lost();
        }
    }

    private async Task ReadLoopAsync(NetworkStream stream)
    {
        var header = new byte[9];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(header, _cts.Token);
                var id = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));
                var payload = new byte[BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(5))];
                await stream.ReadExactlyAsync(payload, _cts.Token);
                if (header[0] == FrameOpen)
                {
                    var channel = new RtcDataChannel(this, id, Encoding.UTF8.GetString(payload));
                    _channels[id] = channel;
                    if (OnDataChannel is not null) await OnDataChannel(channel);
                }
                else if (_channels.TryGetValue(id, out var channel))
                {
                    await channel.DeliverAsync(header[0], payload);
                }
            }
        }
        catch
        {
            Lost();
        }
    }

    private void Lost()
    {
        if (ConnectionState is RtcConnectionState.Closed or RtcConnectionState.Failed) return;
        Shutdown();
        SetState(RtcConnectionState.Closed);
    }

    private void Shutdown()
    {
        _cts.Cancel();
        _outgoing.Writer.TryComplete();
        try { _listener?.Stop(); } catch { }
        _tcp?.Dispose();
        foreach (var channel in _channels.Values) channel.MarkClosed();
        _channels.Clear();
    }

    private void SetState(RtcConnectionState state)
    {
        lock (_gate)
        {
            if (ConnectionState == state || ConnectionState == RtcConnectionState.Closed) return;
            ConnectionState = state;
        }

        if (state == RtcConnectionState.Failed) Shutdown();
        OnConnectionStateChange?.Invoke(state);
    }

    private static async Task WriteBlockAsync(NetworkStream stream, byte[] block)
    {
        var length = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)block.Length);
        await stream.WriteAsync(length);
        await stream.WriteAsync(block);
    }

    private static async Task<byte[]> ReadBlockAsync(NetworkStream stream)
    {
        var length = new byte[2];
        await stream.ReadExactlyAsync(length).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        var block = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
        await stream.ReadExactlyAsync(block).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return block;
    }
}
