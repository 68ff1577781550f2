/*
 * Runs a loopback-only web server that maps Host names like <service>.router.host.example or
 * <service>.<peer>.localhost to remote services listed by TunnelBridgeManager, then forwards HTTP
 * and WebSocket traffic to them. StartAsync tries the primary port, then the fallback port, then
 * an OS-chosen port. For each request, HandleRequestAsync parses the host labels and looks the
 * service up, then either answers with an error or conflict page or hands off to the HTTP or
 * WebSocket proxy. Upstream connections are streams opened through the bridge, not sockets to the
 * URI's host. HTTP invokers are pooled per peer and service, and a peer's invokers are dropped
 * when the bridge reports that its services changed.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HostFiltering;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DorroMex.Core.Tunnel;
using DorroMex.Protocol.Models;
using DorroMex.Core.Storage;

namespace DorroMex.Core.Proxy;

public sealed class LocalHostRouter : IAsyncDisposable
{
    private readonly TunnelBridgeManager _bridge;
    private readonly ILogger<LocalHostRouter> _logger;
    private WebApplication? _app;
    /// <summary>
    /// Keyed by the string built in GetOrCreatePooledInvoker, which starts with the peer device id
    /// so InvalidatePeerPools can find a peer's entries by prefix.
    /// </summary>
    private readonly ConcurrentDictionary<string, HttpMessageInvoker> _pooledClients = new();

    /// <summary>
    /// Stays 0 if StartAsync never managed to bind a port.
    /// </summary>
    public int ActivePort { get; private set; }
    public bool IsFallbackPort { get; private set; }
    public bool IsRunning => _app != null;

    public LocalHostRouter(TunnelBridgeManager bridge, ILogger<LocalHostRouter> logger)
    {
        _bridge = bridge;
        _logger = logger;
        
        // Unhooked in DisposeAsync, so disposal cannot race with pool invalidation.
        _bridge.OnRemoteServicesChanged += InvalidatePeerPools;
    }

    public async Task StartAsync(int primaryPort, int fallbackPort, CancellationToken ct)
    {
        if (await TryStartOnPortAsync(primaryPort, ct))
        {
            ActivePort = primaryPort;
            IsFallbackPort = false;
            _logger.LogInformation("Yerel Host Router 127.0.0.1 / [::1]:{Port} üzerinde başlatıldı.", ActivePort);
            return;
        }

        _logger.LogWarning("127.0.0.1:{Primary} portu başka uygulama tarafından kullanılıyor; yedek porta ({Fallback}) geçiliyor.", primaryPort, fallbackPort);
        if (await TryStartOnPortAsync(fallbackPort, ct))
        {
            ActivePort = fallbackPort;
            IsFallbackPort = true;
            _logger.LogInformation("Yerel Host Router yedek port 127.0.0.1 / [::1]:{Port} üzerinde başlatıldı.", ActivePort);
            return;
        }

        // Last resort: port 0 lets the OS pick a free port, which is read back from the app's
        // bound URL. If this also fails, ActivePort stays 0, IsRunning stays false and no
        // exception is raised.
        if (await TryStartOnPortAsync(0, ct))
        {
            ActivePort = new Uri(_app!.Urls.First()).Port;
            IsFallbackPort = true;
            _logger.LogWarning("Yedek port da doluydu; Host Router 127.0.0.1:{Port} üzerinde başlatıldı.", ActivePort);
        }
    }

    public string BuildHostUrl(string serviceSlug, string? peerSlug = null)
    {
        string host = string.IsNullOrWhiteSpace(peerSlug) 
            ? $"{serviceSlug}.router.host.example" 
            : $"{serviceSlug}.{peerSlug}.router.host.example";
        return ActivePort == 80 ? $"http://{host}" : $"http://{host}:{ActivePort}";
    }

    public string BuildLocalhostUrl(string serviceSlug, string? peerSlug = null)
    {
        string host = string.IsNullOrWhiteSpace(peerSlug)
            ? $"{serviceSlug}.localhost"
            : $"{serviceSlug}.{peerSlug}.localhost";
        return ActivePort == 80 ? $"http://{host}" : $"http://{host}:{ActivePort}";
    }

    private async Task<bool> TryStartOnPortAsync(int port, CancellationToken ct)
    {
        // IPv6 is skipped for port 0, so only one dynamic port is chosen and Urls.First() names
        // it. Otherwise each listener could get its own port. If binding both loopbacks fails, an
        // IPv4-only attempt follows.
        if (port > 0 && await TryStartCoreAsync(port, bindIPv6: true, ct)) return true;
        return await TryStartCoreAsync(port, bindIPv6: false, ct);
    }

    private async Task<bool> TryStartCoreAsync(int port, bool bindIPv6, CancellationToken ct)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Every Host value must be accepted, because routing reads service and peer labels from
        // the Host header.
        builder.Configuration["AllowedHosts"] = "*";
        builder.Services.Configure<HostFilteringOptions>(o =>
        {
            o.AllowedHosts.Clear();
            o.AllowedHosts.Add("*");
        });
        // The router's internal web host writes no log output; this class logs through its own
        // ILogger.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            // Listens only on loopback addresses, never on external interfaces.
            k.Listen(IPAddress.Loopback, port);
            if (bindIPv6) k.Listen(IPAddress.IPv6Loopback, port);
        });

        var app = builder.Build();
        app.UseWebSockets();
        app.Run(HandleRequestAsync);

        try
        {
            await app.StartAsync(ct);
            // _app is set only after a successful start, so IsRunning and ActivePort reflect a
            // working listener.
            _app = app;
            return true;
        }
        catch (Exception)
        {
            // A failed start, for example a port already in use, disposes the half-built app and
            // returns false so the caller can try the next port.
            await app.DisposeAsync();
            return false;
        }
    }

    private async Task HandleRequestAsync(HttpContext ctx)
    {
        string incomingHost = ctx.Request.Host.Host ?? string.Empty;
        string incomingHostWithPort = ctx.Request.Host.Value ?? incomingHost;

        // Host names that don't end in a known suffix get a 404 that shows the active port and the
        // expected address forms.
        if (!TryParseRoutingLabels(incomingHost, out string serviceSlug, out string? peerSlug, out bool isLocalhostDomain))
        {
            ctx.Response.StatusCode = 404;
            await ctx.Response.WriteAsync($"DorroMex Host Router aktif (port {ActivePort}). Beklenen adres: <servis>.router.host.example veya <servis>.localhost");
            return;
        }

        // With no peer label, every peer's service with that slug matches. With a peer label, only
        // that peer's service matches. Both comparisons ignore case.
        var matches = _bridge.GetAllRemoteServices()
            .Where(s =>
                string.Equals(s.Slug, serviceSlug, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrEmpty(peerSlug) || string.Equals(s.PeerSlug, peerSlug, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        if (matches.Count == 0)
        {
            ctx.Response.StatusCode = 502;
            await ctx.Response.WriteAsync($"'{serviceSlug}' adlı uzak servis bulunamadı veya eşleşmiş cihaz çevrimdışı.");
            return;
        }

        // An ambiguous slug gets a 409 page with one link per peer. Each link uses the same domain
        // style as the incoming request, and all values are HTML-encoded.
        if (matches.Count > 1)
        {
            ctx.Response.StatusCode = 409;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            
            var encodedServiceSlug = WebUtility.HtmlEncode(serviceSlug);
            var links = string.Join("", matches.Select(m => {
                string hrefUrl = isLocalhostDomain ? BuildLocalhostUrl(m.Slug, m.PeerSlug) : BuildHostUrl(m.Slug, m.PeerSlug);
                var encodedHref = WebUtility.HtmlEncode(hrefUrl);
                var encodedDev = WebUtility.HtmlEncode(m.PeerDeviceName);
                return $"<li><a href=\"{encodedHref}\">{encodedDev} — {encodedHref}</a></li>";
            }));
            
            await ctx.Response.WriteAsync($"<html><body><h2>Servis adı çakışması ({encodedServiceSlug})</h2><p>Birden fazla cihaz bu isimde servis paylaşıyor. Lütfen cihaz ön ekli adresi seçin:</p><ul>{links}</ul></body></html>");
            return;
        }

        var target = matches[0];
        // Raw TCP services can't be proxied over HTTP, so the reply points the user to the local
        // port the bridge bound for that service.
        if (target.Protocol == ServiceProtocol.Tcp)
        {
            var boundPort = _bridge.GetBoundRemoteTcpPort(target.PeerDeviceId, target.Slug);
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsync($"'{target.Name}' ham TCP servisidir. Lütfen 127.0.0.1:{boundPort} üzerinden bağlanın.");
            return;
        }

        if (ctx.WebSockets.IsWebSocketRequest)
            await ProxyWebSocketAsync(ctx, target);
        else
            await ProxyHttpAsync(ctx, target, incomingHostWithPort);
    }

    private static readonly HashSet<string> HopByHopHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection", "Keep-Alive", "Proxy-Authenticate", "Proxy-Authorization", "TE", "Trailers", "Transfer-Encoding", "Upgrade"
    };

    private async Task ProxyHttpAsync(HttpContext ctx, RemoteServiceDescriptor target, string incomingHostWithPort)
    {
        // The upstream host only sets the URI and Host header. The connection itself is opened by
        // ConnectCallback through the bridge, which ignores the URI's endpoint.
        string upstreamHost = string.IsNullOrWhiteSpace(target.UpstreamHostHeader) ? "localhost" : target.UpstreamHostHeader;
        string scheme = target.Protocol == ServiceProtocol.Https ? "https" : "http";

        // Havuzdan yeniden kullanılabilir bağlantı istemcisi al
        var client = GetOrCreatePooledInvoker(target);

        var upstreamUri = new Uri($"{scheme}://{upstreamHost}{ctx.Request.PathBase}{ctx.Request.Path}{ctx.Request.QueryString}");
        using var reqMsg = new HttpRequestMessage(new HttpMethod(ctx.Request.Method), upstreamUri);

        // İstek gövdesini stream olarak aktar
        if ((ctx.Request.ContentLength is > 0) || ctx.Request.Headers.ContainsKey("Transfer-Encoding"))
        {
            // A body is attached only when one is declared, so bodiless requests such as GET are
            // sent without content.
            reqMsg.Content = new StreamContent(ctx.Request.Body);
        }

        foreach (var h in ctx.Request.Headers)
        {
            if (h.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) || HopByHopHeaders.Contains(h.Key)) continue;
            // Headers such as Content-Type are rejected on the request header collection and go to
            // the content headers instead. They are dropped when there is no body.
            if (!reqMsg.Headers.TryAddWithoutValidation(h.Key, h.Value.ToArray()))
            {
                reqMsg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value.ToArray());
            }
        }

        // Set after the copy loop, which skipped the client's Host, so the upstream sees its own
        // host name.
        reqMsg.Headers.Host = upstreamHost;
        // Tells the upstream which router address the browser used, including the port.
        reqMsg.Headers.TryAddWithoutValidation("X-Forwarded-Host", incomingHostWithPort);
        reqMsg.Headers.TryAddWithoutValidation("X-Forwarded-Proto", ctx.Request.Scheme);

        HttpResponseMessage respMsg;
        try
        {
            respMsg = await client.SendAsync(reqMsg, ctx.RequestAborted);
        }
        catch (Exception ex)
        {
            // A tunnel or connection failure becomes a 502 that includes the exception message.
            ctx.Response.StatusCode = 502;
            await ctx.Response.WriteAsync($"P2P uzak servisine erişilemedi: {ex.Message}");
            return;
        }

        using (respMsg)
        {
            ctx.Response.StatusCode = (int)respMsg.StatusCode;

            foreach (var h in respMsg.Headers)
            {
                if (HopByHopHeaders.Contains(h.Key)) continue;
                if (h.Key.Equals("Location", StringComparison.OrdinalIgnoreCase))
                {
                    // Redirects that point to the upstream are rewritten to the router address.
                    // This works because AllowAutoRedirect is off, so redirects reach the browser.
                    var rewritten = RewriteLocationHeader(h.Value.FirstOrDefault(), upstreamHost, incomingHostWithPort);
                    if (rewritten is not null) ctx.Response.Headers.Location = rewritten;
                    continue;
                }
                ctx.Response.Headers[h.Key] = h.Value.ToArray();
            }
            // Content headers such as Content-Type and Content-Length are kept in a separate
            // collection from respMsg.Headers, so they are copied on their own.
            foreach (var h in respMsg.Content.Headers)
            {
                if (HopByHopHeaders.Contains(h.Key)) continue;
                ctx.Response.Headers[h.Key] = h.Value.ToArray();
            }

            await respMsg.Content.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
        }
    }

    private async Task ProxyWebSocketAsync(HttpContext ctx, RemoteServiceDescriptor target)
    {
        string upstreamHost = string.IsNullOrWhiteSpace(target.UpstreamHostHeader) ? "localhost" : target.UpstreamHostHeader;
        string scheme = target.Protocol == ServiceProtocol.Https ? "wss" : "ws";
        var upstreamUri = new Uri($"{scheme}://{upstreamHost}{ctx.Request.PathBase}{ctx.Request.Path}{ctx.Request.QueryString}");

        // Uses a dedicated handler and invoker rather than the pool. Both are disposed when the
        // method returns, so the tunnel stream lasts only as long as this WebSocket session.
        using var handler = CreateP2PHttpHandler(target);
        using var invoker = new HttpMessageInvoker(handler);

        using var upstreamWs = new System.Net.WebSockets.ClientWebSocket();
        upstreamWs.Options.SetRequestHeader("Host", upstreamHost);
        foreach (var h in ctx.Request.Headers)
        {
            // Sec-WebSocket-* headers are skipped because ClientWebSocket writes its own handshake
            // headers. Subprotocols are passed on separately below.
            if (h.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) || HopByHopHeaders.Contains(h.Key) || h.Key.StartsWith("Sec-WebSocket-", StringComparison.OrdinalIgnoreCase)) continue;
            // Headers that ClientWebSocket refuses are quietly left out.
            try { upstreamWs.Options.SetRequestHeader(h.Key, h.Value.ToString()); } catch { }
        }
        foreach (var subProtocol in ctx.WebSockets.WebSocketRequestedProtocols) upstreamWs.Options.AddSubProtocol(subProtocol);

        // The upstream is connected before the client is accepted, so a failure can still be
        // reported as a plain HTTP 502 instead of a broken upgrade.
        try
        {
            await upstreamWs.ConnectAsync(upstreamUri, invoker, ctx.RequestAborted);
        }
        catch (Exception ex)
        {
            ctx.Response.StatusCode = 502;
            await ctx.Response.WriteAsync($"WebSocket P2P bağlantısı kurulamadı: {ex.Message}");
            return;
        }

        // Accepts with the subprotocol the upstream chose, so both ends agree on it.
        using var clientWs = await ctx.WebSockets.AcceptWebSocketAsync(upstreamWs.SubProtocol);

        // Returns as soon as either direction stops. The using declarations then dispose both
        // sockets, which ends the other pump through its catch.
        await Task.WhenAny(
            PumpWebSocketAsync(clientWs, upstreamWs, ctx.RequestAborted),
            PumpWebSocketAsync(upstreamWs, clientWs, ctx.RequestAborted));
    }

    private HttpMessageInvoker GetOrCreatePooledInvoker(RemoteServiceDescriptor target)
    {
        // Includes protocol and TLS flag because each changes the handler, for example
        // "dev1|web|Https|True". The peer id comes first for prefix matching.
        string key = $"{target.PeerDeviceId}|{target.Slug}|{target.Protocol}|{target.AcceptSelfSignedUpstreamTls}";
        return _pooledClients.GetOrAdd(key, _ => new HttpMessageInvoker(CreateP2PHttpHandler(target), disposeHandler: true));
    }

    private void InvalidatePeerPools(string peerDeviceId)
    {
        // Matches on the "peerId|" prefix and takes a snapshot with ToList before removing
        // entries. Disposing an invoker also disposes its handler and pooled tunnel connections.
        foreach (var kvp in _pooledClients.Where(k => k.Key.StartsWith(peerDeviceId + "|", StringComparison.Ordinal)).ToList())
        {
            if (_pooledClients.TryRemove(kvp.Key, out var client))
            {
                client.Dispose();
            }
        }
    }

    private SocketsHttpHandler CreateP2PHttpHandler(RemoteServiceDescriptor target)
    {
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(45),
            ConnectCallback = async (_, ct) =>
            {
                var channelStream = await _bridge.OpenRemoteStreamAsync(target.PeerDeviceId, target.Slug, ct);
                return new P2PChannelStream(channelStream);
            }
        };

        // When the descriptor sets this flag, the callback returns true for every upstream
        // certificate.
        if (target.AcceptSelfSignedUpstreamTls)
            handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;

        return handler;
    }

    private static async Task PumpWebSocketAsync(System.Net.WebSockets.WebSocket source, System.Net.WebSockets.WebSocket dest, CancellationToken ct)
    {
        // Messages larger than 16 KB arrive in several receives. EndOfMessage is forwarded with
        // each piece, so message boundaries survive.
        var buf = new byte[16 * 1024];
        try
        {
            while (source.State == System.Net.WebSockets.WebSocketState.Open && dest.State == System.Net.WebSockets.WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await source.ReceiveAsync(buf, ct);
                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                {
                    // A received Close is passed on as a close of the other side's output, using
                    // NormalClosure when no status came. Then this direction stops.
                    if (dest.State == System.Net.WebSockets.WebSocketState.Open)
                        await dest.CloseOutputAsync(result.CloseStatus ?? System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, result.CloseStatusDescription, ct);
                    break;
                }
                await dest.SendAsync(buf.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage, ct);
            }
        }
        catch { }
    }

    private static string? RewriteLocationHeader(string? location, string upstreamHost, string incomingHostWithPort)
    {
        // Null or blank locations come back unchanged. A null result leaves Location unset in
        // ProxyHttpAsync.
        if (string.IsNullOrWhiteSpace(location)) return location;
        if (Uri.TryCreate(location, UriKind.Absolute, out var uri))
        {
            var locHost = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
            if (string.Equals(locHost, upstreamHost, StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                return $"http://{incomingHostWithPort}{uri.PathAndQuery}{uri.Fragment}";
        }
        // Relative locations and other hosts pass through unchanged.
        return location;
    }

    private static bool TryParseRoutingLabels(string host, out string serviceSlug, out string? peerSlug, out bool isLocalhostDomain)
    {
        serviceSlug = string.Empty;
        peerSlug = null;
        isLocalhostDomain = false;

        if (string.IsNullOrWhiteSpace(host)) return false;

        string normalized = host.Trim().ToLowerInvariant();
        string? prefix = null;

        const string baseSuffix = ".router.host.example";
        const string localhostSuffix = ".localhost";

        // A bare "localhost" has no leading dot, so neither suffix matches and parsing fails.
        if (normalized.EndsWith(baseSuffix, StringComparison.Ordinal))
        {
            prefix = normalized[..^baseSuffix.Length];
            isLocalhostDomain = false;
        }
        else if (normalized.EndsWith(localhostSuffix, StringComparison.Ordinal))
        {
            prefix = normalized[..^localhostSuffix.Length];
            isLocalhostDomain = true;
        }

        if (string.IsNullOrWhiteSpace(prefix)) return false;

        // With three or more labels only the first two count: "a.b.c.localhost" gives service "a"
        // and peer "b". A prefix of only dots yields no parts and fails.
        string[] parts = prefix.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
        {
            serviceSlug = AgentStore.NormalizeSlug(parts[0]);
            return true;
        }
        if (parts.Length >= 2)
        {
            serviceSlug = AgentStore.NormalizeSlug(parts[0]);
            peerSlug = AgentStore.NormalizeSlug(parts[1]);
            return true;
        }
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        _bridge.OnRemoteServicesChanged -= InvalidatePeerPools;
        // Disposes every pooled invoker and its handler before the web host is stopped.
        foreach (var kvp in _pooledClients) kvp.Value.Dispose();
        _pooledClients.Clear();

        if (_app != null)
        {
            // Errors during stop are ignored so that disposal still happens.
            try { await _app.StopAsync(); } catch { }
            await _app.DisposeAsync();
            _app = null;
        }
    }
}
