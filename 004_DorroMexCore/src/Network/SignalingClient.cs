/*
 * Keeps one WebSocket connection to a signaling server and exchanges JSON envelopes over it.
 * ConnectAsync drops any earlier connection, then runs a challenge-response login: it expects
 * auth_challenge, signs the decoded nonce with the device identity, sends auth_response and needs
 * auth_ok back. Only then is the socket stored and a background loop started that hands each
 * received envelope to OnEnvelopeReceived. All sends share one semaphore, and DisconnectAsync
 * tears down the loop and socket in a fixed order.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using DorroMex.Protocol.Crypto;
using DorroMex.Protocol.Models;

namespace DorroMex.Core.Network;

public sealed class SignalingClient : IAsyncDisposable
{
    private readonly ILogger<SignalingClient> _logger;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _loopCts;
    private Task? _receiveLoop;

    public event Func<SignalingEnvelope, Task>? OnEnvelopeReceived;
    public event Action<bool, string?>? OnConnectionStateChanged;
    public bool IsConnected => _ws?.State == WebSocketState.Open;
    public string? LastError { get; private set; }
    public string? PrimaryStunUrlFromServer { get; private set; }

    public SignalingClient(ILogger<SignalingClient> logger)
    {
        _logger = logger;
    }

    public async Task<AuthOkPayload> ConnectAsync(
        Uri serverWsUri,
        DeviceIdentity identity,
        string deviceName,
        string? inviteToken,
        CancellationToken ct)
    {
        await DisconnectAsync();

        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
        await ws.ConnectAsync(serverWsUri, ct);

        var challengeEnv = await ReceiveSingleEnvelopeAsync(ws, ct)
            ?? throw new InvalidOperationException("Sunucu kimlik doğrulama zorlaması göndermedi.");

        if (challengeEnv.Type != "auth_challenge")
            throw new InvalidOperationException($"Beklenmeyen ilk mesaj: {challengeEnv.Type}");

        var challenge = challengeEnv.DeserializePayload<AuthChallengePayload>()
            ?? throw new InvalidOperationException("Geçersiz auth_challenge yükü.");

        var nonce = Convert.FromBase64String(challenge.NonceBase64);
        var signature = identity.SignBase64(nonce);

        var auth = SignalingEnvelope.Create(
            "auth_response",
            new AuthResponsePayload(
                identity.DeviceId,
                deviceName,
                identity.PublicKeyBase64,
                signature,
                inviteToken,
                "1.0",
                true));

        await SendRawAsync(ws, auth, ct);

        var okEnv = await ReceiveSingleEnvelopeAsync(ws, ct)
            ?? throw new InvalidOperationException("Sunucu kimlik doğrulama yanıtı vermeden bağlantıyı kapattı.");

        // An error envelope disposes the socket, reports the disconnected state with the server's
        // message and throws; _ws was never set, so IsConnected stays false.
        if (okEnv.Type == "error")
        {
            var err = okEnv.DeserializePayload<ErrorPayload>();
            LastError = err?.Message ?? "Sunucu kimlik doğrulama hatası.";
            ws.Dispose();
            OnConnectionStateChanged?.Invoke(false, LastError);
            throw new UnauthorizedAccessException($"{err?.Code}: {LastError}");
        }

        if (okEnv.Type != "auth_ok")
        {
            ws.Dispose();
            throw new InvalidOperationException($"Beklenmeyen kimlik yanıtı: {okEnv.Type}");
        }

        var ok = okEnv.DeserializePayload<AuthOkPayload>()
            ?? throw new InvalidOperationException("Geçersiz auth_ok yanıtı.");

        // The socket is published only after a valid auth_ok, so SendEnvelopeAsync refuses sends
        // during the handshake.
        _ws = ws;
        LastError = null;
        // The STUN URL from auth_ok wins; the one from the challenge is used only when auth_ok
        // carries none.
        PrimaryStunUrlFromServer = ok.PrimaryStunUrl ?? challenge.PrimaryStunUrl;
        OnConnectionStateChanged?.Invoke(true, null);

        _loopCts = new CancellationTokenSource();
        // The loop gets this socket as an argument, so it keeps reading the connection it was
        // started for even after _ws changes.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(ws, _loopCts.Token));

        return ok;
    }

    public async Task SendEnvelopeAsync(SignalingEnvelope env, CancellationToken ct = default)
    {
        // Reads _ws once into a local so a concurrent disconnect cannot null it between the check
        // and the send.
        var ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open)
            throw new InvalidOperationException("Signaling sunucusuna bağlı değil.");

        await SendRawAsync(ws, env, ct);
    }

    /// <summary>
    /// The loop's token is cancelled first, then the socket is closed with a 1 s limit and
    /// disposed, _ws is cleared and the state event raised. Only after that is the loop awaited,
    /// with its errors ignored. With nothing connected the call does nothing.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_loopCts is not null)
        {
            await _loopCts.CancelAsync();
            _loopCts.Dispose();
            _loopCts = null;
        }

        if (_ws is not null)
        {
            try
            {
                if (_ws.State == WebSocketState.Open)
                {
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", closeCts.Token);
                }
            }
            catch
            {
                // ignore
            }

            _ws.Dispose();
            _ws = null;
            OnConnectionStateChanged?.Invoke(false, LastError);
        }

        if (_receiveLoop is not null)
        {
            try
            {
                await _receiveLoop;
            }
            catch
            {
                // ignore
            }

            _receiveLoop = null;
        }
    }

    /// <summary>
    /// Envelopes are handled one at a time: each handler is awaited before the next receive, so a
    /// slow handler holds up the rest. A Close frame ends the loop quietly; other exceptions are
    /// kept in LastError.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var env = await ReceiveSingleEnvelopeAsync(ws, ct);
                if (env is null)
                    break;

                if (OnEnvelopeReceived is not null)
                    await OnEnvelopeReceived(env);
            }
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            _logger.LogWarning(ex, "Signaling WebSocket dinleme döngüsü sonlandı.");
        }
        finally
        {
            // The event is raised only while _ws still points at this socket, so a loop left over
            // from a replaced or cleared connection reports nothing.
            if (_ws == ws)
                OnConnectionStateChanged?.Invoke(false, LastError ?? "Sunucu bağlantısı kesildi.");
        }
    }

    /// <summary>
    /// JSON encoding happens before taking the lock; the semaphore lets only one send run at a
    /// time, since ClientWebSocket allows a single outstanding send. A socket that is no longer
    /// open makes the send a silent no-op.
    /// </summary>
    private async Task SendRawAsync(ClientWebSocket ws, SignalingEnvelope env, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(env, SignalingJson.Options));
        await _sendLock.WaitAsync(ct);
        try
        {
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Text fragments are appended until EndOfMessage, so messages longer than the 16 KiB buffer
    /// are joined; binary frames are read and dropped, and a Close frame returns null instead of an
    /// envelope.
    /// </summary>
    private static async Task<SignalingEnvelope?> ReceiveSingleEnvelopeAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();

        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;

            if (result.MessageType == WebSocketMessageType.Text)
            {
                ms.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                    break;
            }
        }

        return JsonSerializer.Deserialize<SignalingEnvelope>(ms.ToArray(), SignalingJson.Options);
    }

    public ValueTask DisposeAsync()
    {
        return new ValueTask(DisconnectAsync());
    }
}
