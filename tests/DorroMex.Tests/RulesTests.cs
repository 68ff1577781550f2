/*
 * Unit tests for pure rules in the agent and protocol libraries, with no network or agent running:
 * STUN request building and response parsing, daily refresh time parsing and scheduling, ACL slug
 * matching, target validation, slug normalization and the network-change debouncer. Each test
 * builds its inputs directly and checks the outputs, so the tests do not depend on each other. The
 * Response helper hand-builds a STUN reply with one attribute, which the STUN test feeds to the
 * parser.
 */
using System.Buffers.Binary;
using System.Net;
using DorroMex.Agent.Api;
using DorroMex.Core.Network;
using DorroMex.Core.Storage;
using DorroMex.Protocol;
using DorroMex.Protocol.Models;
using DorroMex.Protocol.Stun;

namespace DorroMex.Tests;

public class RulesTests
{
    /// <summary>
    /// Builds a 20-byte STUN header followed by one attribute. The header holds type 0x0101
    /// (Binding success), a body length of 4 plus the value length to cover the attribute header,
    /// the magic cookie, and the 12-byte transaction id at offset 8. The attribute type and length
    /// follow at 20 and 22, and the value starts at 24. For an 8-byte value the array is 32 bytes
    /// and the length field is 12.
    /// </summary>
    private static byte[] Response(byte[] txId, ushort attrType, byte[] value)
    {
        var msg = new byte[24 + value.Length];
        BinaryPrimitives.WriteUInt16BigEndian(msg, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2), (ushort)(4 + value.Length));
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(4), StunCodec.MagicCookie);
        txId.CopyTo(msg, 8);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(20), attrType);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(22), (ushort)value.Length);
        value.CopyTo(msg, 24);
        return msg;
    }

    [Fact]
    public void StunCodec_BuildsRequestAndReadsMappedAddresses()
    {
        // The transaction id is the bytes 1 to 12, so the request's copy at bytes 8-20 can be
        // compared directly.
        var txId = Enumerable.Range(1, 12).Select(i => (byte)i).ToArray();
        var request = StunCodec.BuildBindingRequest(txId);
        Assert.Equal(20, request.Length);
        Assert.Equal(0x0001, BinaryPrimitives.ReadUInt16BigEndian(request));
        Assert.Equal(txId, request[8..20]);

        // XOR-MAPPED-ADDRESS for 203.0.113.5:40000
        var xor = new byte[] { 0, 1, 0, 0, 203 ^ 0x21, 0 ^ 0x12, 113 ^ 0xA4, 5 ^ 0x42 };
        BinaryPrimitives.WriteUInt16BigEndian(xor.AsSpan(2), 40000 ^ 0x2112);
        Assert.True(StunCodec.TryParseBindingResponse(Response(txId, 0x0020, xor), txId, out var mapped));
        Assert.Equal(new IPEndPoint(IPAddress.Parse("203.0.113.5"), 40000), mapped);

        // Plain MAPPED-ADDRESS when no XOR form is present.
        var plain = new byte[] { 0, 1, 0x1F, 0x90, 198, 51, 100, 7 };
        // The plain form is read as is: port bytes 0x1F 0x90 give 8080, and the last four bytes
        // give the IPv4 address.
        Assert.True(StunCodec.TryParseBindingResponse(Response(txId, 0x0001, plain), txId, out mapped));
        Assert.Equal(new IPEndPoint(IPAddress.Parse("198.51.100.7"), 8080), mapped);

        // Another transaction, or no address at all, is not an answer.
        Assert.False(StunCodec.TryParseBindingResponse(Response(txId, 0x0020, xor), new byte[12], out _));
        // Attribute 0x8022 carries no address, so parsing fails even with a matching transaction
        // id; the line above fails because the expected transaction id differs from the one in the
        // response.
        Assert.False(StunCodec.TryParseBindingResponse(Response(txId, 0x8022, [1, 2, 3, 4]), txId, out _));
    }

    [Fact]
    public void DailyRefreshSchedule_ParsesFormatsAndSchedulesAfterNow()
    {
        Assert.Equal("03:05", DailyRefreshSchedule.FormatTime(3, 5));
        int h = 3, m = 0;
        // h and m start at 3:00 and are overwritten only on success, so the failing inputs below
        // must leave 23:59 intact. Together they show that hours must be 0-23, minutes 0-59, and
        // both need two digits around a colon.
        Assert.True(DailyRefreshSchedule.TryParseTime("23:59", ref h, ref m));
        Assert.Equal((23, 59), (h, m));
        foreach (var bad in new[] { "24:00", "12:60", "1200", "ab:cd", "", "7:5" })
        {
            Assert.False(DailyRefreshSchedule.TryParseTime(bad, ref h, ref m));
            Assert.Equal((23, 59), (h, m));
        }

        // The jitter depends only on the device id, so the same id gives the same offset, and that
        // offset lies between 0 and 10 minutes.
        var jitter = DailyRefreshSchedule.ComputeDeterministicJitter("odx_device");
        Assert.Equal(jitter, DailyRefreshSchedule.ComputeDeterministicJitter("odx_device"));
        Assert.InRange(jitter, TimeSpan.Zero, TimeSpan.FromMinutes(10));

        var now = new DateTimeOffset(2026, 5, 1, 2, 0, 0, TimeSpan.FromHours(3));
        // At 02:00 a 03:00 target is still ahead today, so the run is 03:00 plus 2 minutes of
        // jitter; a 01:00 target has already passed, so the next run is 01:02 on the following
        // day, kept in the caller's offset.
        Assert.Equal(new DateTimeOffset(2026, 5, 1, 3, 2, 0, now.Offset), DailyRefreshSchedule.ComputeNextRun(now, 3, 0, TimeSpan.FromMinutes(2)));
        Assert.Equal(new DateTimeOffset(2026, 5, 2, 1, 2, 0, now.Offset), DailyRefreshSchedule.ComputeNextRun(now, 1, 0, TimeSpan.FromMinutes(2)));
    }

    [Fact]
    public void AclScope_TargetValidator_AndSlugs()
    {
        // An all-services scope allows any slug, while a listed scope matches without regard to
        // case or trailing space, so "Web " matches "web".
        Assert.True(new PeerAclScope(true, []).AllowsService("web"));
        Assert.True(new PeerAclScope(false, ["Web ", "nas"]).AllowsService("web"));
        Assert.False(new PeerAclScope(false, ["nas"]).AllowsService("web"));

        Assert.True(TargetValidator.IsValidTarget("127.0.0.1", 8080, loopbackOnly: true, out _));
        Assert.True(TargetValidator.IsValidTarget("localhost", 1, loopbackOnly: true, out _));
        Assert.False(TargetValidator.IsValidTarget("192.168.1.10", 80, loopbackOnly: true, out var error));
        Assert.NotNull(error);
        Assert.True(TargetValidator.IsValidTarget("192.168.1.10", 80, loopbackOnly: false, out _));
        Assert.False(TargetValidator.IsValidTarget("127.0.0.1", 0, loopbackOnly: false, out _));
        Assert.False(TargetValidator.IsValidTarget("127.0.0.1", 65536, loopbackOnly: false, out _));
        Assert.False(TargetValidator.IsValidTarget("bad host!", 80, loopbackOnly: false, out _));

        // Slugs are lowercased, each run of other characters becomes one hyphen and the ends are
        // trimmed, an empty result becomes "app", and the length is capped at 32.
        Assert.Equal("my-web-app", AgentStore.NormalizeSlug(" My Web_App!! "));
        Assert.Equal("app", AgentStore.NormalizeSlug("!!!"));
        Assert.Equal(32, AgentStore.NormalizeSlug(new string('a', 40)).Length);
    }

    [Fact]
    public void NetworkChanges_AreDebouncedToOneRefreshPerBurst()
    {
        // With a 3-second quiet window, signals at 0 s and 2 s end the burst at 5 s, so 4 s is too
        // early. At 5 s the refresh is held while the network is down, is consumed once it is up,
        // and nothing is left to consume at 9 s.
        var debouncer = new NetworkRefreshDebouncer(TimeSpan.FromSeconds(3));
        var t0 = DateTimeOffset.UnixEpoch;
        debouncer.Signal(t0);
        debouncer.Signal(t0.AddSeconds(2));
        Assert.False(debouncer.TryConsume(t0.AddSeconds(4), networkAvailable: true));
        Assert.False(debouncer.TryConsume(t0.AddSeconds(5), networkAvailable: false));
        Assert.True(debouncer.TryConsume(t0.AddSeconds(5), networkAvailable: true));
        Assert.False(debouncer.TryConsume(t0.AddSeconds(9), networkAvailable: true));
    }
}
