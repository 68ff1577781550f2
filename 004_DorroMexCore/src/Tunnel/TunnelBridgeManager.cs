/*
 * Carries TCP byte streams between this machine and paired peers over peer-to-peer sessions, in
 * both directions. On the consumer side, RegisterRemoteServices records what a peer advertises and
 * keeps one loopback TcpListener per peer-and-slug key. Each accepted socket opens a labelled
 * stream on a session from EnsurePeerConnectedAsync, and PumpBidirectionalAsync copies bytes both
 * ways. On the provider side, WireSessionEvents routes incoming streams to
 * HandleIncomingProviderStreamAsync, which checks stored trust and ACL, connects to the published
 * service's target and pumps the same way. Sessions, per-peer connect locks, provider streams,
 * listeners and throughput samples live in shared concurrent dictionaries that revocation, ACL
 * updates, reset and disposal tear down.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using DorroMex.Core.Storage;
using DorroMex.Core.Transport;
using DorroMex.Protocol;
using DorroMex.Protocol.Crypto;
using DorroMex.Protocol.Models;

namespace DorroMex.Core.Tunnel;

/// <summary>
/// Single-binary P2P bridge: hosts yerel TCP bridges (consumer side) and
/// spawns per-stream TCP connections to the upstream local service (provider side).
/// </summary>
public sealed class TunnelBridgeManager : IAsyncDisposable
{
    /// <summary>
    /// Accepts a host of letters, digits, dots and hyphens, or a bracketed IPv6 literal of hex
    /// digits and colons, optionally followed by a colon and 1 to 5 digits. For example
    /// "app.local:8080" and "[::1]:443" match, while "host/path" does not; the port is only checked
    /// for digit count, so ":99999" also matches.
    /// </summary>
    private static readonly Regex ValidHostHeaderRegex = new Regex(@"^([a-zA-Z0-9\.\-]+|\[[0-9a-fA-F:]+\])(:\d{1,5})?$", RegexOptions.Compiled);

    /// <summary>
    /// Provider-side record of one incoming stream; the slug lets ACL updates and service
    /// termination pick which streams to abort, and Cts cancels the upstream connect and pump.
    /// </summary>
    private sealed class ActiveStreamEntry
    {
        public ActiveStreamEntry(Guid streamId, string serviceSlug, IP2PStreamChannel channel, CancellationTokenSource cts)
        {
            StreamId = streamId;
            ServiceSlug = serviceSlug;
            Channel = channel;
            Cts = cts;
        }

        public Guid StreamId { get; }
        public string ServiceSlug { get; }
        public IP2PStreamChannel Channel { get; }
        public CancellationTokenSource Cts { get; }
    }

    /// <summary>
    /// Consumer-side loopback listener for one remote service; Descriptor is settable so
    /// EnsureRemoteTcpListener can refresh it in place, and the accept loop reads it per connection
    /// so new sockets use the latest copy.
    /// </summary>
    private sealed class RemoteListenerEntry
    {
        public RemoteListenerEntry(RemoteServiceDescriptor descriptor, TcpListener listener, int boundPort, CancellationTokenSource cts)
        {
            Descriptor = descriptor;
            Listener = listener;
            BoundPort = boundPort;
            Cts = cts;
        }

        public RemoteServiceDescriptor Descriptor { get; set; }
        public TcpListener Listener { get; }
        public int BoundPort { get; }
        public CancellationTokenSource Cts { get; }
    }

    private readonly DeviceIdentity _localIdentity;
    private readonly IP2PTransport _transport;
    private readonly ILogger<TunnelBridgeManager> _logger;
    /// <summary>
    /// Port range and hint start as 0, 0 and null until SetP2pNetworkOptions; they are copied into
    /// PeerTransportOptions per new session, so changes only reach sessions created afterwards.
    /// </summary>
    private int _p2pUdpPortMin;
    private int _p2pUdpPortMax;
    private string? _publicIpHint;
    /// <summary>
    /// At most one session per peer id; it is replaced on reconnect or when a new offer is
    /// accepted.
    /// </summary>
    private readonly ConcurrentDictionary<string, IP2PPeerSession> _sessions = new();
    /// <summary>
    /// One semaphore per peer, created on first use and kept, so concurrent
    /// EnsurePeerConnectedAsync calls for the same peer build only one session at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _connectLocks = new();
    /// <summary>
    /// Provider streams grouped by peer id, then by stream id, so one peer's streams can be aborted
    /// together.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, ActiveStreamEntry>> _activeProviderStreams = new();
    private readonly ConcurrentDictionary<string, List<RemoteServiceDescriptor>> _remoteServicesByPeer = new();
    /// <summary>
    /// Keyed by RemoteKey as "peerId|normalizedSlug"; the "|" lets per-peer prefix scans select
    /// exactly one peer's listeners.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteListenerEntry> _remoteTcpListeners = new();
    /// <summary>
    /// Per-peer sample time and baseline counters used by GetPeerRuntimeStats to turn byte totals
    /// into rates.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastSampleAt = new();
    private readonly ConcurrentDictionary<string, (long BytesIn, long BytesOut, double BpsIn, double BpsOut)> _throughputStats = new();
    /// <summary>
    /// Incremented with Interlocked so every stream label opened by this instance gets a distinct
    /// numeric suffix.
    /// </summary>
    private long _streamCounter;
    private IReadOnlyList<string> _stunUrls = Array.Empty<string>();

    public TunnelBridgeManager(
        DeviceIdentity localIdentity,
        AgentStore store,
        IP2PTransport transport,
        ILogger<TunnelBridgeManager> logger)
    {
        _localIdentity = localIdentity;
        Store = store;
        _transport = transport;
        _logger = logger;
    }

    public AgentStore Store { get; }

    public event Func<SdpSignalPayload, Task>? OnOutboundSdp;
    public event Func<IceCandidatePayload, Task>? OnOutboundIce;
    public event Action<string, PeerConnectionKind>? OnPeerStateChanged;
    public event Action<string>? OnRemoteServicesChanged;

    /// <summary>
    /// Replaces the list reference; only sessions created after this call use the new list.
    /// </summary>
    public void SetStunUrls(IReadOnlyList<string> stunUrls) => _stunUrls = stunUrls;

    public void SetP2pNetworkOptions(int portMin, int portMax, string? publicIpHint)
    {
        _p2pUdpPortMin = portMin;
        _p2pUdpPortMax = portMax;
        // A blank or whitespace-only hint becomes null so no empty hint reaches the transport.
        _publicIpHint = string.IsNullOrWhiteSpace(publicIpHint) ? null : publicIpHint.Trim();
    }

    /// <summary>
    /// Builds what this device advertises to a peer: enabled published services its OutboundAcl
    /// allows, described with the local identity and "TargetHost:TargetPort" as the host header,
    /// e.g. "localhost:3000". An unknown peer gets an empty list.
    /// </summary>
    public List<RemoteServiceDescriptor> GetAllowedServicesForPeer(string peerDeviceId, string localDeviceName)
    {
        var peer = Store.GetPeerTrust(peerDeviceId);
        if (peer == null) return new List<RemoteServiceDescriptor>();

        var localSlug = AgentStore.NormalizeSlug(localDeviceName);

        return Store.ListAllPublishedServices()
            .Where(s => s.Enabled && peer.OutboundAcl.AllowsService(s.Slug))
            .Select(s => new RemoteServiceDescriptor(
                PeerDeviceId: _localIdentity.DeviceId,
                PeerDeviceName: localDeviceName,
                PeerSlug: localSlug,
                ServiceId: s.Id,
                Name: s.Name,
                Slug: s.Slug,
                Protocol: s.Protocol,
                UpstreamHostHeader: $"{s.TargetHost}:{s.TargetPort}",
                AcceptSelfSignedUpstreamTls: s.AcceptSelfSignedUpstreamTls))
            .ToList();
    }

    /// <summary>
    /// The peer may have no stored trust record, in which case names come from the advertisement
    /// itself.
    /// </summary>
    public void RegisterRemoteServices(string peerDeviceId, List<RemoteServiceDescriptor> services)
    {
        var peer = Store.GetPeerTrust(peerDeviceId);

        var seenSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<RemoteServiceDescriptor>();
        foreach (var svc in services)
        {
            var slugKey = AgentStore.NormalizeSlug(svc.Slug);
            // Deduplicates on the normalized slug, so of two entries whose slugs normalize alike
            // only the first is kept.
            if (!seenSlugs.Add(slugKey)) continue;

            // Stored trust data takes precedence over the name and slug the peer claims for
            // itself.
            var peerName = peer?.PeerDeviceName ?? svc.PeerDeviceName;
            var peerSlug = peer?.PeerSlug ?? AgentStore.NormalizeSlug(svc.PeerSlug);
            var upstreamHostHeader = SanitizeUpstreamHostHeader(svc.UpstreamHostHeader);
            normalized.Add(svc with
            {
                PeerDeviceId = peerDeviceId,
                PeerDeviceName = peerName,
                PeerSlug = peerSlug,
                Slug = slugKey,
                UpstreamHostHeader = upstreamHostHeader
            });
        }

        // The whole list is replaced before listeners are reconciled, so readers see the new set
        // as soon as listeners start appearing.
        _remoteServicesByPeer[peerDeviceId] = normalized;

        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var svc in normalized)
        {
            var key = RemoteKey(peerDeviceId, svc.Slug);
            keep.Add(key);
            // Reuses an existing listener and only refreshes its descriptor, so ports stay stable
            // across repeated advertisements.
            EnsureRemoteTcpListener(svc);
        }

        // Snapshot with ToList before removing; listeners of this peer whose slug is no longer
        // advertised are cancelled and stopped.
        foreach (var kv in _remoteTcpListeners.Where(k => k.Key.StartsWith(peerDeviceId + "|", StringComparison.Ordinal)).ToList())
        {
            if (keep.Contains(kv.Key)) continue;
            // TryRemove skips entries that a concurrent revocation or re-registration already took
            // out.
            if (!_remoteTcpListeners.TryRemove(kv.Key, out var entry)) continue;
            entry.Cts.Cancel();
            try { entry.Listener.Stop(); } catch { /* ignore */ }
        }

        // Raised after every registration, even when the list did not change.
        OnRemoteServicesChanged?.Invoke(peerDeviceId);
    }

    public List<RemoteServiceDescriptor> GetAllRemoteServices() =>
        _remoteServicesByPeer.Values.SelectMany(v => v).ToList();

    public List<RemoteServiceDescriptor> GetRemoteServicesForPeer(string peerDeviceId) =>
        _remoteServicesByPeer.TryGetValue(peerDeviceId, out var list) ? list.ToList() : new List<RemoteServiceDescriptor>();

    /// <summary>
    /// Returns null when no listener is open for that peer and slug.
    /// </summary>
    public int? GetBoundRemoteTcpPort(string peerDeviceId, string serviceSlug)
    {
        var key = RemoteKey(peerDeviceId, serviceSlug);
        return _remoteTcpListeners.TryGetValue(key, out var entry) ? entry.BoundPort : null;
    }

    /// <summary>
    /// Returns the bound loopback port. An existing listener is kept unless a different port is
    /// forced, in which case it is closed and rebound. The port comes from forcePort, else the
    /// stored preferred port, else 0 so the OS picks one.
    /// </summary>
    public int EnsureRemoteTcpListener(RemoteServiceDescriptor svc, int? forcePort = null)
    {
        var key = RemoteKey(svc.PeerDeviceId, svc.Slug);

        if (_remoteTcpListeners.TryGetValue(key, out var existing))
        {
            existing.Descriptor = svc;
            if (forcePort == null || existing.BoundPort == forcePort.Value)
                return existing.BoundPort;

            if (_remoteTcpListeners.TryRemove(key, out var toClose))
            {
                toClose.Cts.Cancel();
                try { toClose.Listener.Stop(); } catch { /* ignore */ }
            }
        }

        // Example: preferred port 15432 already in use makes Start throw SocketException and the
        // listener falls back to an OS-chosen port.
        var listenPort = forcePort ?? Store.GetPreferredRemotePort(svc.PeerDeviceId, svc.Slug) ?? 0;

        TcpListener listener;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, listenPort);
            listener.Start();
        }
        catch (SocketException)
        {
            // Fallback to an ephemeral port; a failure here propagates to the caller.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
        }

        // Read back from the socket because a requested port of 0 only becomes a real number after
        // Start.
        var boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        var cts = new CancellationTokenSource();
        var entry = new RemoteListenerEntry(svc, listener, boundPort, cts);
        _remoteTcpListeners[key] = entry;

        // The accept loop runs in the background until the entry's Cts is cancelled or the
        // listener stops.
        _ = Task.Run(() => AcceptConsumerTcpLoopAsync(entry));
        return boundPort;
    }

    /// <summary>
    /// Trust and expiry are checked on every call, even when a ready session exists. A ready
    /// session is returned without locking; otherwise the per-peer semaphore serializes creation of
    /// an initiator session, which must reach a ready state within 20 seconds.
    /// </summary>
    public async Task<IP2PPeerSession> EnsurePeerConnectedAsync(string peerDeviceId, IReadOnlyList<string>? stunUrlsOverride = null, CancellationToken ct = default)
    {
        var peer = Store.GetPeerTrust(peerDeviceId)
                   ?? throw new UnauthorizedAccessException($"Cihaz ({peerDeviceId}) eşleşme listesinde bulunamadı.");

        // A null expiry means no limit; an expiry equal to now already counts as expired.
        if (peer.OutboundAcl.ValidUntilUtc is { } expiry && expiry <= DateTimeOffset.UtcNow)
            throw new UnauthorizedAccessException("Cihaz erişim yetkisinin süresi doldu.");

        if (_sessions.TryGetValue(peerDeviceId, out var existing) &&
            existing.ConnectionKind is PeerConnectionKind.LanDirect or PeerConnectionKind.WanP2P)
        {
            return existing;
        }

        var sem = _connectLocks.GetOrAdd(peerDeviceId, _ => new SemaphoreSlim(1, 1));
        await sem.WaitAsync(ct);
        try
        {
            // Rechecked under the lock because another caller may have finished connecting while
            // this one waited.
            if (_sessions.TryGetValue(peerDeviceId, out var afterLock) &&
                afterLock.ConnectionKind is PeerConnectionKind.LanDirect or PeerConnectionKind.WanP2P)
            {
                return afterLock;
            }

            // Anything left here is a session not in a ready state, so it is disposed before a
            // fresh one replaces it.
            if (_sessions.TryRemove(peerDeviceId, out var dead))
                await dead.DisposeAsync();

            var options = new PeerTransportOptions(
                stunUrlsOverride ?? _stunUrls,
                HighWaterMarkBytes: ProtocolConstants.HighWaterMarkBytes,
                LowWaterMarkBytes: ProtocolConstants.LowWaterMarkBytes,
                P2pUdpPortMin: _p2pUdpPortMin,
                P2pUdpPortMax: _p2pUdpPortMax,
                PublicIpHint: _publicIpHint);
            var session = await _transport.CreateSessionAsync(peer.PeerDeviceId, peer.PeerPublicKeyBase64, isInitiator: true, options, ct);
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the session's state-change handler that completes this source.
            var readyTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            WireSessionEvents(peer.PeerDeviceId, session, readyTcs);
            // Stored before StartAsync so the peer's answer and ICE candidates, which arrive
            // through HandleInboundSdpAsync and HandleInboundIceAsync, find this session.
            _sessions[peer.PeerDeviceId] = session;

            try
            {
                await session.StartAsync(ct);
                // Completes on LanDirect or WanP2P. It faults with IOException on FailedCgnat,
                // or with TimeoutException after 20 seconds.
                await readyTcs.Task.WaitAsync(TimeSpan.FromSeconds(20), ct);
                return session;
            }
            catch
            {
                // Removed only if still the same object, since an accepted inbound offer may
                // already have replaced it.
                if (_sessions.TryGetValue(peer.PeerDeviceId, out var current) && ReferenceEquals(current, session))
                    _sessions.TryRemove(peer.PeerDeviceId, out _);
                await session.DisposeAsync();
                throw;
            }
        }
        finally
        {
            sem.Release();
        }
    }

    /// <summary>
    /// SDP from an unknown or expired peer is logged and dropped. An offer builds a new responder
    /// session; any other type is passed to the existing session.
    /// </summary>
    public async Task HandleInboundSdpAsync(SdpSignalPayload sdp, CancellationToken ct = default)
    {
        var peer = Store.GetPeerTrust(sdp.FromDeviceId);
        if (peer == null || (peer.OutboundAcl.ValidUntilUtc is { } expiry && expiry <= DateTimeOffset.UtcNow))
        {
            _logger.LogWarning("Eşleşmemiş cihazdan gelen SDP reddedildi: {PeerId}", sdp.FromDeviceId);
            return;
        }

        if (sdp.SdpType.Equals("offer", StringComparison.OrdinalIgnoreCase))
        {
            // Glare handling: when both sides are offering, the side whose device id compares
            // ordinally greater keeps its own offer and ignores the incoming one, while the
            // smaller side accepts it. With ids "b1" and "a1", "b1" ignores and "a1" answers.
            if (_sessions.TryGetValue(peer.PeerDeviceId, out var existing)
                && existing.IsInitiator
                && existing.ConnectionKind == PeerConnectionKind.Connecting
                && string.CompareOrdinal(_localIdentity.DeviceId, peer.PeerDeviceId) > 0)
            {
                _logger.LogDebug(
                    "WebRTC glare: impolite peer ({Local}) ignoring colliding offer from {Remote}",
                    _localIdentity.DeviceId,
                    peer.PeerDeviceId);
                return;
            }

            var options = new PeerTransportOptions(
                _stunUrls,
                HighWaterMarkBytes: ProtocolConstants.HighWaterMarkBytes,
                LowWaterMarkBytes: ProtocolConstants.LowWaterMarkBytes,
                P2pUdpPortMin: _p2pUdpPortMin,
                P2pUdpPortMax: _p2pUdpPortMax,
                PublicIpHint: _publicIpHint);
            var session = await _transport.CreateSessionAsync(peer.PeerDeviceId, peer.PeerPublicKeyBase64, isInitiator: false, options, ct);
            // No ready source here, so nothing waits on this responder session reaching a ready
            // state.
            WireSessionEvents(peer.PeerDeviceId, session, null);

            try
            {
                // The session is started before the remote offer is applied; a failure disposes
                // only the new session and leaves any previous one registered.
                await session.StartAsync(ct);
                await session.HandleRemoteSdpAsync(sdp, ct);
            }
            catch
            {
                await session.DisposeAsync();
                throw;
            }

            // The previous session is disposed only after the new one accepted the offer.
            if (_sessions.TryGetValue(peer.PeerDeviceId, out var prev))
                await prev.DisposeAsync();

            _sessions[peer.PeerDeviceId] = session;
        }
        else if (_sessions.TryGetValue(peer.PeerDeviceId, out var cur))
        {
            await cur.HandleRemoteSdpAsync(sdp, ct);
        }
    }

    public async Task HandleInboundIceAsync(IceCandidatePayload ice, CancellationToken ct = default)
    {
        // Candidates for a peer without a registered session are dropped.
        if (_sessions.TryGetValue(ice.FromDeviceId, out var session))
            await session.HandleRemoteIceAsync(ice, ct);
    }

    /// <summary>
    /// Connects on demand, then opens a stream labelled "stream:{slug}:{n}", e.g. "stream:web:7";
    /// the receiving side splits the label on ':' and takes the second part as the slug.
    /// </summary>
    public async Task<IP2PStreamChannel> OpenRemoteStreamAsync(string peerDeviceId, string serviceSlug, CancellationToken ct)
    {
        var session = await EnsurePeerConnectedAsync(peerDeviceId, null, ct);
        var id = Interlocked.Increment(ref _streamCounter);
        var label = $"stream:{AgentStore.NormalizeSlug(serviceSlug)}:{id}";
        return await session.OpenStreamAsync(label, ct);
    }

    /// <summary>
    /// Deletes trust first so new connects and incoming streams fail their checks, then drops
    /// advertised services and listeners, aborts provider streams, disposes the session and reports
    /// the peer Offline.
    /// </summary>
    public async Task RevokePeerImmediatelyAsync(string peerDeviceId)
    {
        Store.DeletePeerTrust(peerDeviceId);
        _remoteServicesByPeer.TryRemove(peerDeviceId, out _);
        OnRemoteServicesChanged?.Invoke(peerDeviceId);

        foreach (var kv in _remoteTcpListeners.Where(k => k.Key.StartsWith(peerDeviceId + "|", StringComparison.Ordinal)).ToList())
        {
            if (!_remoteTcpListeners.TryRemove(kv.Key, out var entry)) continue;
            try
            {
                // A stream's own finally block may already have disposed this source, so
                // ObjectDisposedException is tolerated.
                entry.Cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                /* tearing down abruptly is acceptable */
            }
            try { entry.Listener.Stop(); } catch { /* ignore */ }
        }

        if (_activeProviderStreams.TryRemove(peerDeviceId, out var streams))
        {
            foreach (var kv in streams.Values)
            {
                try
                {
                    kv.Cts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    /* tearing down abruptly is acceptable */
                }
                kv.Channel.Abort();
            }
        }

        if (_sessions.TryRemove(peerDeviceId, out var session))
            await session.DisposeAsync();

        OnPeerStateChanged?.Invoke(peerDeviceId, PeerConnectionKind.Offline);
    }

    /// <summary>
    /// Persists the ACL, then aborts only provider streams whose slug the new ACL no longer allows;
    /// allowed streams and consumer listeners are left running. Completes synchronously.
    /// </summary>
    public Task UpdatePeerAclAsync(string peerDeviceId, PeerAclScope newAcl, bool? keepAlive = null)
    {
        Store.UpdatePeerAcl(peerDeviceId, newAcl, keepAlive);

        if (_activeProviderStreams.TryGetValue(peerDeviceId, out var streams))
        {
            // Iterates a snapshot so entries can be removed during the loop; TryRemove ensures
            // each stream is aborted once.
            foreach (var kv in streams.ToArray())
            {
                if (!newAcl.AllowsService(kv.Value.ServiceSlug) &&
                    streams.TryRemove(kv.Key, out var entry))
                {
                    try
                    {
                        entry.Cts.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        /* tearing down abruptly is acceptable */
                    }
                    entry.Channel.Abort();
                }
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Aborts every provider stream serving the given slug across all peers, comparing normalized
    /// slugs case-insensitively.
    /// </summary>
    public Task TerminateServiceStreamsAsync(string serviceSlug)
    {
        var slug = AgentStore.NormalizeSlug(serviceSlug);
        foreach (var peerStreams in _activeProviderStreams.Values)
        {
            foreach (var kv in peerStreams.ToArray())
            {
                if (string.Equals(kv.Value.ServiceSlug, slug, StringComparison.OrdinalIgnoreCase) &&
                    peerStreams.TryRemove(kv.Key, out var entry))
                {
                    try
                    {
                        entry.Cts.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        /* tearing down abruptly is acceptable */
                    }
                    entry.Channel.Abort();
                }
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rates are recomputed at most every 0.5 seconds; in between the cached rates are returned.
    /// Example: 1000 bytes received at the last sample and 6000 now, 2.0 seconds later, gives 2500
    /// bytes per second in. Negative differences are clamped to 0.
    /// </summary>
    public (PeerConnectionKind Conn, double? Rtt, double BpsIn, double BpsOut, string? Diag) GetPeerRuntimeStats(string peerDeviceId)
    {
        if (!_sessions.TryGetValue(peerDeviceId, out var session))
            return (PeerConnectionKind.Offline, null, 0, 0, null);

        var now = DateTimeOffset.UtcNow;
        // On the first call the sample time is now and the baseline the current counters, so dt
        // is 0 and zero rates are returned.
        var lastSample = _lastSampleAt.GetOrAdd(peerDeviceId, now);
        // The first call stores the current counters as baseline, so dt is 0 and zero rates come
        // back.
        var prev = _throughputStats.GetOrAdd(peerDeviceId, (session.BytesReceived, session.BytesSent, 0.0, 0.0));

        var dt = (now - lastSample).TotalSeconds;
        var currentIn = session.BytesReceived;
        var currentOut = session.BytesSent;

        if (dt >= 0.5)
        {
            var bpsIn = Math.Max(0, (currentIn - prev.BytesIn) / dt);
            var bpsOut = Math.Max(0, (currentOut - prev.BytesOut) / dt);
            _lastSampleAt[peerDeviceId] = now;
            _throughputStats[peerDeviceId] = (currentIn, currentOut, bpsIn, bpsOut);
            return (session.ConnectionKind, session.RttMs, bpsIn, bpsOut, session.LastDiagnosticTr);
        }

        return (session.ConnectionKind, session.RttMs, prev.BpsIn, prev.BpsOut, session.LastDiagnosticTr);
    }

    /// <summary>
    /// Counts only sessions in a ready state, not connecting or failed ones.
    /// </summary>
    public int GetActiveTunnelCount()
    {
        return _sessions.Values.Count(s => s.ConnectionKind is PeerConnectionKind.LanDirect or PeerConnectionKind.WanP2P);
    }

    /// <summary>
    /// Forwards local SDP and ICE to the outer events, returning a completed task when nobody
    /// subscribes. Ready states complete readyTcs, FailedCgnat faults it with IOException, and
    /// other states leave it pending for the timeout; every state is passed on through
    /// OnPeerStateChanged.
    /// </summary>
    private void WireSessionEvents(string peerDeviceId, IP2PPeerSession session, TaskCompletionSource? readyTcs)
    {
        session.OnLocalSdp += sdp => OnOutboundSdp?.Invoke(sdp) ?? Task.CompletedTask;
        session.OnLocalIce += ice => OnOutboundIce?.Invoke(ice) ?? Task.CompletedTask;
        session.OnStateChanged += state =>
        {
            if (state is PeerConnectionKind.LanDirect or PeerConnectionKind.WanP2P)
                readyTcs?.TrySetResult();
            else if (state == PeerConnectionKind.FailedCgnat)
                readyTcs?.TrySetException(new IOException(session.LastDiagnosticTr ?? "P2P bağlantı hatası."));
            OnPeerStateChanged?.Invoke(peerDeviceId, state);
        };
        // Incoming streams from this peer are served by the provider-side handler.
        session.OnIncomingStream += channel => HandleIncomingProviderStreamAsync(peerDeviceId, channel);
    }

    // ---------- Provider side (serves remote consumers) ----------

    private Task HandleIncomingProviderStreamAsync(string peerDeviceId, IP2PStreamChannel channel)
    {
        // Streams whose label lacks the expected prefix are aborted without any lookup.
        if (!channel.Label.StartsWith(ProtocolConstants.StreamChannelPrefix, StringComparison.Ordinal))
        {
            channel.Abort();
            return Task.CompletedTask;
        }

        var parts = channel.Label.Split(':');
        // Needs at least three colon-separated parts, e.g. "stream:web:7" gives parts[1] = "web".
        if (parts.Length < 3)
        {
            channel.Abort();
            return Task.CompletedTask;
        }

        var slug = AgentStore.NormalizeSlug(parts[1]);
        var peerTokenCts = new CancellationTokenSource();
        var peerStreams = _activeProviderStreams.GetOrAdd(
            peerDeviceId,
            _ => new ConcurrentDictionary<Guid, ActiveStreamEntry>());
        // The entry is registered before authorization and removed again on rejection.
        var activeEntry = new ActiveStreamEntry(channel.StreamId, slug, channel, peerTokenCts);
        peerStreams[channel.StreamId] = activeEntry;

        // Trust, ACL and service state are read from the store per stream, so revocations and ACL
        // changes affect the next stream opened.
        var peer = Store.GetPeerTrust(peerDeviceId);
        var service = Store.FindEnabledPublishedServiceBySlug(slug);
        if (peer == null || !peer.OutboundAcl.AllowsService(slug) || service == null)
        {
            peerStreams.TryRemove(channel.StreamId, out _);
            peerTokenCts.Dispose();
            _logger.LogWarning("Yetkisiz veya kapalı servis akışı reddedildi: peer={Peer}, slug={Slug}", peerDeviceId, slug);
            channel.Abort();
            return Task.CompletedTask;
        }

        // Runs in the background so the session's event handler returns at once.
        _ = Task.Run(async () =>
        {
            try
            {
                using var tcp = new TcpClient { NoDelay = true };
                // The connect uses the entry's token, so an ACL change or revocation also cancels
                // a connect still in progress.
                await tcp.ConnectAsync(service.TargetHost, service.TargetPort, peerTokenCts.Token);
                using var ns = tcp.GetStream();
                await PumpBidirectionalAsync(ns, channel, peerTokenCts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Sağlayıcı tünel akışı sonlandı ({Slug})", slug);
            }
            finally
            {
                // Removal is a no-op when a teardown path already removed the entry; the channel
                // is then closed and close errors ignored.
                peerStreams.TryRemove(channel.StreamId, out _);
                peerTokenCts.Dispose();
                try
                {
                    await channel.CloseAsync();
                }
                catch
                {
                    /* ignore */
                }
            }
        });

        return Task.CompletedTask;
    }

    // ---------- Consumer side (local TCP accept + upstream tunnel bridge) ----------

    private async Task AcceptConsumerTcpLoopAsync(RemoteListenerEntry entry)
    {
        // Stops on cancellation or when the listener is stopped (ObjectDisposedException); other
        // accept errors are logged and the loop keeps accepting.
        var ct = entry.Cts.Token;
        while (!ct.IsCancellationRequested)
        {
            TcpClient? tcp = null;
            try
            {
                tcp = await entry.Listener.AcceptTcpClientAsync(ct);
                tcp.NoDelay = true;
                // Each connection is bridged on its own task sharing the listener token, so
                // cancelling the listener also cancels bridges in progress.
                var captured = tcp;
                _ = Task.Run(() => BridgeConsumerSocketAsync(entry.Descriptor, captured, ct), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                tcp?.Dispose();
                _logger.LogDebug(ex, "Yerel TCP dinleyici kabul hatası ({Slug})", entry.Descriptor.Slug);
            }
        }
    }

    /// <summary>
    /// Uses the descriptor current when the socket was accepted. Opening the stream may first build
    /// the peer session, which can take up to 20 seconds; any failure is logged and the socket
    /// closed by the using.
    /// </summary>
    private async Task BridgeConsumerSocketAsync(RemoteServiceDescriptor svc, TcpClient tcp, CancellationToken ct)
    {
        using var _ = tcp;
        IP2PStreamChannel? channel = null;
        try
        {
            channel = await OpenRemoteStreamAsync(svc.PeerDeviceId, svc.Slug, ct);
            using var ns = tcp.GetStream();
            await PumpBidirectionalAsync(ns, channel, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Tüketici TCP tünel akışı sonlandı ({Slug})", svc.Slug);
        }
        finally
        {
            if (channel != null)
            {
                try
                {
                    await channel.DisposeAsync();
                }
                catch
                {
                    /* ignore */
                }
            }
        }
    }

    /// <summary>
    /// Runs two pumps: local to remote reads up to one chunk, sends it and on end of input sends
    /// FIN; remote to local writes chunks until the channel ends, then shuts down the socket's send
    /// side. An error in either cancels the linked token so the other stops too.
    /// </summary>
    private static async Task PumpBidirectionalAsync(NetworkStream ns, IP2PStreamChannel channel, CancellationToken ct)
    {
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            var localPump = Task.Run(async () =>
            {
                // One stream chunk of read buffer per direction per stream.
                var buf = new byte[ProtocolConstants.StreamChunkBytes];
                try
                {
                    while (!linked.Token.IsCancellationRequested)
                    {
                        var n = await ns.ReadAsync(buf, linked.Token);
                        // A read of 0 bytes means the local side finished sending; FIN passes that
                        // half-close on to the peer.
                        if (n == 0) break;
                        await channel.SendAsync(buf.AsMemory(0, n), linked.Token);
                    }

                    await channel.SendFinAsync(linked.Token);
                }
                catch
                {
                    // Aborting the channel and cancelling the linked token stop the other
                    // direction as well.
                    channel.Abort();
                    await linked.CancelAsync();
                }
            }, CancellationToken.None);

            var remotePump = Task.Run(async () =>
            {
                try
                {
                    await foreach (var chunk in channel.ReadAllAsync(linked.Token))
                    {
                        await ns.WriteAsync(chunk, linked.Token);
                    }

                    try
                    {
                        // Half-closes the socket so the local application sees end of input while
                        // its own writes can continue.
                        ns.Socket.Shutdown(SocketShutdown.Send);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
                catch
                {
                    await linked.CancelAsync();
                }
            }, CancellationToken.None);


            // Both pumps catch their own errors, so this only returns once both directions have
            // ended.
            await Task.WhenAll(localPump, remotePump);
        }
        finally
        {
            linked.Dispose();
        }
    }

    /// <summary>
    /// Blank or non-matching values become "localhost", others are trimmed; e.g. " api.local:8443 "
    /// becomes "api.local:8443" and "bad host" becomes "localhost".
    /// </summary>
    private static string SanitizeUpstreamHostHeader(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "localhost";
        var val = raw.Trim();
        if (!ValidHostHeaderRegex.IsMatch(val)) return "localhost";
        return val;
    }

    /// <summary>
    /// Normalizes the slug so keys built from advertised and requested slugs match.
    /// </summary>
    private static string RemoteKey(string peerDeviceId, string serviceSlug) => peerDeviceId + "|" + AgentStore.NormalizeSlug(serviceSlug);

    /// <summary>
    /// Aborts all provider streams, disposes every session, reports each peer Offline and clears
    /// throughput samples; listeners and advertised services remain, so later connections reconnect
    /// on demand. Returns the number of sessions removed.
    /// </summary>
    public async Task<int> ResetAllPeerSessionsAsync()
    {
        foreach (var peerStreams in _activeProviderStreams.Values)
        {
            foreach (var stream in peerStreams.Values)
            {
                try { stream.Cts.Cancel(); } catch { }
                try { stream.Channel.Abort(); } catch { }
            }
        }
        _activeProviderStreams.Clear();

        var peerIds = _sessions.Keys.ToList();
        int closedCount = 0;

        foreach (var peerId in peerIds)
        {
            if (_sessions.TryRemove(peerId, out var session))
            {
                closedCount++;
                try
                {
                    await session.DisposeAsync();
                }
                catch { }

                OnPeerStateChanged?.Invoke(peerId, PeerConnectionKind.Offline);
            }
        }

        _throughputStats.Clear();
        _lastSampleAt.Clear();

        return closedCount;
    }

    /// <summary>
    /// Tears down in order provider streams, then listeners, then sessions, ignoring disposal
    /// errors and raising no state events.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var peerStreams in _activeProviderStreams.Values)
        {
            foreach (var stream in peerStreams.Values)
            {
                try
                {
                    stream.Cts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    /* tearing down abruptly is acceptable */
                }
                stream.Channel.Abort();
            }
        }

        _activeProviderStreams.Clear();
        foreach (var entry in _remoteTcpListeners.Values)
        {
            try
            {
                entry.Cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                /* tearing down abruptly is acceptable */
            }
            try { entry.Listener.Stop(); } catch { /* ignore */ }
        }

        _remoteTcpListeners.Clear();

        foreach (var session in _sessions.Values)
        {
            try
            {
                await session.DisposeAsync();
            }
            catch
            {
                /* ignore */
            }
        }

        _sessions.Clear();
    }
}
