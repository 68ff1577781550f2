// STAND-IN for the product's signaling server, which this repository does not hold: WebSocket
// signaling on 127.0.0.1 plus a STUN responder on two UDP ports. Pairings live in memory.
// Usage: SignalingServer [--port 19410] [--stun-port 3478] [--stun-port2 3479]
using DorroMex.Protocol;
using SignalingServer;

var port = ArgInt("--port", ProtocolConstants.DefaultServerPort);
var stunPort = ArgInt("--stun-port", ProtocolConstants.DefaultStunPort);
var stunPort2 = ArgInt("--stun-port2", stunPort + 1);

await using var server = await SignalingServerHost.StartAsync(port, stunPort, stunPort2);
Console.WriteLine($"Signaling stand-in: ws://127.0.0.1:{port}/ws, STUN udp 127.0.0.1:{stunPort} and :{stunPort2}. Ctrl+C stops.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;

int ArgInt(string name, int fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var v) ? v : fallback;
}
