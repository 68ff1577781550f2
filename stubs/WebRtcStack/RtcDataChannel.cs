// STAND-IN: a labelled, ordered, reliable message channel of the WebRTC stand-in (see
// RtcPeerConnection.cs). Not DorroMex code.
using System.Text;

namespace WebRtcStack;

public sealed class RtcDataChannel
{
    private readonly RtcPeerConnection _connection;
    private readonly uint _id;
    private long _bufferedAmount;
    private int _open = 1;

    internal RtcDataChannel(RtcPeerConnection connection, uint id, string label)
    {
        _connection = connection;
        _id = id;
        Label = label;
    }

    public string Label { get; }
    public bool IsOpen => Volatile.Read(ref _open) == 1;
    /// <summary>Bytes handed to Send that have not been written to the connection yet.</summary>
    public long BufferedAmount => Interlocked.Read(ref _bufferedAmount);
    public long BufferedAmountLowThreshold { get; set; }
    /// <summary>Raised when BufferedAmount falls to BufferedAmountLowThreshold or below.</summary>
    public Action? OnBufferedAmountLow { get; set; }
    /// <summary>Awaited by the receive loop, so a slow handler holds back the whole connection.</summary>
    public Func<byte[], Task>? OnBinaryMessage { get; set; }
    public Func<string, Task>? OnTextMessage { get; set; }
    public Action? OnClose { get; set; }

    public void Send(byte[] data) => Send(RtcPeerConnection.FrameBinary, data);

    public void Send(string text) => Send(RtcPeerConnection.FrameText, Encoding.UTF8.GetBytes(text));

    public void Close()
    {
        if (!IsOpen) return;
        _connection.Enqueue(null, RtcPeerConnection.FrameClose, _id, []);
        _connection.Forget(_id);
        MarkClosed();
    }

    private void Send(byte kind, byte[] payload)
    {
        if (!IsOpen) throw new InvalidOperationException("Channel is closed.");
        Interlocked.Add(ref _bufferedAmount, payload.Length);
        _connection.Enqueue(this, kind, _id, payload);
    }

    internal void Sent(int bytes)
    {
        var after = Interlocked.Add(ref _bufferedAmount, -bytes);
        if (after <= BufferedAmountLowThreshold && after + bytes > BufferedAmountLowThreshold)
            OnBufferedAmountLow?.Invoke();
    }

    internal async Task DeliverAsync(byte kind, byte[] payload)
    {
        if (kind == RtcPeerConnection.FrameClose)
        {
            _connection.Forget(_id);
            MarkClosed();
        }
        else if (kind == RtcPeerConnection.FrameBinary && OnBinaryMessage is not null)
        {
            await OnBinaryMessage(payload);
        }
        else if (kind == RtcPeerConnection.FrameText && OnTextMessage is not null)
        {
            await OnTextMessage(Encoding.UTF8.GetString(payload));
        }
    }

    internal void MarkClosed()
    {
        if (Interlocked.Exchange(ref _open, 0) == 1) OnClose?.Invoke();
    }
}
