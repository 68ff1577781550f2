using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DorroMex.Tests;

/// <summary>The agent's jobs through its local API, against the signaling stand-in.</summary>
public class AgentJobsTests
{
    /// <summary>
    /// Checks the files written at start-up, the status and network-refresh replies, and the split
    /// between no credentials (401), app credentials on an admin route (403) and admin credentials
    /// (200).
    /// </summary>
    [Fact]
    public async Task Start_Status_AndAuthRules()
    {
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        // The file name is passed as the assertion message, so a failure names the missing file.
        foreach (var file in new[] { "identity.json", "tokens.json", "app-token.txt", "ixsatro-agent.db" })
            Assert.True(File.Exists(Path.Combine(a.DataDir, file)), file);
        Assert.Equal(a.Orch.Tokens.AppToken, File.ReadAllText(Path.Combine(a.DataDir, "app-token.txt")));
        // File.GetUnixFileMode is not supported on Windows, so the owner-only read/write mode of
        // tokens.json is checked only on other systems.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(a.DataDir, "tokens.json")));

        var status = await a.App.GetFromJsonAsync<JsonElement>("/api/v1/status");
        Assert.Equal(a.Id, status.GetProperty("deviceId").GetString());
        Assert.Equal(a.RouterPort, status.GetProperty("hostRouterPort").GetInt32());
        var refresh = await a.App.GetFromJsonAsync<JsonElement>("/api/v1/network-refresh");
        Assert.True(refresh.GetProperty("monitoringActive").GetBoolean());

        // A fresh HttpClient has no default headers, so this client reaches the Admin base address
        // without any credentials.
        using var anonymous = new HttpClient { BaseAddress = a.Admin.BaseAddress };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/v1/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/v1/admin/config")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await a.App.GetAsync("/api/v1/admin/config")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await a.Admin.GetAsync("/api/v1/status")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await a.Admin.GetAsync("/api/v1/admin/config")).StatusCode);
    }

    /// <summary>
    /// Changes the server URL and STUN settings through the admin config and expects a reconnect to
    /// the second server plus a new NAT result that reflects the single STUN setup.
    /// </summary>
    [Fact]
    public async Task Config_IsSaved_SignalingReconnectsToNewServer_AndNatIsProbedAgain()
    {
        await using var first = await StandIn.StartAsync();
        await using var second = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", first);
        // Waiting for the first NAT result ensures that the later SingleStunUnknown comes from a
        // new probe and not from one still running against the first server.
        await Net.WaitUntilAsync(async () => (await a.GetAsync("/api/v1/status")).GetProperty("natType").GetString() == "ConeOrOpen");

        var config = await a.GetAsync("/api/v1/admin/config");
        // The whole config is read into a dictionary and posted back with only three keys changed,
        // so every other setting goes back unchanged.
        var changed = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(config)!;
        changed["serverUrl"] = JsonSerializer.SerializeToElement(second.Url);
        changed["primaryStunPort"] = JsonSerializer.SerializeToElement(second.StunPort);
        changed["enableSecondaryStun"] = JsonSerializer.SerializeToElement(false);
        await a.SendOkAsync(HttpMethod.Post, "/api/v1/admin/config", changed);
        Assert.Equal(second.Url, (await a.GetAsync("/api/v1/admin/config")).GetProperty("serverUrl").GetString());

        // With the first server gone, serverConnected can only turn true through the second
        // server.
        await first.DisposeAsync();
        await Net.WaitUntilAsync(async () =>
        {
            var status = await a.GetAsync("/api/v1/status");
            return status.GetProperty("serverConnected").GetBoolean() && status.GetProperty("serverUrl").GetString() == second.Url
                && status.GetProperty("natType").GetString() == "SingleStunUnknown";
        });
    }

    [Fact]
    public async Task SignIn_ReconnectsAfterServerComesBack()
    {
        var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        var port = server.Port;
        await server.DisposeAsync();
        await Net.WaitUntilAsync(async () => !(await a.GetAsync("/api/v1/status")).GetProperty("serverConnected").GetBoolean());
        // Waiting for the failed-attempt log line proves that the agent has already tried and
        // failed before the server comes back, so the last wait shows a retry and not the first
        // attempt.
        await Net.WaitUntilAsync(async () => (await a.Admin.GetFromJsonAsync<string[]>("/api/v1/admin/logs"))!.Any(l => l.Contains("Signaling bağlantı denemesi başarısız")));

        await using var again = await StandIn.StartAsync(port);
        // The limit of 40 gives the agent time for at least one more retry.
        await Net.WaitUntilAsync(async () => (await a.GetAsync("/api/v1/status")).GetProperty("serverConnected").GetBoolean(), 40);
    }

    [Fact]
    public async Task Pairing_StoresBothSides_ExchangesCatalogs_ListsPeers_AndRefusesBadCodes()
    {
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        // b is not held with await using because it is disposed on purpose near the end to test
        // presence.
        var b = await TestAgent.StartAsync("pc-b", server);
        await a.PublishAsync("web", Net.FreeTcpPort());
        await a.PublishAsync("nas", Net.FreeTcpPort());

        // The grant lets b see only "web", so "nas" must stay out of b's catalog.
        await TestAgent.PairAsync(a, b, new { allSharedServices = false, allowedServiceSlugs = new[] { "web" } });
        var onA = (await a.PeerAsync(b.Id))!.Value;
        Assert.Equal("pc-b", onA.GetProperty("peerDeviceName").GetString());
        Assert.Equal(["web"], onA.GetProperty("outboundAcl").GetProperty("allowedServiceSlugs").EnumerateArray().Select(e => e.GetString()));
        Assert.True(onA.GetProperty("onlineOnServer").GetBoolean());
        // The grant object names no keepAlive, yet the stored peer has keepAlive true.
        Assert.True(onA.GetProperty("keepAlive").GetBoolean());
        Assert.Equal("SignalingOnline", onA.GetProperty("connectionKind").GetString());
        // The catalog reaches b after pairing, so the count is polled before its contents are
        // read.
        await Net.WaitUntilAsync(async () => (await b.PeerAsync(a.Id))!.Value.GetProperty("remoteServices").GetArrayLength() == 1);
        Assert.Equal("web", (await b.PeerAsync(a.Id))!.Value.GetProperty("remoteServices")[0].GetProperty("slug").GetString());

        // Own code, an unknown code and a used code are refused with the server's message.
        var own = (await a.SendOkAsync(HttpMethod.Post, "/api/v1/admin/pair/create", TestAgent.AllServices)).GetProperty("pairingCode").GetString();
        // a tries its own fresh code and a code that was never issued; each must give 400 with a
        // non-empty error text.
        foreach (var code in new[] { own, "IXSATRO-ZZZZ-ZZZZ" })
        {
            var refused = await a.SendAsync(HttpMethod.Post, "/api/v1/admin/pair/accept", new { pairingCode = code });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.False(string.IsNullOrWhiteSpace((await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()));
        }
        // The code that a itself could not accept is accepted by b, and the second try at 542
        // shows that a code cannot be used twice.
        await b.SendOkAsync(HttpMethod.Post, "/api/v1/admin/pair/accept", new { pairingCode = own });
        Assert.Equal(HttpStatusCode.BadRequest, (await b.SendAsync(HttpMethod.Post, "/api/v1/admin/pair/accept", new { pairingCode = own })).StatusCode);

        // Presence: a device that drops shows offline on its peer.
        await b.DisposeAsync();
        // The peer's state is polled because the server reports b going offline only after b's
        // disconnect is noticed.
        await Net.WaitUntilAsync(async () => !(await a.PeerAsync(b.Id))!.Value.GetProperty("onlineOnServer").GetBoolean());
    }

    /// <summary>
    /// Edits the outbound ACL and keepAlive, checks that the peer's catalog follows, that both
    /// sides keep their edits across a refresh, and that an ACL edit is refused once a grant with a
    /// validUntilUtc is in place.
    /// </summary>
    [Fact]
    public async Task AclUpdate_IsStored_ResendsCatalog_AndRefusesMembershipGrants()
    {
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        await a.PublishAsync("web", Net.FreeTcpPort());
        await a.PublishAsync("nas", Net.FreeTcpPort());
        await TestAgent.PairAsync(a, b, TestAgent.AllServices);
        await Net.WaitUntilAsync(async () => (await b.RemoteServicesAsync()).Count == 2);

        await a.SendOkAsync(HttpMethod.Put, $"/api/v1/admin/peers/{b.Id}/acl", new { allSharedServices = false, allowedServiceSlugs = new[] { "nas" }, keepAlive = false });
        var acl = (await a.PeerAsync(b.Id))!.Value;
        Assert.False(acl.GetProperty("outboundAcl").GetProperty("allSharedServices").GetBoolean());
        Assert.False(acl.GetProperty("keepAlive").GetBoolean());
        // SequenceEqual requires exactly "nas", so a leftover "web" keeps the wait going.
        await Net.WaitUntilAsync(async () => (await b.RemoteServicesAsync()).Select(s => s.GetProperty("slug").GetString()).SequenceEqual(["nas"]));

        // Both devices' own edits outlive a refresh (a new sign-in) on both sides.
        await b.PublishAsync("files", Net.FreeTcpPort());
        await b.SendOkAsync(HttpMethod.Put, $"/api/v1/admin/peers/{a.Id}/acl", new { allSharedServices = false, allowedServiceSlugs = new[] { "files" } });
        await Net.WaitUntilAsync(async () => (await a.RemoteServicesAsync()).Count == 1);
        foreach (var agent in new[] { a, b }) await agent.SendOkAsync(HttpMethod.Post, "/api/v1/admin/refresh");
        foreach (var agent in new[] { a, b }) await Net.WaitUntilAsync(async () => (await agent.GetAsync("/api/v1/status")).GetProperty("serverConnected").GetBoolean());
        // The pause gives any catalog resent after the reconnect time to arrive; without it the
        // asserts could run before a wrong catalog lands and pass anyway.
        await Task.Delay(1000);
        Assert.Equal(["nas"], (await b.RemoteServicesAsync()).Select(s => s.GetProperty("slug").GetString()));
        Assert.Equal(["files"], (await a.RemoteServicesAsync()).Select(s => s.GetProperty("slug").GetString()));

        // The devices are paired again, this time with a grant that ends one hour from now.
        await TestAgent.PairAsync(a, b, new { allSharedServices = true, allowedServiceSlugs = Array.Empty<string>(), validUntilUtc = DateTimeOffset.UtcNow.AddHours(1) });
        // This ACL body has the same shape as the one accepted at 560, so the 400 follows from the
        // time-limited grant made at 576.
        var refused = await a.SendAsync(HttpMethod.Put, $"/api/v1/admin/peers/{b.Id}/acl", new { allSharedServices = false, allowedServiceSlugs = Array.Empty<string>() });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task Revoke_DropsThePairingOnBothSides()
    {
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        await TestAgent.PairAsync(a, b, TestAgent.AllServices);

        await a.SendOkAsync(HttpMethod.Delete, $"/api/v1/admin/peers/{b.Id}");
        // a's record is gone as soon as the DELETE returns, while b's removal arrives later and is
        // polled.
        Assert.Null(await a.PeerAsync(b.Id));
        await Net.WaitUntilAsync(async () => await b.PeerAsync(a.Id) is null);
    }

    [Fact]
    public async Task GrantWithValidUntil_IsRevokedByItselfWhenDue()
    {
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        // validUntilUtc is 4 seconds ahead, and the wait at 603 uses a limit of 15 to leave room
        // for the agent to notice that the grant has run out.
        await TestAgent.PairAsync(a, b, new { allSharedServices = true, allowedServiceSlugs = Array.Empty<string>(), validUntilUtc = DateTimeOffset.UtcNow.AddSeconds(4) });
        Assert.NotEqual(JsonValueKind.Null, (await a.PeerAsync(b.Id))!.Value.GetProperty("outboundAcl").GetProperty("validUntilUtc").ValueKind);

        await Net.WaitUntilAsync(async () => await a.PeerAsync(b.Id) is null, 15);
    }

    [Fact]
    public async Task PersistentServices_ValidateTargets_RefuseSlugConflicts_AndUpdateCatalogs()
    {
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        await TestAgent.PairAsync(a, b, TestAgent.AllServices);

        // Through the admin route a LAN target host and port 0 are both refused with 400, whereas
        // the app route at 646 accepts a LAN host.
        var lan = await a.SendAsync(HttpMethod.Post, "/api/v1/admin/services", new { name = "Nas", slug = "nas", targetHost = "192.168.1.10", targetPort = 80 });
        Assert.Equal(HttpStatusCode.BadRequest, lan.StatusCode);
        var port0 = await a.SendAsync(HttpMethod.Post, "/api/v1/admin/services", new { name = "Nas", slug = "nas", targetHost = "127.0.0.1", targetPort = 0 });
        Assert.Equal(HttpStatusCode.BadRequest, port0.StatusCode);

        var web = await a.PublishAsync("web", 8080);
        var id = web.GetProperty("id").GetString();
        // "WEB" differs from the existing "web" only in case and still gives 409, so slugs are
        // compared without regard to case.
        var conflict = await a.SendAsync(HttpMethod.Post, "/api/v1/admin/services", new { id = "svc_other", name = "Web", slug = "WEB", targetHost = "127.0.0.1", targetPort = 8081 });
        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
        await Net.WaitUntilAsync(async () => (await b.RemoteServicesAsync()).Count == 1);

        // Disabled services leave the peer's catalog; deleting twice gives 404 the second time.
        await a.SendOkAsync(HttpMethod.Post, "/api/v1/admin/services", new { id, name = "web", slug = "web", targetHost = "127.0.0.1", targetPort = 8080, enabled = false });
        Assert.False((await a.GetAsync("/api/v1/services")).GetProperty("publishedServices")[0].GetProperty("enabled").GetBoolean());
        await Net.WaitUntilAsync(async () => (await b.RemoteServicesAsync()).Count == 0);
        await a.SendOkAsync(HttpMethod.Delete, $"/api/v1/admin/services/{id}");
        // The second delete of the same id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await a.SendAsync(HttpMethod.Delete, $"/api/v1/admin/services/{id}")).StatusCode);
    }

    [Fact]
    public async Task EphemeralServices_ClampTtl_OnlyEphIdsDeletable_AndExpire()
    {
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);

        // Registers an ephemeral service through the app client with a given TTL in seconds and
        // fails the test on any non-success status.
        async Task<JsonElement> Register(string slug, int ttl, string targetHost = "127.0.0.1")
        {
            var response = await a.App.PostAsJsonAsync("/api/v1/services", new { name = slug, slug, targetHost, targetPort = 9000, ttlSeconds = ttl, appName = "test-app" });
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        var clamped = await Register("long", 5000, "192.168.1.20");
        Assert.Equal("eph_long", clamped.GetProperty("id").GetString());
        Assert.Equal("192.168.1.20", clamped.GetProperty("targetHost").GetString());
        Assert.True(clamped.GetProperty("isEphemeral").GetBoolean());
        // 5000 seconds comes back as about 3600: the range 3590 to 3600 allows for the time spent
        // between the reply and this check.
        Assert.InRange(clamped.GetProperty("expiresAtUtc").GetDateTimeOffset() - DateTimeOffset.UtcNow, TimeSpan.FromSeconds(3590), TimeSpan.FromSeconds(3600));
        var defaulted = await Register("default", 0);
        // A TTL of 0 gives an expiry about 120 seconds away.
        Assert.InRange(defaulted.GetProperty("expiresAtUtc").GetDateTimeOffset() - DateTimeOffset.UtcNow, TimeSpan.FromSeconds(110), TimeSpan.FromSeconds(120));

        var persistent = await a.PublishAsync("web", 8080);
        // The app client may delete only "eph_" services: the persistent one gives 403,
        // eph_default gives 200 and then 404 once it is gone.
        Assert.Equal(HttpStatusCode.Forbidden, (await a.App.DeleteAsync($"/api/v1/services/{persistent.GetProperty("id").GetString()}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await a.App.DeleteAsync("/api/v1/services/eph_default")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await a.App.DeleteAsync("/api/v1/services/eph_default")).StatusCode);

        await Register("short", 1);
        // After 1.5 seconds the 1-second "short" service has expired, and eph_default was deleted,
        // so only "long" and "web" remain; Order() makes the check independent of the API's list
        // order.
        await Task.Delay(1500);
        var slugs = (await a.GetAsync("/api/v1/services")).GetProperty("publishedServices").EnumerateArray().Select(s => s.GetProperty("slug").GetString());
        Assert.Equal(["long", "web"], slugs.Order());
    }

    /// <summary>
    /// Checks b's view of a's services: a local TCP port and endpoint for each, and host and
    /// localhost URLs that use b's router port for the service published without a protocol
    /// argument, but not for the one published as "Tcp".
    /// </summary>
    [Fact]
    public async Task ServicesOverview_ListsRemoteBindingsWithPortsAndUrls()
    {
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        await a.PublishAsync("web", 8080);
        await a.PublishAsync("ssh", 22, "Tcp");
        await TestAgent.PairAsync(a, b, TestAgent.AllServices);
        await Net.WaitUntilAsync(async () => (await b.RemoteServicesAsync()).Count == 2);

        var overview = await b.GetAsync("/api/v1/services");
        Assert.Empty(overview.GetProperty("publishedServices").EnumerateArray());
        // Keyed by slug; a duplicate slug in the reply would make ToDictionary throw.
        var remote = overview.GetProperty("remoteServices").EnumerateArray().ToDictionary(s => s.GetProperty("slug").GetString()!);
        var web = remote["web"];
        var port = web.GetProperty("localTcpPort").GetInt32();
        Assert.True(port > 0);
        Assert.Equal($"127.0.0.1:{port}", web.GetProperty("localTcpEndpoint").GetString());
        Assert.Equal($"http://web.router.host.example:{b.RouterPort}", web.GetProperty("hostUrl").GetString());
        Assert.Equal($"http://web.localhost:{b.RouterPort}", web.GetProperty("localhostUrl").GetString());
        Assert.False(web.GetProperty("hasSlugCollision").GetBoolean());
        Assert.Equal(a.Id, web.GetProperty("peerDeviceId").GetString());
        Assert.Equal(JsonValueKind.Null, remote["ssh"].GetProperty("hostUrl").ValueKind);
    }

    /// <summary>
    /// Checks that a manual refresh reports success, schedules the next daily refresh in the
    /// future, records lastRefreshUtc and connects to signaling again.
    /// </summary>
    [Fact]
    public async Task Refresh_ReconnectsSignaling_AndSchedulesTheDailyRefresh()
    {
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);

        var result = await a.SendOkAsync(HttpMethod.Post, "/api/v1/admin/refresh");
        Assert.True(result.GetProperty("refreshed").GetBoolean());
        Assert.True(result.GetProperty("nextDailyRefreshLocal").GetDateTimeOffset() > DateTimeOffset.Now);
        Assert.NotEqual(JsonValueKind.Null, (await a.GetAsync("/api/v1/network-refresh")).GetProperty("lastRefreshUtc").ValueKind);
        // Exactly two "connected" log lines are expected: one from start-up and one from the
        // refresh.
        await Net.WaitUntilAsync(async () => (await a.Admin.GetFromJsonAsync<string[]>("/api/v1/admin/logs"))!.Count(l => l.Contains("Signaling sunucusuna bağlandı")) == 2);
    }

    [Fact]
    public async Task Logs_Tokens_AndEvents()
    {
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        Assert.Contains(await a.Admin.GetFromJsonAsync<string[]>("/api/v1/admin/logs") ?? [], l => l.Contains("Yerel API"));
        Assert.Equal(a.Orch.Tokens.AppToken, (await a.GetAsync("/api/v1/admin/tokens")).GetProperty("appToken").GetString());

        // ResponseHeadersRead lets GetAsync return before the body ends, which matters for an
        // event stream that stays open.
        using var events = await a.App.GetAsync("/api/v1/events", HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", events.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await events.Content.ReadAsStreamAsync());
        var hello = await reader.ReadLineAsync();
        Assert.StartsWith("data: ", hello);
        // The first 6 characters are the "data: " prefix, so the rest is the JSON of the hello
        // event.
        var helloJson = JsonDocument.Parse(hello![6..]).RootElement;
        Assert.Equal("hello", helloJson.GetProperty("type").GetString());
        Assert.Equal(a.Id, helloJson.GetProperty("status").GetProperty("deviceId").GetString());

        await a.SendOkAsync(HttpMethod.Post, "/api/v1/admin/refresh");
        string? line;
        // Lines are read until one mentions connections_refreshed, with 10 seconds allowed for
        // each read; a null line means the stream ended first and fails the assertion below.
        do line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
        while (line is not null && !line.Contains("connections_refreshed"));
        Assert.NotNull(line);
    }
}
