/*
 * Runs a small HTTP API bound to the IPv4 loopback address and hands each request to the
 * AgentOrchestrator, which holds the store, the tunnel bridge and the tokens. Two route groups
 * split access: /api/v1 admits a request carrying either the app token or the admin token, while
 * /api/v1/admin admits only the admin token. Endpoints that change services follow one order:
 * validate input, write to the store, end live streams of a removed or disabled service, then
 * broadcast the new catalogs to peers. StartAsync builds and starts the host; DisposeAsync stops
 * it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using DorroMex.Core.Storage;
using DorroMex.Core.Tunnel;
using DorroMex.Protocol;
using DorroMex.Protocol.Models;

namespace DorroMex.Agent.Api;

/// <summary>Yerel HTTP API — 127.0.0.1 üzerinde dinler; uygulama benzersiz security token kullanır.</summary>
public sealed class LocalApiHost : IAsyncDisposable
{
    private readonly AgentOrchestrator _orch;
    private readonly ILogger<LocalApiHost> _logger;
    /// <summary>
    /// Null until StartAsync has completed, and reset to null on dispose.
    /// </summary>
    private Microsoft.AspNetCore.Builder.WebApplication? _app;

    public LocalApiHost(AgentOrchestrator orchestrator, ILogger<LocalApiHost> logger)
    {
        _orch = orchestrator;
        _logger = logger;
    }

    public async Task StartAsync(int port, CancellationToken ct)
    {
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();

        // ─── Uygulama & agent havuzu API'si (yalnız X-Ixsatro-Token, /api/v1) ───
        var api = app.MapGroup("/api/v1").AddEndpointFilter(async (ctx, next) =>
        {
            // Either token passes here, so admin callers can also use every app endpoint.
            if (!HasValidAppOrAdminToken(ctx.HttpContext))
                return Results.Unauthorized();
            return await next(ctx);
        });

        api.MapGet("/status", () => Results.Ok(_orch.GetStatus()));
        api.MapGet("/network-refresh", () => Results.Ok(new
        {
            monitoringActive = _orch.NetworkChangeMonitoringActive,
            lastRefreshUtc = _orch.LastRefreshUtc
        }));
        api.MapGet("/peers", () => Results.Ok(_orch.GetPeersStatus()));
        api.MapGet("/services", () => Results.Ok(_orch.GetServicesOverview()));
        api.MapPost("/services", async (RegisterEphemeralServiceRequest req) =>
        {
            // Ephemeral targets may be non-loopback hosts, unlike persistent services registered
            // through the admin route.
            if (!TargetValidator.IsValidTarget(req.TargetHost, req.TargetPort, loopbackOnly: false, out var err))
                return Results.BadRequest(new { error = err });
            var slug = AgentStore.NormalizeSlug(req.Slug);
            // The id comes from the normalized slug, so registering the same slug again yields the
            // same id.
            var id = "eph_" + slug;
            // A zero or negative TTL falls back to the protocol default before clamping, so 0
            // becomes the default, 7200 becomes 3600 and the result always lies between 1 and 3600
            // seconds.
            var ttl = Math.Clamp(req.TtlSeconds <= 0 ? ProtocolConstants.DefaultEphemeralServiceTtlSeconds : req.TtlSeconds, 1, 3600);
            var rec = _orch.Store.RegisterEphemeralService(new LocalServiceRecord(
                id,
                string.IsNullOrWhiteSpace(req.Name) ? slug : req.Name.Trim(),
                slug,
                req.TargetHost.Trim(),
                req.TargetPort,
                req.Protocol,
                true,
                IsEphemeral: true,
                AcceptSelfSignedUpstreamTls: req.AcceptSelfSignedUpstreamTls,
                ExpiresAtUtc: DateTimeOffset.UtcNow.AddSeconds(ttl),
                RegisteredByApp: req.AppName ?? "local-app"));
            await _orch.BroadcastServiceCatalogsAsync();
            return Results.Ok(rec);
        });
        api.MapDelete("/services/{id}", async (string id) =>
        {
            // App callers may only delete ephemeral entries; any id without the eph_ prefix is
            // refused with 403, leaving persistent services to the admin route.
            if (!id.StartsWith("eph_", StringComparison.Ordinal))
                return Results.StatusCode(403);
            // The record is looked up before removal because its slug is needed afterwards to end
            // its open streams.
            var removed = _orch.Store.ListAllPublishedServices().FirstOrDefault(s => s.Id == id);
            var ok = _orch.Store.RemoveEphemeralService(id);
            if (ok)
            {
                if (removed is not null)
                    await _orch.Bridge.TerminateServiceStreamsAsync(removed.Slug);
                await _orch.BroadcastServiceCatalogsAsync();
            }
            return ok ? Results.Ok(new { removed = true }) : Results.NotFound();
        });

        api.MapPost("/tunnels/{peerId}/connect", async (string peerId, CancellationToken reqCt) =>
        {
            try
            {
                // The request's own token is passed, so a client that disconnects cancels the
                // connection attempt.
                var session = await _orch.Bridge.EnsurePeerConnectedAsync(peerId, ct: reqCt);
                return Results.Ok(new { peerId, ConnectionKind = session.ConnectionKind.ToString(), session.LastDiagnosticTr });
            }
            catch (Exception ex)
            {
                // Any failure to reach the peer is reported as 502 with the exception message as
                // detail.
                return Results.Problem(ex.Message, statusCode: 502, title: "P2P bağlantısı kurulamadı");
            }
        });

        api.MapGet("/events", async (HttpContext ctx) =>
        {
            ctx.Response.Headers.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            // The subscription is taken before the hello event is written so no event published in
            // between is lost, and the finally block releases it however the stream ends.
            var (subId, reader) = _orch.SubscribeSse();
            try
            {
                // Each message uses the event-stream framing of a data line ended by a blank line;
                // flushing after every write pushes it to the client at once instead of leaving it
                // buffered.
                await ctx.Response.WriteAsync($"data: {JsonSerializer.Serialize(new { type = "hello", status = _orch.GetStatus() }, SignalingJson.Options)}\n\n", ctx.RequestAborted);
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                await foreach (var line in reader.ReadAllAsync(ctx.RequestAborted))
                {
                    await ctx.Response.WriteAsync($"data: {line}\n\n", ctx.RequestAborted);
                    await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                _orch.UnsubscribeSse(subId);
            }
        });

        // ─── Yönetim API'si (/api/v1/admin, yalnız X-Ixsatro-Admin-Token) ───
        var admin = app.MapGroup("/api/v1/admin").AddEndpointFilter(async (ctx, next) =>
        {
            // Admin endpoints sit on their own group, so only this filter guards them; a valid app
            // token without an admin token gets 403, and no valid token at all gets 401.
            if (!HasValidAdminToken(ctx.HttpContext))
                return HasValidAppTokenOnly(ctx.HttpContext)
                    ? Results.StatusCode((int)HttpStatusCode.Forbidden)
                    : Results.Unauthorized();
            return await next(ctx);
        });

        admin.MapGet("/config", () => Results.Ok(_orch.Store.GetConfig()));
        admin.MapPost("/config", async (AgentConfigRecord cfg) =>
        {
            await _orch.TriggerReconnectWithNewConfigAsync(cfg);
            // The submitted config is echoed back as received.
            return Results.Ok(cfg);
        });

        admin.MapPost("/refresh", async (CancellationToken reqCt) =>
        {
            // The returned count is the number of peers that were reconnected.
            var n = await _orch.RefreshConnectionsAsync("Manuel bağlantı yenileme", reqCt);
            return Results.Ok(new { refreshed = true, peersReconnected = n, nextDailyRefreshLocal = _orch.NextDailyRefreshLocal });
        });

        // The app token is readable only through this admin route.
        admin.MapGet("/tokens", () => Results.Ok(new
        {
            appToken = _orch.Tokens.AppToken
        }));

        admin.MapGet("/logs", () => Results.Ok(_orch.GetRecentLogs()));

        admin.MapPost("/pair/create", async (PeerAclScope acl, CancellationToken reqCt) =>
        {
            try { return Results.Ok(await _orch.CreatePairingCodeAsync(acl, reqCt)); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        admin.MapPost("/pair/accept", async (PairAcceptPayload req, CancellationToken reqCt) =>
        {
            try { return Results.Ok(await _orch.AcceptPairingCodeAsync(req.PairingCode, reqCt)); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        admin.MapPut("/peers/{peerId}/acl", async (string peerId, UpdateAclRequest req) =>
        {
            // Üyelik temelli eşleşmelerde erişim izinleri merkezî siteye aittir, burada değiştirilmez.
            var trusted = _orch.Store.GetPeerTrust(peerId);
            // A peer whose outbound ACL carries an expiry date is refused with 400, so its
            // permissions are not changed locally.
            if (trusted?.OutboundAcl.ValidUntilUtc is not null)
                return Results.BadRequest(new { error = "Üyelik erişim izinlerini p2p.portal.example üzerinden değiştirin." });

            var scope = new PeerAclScope(req.AllSharedServices,
                req.AllowedServiceSlugs ?? new List<string>());
            await _orch.Bridge.UpdatePeerAclAsync(peerId, scope, req.KeepAlive);
            await _orch.BroadcastServiceCatalogsAsync();
            return Results.Ok(new { updated = true });
        });

        admin.MapDelete("/peers/{peerId}", async (string peerId, CancellationToken reqCt) =>
        {
            await _orch.RevokePeerAsync(peerId, reqCt);
            return Results.Ok(new { revoked = true });
        });

        admin.MapPost("/services", async (UpsertPersistentServiceRequest req) =>
        {
            // Persistent services must point at a loopback target.
            if (!TargetValidator.IsValidTarget(req.TargetHost, req.TargetPort, loopbackOnly: true, out var err))
                return Results.BadRequest(new { error = err });
            var slug = AgentStore.NormalizeSlug(req.Slug);
            var existing = _orch.Store.FindServiceBySlug(slug);
            // With no id supplied, an existing persistent service with the same slug keeps its id;
            // otherwise a new one is cut to 16 characters, which is svc_ followed by the first 12
            // hex digits of a fresh GUID.
            var id = string.IsNullOrWhiteSpace(req.Id)
                ? (existing is not null && !existing.IsEphemeral ? existing.Id : $"svc_{Guid.NewGuid():N}"[..16])
                : req.Id;
            // A slug owned by another persistent service with a different id returns 409; an
            // ephemeral entry with that slug does not block the write.
            if (existing is not null && !existing.IsEphemeral && !string.Equals(existing.Id, id, StringComparison.Ordinal))
                return Results.Conflict(new { error = $"'{slug}' kısa adı başka bir servis tarafından kullanılıyor." });

            var rec = new LocalServiceRecord(id,
                string.IsNullOrWhiteSpace(req.Name) ? slug : req.Name.Trim(),
                slug,
                req.TargetHost.Trim(),
                req.TargetPort,
                req.Protocol,
                req.Enabled,
                IsEphemeral: false,
                AcceptSelfSignedUpstreamTls: req.AcceptSelfSignedUpstreamTls);
            _orch.Store.UpsertPersistentService(rec);
            // Disabling a service ends its active streams before peers see the updated catalog.
            if (!rec.Enabled)
                await _orch.Bridge.TerminateServiceStreamsAsync(rec.Slug);
            await _orch.BroadcastServiceCatalogsAsync();
            return Results.Ok(rec);
        });
        admin.MapDelete("/services/{id}", async (string id) =>
        {
            var removed = _orch.Store.ListAllPublishedServices().FirstOrDefault(s => s.Id == id);
            // The persistent store is tried first; the ephemeral removal runs only if no
            // persistent service had that id.
            var ok = _orch.Store.DeletePersistentService(id) || _orch.Store.RemoveEphemeralService(id);
            if (ok)
            {
                if (removed is not null)
                    await _orch.Bridge.TerminateServiceStreamsAsync(removed.Slug);
                await _orch.BroadcastServiceCatalogsAsync();
            }
            return ok ? Results.Ok(new { removed = true }) : Results.NotFound();
        });
        admin.MapPut("/remote-services/{peerId}/{slug}/port", (string peerId, string slug, SetRemotePortRequest req) =>
        {
            // MinPort is 0 and MaxPort is 65535, so the accepted range is 1024 to 65535 and, for
            // example, 80 is rejected.
            if (req.LocalPort < IPEndPoint.MinPort + 1024 || req.LocalPort > IPEndPoint.MaxPort)
                return Results.BadRequest(new { error = "Yerel port 1024-65535 arasında olmalıdır." });
            var remote = _orch.Bridge.GetRemoteServicesForPeer(peerId)
                .FirstOrDefault(s => string.Equals(s.Slug, slug, StringComparison.OrdinalIgnoreCase));
            if (remote is null)
                return Results.NotFound();
            // The preferred port is stored before the listener is created, and the response
            // reports the port that the listener call returns.
            _orch.Store.SetPreferredRemotePort(peerId, slug, req.LocalPort);
            var port = _orch.Bridge.EnsureRemoteTcpListener(remote, req.LocalPort);
            return Results.Ok(new { localPort = port });
        });

        // _app is set only after a successful start; a host that fails to start is disposed here.
        try { await app.StartAsync(ct); }
        catch { await app.DisposeAsync(); throw; }
        _app = app;
        _logger.LogInformation("DorroMex Yerel API 127.0.0.1:{Port} üzerinde dinliyor.", port);
    }

    public sealed record RegisterEphemeralServiceRequest(string Name, string Slug, string TargetHost, int TargetPort, ServiceProtocol Protocol = ServiceProtocol.Tcp, int TtlSeconds = ProtocolConstants.DefaultEphemeralServiceTtlSeconds, bool AcceptSelfSignedUpstreamTls = false, string? AppName = null);
    public sealed record UpsertPersistentServiceRequest(string? Id, string Name, string Slug, string TargetHost, int TargetPort, ServiceProtocol Protocol = ServiceProtocol.Tcp, bool Enabled = true, bool AcceptSelfSignedUpstreamTls = false);
    public sealed record UpdateAclRequest(bool AllSharedServices, List<string> AllowedServiceSlugs, bool? KeepAlive = null);
    public sealed record SetRemotePortRequest(int LocalPort);

    private bool HasValidAdminToken(HttpContext ctx)
    {
        // A header sent more than once is joined into one comma-separated string, which will not
        // match the stored token.
        if (!ctx.Request.Headers.TryGetValue(ProtocolConstants.AdminTokenHeader, out var h)) return false;
        return FixedEquals(h.ToString(), _orch.Tokens.AdminToken);
    }

    private bool HasValidAppTokenOnly(HttpContext ctx)
    {
        if (!ctx.Request.Headers.TryGetValue(ProtocolConstants.AppTokenHeader, out var h)) return false;
        return FixedEquals(h.ToString(), _orch.Tokens.AppToken);
    }

    private bool HasValidAppOrAdminToken(HttpContext ctx) => HasValidAdminToken(ctx) || HasValidAppTokenOnly(ctx);

    /// <summary>
    /// Both strings are compared as UTF-8 bytes; FixedTimeEquals takes the same time wherever the
    /// bytes differ, and the length check covers inputs of unequal size.
    /// </summary>
    private static bool FixedEquals(string a, string b)
    {
        var ab = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        return ab.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ab, bb);
    }

    public async ValueTask DisposeAsync()
    {
        // Does nothing when the host never started or was already disposed; errors from StopAsync
        // are ignored so the host is still disposed.
        if (_app is not null)
        {
            try { await _app.StopAsync(); } catch { /* best-effort */ }
            await _app.DisposeAsync();
            _app = null;
        }
    }
}
