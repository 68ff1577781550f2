/*
 * Integration tests for WebRtcP2PTransport with two sessions in one process, wired straight to
 * each other rather than through a signaling server. Join creates the initiator session; when it
 * emits its offer, Join creates the responder and relays the answer and ICE candidates back,
 * exposing the responder, its first incoming stream and a readiness signal as tasks. The tests
 * then start the initiator and check the connection kind, byte flow with half-close, counters and
 * RTT, the signature check on the answer's fingerprint, and send-side backpressure.
 */
using System.Text;
using DorroMex.Core.Transport;
using DorroMex.Protocol.Crypto;
using DorroMex.Protocol.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorroMex.Tests;

/// <summary>Two ends of WebRtcP2PTransport joined the way TunnelBridgeManager joins them.</summary>
public class TransportTests
{
    /// <summary>
    /// Responder, Incoming and Ready are tasks because the responder only exists once the initiator
    /// has produced its offer.
    /// </summary>
    private sealed record Ends(IP2PPeerSession Initiator, Task<IP2PPeerSession> Responder, Task<IP2PStreamChannel> Incoming, Task Ready, DeviceIdentity ResponderIdentity);

    private static Ends Join(PeerTransportOptions options, Func<SdpSignalPayload, DeviceIdentity, SdpSignalPayload>? tamperAnswer = null)
    {
        var idA = DeviceIdentity.Generate();
        var idB = DeviceIdentity.Generate();
        var transportA = new WebRtcP2PTransport(idA, NullLogger<WebRtcP2PTransport>.Instance);
        var transportB = new WebRtcP2PTransport(idB, NullLogger<WebRtcP2PTransport>.Instance);
        // The initiator session is created synchronously with .Result; true marks it as the
        // initiating side, and it is given the responder's device id and public key.
        var a = transportA.CreateSessionAsync(idB.DeviceId, idB.PublicKeyBase64, true, options, default).Result;
        var responder = new TaskCompletionSource<IP2PPeerSession>();
        var incoming = new TaskCompletionSource<IP2PStreamChannel>();
        var ready = new TaskCompletionSource();
        // Ready completes on the first LanDirect or WanP2P state and faults with the session's
        // diagnostic text on FailedCgnat; because TrySet is used, later state changes are ignored.
        a.OnStateChanged += kind =>
        {
            if (kind is PeerConnectionKind.LanDirect or PeerConnectionKind.WanP2P) ready.TrySetResult();
            if (kind is PeerConnectionKind.FailedCgnat) ready.TrySetException(new IOException(a.LastDiagnosticTr));
        };
        // The responder is created only when the offer arrives, and its answer, ICE and stream
        // handlers are attached before StartAsync and before the offer is applied, so none of its
        // output is lost.
        a.OnLocalSdp += async offer =>
        {
            var b = await transportB.CreateSessionAsync(idA.DeviceId, idA.PublicKeyBase64, false, options, default);
            // The optional tamper function rewrites the answer using the responder identity before
            // the initiator sees it; the fingerprint test relies on this.
            b.OnLocalSdp += answer => a.HandleRemoteSdpAsync(tamperAnswer?.Invoke(answer, idB) ?? answer, default);
            b.OnLocalIce += ice => a.HandleRemoteIceAsync(ice, default);
            b.OnIncomingStream += channel => { incoming.TrySetResult(channel); return Task.CompletedTask; };
            responder.TrySetResult(b);
            await b.StartAsync(default);
            await b.HandleRemoteSdpAsync(offer, default);
        };
        // Initiator candidates wait on the responder task, so a candidate emitted before the
        // responder exists is delivered once it is created.
        a.OnLocalIce += async ice => await (await responder.Task).HandleRemoteIceAsync(ice, default);
        return new Ends(a, responder.Task, incoming.Task, ready.Task, idB);
    }

    private static async Task<string> ReadAllTextAsync(IP2PStreamChannel channel)
    {
        var sb = new StringBuilder();
        // Each chunk is decoded on its own, which is enough for the short ASCII payloads used
        // here.
        await foreach (var chunk in channel.ReadAllAsync(default)) sb.Append(Encoding.UTF8.GetString(chunk.Span));
        return sb.ToString();
    }

    [Fact]
    public async Task Session_ComesUpLanDirect_AndStreamCarriesBytesBothWaysWithHalfClose()
    {
        // Both ends run on loopback with an empty options list, so the session is expected to come
        // up LanDirect.
        var ends = Join(new PeerTransportOptions([]));
        await ends.Initiator.StartAsync(default);
        await ends.Ready.WaitAsync(TimeSpan.FromSeconds(20));
        var responder = await ends.Responder;
        Assert.Equal(PeerConnectionKind.LanDirect, ends.Initiator.ConnectionKind);

        var stream = await ends.Initiator.OpenStreamAsync("stream:web:1", default);
        await stream.SendAsync(Encoding.UTF8.GetBytes("merhaba"), default);
        // FIN ends only the initiator's send direction, and the served end reads until it sees
        // that FIN.
        await stream.SendFinAsync();
        var served = await ends.Incoming.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("stream:web:1", served.Label);
        Assert.Equal("merhaba", await ReadAllTextAsync(served).WaitAsync(TimeSpan.FromSeconds(10)));

        // After the initiator's FIN the other direction still flows.
        await served.SendAsync(Encoding.UTF8.GetBytes("selam"), default);
        await served.SendFinAsync();
        Assert.Equal("selam", await ReadAllTextAsync(stream).WaitAsync(TimeSpan.FromSeconds(10)));
        // 7 and 5 are the byte lengths of "merhaba" and "selam", so the counters track payload
        // bytes only.
        Assert.Equal(7, ends.Initiator.BytesSent);
        Assert.Equal(5, ends.Initiator.BytesReceived);
        // RTT is measured after the link is up, so both ends are polled until each has a value.
        await Net.WaitUntilAsync(() => Task.FromResult(ends.Initiator.RttMs is not null && responder.RttMs is not null));

        await responder.DisposeAsync();
        // The initiator must notice that the responder has been disposed and drop to Offline.
        await Net.WaitUntilAsync(() => Task.FromResult(ends.Initiator.ConnectionKind == PeerConnectionKind.Offline));
        await ends.Initiator.DisposeAsync();
    }

    [Fact]
    public async Task ForgedOrMismatchedFingerprintSignature_FailsTheSession()
    {
        var other = DeviceIdentity.Generate();
        // Each tamper corrupts the signed fingerprint in the answer in a different way, and both
        // must make StartAsync fail.
        var tampers = new Func<SdpSignalPayload, DeviceIdentity, SdpSignalPayload>[]
        {
            // Signed by a key that is not the paired device's.
            (answer, _) => answer with { DtlsFingerprintSignature = other.SignBase64(Encoding.UTF8.GetBytes(answer.DtlsFingerprint)) },
            // Properly signed, but not the fingerprint the SDP names.
            (answer, id) => answer with { DtlsFingerprint = "sha-256 00:11", DtlsFingerprintSignature = id.SignBase64("sha-256 00:11"u8) },
        };

        foreach (var tamper in tampers)
        {
            var ends = Join(new PeerTransportOptions([]), tamper);
            // StartAsync throws, the kind becomes FailedCgnat with a fingerprint diagnostic, and
            // Ready faults through Join's FailedCgnat handler.
            await Assert.ThrowsAsync<InvalidOperationException>(() => ends.Initiator.StartAsync(default));
            Assert.Equal(PeerConnectionKind.FailedCgnat, ends.Initiator.ConnectionKind);
            Assert.Contains("parmak izi", ends.Initiator.LastDiagnosticTr);
            await Assert.ThrowsAsync<IOException>(() => ends.Ready);
            await ends.Initiator.DisposeAsync();
        }
    }

    [Fact]
    public async Task StreamPastHighWaterMark_WaitsUntilPeerReads_ThenResumes()
    {
        // Small water marks, 64 KiB high and 16 KiB low, make the stall show up quickly.
        var ends = Join(new PeerTransportOptions([], HighWaterMarkBytes: 64 * 1024, LowWaterMarkBytes: 16 * 1024));
        await ends.Initiator.StartAsync(default);
        await ends.Ready.WaitAsync(TimeSpan.FromSeconds(20));
        var stream = await ends.Initiator.OpenStreamAsync("stream:bulk:1", default);
        // One byte is sent first so the responder sees the stream and Incoming completes before
        // bulk sending starts.
        await stream.SendAsync(new byte[1], default);
        var served = await ends.Incoming.WaitAsync(TimeSpan.FromSeconds(10));

        // Nobody reads the served end yet, so the sender must stall long before 256 MB.
        long sent = 1;
        var piece = new byte[1024 * 1024];
        // sent is updated with Interlocked because the sender runs on another thread while the
        // test samples the value.
        var sender = Task.Run(async () =>
        {
            while (sent < 256L * 1024 * 1024)
            {
                await stream.SendAsync(piece, default);
                Interlocked.Add(ref sent, piece.Length);
            }
            await stream.SendFinAsync();
        });
        long seen;
        // Samples sent once a second until a full second passes with no growth, which means the
        // sender is blocked; the assertion then confirms the 256 MB loop has not finished.
        do
        {
            seen = Interlocked.Read(ref sent);
            await Task.Delay(1000);
        } while (Interlocked.Read(ref sent) != seen);
        Assert.False(sender.IsCompleted);

        long received = 0;
        // Reading drains the buffer below the low water mark, which lets the sender resume; the
        // loop ends when the sender's FIN arrives.
        await foreach (var chunk in served.ReadAllAsync(default)) received += chunk.Length;
        await sender.WaitAsync(TimeSpan.FromSeconds(60));
        // sent started at 1 for the first single byte, so it must equal every byte received, that
        // byte included.
        Assert.Equal(Interlocked.Read(ref sent), received);
        await ends.Initiator.DisposeAsync();
        await (await ends.Responder).DisposeAsync();
    }
}
