using System.Buffers.Binary;
using System.Net;

namespace DorroMex.Protocol.Stun;

/// <summary>
/// RFC 5389 binding request and binding success response (XOR-MAPPED-ADDRESS, or the older
/// MAPPED-ADDRESS when no XOR form is present).
/// </summary>
public static class StunCodec
{
    public const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingSuccessResponse = 0x0101;
    private const ushort MappedAddress = 0x0001;
    private const ushort XorMappedAddress = 0x0020;

    public static byte[] BuildBindingRequest(byte[] transactionId)
    {
        // 20-byte header with no attributes: type, length 0, magic cookie, 12-byte transaction id.
        var message = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(message, BindingRequest);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), MagicCookie);
        transactionId.AsSpan(0, 12).CopyTo(message.AsSpan(8));
        return message;
    }

    /// <summary>
    /// False for anything but a binding success response to this transaction id that carries a
    /// usable address.
    /// </summary>
    public static bool TryParseBindingResponse(byte[] data, byte[] transactionId, out IPEndPoint? mapped)
    {
        mapped = null;
        if (data.Length < 20
            || BinaryPrimitives.ReadUInt16BigEndian(data) != BindingSuccessResponse
            || BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4)) != MagicCookie
            || !data.AsSpan(8, 12).SequenceEqual(transactionId))
            return false;

        var end = Math.Min(data.Length, 20 + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2)));
        IPEndPoint? plain = null;
        var pos = 20;
        while (pos + 4 <= end)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos));
            var length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos + 2));
            if (pos + 4 + length > end) break;
            var value = data.AsSpan(pos + 4, length);
            if (type == XorMappedAddress && ReadAddress(value, data.AsSpan(4, 16)) is { } xored)
            {
                mapped = xored;
                return true;
            }

            if (type == MappedAddress)
                plain ??= ReadAddress(value, ReadOnlySpan<byte>.Empty);
            // Attributes are padded to a multiple of four bytes.
            pos += 4 + ((length + 3) & ~3);
        }

        mapped = plain;
        return plain is not null;
    }

    /// <summary>An empty key reads a plain address; otherwise port and address are XORed with it.</summary>
    private static IPEndPoint? ReadAddress(ReadOnlySpan<byte> value, ReadOnlySpan<byte> xorKey)
    {
        var addressLength = value.Length >= 4 ? value[1] switch { 1 => 4, 2 => 16, _ => 0 } : 0;
        if (addressLength == 0 || value.Length < 4 + addressLength) return null;

        var port = BinaryPrimitives.ReadUInt16BigEndian(value[2..]);
        var address = value.Slice(4, addressLength).ToArray();
        if (!xorKey.IsEmpty)
        {
            port ^= (ushort)(MagicCookie >> 16);
            for (var i = 0; i < address.Length; i++) address[i] ^= xorKey[i];
        }

        return new IPEndPoint(new IPAddress(address), port);
    }
}
