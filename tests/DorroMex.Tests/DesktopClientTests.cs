/*
 * Drives two real agents, both connected to one StandIn signaling host, through the Desktop's
 * AgentApiClient and checks each result the Desktop relies on. The steps share state and must run
 * in order: settings come first, then a service published on agent a, then pairing so that b can
 * see that service, then port, ACL and membership changes, and finally deletion and revocation.
 * Refusals are checked as InvalidOperationException, and each message must carry the agent's own
 * reason text.
 */
using DorroMex.Desktop.Services;
using DorroMex.Protocol.Models;

namespace DorroMex.Tests;

/// <summary>The Desktop's AgentApiClient (linked source) against a real agent, along the Desktop's jobs.</summary>
public class DesktopClientTests
{
    [Fact]
    public async Task AgentApiClient_DrivesTheAgentThroughTheDesktopJobs()
    {
        // Both agents register with this one server, which is what lets pairing and peer discovery
        // work between them; await using disposes in reverse order, so the agents stop before the
        // server.
        await using var server = await StandIn.StartAsync();
        await using var a = await TestAgent.StartAsync("pc-a", server);
        await using var b = await TestAgent.StartAsync("pc-b", server);
        // Each client gets the agent's API port and data directory, the same pair the Desktop uses
        // to reach a local agent.
        using var desktopA = new AgentApiClient(a.ApiPort, a.DataDir);
        using var desktopB = new AgentApiClient(b.ApiPort, b.DataDir);

        Assert.Equal(a.Id, (await desktopA.GetStatusAsync())!.DeviceId);

        // D7 settings: load, save (the agent reconnects with them).
        var config = await desktopA.GetConfigAsync();
        await desktopA.SaveConfigAsync(config! with { DeviceName = "masaüstü-a", DailyRefreshHour = 4, DailyRefreshMinute = 30 });
        // The config is read back after the save, so this checks that both fields were stored
        // rather than only sent.
        Assert.Equal((4, 30), ((await desktopA.GetConfigAsync())!.DailyRefreshHour, (await desktopA.GetConfigAsync())!.DailyRefreshMinute));
        // Saving a new name makes the agent reconnect, so the test polls until the server link is
        // back and reports the new name.
        await Net.WaitUntilAsync(async () => (await desktopA.GetStatusAsync()) is { ServerConnected: true, DeviceName: "masaüstü-a" });

        // D5 published services: the self-signed flag arrives; the agent's error text is shown.
        await desktopA.UpsertServiceAsync(null, "Panel", "panel", "127.0.0.1", 8443, ServiceProtocol.Https, true, true);
        var published = (await desktopA.GetServicesAsync()).PublishedServices.Single();
        Assert.True(published.AcceptSelfSignedUpstreamTls);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => desktopA.UpsertServiceAsync(null, "Nas", "nas", "192.168.1.10", 80, ServiceProtocol.Http, true, false));
        Assert.Contains("127.0.0.1", refused.Message);

        // D3 pairing, D4 peers.
        var code = await desktopA.CreatePairingCodeAsync(new PeerAclScope(true, [], null));
        Assert.Matches("^IXSATRO-[A-Z0-9]{4}-[A-Z0-9]{4}$", code!.PairingCode);
        Assert.Equal(a.Id, (await desktopB.AcceptPairingCodeAsync(code.PairingCode))!.PeerDeviceId);
        // Pairing completes asynchronously, so b polls until a's one published service shows up as
        // a remote service before the connection kind is checked.
        await Net.WaitUntilAsync(async () => (await desktopB.GetPeersAsync()).SingleOrDefault()?.RemoteServices.Count == 1);
        Assert.Equal(PeerConnectionKind.SignalingOnline, (await desktopB.GetPeersAsync()).Single().ConnectionKind);
        // Before an explicit connect the peer is only reachable through signaling; once
        // ConnectPeerAsync returns, the two loopback agents report LanDirect.
        await desktopB.ConnectPeerAsync(a.Id);
        Assert.Equal(PeerConnectionKind.LanDirect, (await desktopB.GetPeersAsync()).Single().ConnectionKind);
        var connectError = await Assert.ThrowsAsync<InvalidOperationException>(() => desktopB.ConnectPeerAsync("odx_unknown"));
        Assert.Contains("odx_unknown", connectError.Message);

        // D6 remote services: assign a port.
        var remote = (await desktopB.GetServicesAsync()).RemoteServices.Single();
        // The remote service already has a loopback port assigned, and the endpoint string must
        // name that same port.
        Assert.Equal($"127.0.0.1:{remote.LocalTcpPort}", remote.LocalTcpEndpoint);
        var port = Net.FreeTcpPort();
        await desktopB.SetRemotePortAsync(a.Id, remote.Slug, port);
        Assert.Equal(port, (await desktopB.GetServicesAsync()).RemoteServices.Single().LocalTcpPort);
        // Port 80 is below the allowed 1024-65535 range, so the agent rejects it and the range
        // appears in the message.
        var badPort = await Assert.ThrowsAsync<InvalidOperationException>(() => desktopB.SetRemotePortAsync(a.Id, remote.Slug, 80));
        Assert.Contains("1024-65535", badPort.Message);

        // D4 ACL with keep-alive.
        await desktopA.UpdatePeerAclAsync(b.Id, new PeerAclScope(false, ["panel"]), keepAlive: false);
        // A's view of b now limits outbound access to the single slug and has keep-alive turned
        // off.
        var peerOnA = (await desktopA.GetPeersAsync()).Single();
        Assert.Equal(["panel"], peerOnA.OutboundAcl.AllowedServiceSlugs);
        Assert.False(peerOnA.KeepAlive);

        // A membership grant's ACL belongs to the portal: the agent's reason reaches the Desktop.
        var membership = await desktopA.CreatePairingCodeAsync(new PeerAclScope(true, [], DateTimeOffset.UtcNow.AddHours(1)));
        await desktopB.AcceptPairingCodeAsync(membership!.PairingCode);
        await Net.WaitUntilAsync(async () => (await desktopA.GetPeersAsync()).Single().OutboundAcl.ValidUntilUtc is not null);
        // Editing that grant's ACL is refused because the portal owns it.
        var portal = await Assert.ThrowsAsync<InvalidOperationException>(() => desktopA.UpdatePeerAclAsync(b.Id, new PeerAclScope(true, []), true));
        Assert.Contains("portal", portal.Message);

        // D7 refresh, logs, app token.
        await desktopB.RefreshConnectionsAsync();
        // The refresh writes a completion line to the agent log, and GetLogsAsync returns it.
        Assert.Contains(await desktopB.GetLogsAsync(), l => l.Contains("Bağlantı yenileme tamamlandı"));
        // The Desktop reads the same app token that the agent's orchestrator holds.
        Assert.Equal(b.Orch.Tokens.AppToken, await desktopB.GetAppTokenAsync());

        // D5 delete, D4 revoke.
        await desktopA.DeleteServiceAsync(published.Id);
        Assert.Empty((await desktopA.GetServicesAsync()).PublishedServices);
        await desktopA.RevokePeerAsync(b.Id);
        Assert.Empty(await desktopA.GetPeersAsync());
        // Revocation on a reaches b through the server, so b is polled until its peer list is
        // empty.
        await Net.WaitUntilAsync(async () => (await desktopB.GetPeersAsync()).Count == 0);
    }
}
