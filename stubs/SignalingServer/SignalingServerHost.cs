// STAND-IN for the product's signaling server (see Program.cs). Only what the agent sends and
// reads: sign-in, pairing codes, presence, forwarding, revoke, authorizations, ping, STUN.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorroMex.Protocol;
using DorroMex.Protocol.Crypto;
using DorroMex.Protocol.Models;

namespace SignalingServer;

public sealed class SignalingServerHost : IAsyncDisposable
{
    private sealed record Device(string Id, string Name, string PublicKey, WebSocket Socket, SemaphoreSlim SendLock);
    private sealed record Known(string Name, string PublicKey);
    /// <summary>Grant is what A allows B; B allows A nothing unless it says so elsewhere.</summary>
    private sealed record Pairing(string A, string B, PeerAclScope? GrantAToB);
    private sealed record Code(string CreatorId, PeerAclScope Scope, DateTimeOffset ExpiresAtUtc);

    private readonly ConcurrentDictionary<string, Device> _online = new();
    private readonly ConcurrentDictionary<string, Known> _known = new();
    private readonly List<Pairing> _pairings = new();
    private readonly Dictionary<string, Code> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly List<UdpClient> _stun = new();
    private WebApplication? _app;
    private int _stunPort;

    public static async Task<SignalingServerHost> StartAsync(int port, int stunPort, int stunPort2)
    {
        var host = new SignalingServerHost { _stunPort = stunPort };
        foreach (var p in new[] { stunPort, stunPort2 })
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, p));
            host._stun.Add(udp);
            _ = host.StunLoopAsync(udp);
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/ws", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await host.ServeAsync(ws);
        });
        await app.StartAsync();
        host._app = app;
        return host;
    }

    private async Task ServeAsync(WebSocket ws)
    {
        var nonce = RandomNumberGenerator.GetBytes(32);
        var stunUrl = $"stun:127.0.0.1:{_stunPort}";
        var sendLock = new SemaphoreSlim(1, 1);
        await SendAsync(ws, sendLock, SignalingEnvelope.Create(SignalingMessageTypes.AuthChallenge,
            new AuthChallengePayload(Convert.ToBase64String(nonce), "1.0.0", stunUrl)));

        var authEnv = await ReceiveAsync(ws);
        var auth = authEnv?.Type == SignalingMessageTypes.AuthResponse ? authEnv.DeserializePayload<AuthResponsePayload>() : null;
        if (auth is null || !DeviceIdentity.VerifyBase64(auth.PublicKeyBase64, nonce, auth.NonceSignatureBase64)
            || DeviceIdentity.DeriveDeviceId(Convert.FromBase64String(auth.PublicKeyBase64)) != auth.DeviceId)
        {
            await SendAsync(ws, sendLock, SignalingEnvelope.Create(SignalingMessageTypes.Error,
                new ErrorPayload("auth_failed", "Kimlik doğrulaması başarısız.")));
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "auth_failed", CancellationToken.None);
            return;
        }

        var me = new Device(auth.DeviceId, auth.DeviceName, auth.PublicKeyBase64, ws, sendLock);
        _known[me.Id] = new Known(me.Name, me.PublicKey);
        _online[me.Id] = me;
        await SendAsync(ws, sendLock, SignalingEnvelope.Create(SignalingMessageTypes.AuthOk,
            new AuthOkPayload(me.Id, me.Name, stunUrl, PeersOf(me.Id))));
        await SendPresenceAsync(me, true);

        try
        {
            while (await ReceiveAsync(ws) is { } env)
                await HandleAsync(me, env);
        }
        catch (Exception) when (ws.State != WebSocketState.Open)
        {
            // the device went away
        }
        finally
        {
            if (_online.TryRemove(new KeyValuePair<string, Device>(me.Id, me)))
                await SendPresenceAsync(me, false);
        }
    }

    private async Task HandleAsync(Device me, SignalingEnvelope env)
    {
        switch (env.Type)
        {
            case SignalingMessageTypes.Ping:
                await SendToAsync(me.Id, new SignalingEnvelope(SignalingMessageTypes.Pong, env.RequestId, env.Payload));
                break;

            case SignalingMessageTypes.PairCreate:
            {
                var scope = env.DeserializePayload<PairCreatePayload>()?.AclScope ?? new PeerAclScope(false, []);
                string code;
                var expires = DateTimeOffset.UtcNow.AddMinutes(ProtocolConstants.PairingCodeTtlMinutes);
                lock (_gate)
                {
                    do code = $"IXSATRO-{RandomCode(4)}-{RandomCode(4)}"; while (_codes.ContainsKey(code));
                    _codes[code] = new Code(me.Id, scope, expires);
                }

                await SendToAsync(me.Id, SignalingEnvelope.Create(SignalingMessageTypes.PairCreated, new PairCreatedPayload(code, expires), env.RequestId));
                break;
            }

            case SignalingMessageTypes.PairAccept:
            {
                var requested = env.DeserializePayload<PairAcceptPayload>()?.PairingCode ?? string.Empty;
                string? error = null;
                Code? code;
                lock (_gate)
                {
                    if (!_codes.TryGetValue(requested.Trim(), out code) || code.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                        error = "Eşleştirme kodu geçersiz veya süresi dolmuş.";
                    else if (code.CreatorId == me.Id)
                        error = "Kendi oluşturduğunuz kodu bu cihazda kabul edemezsiniz.";
                    else
                    {
                        _codes.Remove(requested.Trim());
                        _pairings.RemoveAll(p => Between(p, me.Id, code.CreatorId));
                        _pairings.Add(new Pairing(code.CreatorId, me.Id, code.Scope));
                    }
                }

                if (error is not null)
                {
                    await SendToAsync(me.Id, SignalingEnvelope.Create(SignalingMessageTypes.Error, new ErrorPayload("pair_invalid", error), env.RequestId));
                    break;
                }

                var creator = _known[code!.CreatorId];
                await SendToAsync(me.Id, SignalingEnvelope.Create(SignalingMessageTypes.PairAccepted,
                    new PairAcceptedPayload(code.CreatorId, creator.Name, creator.PublicKey, new PeerAclScope(false, []), false), env.RequestId));
                await SendToAsync(code.CreatorId, SignalingEnvelope.Create(SignalingMessageTypes.PairAccepted,
                    new PairAcceptedPayload(me.Id, me.Name, me.PublicKey, code.Scope, true)));
                await SendAuthorizationsAsync(me.Id, code.CreatorId);
                break;
            }

            case SignalingMessageTypes.SdpOffer:
            case SignalingMessageTypes.SdpAnswer:
            case SignalingMessageTypes.IceCandidate:
            case SignalingMessageTypes.ServiceCatalog:
            case SignalingMessageTypes.RevokePeer:
            {
                var payload = JsonNode.Parse(env.Payload.GetRawText())!.AsObject();
                var target = payload["targetDeviceId"]?.GetValue<string>() ?? string.Empty;
                bool paired;
                lock (_gate)
                {
                    paired = _pairings.Any(p => Between(p, me.Id, target));
                    if (env.Type == SignalingMessageTypes.RevokePeer)
                        _pairings.RemoveAll(p => Between(p, me.Id, target));
                }

                if (!paired) break;
                payload["fromDeviceId"] = me.Id;
                await SendToAsync(target, new SignalingEnvelope(env.Type, null, JsonSerializer.SerializeToElement(payload, SignalingJson.Options)));
                if (env.Type == SignalingMessageTypes.RevokePeer)
                    await SendAuthorizationsAsync(me.Id, target);
                break;
            }
        }
    }

    /// <summary>The device's pairings, each with what the device grants that peer.</summary>
    private List<PeerSummaryFromServer> PeersOf(string deviceId)
    {
        lock (_gate)
        {
            return _pairings.Where(p => p.A == deviceId || p.B == deviceId).Select(p =>
            {
                var other = p.A == deviceId ? p.B : p.A;
                var known = _known[other];
                return new PeerSummaryFromServer(other, known.Name, known.PublicKey, _online.ContainsKey(other), p.A == deviceId ? p.GrantAToB : null);
            }).ToList();
        }
    }

    private async Task SendAuthorizationsAsync(params string[] deviceIds)
    {
        foreach (var id in deviceIds)
            await SendToAsync(id, SignalingEnvelope.Create(SignalingMessageTypes.PeerAuthorizations, PeersOf(id)));
    }

    private async Task SendPresenceAsync(Device device, bool online)
    {
        foreach (var peer in PeersOf(device.Id).Where(p => p.IsOnline))
            await SendToAsync(peer.PeerDeviceId, SignalingEnvelope.Create(SignalingMessageTypes.PresenceUpdate,
                new PeerPresencePayload(device.Id, device.Name, online)));
    }

    private static bool Between(Pairing p, string x, string y) => (p.A == x && p.B == y) || (p.A == y && p.B == x);

    private static string RandomCode(int length) =>
        new(Enumerable.Range(0, length).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]).ToArray());

    private async Task SendToAsync(string deviceId, SignalingEnvelope env)
    {
        if (!_online.TryGetValue(deviceId, out var device)) return;
        try { await SendAsync(device.Socket, device.SendLock, env); }
        catch { /* the device is going away */ }
    }

    private static async Task SendAsync(WebSocket ws, SemaphoreSlim sendLock, SignalingEnvelope env)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(env, SignalingJson.Options);
        await sendLock.WaitAsync();
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { sendLock.Release(); }
    }

    private static async Task<SignalingEnvelope?> ReceiveAsync(WebSocket ws)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) break;
        }

        return JsonSerializer.Deserialize<SignalingEnvelope>(message.ToArray(), SignalingJson.Options);
    }

    /// <summary>Answers RFC 5389 binding requests with the sender's address as XOR-MAPPED-ADDRESS.</summary>
    private async Task StunLoopAsync(UdpClient udp)
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult request;
            try { request = await udp.ReceiveAsync(_cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; }

            var data = request.Buffer;
            if (data.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(data) != 0x0001
                || BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4)) != 0x2112A442
                || request.RemoteEndPoint.AddressFamily != AddressFamily.InterNetwork)
                continue;

            var response = new byte[32];
            BinaryPrimitives.WriteUInt16BigEndian(response, 0x0101);
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), 12);
            data.AsSpan(4, 16).CopyTo(response.AsSpan(4));
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(20), 0x0020);
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(22), 8);
            response[25] = 1;
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(26), (ushort)(request.RemoteEndPoint.Port ^ 0x2112));
            var address = request.RemoteEndPoint.Address.GetAddressBytes();
            for (var i = 0; i < 4; i++) response[28 + i] = (byte)(address[i] ^ data[4 + i]);
            try { await udp.SendAsync(response, request.RemoteEndPoint, _cts.Token); }
            catch (SocketException) { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        foreach (var udp in _stun) udp.Dispose();
        foreach (var device in _online.Values) device.Socket.Abort();
        if (_app is not null)
        {
            try { await _app.StopAsync(); } catch { }
            await _app.DisposeAsync();
        }
    }
}
