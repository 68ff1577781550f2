/*
 * Shared fixtures for the integration tests: Net picks ports and polls conditions, StandIn starts
 * the signaling host with its two STUN ports, and TestAgent boots a full agent orchestrator in a
 * fresh temp directory pointed at that host. TestAgent.StartAsync writes the server and STUN
 * settings into the store before it starts the orchestrator, and returns only after the agent
 * reports a server connection, so callers can use the agent at once. Its HTTP helpers go through
 * the admin-token client, and PairAsync chains create, accept and a wait until both sides list
 * each other.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using DorroMex.Agent;
using SignalingServer;

namespace DorroMex.Tests;

internal static class Net
{
    /// <summary>A free port below the ephemeral range, so no socket bound to port 0 takes it meanwhile.</summary>
    public static int FreeTcpPort()
    {
        while (true)
        {
            // Picks a random port in 20000-31999 (the upper bound of Next is exclusive) and probes
            // it by binding on loopback; a taken port throws SocketException and the loop tries
            // another. The listener is stopped before returning, so the port is only known to be
            // free at the moment of the probe.
            var listener = new TcpListener(IPAddress.Loopback, Random.Shared.Next(20000, 32000));
            try { listener.Start(); return ((IPEndPoint)listener.LocalEndpoint).Port; }
            catch (SocketException) { }
            finally { listener.Stop(); }
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose the port; the socket is closed on return and only the
    /// number is handed back.
    /// </summary>
    public static int FreeUdpPort()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Checks the condition first and then every 200 ms, so a condition that is already true
    /// returns at once; a false result after the deadline throws TimeoutException, which gives
    /// about 25 seconds by default.
    /// </summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition, int seconds = 25)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(200);
        }
    }
}

/// <summary>The signaling stand-in on free ports.</summary>
internal sealed class StandIn : IAsyncDisposable
{
    /// <summary>
    /// Assigned in StartAsync once the host has started; instances are only created through
    /// StartAsync.
    /// </summary>
    private SignalingServerHost _host = null!;
    public int Port { get; private init; }
    public int StunPort { get; private init; }
    public int StunPort2 { get; private init; }
    /// <summary>
    /// WebSocket URL that agents receive as their ServerUrl.
    /// </summary>
    public string Url => $"ws://127.0.0.1:{Port}/ws";

    public static async Task<StandIn> StartAsync(int? port = null)
    {
        // A caller-given port lets a host be started on a known port; the two STUN ports are
        // separate UDP ports that feed the primary and secondary STUN settings.
        var standIn = new StandIn { Port = port ?? Net.FreeTcpPort(), StunPort = Net.FreeUdpPort(), StunPort2 = Net.FreeUdpPort() };
        standIn._host = await SignalingServerHost.StartAsync(standIn.Port, standIn.StunPort, standIn.StunPort2);
        return standIn;
    }

    public ValueTask DisposeAsync() => _host.DisposeAsync();
}

/// <summary>An agent in a temp dir on free ports, configured for the stand-in before it starts.</summary>
internal sealed class TestAgent : IAsyncDisposable
{
    /// <summary>
    /// Anonymous ACL body that grants all shared services, meant to be passed to PairAsync.
    /// </summary>
    public static readonly object AllServices = new { allSharedServices = true, allowedServiceSlugs = Array.Empty<string>() };

    public AgentOrchestrator Orch { get; private init; } = null!;
    public string DataDir { get; private init; } = null!;
    public int ApiPort { get; private init; }
    public int RouterPort { get; private init; }
    public HttpClient Admin { get; private init; } = null!;
    public HttpClient App { get; private init; } = null!;
    public string Id => Orch.Identity.DeviceId;

    public static async Task<TestAgent> StartAsync(string name, StandIn server)
    {
        // A unique directory per agent keeps the stores of agents in the same test apart.
        var dir = Path.Combine(Path.GetTempPath(), "dorromex-test-" + Guid.NewGuid().ToString("N"));
        var apiPort = Net.FreeTcpPort();
        var routerPort = Net.FreeTcpPort();
        var orch = AgentOrchestrator.CreateForTesting(dir, apiPort, routerPort, routerPort);
        // The settings are saved before StartAsync so the orchestrator connects to this StandIn
        // and its STUN ports from the start.
        orch.Store.SaveConfig(orch.Store.GetConfig() with
        {
            DeviceName = name,
            ServerUrl = server.Url,
            PrimaryStunHost = "127.0.0.1",
            PrimaryStunPort = server.StunPort,
            SecondaryStunHost = "127.0.0.1",
            SecondaryStunPort = server.StunPort2,
        });
        await orch.StartAsync(CancellationToken.None);
        // The Admin and App clients send different token headers; the request helpers below all
        // use Admin.
        var agent = new TestAgent
        {
            Orch = orch,
            DataDir = dir,
            ApiPort = apiPort,
            RouterPort = routerPort,
            Admin = Client(apiPort, "X-Ixsatro-Admin-Token", orch.Tokens.AdminToken),
            App = Client(apiPort, "X-Ixsatro-Token", orch.Tokens.AppToken),
        };
        // StartAsync returns only once the status endpoint reports serverConnected, so a test can
        // pair right away.
        await Net.WaitUntilAsync(async () => (await agent.GetAsync("/api/v1/status")).GetProperty("serverConnected").GetBoolean());
        return agent;
    }

    private static HttpClient Client(int port, string header, string token)
    {
        // Each request is bounded by a 40-second timeout.
        var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(40) };
        client.DefaultRequestHeaders.Add(header, token);
        return client;
    }

    public async Task<JsonElement> GetAsync(string path)
    {
        var response = await Admin.GetAsync(path);
        // A non-success status throws, so GetAsync only returns parsed success bodies.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The body is serialized as JSON when present, and the status is not checked, so tests can
    /// assert on refusals.
    /// </summary>
    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null) =>
        Admin.SendAsync(new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) });

    public async Task<JsonElement> SendOkAsync(HttpMethod method, string path, object? body = null)
    {
        var response = await SendAsync(method, path, body);
        // On failure the assertion message carries the method, path, status code and response
        // body.
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Returns null when the agent lists no peer with that device id; the cast to a nullable type
    /// lets FirstOrDefault express that absence.
    /// </summary>
    public async Task<JsonElement?> PeerAsync(string peerId) =>
        (await GetAsync("/api/v1/peers")).EnumerateArray().Cast<JsonElement?>()
            .FirstOrDefault(p => p!.Value.GetProperty("peerDeviceId").GetString() == peerId);

    public async Task<List<JsonElement>> RemoteServicesAsync() =>
        (await GetAsync("/api/v1/services")).GetProperty("remoteServices").EnumerateArray().ToList();

    /// <summary>
    /// Publishes a loopback target whose name is the slug itself.
    /// </summary>
    public async Task<JsonElement> PublishAsync(string slug, int port, string protocol = "Http") =>
        await SendOkAsync(HttpMethod.Post, "/api/v1/admin/services",
            new { name = slug, slug, targetHost = "127.0.0.1", targetPort = port, protocol });

    /// <summary>The creator's code, accepted by the other agent; both list each other afterwards.</summary>
    public static async Task PairAsync(TestAgent creator, TestAgent acceptor, object acl)
    {
        // acl is sent as the body of the create call, for example AllServices.
        var created = await creator.SendOkAsync(HttpMethod.Post, "/api/v1/admin/pair/create", acl);
        await acceptor.SendOkAsync(HttpMethod.Post, "/api/v1/admin/pair/accept", new { pairingCode = created.GetProperty("pairingCode").GetString() });
        // Pairing completes asynchronously on the remote side, so this waits until each agent
        // lists the other.
        await Net.WaitUntilAsync(async () => await creator.PeerAsync(acceptor.Id) is not null && await acceptor.PeerAsync(creator.Id) is not null);
    }

    public async ValueTask DisposeAsync()
    {
        await Orch.DisposeAsync();
        Admin.Dispose();
        App.Dispose();
        // Any failure to delete the directory is swallowed, so disposal completes either way.
        try { Directory.Delete(DataDir, true); } catch { }
    }
}
