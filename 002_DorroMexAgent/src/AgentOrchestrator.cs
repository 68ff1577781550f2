/*
 * Runs a device agent in the background: it loads or creates a device identity, a local store and
 * tokens in a data directory, then connects a peer-to-peer tunnel bridge, a local host router and
 * a local HTTP API to a signaling client. StartLocalOnlyAsync brings up only the router and the
 * API. StartAsync also launches four background loops (signaling, maintenance, network change and
 * authorization expiry), which share one cancellation source that DisposeAsync cancels and then
 * awaits. Incoming signaling envelopes either complete a pending request matched by request id or
 * are dispatched by type to update peer trust, presence, service catalogs and the SDP/ICE
 * exchange. Peer online flags, a bounded log and SSE subscriber channels are shared between the
 * API-facing methods and the loops, while one semaphore serializes authorization changes and
 * another serializes connection refreshes.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using DorroMex.Agent.Api;
using DorroMex.Core.Network;
using DorroMex.Core.Proxy;
using DorroMex.Core.Storage;
using DorroMex.Core.Transport;
using DorroMex.Core.Tunnel;
using DorroMex.Protocol;
using DorroMex.Protocol.Crypto;
using DorroMex.Protocol.Models;

namespace DorroMex.Agent;

/// <summary>
/// Agent arka plan orkestratörü: kimlik, signaling, NAT, yerel API, Host Router ve P2P köprü yönetimi.
/// </summary>
public sealed class AgentOrchestrator : IAsyncDisposable
{
    private readonly string _dataDir;
    private readonly int _apiPort;
    private readonly ILogger<AgentOrchestrator> _logger;

    public DeviceIdentity Identity { get; }
    public AgentStore Store { get; }
    public AgentTokens Tokens { get; }

    public TunnelBridgeManager Bridge { get; }
    public LocalHostRouter HostRouter { get; }
    private readonly SignalingClient _signaling;
    private readonly LocalApiHost _localApi;
    private readonly NatDetector _natDetector = new();

    /// <summary>
    /// Last presence the signaling server reported for each peer, keyed by device id with ordinal
    /// comparison; a missing key reads as offline. It decides which peers receive service catalogs
    /// and whether an automatic P2P connection is attempted.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _peerOnlineOnServer = new(StringComparer.Ordinal);
    /// <summary>
    /// Requests waiting for a reply, keyed by request id. HandleSignalingEnvelopeAsync completes
    /// the matching source, and SendRequestAsync removes the entry whether or not a reply arrived.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SignalingEnvelope>> _pendingRequests = new();
    /// <summary>
    /// Recent log lines, trimmed from the oldest end by AppendLog so that 250 or fewer remain.
    /// </summary>
    private readonly ConcurrentQueue<string> _recentLogs = new();
    /// <summary>
    /// One bounded channel per SSE subscriber; PublishSseEvent writes the same serialized event to
    /// every channel.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Channel<string>> _sseSubscribers = new();

    /// <summary>
    /// Lets only one RefreshConnectionsAsync run at a time, so the daily refresh, the
    /// network-change refresh and any other caller never reset sessions concurrently.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Shared by ApplyPeerAuthorizationsAsync and the expiry loop, so an authorization update and
    /// an expiry pass never revoke or rewrite peer trust records at the same time.
    /// </summary>
    private readonly SemaphoreSlim _authorizationLock = new(1, 1);
    /// <summary>
    /// Collects network-change signals from the static events and from fingerprint changes; the
    /// network loop decides through TryConsume when a refresh is due. It is built with a
    /// five-second span.
    /// </summary>
    private readonly NetworkRefreshDebouncer _networkRefresh = new(TimeSpan.FromSeconds(5));

    /// <summary>
    /// Placeholder result reporting an Unknown NAT type until the maintenance loop stores its first
    /// probe; GetStatus reads it as it stands.
    /// </summary>
    private NatProbeResult _lastNat = new(NatType.Unknown, null, null, "NAT testi henüz yapılmadı.", false);
    private CancellationTokenSource? _bgCts;
    private Task? _signalingLoop;
    private Task? _maintenanceLoop;
    private Task? _networkLoop;
    private Task? _authorizationLoop;
    /// <summary>
    /// Records whether the static NetworkChange handlers were attached, so DisposeAsync detaches
    /// them only when StartAsync attached them.
    /// </summary>
    private bool _networkEventsSubscribed;
    /// <summary>
    /// Set from the latest NAT probe. When true, UpdateStunUrls leaves out the primary STUN server
    /// and adds the secondary and public fallback servers even if the secondary one is disabled in
    /// config.
    /// </summary>
    private volatile bool _primaryStunIsHairpin;
    /// <summary>
    /// Makes the next maintenance pass run a NAT probe at once instead of waiting for the
    /// three-minute interval; the loop clears it before probing.
    /// </summary>
    private volatile bool _forceNatProbe;
    /// <summary>
    /// Starts as true so the first maintenance pass computes the daily refresh schedule; a config
    /// change sets it again.
    /// </summary>
    private volatile bool _rescheduleDailyRefresh = true;

    /// <summary>
    /// True only while the network loop task exists and has not completed, so before StartAsync or
    /// after that loop ends it reports false.
    /// </summary>
    public bool NetworkChangeMonitoringActive => _networkLoop is { IsCompleted: false };
    public DateTimeOffset? NextDailyRefreshLocal { get; private set; }
    public DateTimeOffset? LastRefreshUtc { get; private set; }

    /// <summary>
    /// Creates the data directory before anything is read from or written to it, then builds the
    /// components in dependency order: identity, store, tokens, transport, bridge, router,
    /// signaling client and API. Handlers are attached last, once every component they touch
    /// exists, but nothing connects until StartAsync runs.
    /// </summary>
    public AgentOrchestrator(string dataDir, int apiPort, ILoggerFactory loggerFactory)
    {
        _dataDir = dataDir;
        _apiPort = apiPort;
        Directory.CreateDirectory(dataDir);

        _logger = loggerFactory.CreateLogger<AgentOrchestrator>();
        var identityPath = Path.Combine(dataDir, "identity.json");
        Identity = DeviceIdentity.LoadOrCreate(identityPath);
        // Narrows the identity file's access to its owner right after it is loaded or created.
        Api.TokenStore.ApplyRestrictiveOwnerAcl(identityPath);
        Store = new AgentStore(Path.Combine(dataDir, "ixsatro-agent.db"));
        Tokens = TokenStore.LoadOrCreate(dataDir);

        var transport = new WebRtcP2PTransport(Identity, loggerFactory.CreateLogger<WebRtcP2PTransport>());
        // The bridge shares the identity, store and transport; the router and the status methods
        // read peer stats and remote services through it.
        Bridge = new TunnelBridgeManager(Identity, Store, transport, loggerFactory.CreateLogger<TunnelBridgeManager>());
        HostRouter = new LocalHostRouter(Bridge, loggerFactory.CreateLogger<LocalHostRouter>());

        _signaling = new SignalingClient(loggerFactory.CreateLogger<SignalingClient>());
        _localApi = new LocalApiHost(this, loggerFactory.CreateLogger<LocalApiHost>());

        WireEvents();
    }

    /// <summary>
    /// Builds an agent with a no-op logger factory and writes the given router ports into the
    /// stored config, so a later StartLocalOnlyAsync reads these ports rather than the defaults.
    /// </summary>
    public static AgentOrchestrator CreateForTesting(string dataDir, int apiPort, int hostPrimaryPort, int hostFallbackPort)
    {
        var agent = new AgentOrchestrator(dataDir, apiPort, Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        // A `with` copy of the stored config that changes only the two router ports before it is
        // saved back.
        var cfg = agent.Store.GetConfig() with
        {
            HostRouterPrimaryPort = hostPrimaryPort,
            HostRouterFallbackPort = hostFallbackPort
        };
        agent.Store.SaveConfig(cfg);
        return agent;
    }

    /// <summary>
    /// Sunucu URL'si girilmeden önce yalnızca yerel Dashboard API + Host Router çalışır (Headless / GUI fark etmez).
    /// Signaling, eşleştirme ve P2P yönlendirmesi için <see cref="StartAsync"/> daha sonra çağrılır.
    /// </summary>
    public async Task StartLocalOnlyAsync(CancellationToken ct)
    {
        var cfg = Store.GetConfig();
        // The router is started before the API, and the ports are read from the stored config on
        // every call, so a saved change takes effect at the next start.
        await HostRouter.StartAsync(cfg.HostRouterPrimaryPort, cfg.HostRouterFallbackPort, ct);
        await _localApi.StartAsync(_apiPort, ct);
        // Reports HostRouter.ActivePort, which can be the fallback port rather than the configured
        // primary one.
        AppendLog($"Yerel API http://127.0.0.1:{_apiPort} ve Host Router :{HostRouter.ActivePort} başlatıldı.");
    }

    /// <param name="ct">Yalnızca Host + API başlatma aşamasının iptali; uzun süreli signaling döngüsü bu token’a bağlanmaz.</param>
    public async Task StartAsync(CancellationToken ct)
    {
        // If the local start throws, no background loop is launched and no network handler is
        // attached.
        await StartLocalOnlyAsync(ct);

        // A fresh source that is not linked to ct, so cancelling the start token never stops the
        // long-running loops; only DisposeAsync cancels them.
        _bgCts = new CancellationTokenSource();

        _signalingLoop = Task.Run(() => RunSignalingLoopAsync(_bgCts.Token));
        _maintenanceLoop = Task.Run(() => RunMaintenanceLoopAsync(_bgCts.Token));
        // The handlers only signal the debouncer; the refresh itself runs on the network loop
        // started below.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        _networkEventsSubscribed = true;
        _networkLoop = Task.Run(() => RunNetworkChangeLoopAsync(_bgCts.Token));
        _authorizationLoop = Task.Run(() => RunAuthorizationExpiryLoopAsync(_bgCts.Token));
        AppendLog("Ağ değişiminde otomatik bağlantı yenileme etkin.");
    }

    /// <summary>
    /// Adds the incoming and outgoing byte rates of every trusted peer to give agent-wide totals;
    /// for example, two peers at 100 and 300 incoming give 400. With no peers both totals stay 0.
    /// </summary>
    public AgentStatusDto GetStatus()
    {
        var cfg = Store.GetConfig();
        var peers = Store.ListPeerTrusts();
        double inRx = 0;
        double inTx = 0;
        foreach (var p in peers)
        {
            var stats = Bridge.GetPeerRuntimeStats(p.PeerDeviceId);
            inRx += stats.BpsIn;
            inTx += stats.BpsOut;
        }
        return new AgentStatusDto(
            Identity.DeviceId,
            cfg.DeviceName,
            cfg.ServerUrl,
            _signaling.IsConnected,
            _signaling.LastError,
            _lastNat.Type,
            _lastNat.DiagnosticMessageTr,
            _lastNat.PrimaryMapped?.ToString(),
            HostRouter.ActivePort,
            HostRouter.IsFallbackPort,
            Bridge.GetActiveTunnelCount(),
            inRx,
            inTx
        );
    }

    /// <summary>
    /// Combines each stored trust record with the bridge's runtime stats and the last reported
    /// server presence; a peer never reported by the server counts as offline.
    /// </summary>
    public List<PeerStatusDto> GetPeersStatus()
    {
        var peers = Store.ListPeerTrusts();
        return [.. peers.Select(p =>
        {
            var stats = Bridge.GetPeerRuntimeStats(p.PeerDeviceId);
            var isOnline = _peerOnlineOnServer.GetValueOrDefault(p.PeerDeviceId, false);
            var state = stats.Conn;
            // A peer that is online on the server but has no P2P session is shown as SignalingOnline,
            // not Offline.
            if (state == PeerConnectionKind.Offline && isOnline)
            {
                state = PeerConnectionKind.SignalingOnline;
            }
            return new PeerStatusDto(
                p.PeerDeviceId,
                p.PeerDeviceName,
                p.PeerSlug,
                isOnline,
                state,
                stats.Rtt,
                stats.BpsIn,
                stats.BpsOut,
                stats.Diag,
                p.OutboundAcl,
                p.KeepAlive,
                Bridge.GetRemoteServicesForPeer(p.PeerDeviceId));
        })];
    }

    /// <summary>Tüm eşleşmiş cihazlardaki uzak servisleri Host URL'leriyle birleştirir (Dashboard / headless için).</summary>
    public ServicesOverviewDto GetServicesOverview()
    {
        // A slug that appears on more than one peer (case-insensitive) counts as a collision, and
        // its URLs are then qualified with the peer slug. For example, two peers each exposing
        // "web" give a count of 2, so both bindings get peer-qualified URLs, while a single "db"
        // gets an unqualified URL.
        var publishedServices = Store.ListAllPublishedServices();
        var remoteServices = Bridge.GetAllRemoteServices();
        var slugCounts = remoteServices
            .GroupBy(s => s.Slug, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var bindings = remoteServices.Select(r =>
        {
            // Reuses an already bound local port when there is one; otherwise it asks the bridge
            // for a listener, so building the overview can open local TCP listeners as a side
            // effect.
            var localPort = Bridge.GetBoundRemoteTcpPort(r.PeerDeviceId, r.Slug)
                ?? Bridge.EnsureRemoteTcpListener(r);
            var collision = slugCounts.GetValueOrDefault(r.Slug) > 1;
            var hostUrl = r.Protocol == ServiceProtocol.Tcp ? null : HostRouter.BuildHostUrl(r.Slug, collision ? r.PeerSlug : null);
            var localhostUrl = r.Protocol == ServiceProtocol.Tcp ? null : HostRouter.BuildLocalhostUrl(r.Slug, collision ? r.PeerSlug : null);
            return new RemoteServiceBindingDto(
                r.PeerDeviceId, r.PeerDeviceName, r.PeerSlug,
                r.ServiceId, r.Name, r.Slug, r.Protocol,
                localPort, $"127.0.0.1:{localPort}",
                hostUrl, localhostUrl, collision);
        }).ToList();

        return new ServicesOverviewDto(publishedServices, bindings);
    }

    /// <summary>
    /// Sends a pair_create request and waits for the reply. An error reply becomes an
    /// InvalidOperationException carrying the server's message (or a default message), and a reply
    /// whose payload cannot be read also throws.
    /// </summary>
    public async Task<PairCreatedPayload> CreatePairingCodeAsync(PeerAclScope aclScope, CancellationToken ct)
    {
        var response = await SendRequestAsync("pair_create", new PairCreatePayload(aclScope), ct);
        if (response.Type == "error")
        {
            var err = response.DeserializePayload<ErrorPayload>();
            throw new InvalidOperationException(err?.Message ?? "Eşleştirme kodu üretilemedi.");
        }
        return response.DeserializePayload<PairCreatedPayload>()
            ?? throw new InvalidOperationException("Geçersiz eşleştirme yanıtı.");
    }

    /// <summary>
    /// Same request/reply pattern as CreatePairingCodeAsync with pair_accept; on success the peer
    /// is stored locally and catalogs are sent before the payload is returned.
    /// </summary>
    public async Task<PairAcceptedPayload> AcceptPairingCodeAsync(string pairingCode, CancellationToken ct)
    {
        var response = await SendRequestAsync("pair_accept", new PairAcceptPayload(pairingCode), ct);
        if (response.Type == "error")
        {
            var err = response.DeserializePayload<ErrorPayload>();
            throw new InvalidOperationException(err?.Message ?? "Eşleştirme kodu kabul edilemedi.");
        }
        var accepted = response.DeserializePayload<PairAcceptedPayload>()
            ?? throw new InvalidOperationException("Geçersiz eşleştirme kabul yanıtı.");

        // Yerel veritabanını güncelle ve eşlere servis kataloğunu gönder
        HandlePairAcceptedLocal(accepted);
        // Runs after HandlePairAcceptedLocal has marked the new peer online, so the new peer is
        // among the recipients of this broadcast.
        await BroadcastServiceCatalogsAsync(ct);
        return accepted;
    }

    /// <summary>
    /// The local bridge is revoked first and without any condition, so the peer loses its tunnels
    /// even when the server cannot be reached.
    /// </summary>
    public async Task RevokePeerAsync(string peerDeviceId, CancellationToken ct)
    {
        // Yerel P2P köprüsünü anında ve güvenli kapat
        await Bridge.RevokePeerImmediatelyAsync(peerDeviceId);

        // Bağlıysak signaling sunucusuna haber ver
        if (_signaling.IsConnected)
        {
            try
            {
                // Failures while notifying the server are ignored, so the revocation is still
                // logged and published to SSE subscribers.
                await _signaling.SendEnvelopeAsync(SignalingEnvelope.Create("revoke_peer", new RevokePeerPayload(peerDeviceId)), ct);
            }
            catch { }
        }
        AppendLog($"Cihaz eşleştirmesi iptal edildi: {peerDeviceId}");
        PublishSseEvent("peer_revoked", new { peerDeviceId });
    }

    /// <summary>
    /// Does nothing while signaling is disconnected. Each peer marked online receives only the
    /// services the bridge allows for that peer; a send failure for one peer is ignored so the
    /// remaining peers still receive theirs.
    /// </summary>
    public async Task BroadcastServiceCatalogsAsync(CancellationToken ct = default)
    {
        if (!_signaling.IsConnected) return;
        var cfg = Store.GetConfig();
        var peers = Store.ListPeerTrusts();
        foreach (var peer in peers)
        {
            var isOnline = _peerOnlineOnServer.GetValueOrDefault(peer.PeerDeviceId);
            if (!isOnline) continue;
            var filtered = Bridge.GetAllowedServicesForPeer(peer.PeerDeviceId, cfg.DeviceName);
            try
            {
                await _signaling.SendEnvelopeAsync(SignalingEnvelope.Create("service_catalog", new ServiceCatalogPayload(peer.PeerDeviceId, Identity.DeviceId, cfg.DeviceName, filtered)), ct);
            }
            catch { }
        }
    }

    /// <summary>
    /// The config is saved first so that the loops, which read the store on every pass, see the new
    /// values. The hairpin state is cleared, a NAT probe and a rescheduling are requested, and the
    /// STUN list is rebuilt. Disconnecting ends the signaling loop's wait, and the loop then
    /// reconnects using the new server URL and device name.
    /// </summary>
    public async Task TriggerReconnectWithNewConfigAsync(AgentConfigRecord config)
    {
        Store.SaveConfig(config);
        _primaryStunIsHairpin = false;
        _forceNatProbe = true;
        _rescheduleDailyRefresh = true;
        UpdateStunUrls(config);
        var dailyNote = config.DailyRefreshEnabled
            ? DailyRefreshSchedule.FormatTime(config.DailyRefreshHour, config.DailyRefreshMinute)
            : "Kapalı";
        AppendLog($"Yapılandırma güncellendi (Sunucu: {config.ServerUrl}, Cihaz: {config.DeviceName}, Sabit UDP: {config.P2pUdpPortMin}-{config.P2pUdpPortMax}, Günlük Yenileme: {dailyNote}).");
        await _signaling.DisconnectAsync();
        PublishSseEvent("config_updated", new { deviceName = config.DeviceName, serverUrl = config.ServerUrl });
    }

    /// <summary>
    /// Returns the number of P2P sessions closed. The lock wait honours ct, and a cancellation
    /// there throws before the lock is taken, so no release is needed. Nothing here reconnects; the
    /// signaling loop sees the disconnect and reconnects, and P2P sessions come back through the
    /// automatic connect logic.
    /// </summary>
    public async Task<int> RefreshConnectionsAsync(string reason, CancellationToken ct = default)
    {
        await _refreshLock.WaitAsync(ct);
        try
        {
            AppendLog($"Bağlantı yenileme başlatıldı ({reason})...");
            var closedSessions = await Bridge.ResetAllPeerSessionsAsync();
            var cfg = Store.GetConfig();
            // The hairpin flag is cleared and a probe is forced, so the STUN list first returns to
            // the configured servers and the next maintenance pass decides the hairpin state again
            // for the current network.
            _primaryStunIsHairpin = false;
            _forceNatProbe = true;
            UpdateStunUrls(cfg);
            await _signaling.DisconnectAsync();
            // Requests a non-blocking full collection in optimized mode after sessions are torn
            // down; in this mode the runtime may decline to run it.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: false);
            LastRefreshUtc = DateTimeOffset.UtcNow;
            AppendLog($"Bağlantı yenileme tamamlandı ({closedSessions} P2P oturumu sıfırlandı; signaling ve P2P otomatik yeniden kuruluyor).");
            PublishSseEvent("connections_refreshed", new { reason, closedSessions, refreshedAt = LastRefreshUtc });
            return closedSessions;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Returns a snapshot copy, so callers can enumerate it while AppendLog keeps adding entries.
    /// </summary>
    public IReadOnlyList<string> GetRecentLogs() => _recentLogs.ToArray();

    /// <summary>
    /// Capacity 64 with DropOldest, so a slow reader loses its oldest events rather than blocking
    /// PublishSseEvent. The caller must pass the returned id to UnsubscribeSse, or the channel
    /// stays registered.
    /// </summary>
    public (Guid SubscriberId, ChannelReader<string> Reader) SubscribeSse()
    {
        var id = Guid.NewGuid();
        var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(64)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
        _sseSubscribers[id] = channel;
        return (id, channel.Reader);
    }

    public void UnsubscribeSse(Guid id)
    {
        if (_sseSubscribers.TryRemove(id, out var channel))
        {
            // Completing the writer ends the reader's enumeration after any buffered events are
            // read; an unknown id does nothing.
            channel.Writer.TryComplete();
        }
    }

    public void AppendLog(string message)
    {
        // The timestamp uses local time and is only added to the buffered copy; the logger
        // receives the bare message.
        var entry = $"[{DateTime.Now:HH:mm:ss}] {message}";
        _recentLogs.Enqueue(entry);
        while (_recentLogs.Count > 250) _recentLogs.TryDequeue(out _);
        _logger.LogInformation("{Msg}", message);
    }

    public void PublishSseEvent(string eventName, object data)
    {
        // The event is serialized once with the signaling JSON options, so every subscriber
        // receives the same {event, data, ts} string.
        var wrapper = new { @event = eventName, data, ts = DateTimeOffset.UtcNow };
        var json = JsonSerializer.Serialize(wrapper, SignalingJson.Options);
        foreach (var writer in _sseSubscribers.Values)
        {
            // On a DropOldest channel TryWrite does not wait for space; it fails only for a
            // channel whose writer has already been completed.
            writer.Writer.TryWrite(json);
        }
    }

    /// <summary>
    /// Attaches the bridge and signaling events once, from the constructor. Outbound SDP and ICE
    /// are sent only while signaling is connected and are otherwise dropped without retry.
    /// </summary>
    private void WireEvents()
    {
        Bridge.OnOutboundSdp += async (sdp) =>
        {
            // Any SDP type other than a case-insensitive "offer" is sent as sdp_answer.
            var outType = sdp.SdpType.Equals("offer", StringComparison.OrdinalIgnoreCase) ? "sdp_offer" : "sdp_answer";
            if (_signaling.IsConnected)
            {
                await _signaling.SendEnvelopeAsync(SignalingEnvelope.Create(outType, sdp));
            }
        };

        Bridge.OnOutboundIce += async (ice) =>
        {
            if (_signaling.IsConnected)
            {
                await _signaling.SendEnvelopeAsync(SignalingEnvelope.Create("ice_candidate", ice));
            }
        };

        Bridge.OnPeerStateChanged += (peerId, state) =>
        {
            AppendLog($"P2P durum değişikliği ({peerId}): {state}");
            PublishSseEvent("peer_state", new { peerId, state = state.ToString() });
        };

        _signaling.OnConnectionStateChanged += (connected, err) =>
        {
            AppendLog(connected ? "Signaling sunucusuna bağlandı." : $"Signaling bağlantısı kapalı: {err}");
            PublishSseEvent("server_state", new { connected, error = err });
        };

        _signaling.OnEnvelopeReceived += HandleSignalingEnvelopeAsync;
    }

    /// <summary>
    /// A reply to a pending request is handled first and never reaches the type switch below.
    /// Envelope types with no matching case are ignored.
    /// </summary>
    private async Task HandleSignalingEnvelopeAsync(SignalingEnvelope env)
    {
        // Bekleyen RPC çağrısı mı?
        if (!string.IsNullOrEmpty(env.RequestId) && _pendingRequests.TryRemove(env.RequestId, out var tcs))
        {
            tcs.TrySetResult(env);
            return;
        }

        switch (env.Type)
        {
            // Routed through the same method the signaling loop uses after connecting, so
            // membership, ACL and presence rules are the same in both places.
            case "peer_authorizations":
                var peers = env.DeserializePayload<List<PeerSummaryFromServer>>();
                if (peers != null) await ApplyPeerAuthorizationsAsync(peers);
                break;

            case "presence_update":
                var pres = env.DeserializePayload<PeerPresencePayload>();
                if (pres != null)
                {
                    // Presence is recorded before the broadcast, so a peer that has just come
                    // online receives a catalog from it.
                    _peerOnlineOnServer[pres.PeerDeviceId] = pres.IsOnline;
                    PublishSseEvent("presence", pres);
                    if (pres.IsOnline)
                    {
                        await BroadcastServiceCatalogsAsync();
                        // keep-alive ise ve kendi ID'miz karşı cihazınkinden küçükse P2P kur
                        var peerTrust = Store.GetPeerTrust(pres.PeerDeviceId);
                        // Ordinal comparison of the two ids; for example, "a1" against "b2" gives
                        // a negative result, so device "a1" starts the connection and "b2" waits
                        // for its offer.
                        if (peerTrust?.KeepAlive == true && string.CompareOrdinal(Identity.DeviceId, pres.PeerDeviceId) < 0)
                        {
                            var targetPeerId = pres.PeerDeviceId;
                            var targetPeerName = pres.PeerDeviceName;
                            // Started in the background so the envelope handler returns without
                            // waiting for the P2P setup; any failure is only logged.
                            _ = Task.Run(async () =>
                            {
                                try { await Bridge.EnsurePeerConnectedAsync(targetPeerId); }
                                catch (Exception ex) { AppendLog($"Otomatik P2P kurulamadı ({targetPeerName}): {ex.Message}"); }
                            });
                        }
                    }
                }
                break;

            case "pair_accepted":
                var acc = env.DeserializePayload<PairAcceptedPayload>();
                if (acc != null)
                {
                    HandlePairAcceptedLocal(acc);
                    await BroadcastServiceCatalogsAsync();
                }
                break;

            case "service_catalog":
                var cat = env.DeserializePayload<ServiceCatalogPayload>();
                // A catalog is accepted only from a device that has a local trust record; catalogs
                // from other devices are dropped.
                if (cat != null && Store.GetPeerTrust(cat.FromDeviceId) != null)
                {
                    Bridge.RegisterRemoteServices(cat.FromDeviceId, cat.Services);
                    PublishSseEvent("services_updated", new { fromDeviceId = cat.FromDeviceId, count = cat.Services.Count });
                }
                break;

            case "sdp_offer":
            case "sdp_answer":
                var sdp = env.DeserializePayload<SdpSignalPayload>();
                if (sdp != null)
                {
                    // A failure while validating or handling SDP is logged and does not escape the
                    // envelope handler.
                    try { await Bridge.HandleInboundSdpAsync(sdp); }
                    catch (Exception ex) { AppendLog($"SDP doğrulama/işleme hatası ({sdp.FromDeviceId}): {ex.Message}"); }
                }
                break;

            case "ice_candidate":
                var ice = env.DeserializePayload<IceCandidatePayload>();
                if (ice != null) await Bridge.HandleInboundIceAsync(ice);
                break;

            case "revoke_peer":
                var rev = env.DeserializePayload<RevokePeerPayload>();
                // The peer to revoke is the sender (FromDeviceId), not a device id named in the
                // payload body.
                if (rev?.FromDeviceId != null)
                {
                    await Bridge.RevokePeerImmediatelyAsync(rev.FromDeviceId);
                    AppendLog($"Karşı cihaz eşleştirmeyi iptal etti: {rev.FromDeviceId}");
                    PublishSseEvent("peer_revoked", new { peerDeviceId = rev.FromDeviceId });
                }
                break;
        }
    }

    /// <summary>
    /// The creator side uses the ACL granted in the payload when one is present. Any other case
    /// keeps the existing record's ACL or falls back to a scope with no services. The record is
    /// always written with keep-alive on and a pairing time of now, even when a record already
    /// existed.
    /// </summary>
    private void HandlePairAcceptedLocal(PairAcceptedPayload acc)
    {
        var existing = Store.GetPeerTrust(acc.PeerDeviceId);
        var acl = (acc.IsCreator && acc.GrantedOutboundAcl != null) ? acc.GrantedOutboundAcl : (existing?.OutboundAcl ?? new PeerAclScope(false, [], null));
        
        Store.UpsertPeerTrust(new PeerTrustRecord(
            acc.PeerDeviceId,
            acc.PeerDeviceName,
            AgentStore.NormalizeSlug(acc.PeerDeviceName),
            acc.PeerPublicKeyBase64,
            acl,
            KeepAlive: true,
            DateTimeOffset.UtcNow));

        // The peer is marked online without waiting for a presence update, so the following
        // broadcast includes it.
        _peerOnlineOnServer[acc.PeerDeviceId] = true;
        AppendLog($"Yeni cihaz eşleşti: {acc.PeerDeviceName} ({acc.PeerDeviceId})");
        PublishSseEvent("pair_accepted", new { peerId = acc.PeerDeviceId, name = acc.PeerDeviceName });
    }

    /// <summary>
    /// The completion source is registered before the request is sent, so even a very fast reply
    /// finds it. RunContinuationsAsynchronously stops the awaiting caller from running inline
    /// inside the envelope handler. The entry is removed in finally, whether the request succeeds,
    /// times out or is cancelled.
    /// </summary>
    private async Task<SignalingEnvelope> SendRequestAsync<T>(string type, T payload, CancellationToken ct)
    {
        var reqId = Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<SignalingEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingRequests[reqId] = tcs;

        try
        {
            var env = SignalingEnvelope.Create(type, payload, reqId);
            await _signaling.SendEnvelopeAsync(env, ct);
            // Throws TimeoutException when no reply arrives within 15 seconds, and
            // OperationCanceledException when ct is cancelled first.
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(15), ct);
        }
        finally
        {
            _pendingRequests.TryRemove(reqId, out _);
        }
    }

    /// <summary>
    /// Reconnects until cancelled. After a failed attempt it waits 2, 4, 8 and 16 seconds and then
    /// 30 seconds for every later failure, and a successful connection resets the wait to 2. After
    /// connecting it syncs peers, sends catalogs, starts automatic P2P connections and then polls
    /// until the connection drops.
    /// </summary>
    private async Task RunSignalingLoopAsync(CancellationToken ct)
    {
        var backoffSec = 2;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var cfg = Store.GetConfig();
                // The STUN list is rebuilt from the stored config before every connection attempt.
                UpdateStunUrls(cfg);

                // While the server URL is empty or not absolute the loop only polls every 5
                // seconds, which lets the agent run local-only until a URL is saved; backoff is
                // not affected.
                if (!Uri.TryCreate(cfg.ServerUrl, UriKind.Absolute, out var serverUri))
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                    continue;
                }

                var result = await _signaling.ConnectAsync(serverUri, Identity, cfg.DeviceName, cfg.InviteToken, ct);
                // Reached only after ConnectAsync succeeds, so failed attempts keep growing the
                // backoff.
                backoffSec = 2;

                await ApplyPeerAuthorizationsAsync(result.PairedPeers);
                var serverPeerIds = result.PairedPeers.Select(p => p.PeerDeviceId).ToHashSet(StringComparer.Ordinal);
                // Records the presence of each server peer and adds a trust record only where none
                // exists yet; records that already exist are not changed here.
                foreach (var p in result.PairedPeers)
                {
                    _peerOnlineOnServer[p.PeerDeviceId] = p.IsOnline;
                    // Sunucudan gelen yetkileri yerel DB'ye senkronize et
                    var existing = Store.GetPeerTrust(p.PeerDeviceId);
                    if (existing == null)
                    {
                        Store.UpsertPeerTrust(new PeerTrustRecord(
                            p.PeerDeviceId,
                            p.PeerDeviceName,
                            AgentStore.NormalizeSlug(p.PeerDeviceName),
                            p.PeerPublicKeyBase64,
                            p.GrantedOutboundAcl ?? new PeerAclScope(false, [], null),
                            KeepAlive: true,
                            DateTimeOffset.UtcNow));
                    }
                }
                // Any local peer that the server no longer lists is treated as revoked while this
                // device was offline.
                foreach (var local in Store.ListPeerTrusts())
                {
                    if (!serverPeerIds.Contains(local.PeerDeviceId))
                    {
                        AppendLog($"Çevrimdışıyken iptal edilen eşleştirme temizlendi: {local.PeerDeviceName}");
                        await Bridge.RevokePeerImmediatelyAsync(local.PeerDeviceId);
                    }
                }
                await BroadcastServiceCatalogsAsync(ct);

                // Eşleşmiş cihaz online ise otomatik P2P bağlantısı kur (Mutual P2P olmasa bile)
                foreach (var peer in result.PairedPeers)
                {
                    if (peer.IsOnline)
                    {
                        var peerTrust = Store.GetPeerTrust(peer.PeerDeviceId);
                        if (peerTrust?.KeepAlive == true)
                        {
                            // ID comparison to avoid glare: only lower ID initiates automatic connection
                            if (string.CompareOrdinal(Identity.DeviceId, peer.PeerDeviceId) < 0)
                            {
                                // Sunucunun her iki cihazın presence kaydını kalıcılaştırması için kısa gecikme
                                var targetPeerId = peer.PeerDeviceId;
                                var targetPeerName = peer.PeerDeviceName;
                                // Passing CancellationToken.None to Task.Run means the task always
                                // starts; the delay and the connect call still observe ct. The
                                // checks after the delay skip the connect if the loop was
                                // cancelled, signaling dropped or the peer went offline in the
                                // meantime.
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        await Task.Delay(TimeSpan.FromMilliseconds(1500), ct);
                                        if (!ct.IsCancellationRequested && _signaling.IsConnected && _peerOnlineOnServer.GetValueOrDefault(targetPeerId))
                                        {
                                            await Bridge.EnsurePeerConnectedAsync(targetPeerId, ct: ct);
                                        }
                                    }
                                    catch (OperationCanceledException) { }
                                    catch (Exception ex)
                                    {
                                        AppendLog($"Yeniden bağlantı sonrası otomatik P2P kurulamadı ({targetPeerName}): {ex.Message}");
                                    }
                                }, CancellationToken.None);
                            }
                        }
                    }
                }

                // Bekle ve bağlantı canlılığını izle
                while (_signaling.IsConnected && !ct.IsCancellationRequested)
                {
                    // Polls every 2 seconds. When signaling disconnects, for example after
                    // RefreshConnectionsAsync, the outer loop reconnects at once without any
                    // backoff delay.
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                AppendLog($"Signaling bağlantı denemesi başarısız: {ex.Message}");
                // A cancellation during this delay throws out of the loop and ends the task;
                // DisposeAsync ignores that exception.
                await Task.Delay(TimeSpan.FromSeconds(backoffSec), ct);
                backoffSec = Math.Min(backoffSec * 2, 30);
            }
        }
    }

    /// <summary>
    /// The server's list decides membership: every local peer missing from it is revoked and its
    /// presence removed. Each listed peer gets the server's ACL or a no-services default, except
    /// that the local ACL is kept when neither side has an expiry. Work that follows the ACL update
    /// happens only after the lock is released, and only when something changed.
    /// </summary>
    private async Task ApplyPeerAuthorizationsAsync(List<PeerSummaryFromServer> peers)
    {
        // Taken without a token, so this call waits for any expiry pass in progress to finish.
        await _authorizationLock.WaitAsync();
        var changed = false;
        try
        {
        var serverIds = peers.Select(p => p.PeerDeviceId).ToHashSet(StringComparer.Ordinal);
        foreach (var local in Store.ListPeerTrusts())
        {
            if (!serverIds.Contains(local.PeerDeviceId))
            {
                await Bridge.RevokePeerImmediatelyAsync(local.PeerDeviceId);
                _peerOnlineOnServer.TryRemove(local.PeerDeviceId, out _);
                changed = true;
            }
        }

        foreach (var p in peers)
        {
            var local = Store.GetPeerTrust(p.PeerDeviceId);
            // A null grant from the server becomes a scope with no services and no expiry.
            var acl = p.GrantedOutboundAcl ?? new PeerAclScope(false, [], null);
            // Only membership grants (ValidUntilUtc set) follow the server; a known peer's other
            // ACL is this device's to edit and is kept.
            if (local != null && local.OutboundAcl.ValidUntilUtc is null && acl.ValidUntilUtc is null)
                acl = local.OutboundAcl;
            
            // An already expired grant is skipped: nothing is written for this peer and its
            // presence is not updated.
            if (acl.ValidUntilUtc is { } validUntil && validUntil <= DateTimeOffset.UtcNow)
            {
                continue;
            }

            if (local != null)
            {
                // The slug lists are compared in order, so the same slugs in another order count
                // as a change; for example, [web, db] against [db, web] revokes the peer's current
                // tunnels.
                var revoked = local.OutboundAcl.AllSharedServices != acl.AllSharedServices ||
                              !local.OutboundAcl.AllowedServiceSlugs.SequenceEqual(acl.AllowedServiceSlugs);
                if (revoked)
                {
                    await Bridge.RevokePeerImmediatelyAsync(p.PeerDeviceId);
                }
            }

            // Compared against the ACL chosen above, so a known peer whose local ACL was kept
            // counts as changed only when its presence differs.
            changed |= local is null ||
                       local.OutboundAcl.AllSharedServices != acl.AllSharedServices ||
                       !local.OutboundAcl.AllowedServiceSlugs.SequenceEqual(acl.AllowedServiceSlugs) ||
                       _peerOnlineOnServer.GetValueOrDefault(p.PeerDeviceId) != p.IsOnline;
            Store.UpsertPeerTrust(new PeerTrustRecord(
                p.PeerDeviceId,
                p.PeerDeviceName,
                AgentStore.NormalizeSlug(p.PeerDeviceName),
                p.PeerPublicKeyBase64,
                acl,
                local?.KeepAlive ?? true,
                local?.PairedAtUtc ?? DateTimeOffset.UtcNow));
            _peerOnlineOnServer[p.PeerDeviceId] = p.IsOnline;
        }
        }
        finally
        {
            _authorizationLock.Release();
        }

        // The broadcast runs after the lock is released, so the signaling sends do not hold up the
        // expiry loop.
        if (changed)
        {
            await BroadcastServiceCatalogsAsync();
            PublishSseEvent("authorizations_updated", new { count = peers.Count });
        }
    }

    /// <summary>
    /// Every second, under the authorization lock, revokes each stored peer whose ACL expiry is at
    /// or before now and removes its presence. Cancellation of the loop token ends it quietly.
    /// </summary>
    private async Task RunAuthorizationExpiryLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                await _authorizationLock.WaitAsync(ct);
                try
                {
                    foreach (var peer in Store.ListPeerTrusts()
                        .Where(p => p.OutboundAcl.ValidUntilUtc is { } validUntilUtc && validUntilUtc <= DateTimeOffset.UtcNow))
                    {
                        await Bridge.RevokePeerImmediatelyAsync(peer.PeerDeviceId);
                        _peerOnlineOnServer.TryRemove(peer.PeerDeviceId, out _);
                        AppendLog($"Erişim süresi veya sunucu yetki yenilemesi sona erdi: {peer.PeerDeviceName}");
                    }
                }
                finally
                {
                    _authorizationLock.Release();
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Runs every 5 seconds and does three jobs: it keeps the daily refresh schedule, ends streams
    /// of ephemeral services that disappeared, and probes NAT when forced or every three minutes. A
    /// failed pass is logged and retried after 5 seconds.
    /// </summary>
    private async Task RunMaintenanceLoopAsync(CancellationToken ct)
    {
        var lastNatProbe = DateTimeOffset.MinValue;
        // Every listing prunes expired entries, so the ephemeral slugs seen on the previous pass
        // are what tells which services went away.
        var previousEphemeralSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Computed once from the device id and reused for every scheduling, so each device keeps
        // the same offset from the configured time across passes.
        var dailyJitter = DailyRefreshSchedule.ComputeDeterministicJitter(Identity.DeviceId);
        DateTimeOffset? nextDailyRefresh = null;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var cfg = Store.GetConfig();
                // Recomputes when a reschedule was requested, or when the refresh is enabled but
                // nothing is scheduled yet.
                if (_rescheduleDailyRefresh || (cfg.DailyRefreshEnabled && nextDailyRefresh is null))
                {
                    _rescheduleDailyRefresh = false;
                    if (cfg.DailyRefreshEnabled)
                    {
                        nextDailyRefresh = DailyRefreshSchedule.ComputeNextRun(
                            DateTimeOffset.Now,
                            cfg.DailyRefreshHour,
                            cfg.DailyRefreshMinute,
                            dailyJitter);
                        NextDailyRefreshLocal = nextDailyRefresh;
                        AppendLog($"Sonraki otomatik bağlantı yenileme zamanlandı: {nextDailyRefresh.Value:yyyy-MM-dd HH:mm:ss}");
                    }
                    else
                    {
                        nextDailyRefresh = null;
                        NextDailyRefreshLocal = null;
                    }
                }

                if (cfg.DailyRefreshEnabled && nextDailyRefresh is not null && DateTimeOffset.Now >= nextDailyRefresh.Value)
                {
                    var localTime = DailyRefreshSchedule.FormatTime(cfg.DailyRefreshHour, cfg.DailyRefreshMinute);
                    // If the refresh throws, nextDailyRefresh is left unchanged, so the time
                    // condition still holds and the refresh is tried again on the next pass.
                    await RefreshConnectionsAsync($"Günlük {localTime} otomatik bağlantı yenileme", ct);
                    // Computing from one second after now moves the start past the moment that was
                    // just handled.
                    nextDailyRefresh = DailyRefreshSchedule.ComputeNextRun(
                        DateTimeOffset.Now.AddSeconds(1),
                        cfg.DailyRefreshHour,
                        cfg.DailyRefreshMinute,
                        dailyJitter);
                    NextDailyRefreshLocal = nextDailyRefresh;
                    AppendLog($"Sonraki otomatik bağlantı yenileme: {nextDailyRefresh.Value:yyyy-MM-dd HH:mm:ss}");
                }

                // Süresi dolmuş geçici servisleri otomatik budama (Prune) ve kapatma
                var listed = Store.ListAllPublishedServices();
                var currentServices = listed
                    .Select(s => s.Slug)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // For example, if the previous pass saw the ephemeral slugs {demo, tmp} and the
                // current listing has only demo, then tmp is gone. On the first pass the previous
                // set is empty, so nothing is gone. Removal of a service that is not ephemeral is
                // not detected here.
                var goneSlugs = previousEphemeralSlugs.Where(s => !currentServices.Contains(s)).ToList();
                previousEphemeralSlugs = listed
                    .Where(s => s.IsEphemeral)
                    .Select(s => s.Slug)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (goneSlugs.Count > 0)
                {
                    foreach (var expiredSlug in goneSlugs)
                    {
                        await Bridge.TerminateServiceStreamsAsync(expiredSlug);
                    }

                    await BroadcastServiceCatalogsAsync(ct);
                }

                // lastNatProbe starts at MinValue, so the first pass always probes. If the probe
                // throws, the timestamp is left unchanged and the next pass probes again.
                if (_forceNatProbe || (DateTimeOffset.UtcNow - lastNatProbe > TimeSpan.FromMinutes(3)))
                {
                    _forceNatProbe = false;
                    var probe = await _natDetector.ProbeAsync(
                        cfg.PrimaryStunHost,
                        cfg.PrimaryStunPort,
                        cfg.EnableSecondaryStun ? cfg.SecondaryStunHost : null,
                        cfg.EnableSecondaryStun ? cfg.SecondaryStunPort : null,
                        ct);
                    _lastNat = probe;
                    lastNatProbe = DateTimeOffset.UtcNow;
                    // The STUN list is rebuilt only when the hairpin result has changed, and a log
                    // line is written only when switching to the external servers.
                    if (_lastNat.PrimaryWasHairpinLan != _primaryStunIsHairpin)
                    {
                        _primaryStunIsHairpin = _lastNat.PrimaryWasHairpinLan;
                        UpdateStunUrls(cfg);
                        if (_primaryStunIsHairpin)
                            AppendLog("Birincil STUN yerel Hairpin NAT IP'si döndürdü; P2P için otomatik olarak harici STUN sunucularına geçildi.");
                    }
                    PublishSseEvent("nat_updated", new { type = _lastNat.Type.ToString(), message = _lastNat.DiagnosticMessageTr });
                }
                
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                AppendLog($"Bakım döngüsü yeniden deneyecek: {ex.Message}");
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            }
        }
    }

    /// <summary>
    /// Both handlers only record the time of the signal; the network loop does the actual work.
    /// </summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs args) => _networkRefresh.Signal(DateTimeOffset.UtcNow);
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs args) => _networkRefresh.Signal(DateTimeOffset.UtcNow);

    /// <summary>
    /// Builds one entry per interface that is up, is neither loopback nor tunnel and has at least
    /// one gateway. An entry is the interface id, its IPv4 addresses without 169.254 link-local
    /// ones and its gateways. Addresses, gateways and entries are each sorted, so a change in
    /// enumeration order never reads as a network change. The result is empty when no interface
    /// qualifies.
    /// </summary>
    private static string NetworkFingerprint()
    {
        var values = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            var props = nic.GetIPProperties();
            var gateways = props.GatewayAddresses.Select(g => g.Address.ToString()).OrderBy(x => x).ToArray();
            if (gateways.Length == 0) continue;
            var addresses = props.UnicastAddresses
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254."))
                .Select(a => a.Address.ToString()).OrderBy(x => x).ToArray();
            values.Add($"{nic.Id}:{string.Join(",", addresses)}:{string.Join(",", gateways)}");
        }
        return string.Join(";", values.OrderBy(x => x));
    }

    /// <summary>
    /// Every 2 seconds compares the current fingerprint with the previous one; the first sample
    /// only sets the baseline. The debouncer is told the network is usable only when the
    /// fingerprint is non-empty and the OS reports a network as available.
    /// </summary>
    private async Task RunNetworkChangeLoopAsync(CancellationToken ct)
    {
        string? previous = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var current = NetworkFingerprint();
                if (previous is not null && current != previous) _networkRefresh.Signal(DateTimeOffset.UtcNow);
                previous = current;
                if (_networkRefresh.TryConsume(DateTimeOffset.UtcNow, current.Length > 0 && NetworkInterface.GetIsNetworkAvailable()))
                {
                AppendLog("Ağ değişikliği algılandı; yeni ağ için P2P ve signaling bağlantıları yenileniyor.");
                try
                {
                    await RefreshConnectionsAsync("Ağ değişikliği otomatik yenileme", ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    // Signals again so that the failed refresh is retried once the debouncer
                    // allows it, then rethrows to the 5-second retry below.
                    _networkRefresh.Signal(DateTimeOffset.UtcNow);
                    throw;
                }
                }
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                AppendLog($"Ağ değişimi izleyicisi yeniden deneyecek: {ex.Message}");
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            }
        }
    }

    /// <summary>
    /// With the secondary server disabled and no hairpin, only the primary server is listed. With
    /// hairpin, the primary is left out and the secondary (when its host is set) and the public
    /// fallback are added. The fallback is added only if it is not already in the list
    /// (case-insensitive). The UDP port range and the public IP hint are passed to the bridge on
    /// every call.
    /// </summary>
    private void UpdateStunUrls(AgentConfigRecord cfg)
    {
        var urls = new List<string>();
        if (!_primaryStunIsHairpin && !string.IsNullOrWhiteSpace(cfg.PrimaryStunHost))
            urls.Add($"stun:{cfg.PrimaryStunHost}:{cfg.PrimaryStunPort}");
        if (cfg.EnableSecondaryStun || _primaryStunIsHairpin)
        {
            if (!string.IsNullOrWhiteSpace(cfg.SecondaryStunHost))
                urls.Add($"stun:{cfg.SecondaryStunHost}:{cfg.SecondaryStunPort}");
        }

        if (cfg.EnableSecondaryStun || _primaryStunIsHairpin)
        {
            var fallback = $"stun:{NatDetector.FallbackPublicStunHost}:{NatDetector.FallbackPublicStunPort}";
            if (!urls.Contains(fallback, StringComparer.OrdinalIgnoreCase))
                urls.Add(fallback);
        }
        Bridge.SetStunUrls(urls);
        Bridge.SetP2pNetworkOptions(cfg.P2pUdpPortMin, cfg.P2pUdpPortMax, cfg.PublicIpHint);
    }

    /// <summary>
    /// The static handlers are detached first so no network signal arrives during shutdown. The
    /// loops are then cancelled and awaited with their exceptions ignored, after which the API,
    /// router, bridge and signaling client are disposed in that order. If StartAsync never ran,
    /// only the components are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_networkEventsSubscribed)
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _networkEventsSubscribed = false;
        }

        if (_bgCts != null)
        {
            await _bgCts.CancelAsync();
            _bgCts.Dispose();
        }

        if (_networkLoop is not null) try { await _networkLoop; } catch { }
        if (_authorizationLoop is not null) try { await _authorizationLoop; } catch { }
        if (_signalingLoop is not null) try { await _signalingLoop; } catch { }
        if (_maintenanceLoop is not null) try { await _maintenanceLoop; } catch { }
        await _localApi.DisposeAsync();
        await HostRouter.DisposeAsync();
        await Bridge.DisposeAsync();
        await _signaling.DisposeAsync();
    }
}
