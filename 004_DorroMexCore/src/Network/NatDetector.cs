/*
 * Works out a device's NAT behaviour by sending STUN binding requests from one UDP socket, so
 * every server reports the public mapping of the same local port. ProbeAsync asks the primary
 * server first. If that gives nothing, or gives a private address while the server is not itself a
 * loopback host, it turns to the secondary server and the built-in public fallback instead. Two
 * matching mapped endpoints mean cone or open NAT, any difference means symmetric NAT or CGNAT,
 * and a single usable answer leaves the type unknown.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using DorroMex.Protocol.Models;
using DorroMex.Protocol.Stun;

namespace DorroMex.Core.Network;

/// <summary>
/// RFC 5389 STUN ile NAT türü keşfi ve dış eşleme tespiti.
/// Sunucunun yapılandırdığı URI öncelenir; genel STUN yalnızca yedek olarak sorgulanır.
/// Hairpin STUN testi tespitine yerel köprüler (Zyxel/Telekom) yanılmaz.
/// </summary>
public sealed class NatDetector
{
    public const string FallbackPublicStunHost = "stun.l.google.com";
    public const int FallbackPublicStunPort = 19302;

    /// <summary>
    /// Yerel ağ / loopback / özel adres mi? STUN bu adresi döndürüyorsa bu "gerçek" dış Eşleme DEĞİLDİR —
    /// cihaz 192.168.x / 10.x arkasındadır veya STUN sunucusu iç köprüde düğüm veriyordur (ISS hairpin proxy).
    /// Bu gibi hairpin adresler simetrik NAT tespitini sahte pozitif yapabildiği için,
    /// dış/harici STUN adaylarında filtrelenir.
    /// </summary>
    public static bool IsPrivateOrLoopback(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();

        if (IPAddress.IsLoopback(ip))
            return true;

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = ip.GetAddressBytes();
            if (bytes[0] == 10) return true;                                                     // 10.0.0.0/8
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;                 // 172.16.0.0/12
            if (bytes[0] == 192 && bytes[1] == 168) return true;                                  // 192.168.0.0/16
            if (bytes[0] == 169 && bytes[1] == 254) return true;                                  // 169.254.0.0/16 (link local)
            if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) return true;               // 100.64.0.0/10 (CGNAT)
            if (bytes[0] == 0) return true;                                                      // 0.0.0.0/8
            return false;
        }

        // IPv6 (link-local / site-local)
        return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal;
    }

    /// <summary>
    /// Checks only the host text, either "localhost" in any case or a literal loopback IP; a name
    /// that resolves to loopback through DNS is not recognised, and null or blank input gives
    /// false.
    /// </summary>
    private static bool IsLoopbackHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var h = host.Trim();
        if (string.Equals(h, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(h, out var ip) && IPAddress.IsLoopback(ip);
    }
    public async Task<NatProbeResult> ProbeAsync(
        string primaryStunHost,
        int primaryStunPort,
        string? secondaryStunHost,
        int? secondaryStunPort,
        CancellationToken ct)
    {
        // Port 0 lets the OS pick a local port; every query below reuses this socket, which is
        // what makes the mapped ports comparable across servers.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));

        var primary = await QueryStunAsync(udp, primaryStunHost, primaryStunPort, ct);

        // Hairpin STUN tespiti: sunucu loopback değilken STUN özel/loopback bir adres döndürüyorsa
        // bu "dış IP" değil iç köprü arayüzüdür — simetrik NAT tespitini sahte pozitif yapar.
        bool primaryWasHairpin = primary != null
            && !IsLoopbackHost(primaryStunHost)
            && IsPrivateOrLoopback(primary.Address);

        if (primary == null || primaryWasHairpin)
        {
            // Birincil bilinmiyor VEYA hairpin ignore edildi → Harici STUN'a geç.
            // Öncelik: sunucunun gönderdiği secondary (PublicStunHost) → Google fallback.
            IPEndPoint? external1 = null;

            // The secondary is tried only with a non-blank host and a positive port; its private
            // answers are dropped unless it is itself a loopback host.
            if (!string.IsNullOrWhiteSpace(secondaryStunHost)
                && secondaryStunPort is > 0)
            {
                external1 = await QueryStunAsync(udp, secondaryStunHost, secondaryStunPort.Value, ct);
                // Özel adres döndüren harici STUN da filtrelenir
                if (external1 is not null
                    && !IsLoopbackHost(secondaryStunHost)
                    && IsPrivateOrLoopback(external1.Address))
                    external1 = null;
            }

            IPEndPoint? external2 = null;
            // The fallback is skipped when the secondary already is the fallback host, since a
            // second answer from the same server gives nothing to compare; a null secondary host
            // compares unequal, so the fallback is still asked.
            if (!string.Equals(secondaryStunHost, FallbackPublicStunHost, StringComparison.OrdinalIgnoreCase))
            {
                // Independent evidence for simetrik NAT detection.
                external2 = await QueryStunAsync(udp, FallbackPublicStunHost, FallbackPublicStunPort, ct);
                if (external2 is not null && IsPrivateOrLoopback(external2.Address))
                    external2 = null;
            }

            // İkincil yanıt vermediyse genel STUN yanıtı dış uç nokta olarak kullanılır
            if (external1 is null && external2 is not null)
            {
                // If only the fallback answered, it becomes the single known endpoint, which leads
                // to the Unknown result below rather than a comparison.
                external1 = external2;
                external2 = null;
            }

            // No usable external answer: the result still carries primary, which may be null or
            // the discarded hairpin address.
            if (external1 is null)
                return new NatProbeResult(NatType.UdpBlocked, primary,
                    null,
                    $"STUN sunucusuna ({primaryStunHost}:{primaryStunPort}) UDP ile ulaşılamadı. Güvenlik duvarı veya ISS UDP engeli olabilir.",
                    PrimaryWasHairpinLan: primaryWasHairpin);

            if (external2 is null)
            {
                var hairpinNote = primaryWasHairpin ? " (Yerel Hairpin STUN otomatik atlandı)" : "";
                return new NatProbeResult(NatType.Unknown, external1, null,
                    $"Harici STUN aktif{hairpinNote} — Dış uç nokta: {external1}",
                    PrimaryWasHairpinLan: primaryWasHairpin);
            }

            if (external1.Port == external2.Port && external1.Address.Equals(external2.Address))
            {
                var hairpinNote = primaryWasHairpin ? " (Yerel Hairpin STUN otomatik atlandı)" : "";
                return new NatProbeResult(NatType.ConeOrOpen, external1, external2,
                    $"Doğrudan P2P Uygun (Cone/Açık NAT){hairpinNote} — Dış uç nokta: {external1}",
                    PrimaryWasHairpinLan: primaryWasHairpin);
            }

            return new NatProbeResult(NatType.SymmetricCgnat, external1, external2,
                $"Simetrik NAT / CGNAT tespit edildi ({external1.Port} ≠ {external2.Port}). Karşı taraf da Simetrik NAT ise doğrudan P2P başarısız olabilir.",
                PrimaryWasHairpinLan: primaryWasHairpin);
        }

        // From here primary is a usable answer and the fallback is never asked; with no secondary
        // configured only one mapping exists, so the type cannot be compared.
        if (string.IsNullOrWhiteSpace(secondaryStunHost) || secondaryStunPort is not > 0)
        {
            return new NatProbeResult(NatType.SingleStunUnknown, primary, null,
                $"Tek STUN (Tam NAT Tipi Bilinmiyor) — Dış uç nokta: {primary}");
        }

        var secondary = await QueryStunAsync(udp, secondaryStunHost, secondaryStunPort.Value, ct);
        if (secondary is null || (!IsLoopbackHost(secondaryStunHost) && IsPrivateOrLoopback(secondary.Address)))
        {
            return new NatProbeResult(NatType.Unknown, primary, null,
                $"İkincil STUN yanıt vermedi (Tam NAT Tipi Bilinmiyor) — Dış uç nokta: {primary}");
        }

        if (primary.Port == secondary.Port && primary.Address.Equals(secondary.Address))
        {
            return new NatProbeResult(NatType.ConeOrOpen, primary, secondary,
                $"Doğrudan P2P Uygun (Cone/Açık NAT) — Dış uç nokta: {primary}");
        }

        return new NatProbeResult(NatType.SymmetricCgnat, primary, secondary,
            $"Simetrik NAT / CGNAT tespit edildi ({primary.Port} ≠ {secondary.Port}). Karşı taraf da Simetrik NAT ise doğrudan P2P başarısız olabilir.");
    }

    /// <summary>
    /// Resolves the host, preferring an IPv4 address, then sends one binding request with a fresh
    /// random 12-byte transaction ID up to twice, waiting 1500 ms after each send. Datagrams that
    /// TryParseBindingResponse rejects for this ID are skipped and reading goes on. Returns null on
    /// DNS failure, no address, timeout or any other error, but rethrows cancellation that comes
    /// from the caller's token.
    /// </summary>
    private static async Task<IPEndPoint?> QueryStunAsync(UdpClient udp, string host, int port, CancellationToken ct)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, ct);
            var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? addresses.FirstOrDefault();
            if (address is null)
                return null;

            var remote = new IPEndPoint(address, port);
            var txId = RandomNumberGenerator.GetBytes(12);
            var request = StunCodec.BuildBindingRequest(txId);

            for (var attempt = 0; attempt < 2; attempt++)
            {
                await udp.SendAsync(request, remote, ct);
                // The linked source ends this attempt after 1500 ms while still honouring the
                // caller's token; the catch filter below tells the two apart, so only the
                // per-attempt timeout leads to a retry.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromMilliseconds(1500));

                try
                {
                    while (!attemptCts.IsCancellationRequested)
                    {
                        var result = await udp.ReceiveAsync(attemptCts.Token);
                        if (StunCodec.TryParseBindingResponse(result.Buffer, txId, out var mapped))
                            return mapped;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // retry timeout
                }
            }

            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
