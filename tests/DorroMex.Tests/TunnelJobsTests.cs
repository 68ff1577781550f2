/*
 * Integration tests that start an in-process server and agents, pair the agents, and check that
 * services one agent publishes can be reached through the other, over HTTP, WebSocket and raw TCP.
 * Local helpers start the upstreams: a Kestrel app with hello, echo, redirect and WebSocket
 * routes, and a TCP echo listener. Requests reach the consumer's host router by connecting to
 * loopback on its router port and choosing the Host header. LocalPortAsync polls the consumer's
 * remote-service list until a slug is bound and returns its TCP listener port. Each test builds
 * its own server and agents and disposes them through await using.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DorroMex.Tests;

/// <summary>Two agents paired through the stand-in; the provider publishes the test's own servers.</summary>
public class TunnelJobsTests
{
    /// <summary>
    /// Listens on a loopback port from Net.FreeTcpPort, and the caller owns disposing the returned
    /// app. /hello answers 201 and echoes back the query string and the Host header it received, so
    /// a test can check that the query passed through and what Host reached the upstream. /redirect
    /// returns an absolute URL on the upstream's own port, which makes any Location rewriting by
    /// the router visible.
    /// </summary>
    private static async Task<(WebApplication App, int Port)> StartWebAsync()
    {
        var port = Net.FreeTcpPort();
        var builder = WebApplication.CreateSlimBuilder();
        // Without providers the app writes no log output into the test run.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.UseWebSockets();
        app.MapGet("/hello", (HttpContext c) =>
        {
            c.Response.Headers["X-Upstream-Host"] = c.Request.Host.Value;
            return Results.Text($"merhaba {c.Request.QueryString}", statusCode: 201);
        });
        // The whole request body is read before the reply is written, so the response shows that a
        // POST body crossed the tunnel intact.
        app.MapPost("/echo", async c => await c.Response.WriteAsync("echo:" + await new StreamReader(c.Request.Body).ReadToEndAsync()));
        app.MapGet("/redirect", () => Results.Redirect($"http://127.0.0.1:{port}/hello"));
        app.Map("/ws", async c =>
        {
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[1024];
            // Only one ReceiveAsync is made into a 1024-byte buffer, so the single short message
            // each test sends is echoed in one frame, and then the socket is closed.
            var received = await ws.ReceiveAsync(buffer, default);
            await ws.SendAsync(buffer.AsMemory(0, received.Count), WebSocketMessageType.Text, true, default);
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
        });
        await app.StartAsync();
        return (app, port);
    }

    /// <summary>Echoes bytes as they arrive and closes once the client has half-closed.</summary>
    private static int StartEcho()
    {
        // Port 0 lets the OS choose, and the chosen port is read back from LocalEndpoint once
        // Start has bound it. The accept loop has no exit and keeps running in the background.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                // Each connection runs in its own task, so several streams can be open at once, as
                // the ACL test needs. A read of 0 bytes means the client half-closed, which ends
                // the loop, and the using then closes the connection. A reset peer surfaces as
                // IOException and is ignored.
                _ = Task.Run(async () =>
                {
                    using var _ = client;
                    var stream = client.GetStream();
                    var buffer = new byte[4096];
                    try
                    {
                        int n;
                        while ((n = await stream.ReadAsync(buffer)) > 0) await stream.WriteAsync(buffer.AsMemory(0, n));
                    }
                    catch (IOException) { }
                });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static async Task<HttpResponseMessage> ViaRouterAsync(TestAgent consumer, string host, string path, HttpMethod? method = null, HttpContent? content = null)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false });
        var request = new HttpRequestMessage(method ?? HttpMethod.Get, $"http://127.0.0.1:{consumer.RouterPort}{path}") { Content = content };
        request.Headers.Host = $"{host}:{consumer.RouterPort}";
        return await client.SendAsync(request);
    }

    private static async Task<int> LocalPortAsync(TestAgent consumer, string slug)
    {
        JsonElement? binding = null;
        // The cast to JsonElement? makes FirstOrDefault yield null when no entry has the slug,
        // instead of a default struct, so the poll keeps going until the binding exists.
        await Net.WaitUntilAsync(async () => (binding = (await consumer.RemoteServicesAsync()).Cast<JsonElement?>()
            .FirstOrDefault(s => s!.Value.GetProperty("slug").GetString() == slug)) is not null);
        return binding!.Value.GetProperty("localTcpPort").GetInt32();
    }

    private static async Task<TcpClient> OpenEchoingAsync(int port)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        await AssertEchoesAsync(client);
        return client;
    }

    /// <summary>
    /// Exactly four bytes are sent and awaited for up to 20 seconds. If the tunnel closes first,
    /// ReadExactlyAsync throws instead of returning short data, and the test fails.
    /// </summary>
    private static async Task AssertEchoesAsync(TcpClient client)
    {
        var stream = client.GetStream();
        await stream.WriteAsync("ping"u8.ToArray());
        var buffer = new byte[4];
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
    }

    /// <summary>
    /// A read of 0 bytes means a clean end, and an IOException from a reset is also accepted. A
    /// timeout throws TimeoutException, and any data that arrives instead fails the assertion.
    /// </summary>
    private static async Task AssertEndsAsync(TcpClient client, int seconds = 15)
    {
        try { Assert.Equal(0, await client.GetStream().ReadAsync(new byte[16]).AsTask().WaitAsync(TimeSpan.FromSeconds(seconds))); }
        catch (IOException) { /* reset also ends it */ }
    }

    /// <summary>
    /// Connecting to a paired peer reports LanDirect at once. The peer view then has to show
    /// LanDirect with a numeric rttMs, and status must count one active tunnel.
    /// </summary>
    [Fact]
    public async Task Connect_BringsTheSessionUpLanDirect_UnknownPeerGives502()
    {
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        await TestAgent.PairAsync(a, b, TestAgent.AllServices);

        var connected = await b.App.PostAsync($"/api/v1/tunnels/{a.Id}/connect", null);
        Assert.Equal("LanDirect", (await connected.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("connectionKind").GetString());
        await Net.WaitUntilAsync(async () =>
        {
            var peer = (await b.PeerAsync(a.Id))!.Value;
            return peer.GetProperty("connectionKind").GetString() == "LanDirect" && peer.GetProperty("rttMs").ValueKind == JsonValueKind.Number;
        });
        Assert.Equal(1, (await b.GetAsync("/api/v1/status")).GetProperty("activeTunnelCount").GetInt32());

        // An unknown peer id gives 502 rather than 404, and the id appears in the problem detail.
        var unknown = await b.App.PostAsync("/api/v1/tunnels/odx_unknown/connect", null);
        Assert.Equal(HttpStatusCode.BadGateway, unknown.StatusCode);
        Assert.Contains("odx_unknown", (await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString());
    }

    [Fact]
    public async Task HostRouter_ProxiesHttpAndWebSocket_RewritesLocation_AndAnswersErrorPaths()
    {
        var (web, webPort) = await StartWebAsync();
        await using var _ = web;
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        await a.PublishAsync("web", webPort);
        await a.PublishAsync("ssh", Net.FreeTcpPort(), "Tcp");
        await TestAgent.PairAsync(a, b, TestAgent.AllServices);
        var sshPort = await LocalPortAsync(b, "ssh");
        // This also waits for the web binding, so both catalog entries exist before any request is
        // routed.
        await LocalPortAsync(b, "web");

        // Three Host forms reach the same service: the bare slug, the slug qualified by peer name,
        // and the slug under another domain. Each time, X-Upstream-Host shows the upstream's own
        // address, not the name the client used.
        foreach (var host in new[] { "web.localhost", "web.pc-a.localhost", "web.router.host.example" })
        {
            var hello = await ViaRouterAsync(b, host, "/hello?q=1");
            Assert.Equal(HttpStatusCode.Created, hello.StatusCode);
            Assert.Equal("merhaba ?q=1", await hello.Content.ReadAsStringAsync());
            Assert.Equal($"127.0.0.1:{webPort}", hello.Headers.GetValues("X-Upstream-Host").Single());
        }

        var echo = await ViaRouterAsync(b, "web.localhost", "/echo", HttpMethod.Post, new StringContent("gövde"));
        Assert.Equal(HttpStatusCode.OK, echo.StatusCode);
        Assert.Equal("echo:gövde", await echo.Content.ReadAsStringAsync());
        var redirect = await ViaRouterAsync(b, "web.localhost", "/redirect");
        Assert.Equal($"http://web.localhost:{b.RouterPort}/hello", redirect.Headers.Location?.ToString());

        using (var ws = new ClientWebSocket())
        {
            // The Host set on the handshake is what lets the router pick the web service for the
            // upgrade.
            ws.Options.SetRequestHeader("Host", $"web.localhost:{b.RouterPort}");
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{b.RouterPort}/ws"), default);
            await ws.SendAsync("yankı"u8.ToArray(), WebSocketMessageType.Text, true, default);
            var buffer = new byte[64];
            var received = await ws.ReceiveAsync(buffer, default);
            Assert.Equal("yankı", Encoding.UTF8.GetString(buffer, 0, received.Count));
        }

        // A host that matches no routed name gives 404, and an unknown slug under localhost gives
        // 502. A Tcp service answers 400 with a body naming its local TCP address, since it cannot
        // be browsed.
        Assert.Equal(HttpStatusCode.NotFound, (await ViaRouterAsync(b, "example.org", "/")).StatusCode);
        Assert.Equal(HttpStatusCode.BadGateway, (await ViaRouterAsync(b, "nothing.localhost", "/")).StatusCode);
        var tcp = await ViaRouterAsync(b, "ssh.localhost", "/");
        Assert.Equal(HttpStatusCode.BadRequest, tcp.StatusCode);
        Assert.Contains($"127.0.0.1:{sshPort}", await tcp.Content.ReadAsStringAsync());

        // The same slug from a second peer: the bare name is ambiguous, the peer-qualified one is not.
        await using var c = await TestAgent.StartAsync("pc-c", server);
        // Nothing listens on this port, which is enough here: only the conflict page and the
        // collision flags are checked, and the qualified request goes to pc-a.
        await c.PublishAsync("web", Net.FreeTcpPort());
        await TestAgent.PairAsync(c, b, TestAgent.AllServices);
        // Both bindings must be visible before the bare name can be ambiguous and give 409.
        await Net.WaitUntilAsync(async () => (await b.RemoteServicesAsync()).Count(s => s.GetProperty("slug").GetString() == "web") == 2);
        var conflict = await ViaRouterAsync(b, "web.localhost", "/hello");
        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
        var page = await conflict.Content.ReadAsStringAsync();
        Assert.Contains($"http://web.pc-a.localhost:{b.RouterPort}", page);
        Assert.Contains($"http://web.pc-c.localhost:{b.RouterPort}", page);
        Assert.True((await b.RemoteServicesAsync()).All(s => s.GetProperty("slug").GetString() != "web" || s.GetProperty("hasSlugCollision").GetBoolean()));
        Assert.Equal(HttpStatusCode.Created, (await ViaRouterAsync(b, "web.pc-a.localhost", "/hello")).StatusCode);
    }

    [Fact]
    public async Task RawTcp_CarriesBytesBothWays_AndHalfCloseReachesTheService()
    {
        var echoPort = StartEcho();
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        await a.PublishAsync("raw", echoPort, "Tcp");
        await TestAgent.PairAsync(a, b, TestAgent.AllServices);

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, await LocalPortAsync(b, "raw"));
        // 200,000 bytes cycle through 0 to 255 (i = 256 gives 0), far more than the echo's
        // 4096-byte buffer, so the data crosses in many chunks and order errors show up.
        var payload = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        var stream = client.GetStream();
        await stream.WriteAsync(payload);
        // The half-close has to reach the echo service, which then closes its side. That close
        // must travel back for CopyToAsync to finish within 30 seconds.
        client.Client.Shutdown(SocketShutdown.Send);
        var back = new MemoryStream();
        await stream.CopyToAsync(back).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(payload, back.ToArray());
    }

    [Fact]
    public async Task CustomLocalPort_MovesTheListener_AndRejectsBadPorts()
    {
        var echoPort = StartEcho();
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        await a.PublishAsync("raw", echoPort, "Tcp");
        await TestAgent.PairAsync(a, b, TestAgent.AllServices);
        await LocalPortAsync(b, "raw");
        await Task.Delay(1000); // the catalogs sent around pairing re-register the listener

        // The values just below 1024 and just above 65535 are both refused with 400, and an
        // unknown slug gives 404.
        foreach (var bad in new[] { 1023, 65536 })
            Assert.Equal(HttpStatusCode.BadRequest, (await b.SendAsync(HttpMethod.Put, $"/api/v1/admin/remote-services/{a.Id}/raw/port", new { localPort = bad })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await b.SendAsync(HttpMethod.Put, $"/api/v1/admin/remote-services/{a.Id}/nope/port", new { localPort = 20000 })).StatusCode);

        var wanted = Net.FreeTcpPort();
        // The move must show both in the PUT response and in the remote-service list, and the new
        // port must actually carry echoed bytes.
        var moved = await b.SendOkAsync(HttpMethod.Put, $"/api/v1/admin/remote-services/{a.Id}/raw/port", new { localPort = wanted });
        Assert.Equal(wanted, moved.GetProperty("localPort").GetInt32());
        Assert.Equal(wanted, await LocalPortAsync(b, "raw"));
        using var client = await OpenEchoingAsync(wanted);
    }

    [Fact]
    public async Task OpenStreams_EndWhenAclServiceOrPairingStopsAllowingThem()
    {
        var echoPort = StartEcho();
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        var ids = new Dictionary<string, string>();
        // Each slug gets its own stream, so each admin action below can be shown to end only the
        // stream it targets.
        foreach (var slug in new[] { "keep", "acl", "off", "gone" })
            ids[slug] = (await a.PublishAsync(slug, echoPort, "Tcp")).GetProperty("id").GetString()!;
        (await a.App.PostAsJsonAsync("/api/v1/services", new { name = "eph", slug = "eph", targetHost = "127.0.0.1", targetPort = echoPort, protocol = "Tcp" })).EnsureSuccessStatusCode();
        await TestAgent.PairAsync(a, b, TestAgent.AllServices);

        var streams = new Dictionary<string, TcpClient>();
        foreach (var slug in new[] { "keep", "acl", "off", "gone", "eph" })
            streams[slug] = await OpenEchoingAsync(await LocalPortAsync(b, slug));

        // The list leaves out "acl" but already includes "exp", so the service published later is
        // allowed while only the acl stream ends.
        await a.SendOkAsync(HttpMethod.Put, $"/api/v1/admin/peers/{b.Id}/acl", new { allSharedServices = false, allowedServiceSlugs = new[] { "keep", "off", "gone", "eph", "exp" } });
        await AssertEndsAsync(streams["acl"]);
        // Posting an existing id with enabled false updates that service in place, and its open
        // stream must end.
        await a.SendOkAsync(HttpMethod.Post, "/api/v1/admin/services", new { id = ids["off"], name = "off", slug = "off", targetHost = "127.0.0.1", targetPort = echoPort, protocol = "Tcp", enabled = false });
        await AssertEndsAsync(streams["off"]);
        await a.SendOkAsync(HttpMethod.Delete, $"/api/v1/admin/services/{ids["gone"]}");
        await AssertEndsAsync(streams["gone"]);
        (await a.App.DeleteAsync("/api/v1/services/eph_eph")).EnsureSuccessStatusCode();
        await AssertEndsAsync(streams["eph"]);

        (await a.App.PostAsJsonAsync("/api/v1/services", new { name = "exp", slug = "exp", targetHost = "127.0.0.1", targetPort = echoPort, protocol = "Tcp", ttlSeconds = 8 })).EnsureSuccessStatusCode();
        // With a TTL of 8 seconds, the 20-second wait covers expiry plus propagation.
        using var expiring = await OpenEchoingAsync(await LocalPortAsync(b, "exp"));
        await AssertEndsAsync(expiring, 20);

        // The keep stream still echoes after all those changes, which shows they ended only their
        // own streams. Deleting the peer then ends it too.
        await AssertEchoesAsync(streams["keep"]);
        await a.SendOkAsync(HttpMethod.Delete, $"/api/v1/admin/peers/{b.Id}");
        await AssertEndsAsync(streams["keep"]);
        // The remaining clients are disposed by hand, and expiring is disposed by its using.
        foreach (var s in streams.Values) s.Dispose();
    }

    [Fact]
    public async Task Refresh_ClosesSessions_AndTheNextRequestReconnects()
    {
        var (web, webPort) = await StartWebAsync();
        await using var _ = web;
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        await a.PublishAsync("web", webPort);
        await TestAgent.PairAsync(a, b, TestAgent.AllServices);
        await LocalPortAsync(b, "web");
        Assert.Equal(HttpStatusCode.Created, (await ViaRouterAsync(b, "web.localhost", "/hello")).StatusCode);

        // A refresh reports one reconnected peer. The test waits for serverConnected before
        // checking that the next routed request succeeds over a new session.
        var refreshed = await b.SendOkAsync(HttpMethod.Post, "/api/v1/admin/refresh");
        Assert.Equal(1, refreshed.GetProperty("peersReconnected").GetInt32());
        await Net.WaitUntilAsync(async () => (await b.GetAsync("/api/v1/status")).GetProperty("serverConnected").GetBoolean());
        Assert.Equal(HttpStatusCode.Created, (await ViaRouterAsync(b, "web.localhost", "/hello")).StatusCode);
    }
}
