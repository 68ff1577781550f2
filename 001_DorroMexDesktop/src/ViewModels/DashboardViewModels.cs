/*
 * Supplies dashboard display data: a fixed list of local service presets, helpers that turn
 * connection states, NAT results and transfer rates into Turkish labels, and an immutable row
 * describing one paired peer. Presets are plain records read by other views, such as the setup
 * wizard that fills its slug and port fields from them. The formatters are pure static functions
 * with catch-all branches, so any enum value gets a label.
 */
using DorroMex.Protocol.Models;

namespace DorroMex.Desktop.ViewModels;

public sealed record ServiceTemplate(
    string Name,
    string Slug,
    string DefaultHost,
    int DefaultPort,
    ServiceProtocol Protocol,
    string DescriptionTr);

public static class QuickServiceTemplates
{
    public static IReadOnlyList<ServiceTemplate> All { get; } =
    [
        new("IxsatroBackup", "backup", "127.0.0.1", 9000, ServiceProtocol.Http, "Telefon fotoğraf ve video yedekleme sunucusu"),
        new("IxsatroSync LAN Transfer", "sync", "127.0.0.1", 7070, ServiceProtocol.Http, "Yüksek hızlı dosya transfer servisi"),
        new("IxsatroHaber (Yerel)", "haber", "127.0.0.1", 8080, ServiceProtocol.Http, "Yerel IxsatroHaber web / API arayüzü"),
        new("Özel Yerel Web Uygulaması", "web", "127.0.0.1", 3000, ServiceProtocol.Http, "Herhangi bir yerel HTTP / WebSocket servisi"),
        new("Web Uygulaması", "http", "127.0.0.1", 8080, ServiceProtocol.Http, "Yerel HTTP sunucusu"),
        new("Uzak Masaüstü", "rdp", "127.0.0.1", 3389, ServiceProtocol.Tcp, "Windows Uzak Masaüstü (RDP) bağlantısı"),
        new("TCP Servisi", "tcp", "127.0.0.1", 22, ServiceProtocol.Tcp, "Herhangi bir ham TCP servisi (SSH vb.)"),
    ];
}

public static class DisplayFormatters
{
    /// <summary>
    /// Any value not listed, including an undefined one, falls to the offline label.
    /// </summary>
    public static string FormatConnectionKind(PeerConnectionKind kind) => kind switch
    {
        PeerConnectionKind.LanDirect => "LAN Doğrudan",
        PeerConnectionKind.WanP2P => "WAN P2P (Doğrudan)",
        PeerConnectionKind.Connecting => "Bağlanıyor...",
        PeerConnectionKind.SignalingOnline => "Hazır (İsteğe Bağlı P2P)",
        PeerConnectionKind.FailedCgnat => "P2P Başarısız (Simetrik CGNAT)",
        _ => "Çevrimdışı"
    };

    /// <summary>
    /// Unlisted NAT values show the "testing" label, so a result that is not known yet still
    /// displays.
    /// </summary>
    public static string FormatNatType(NatType nat) => nat switch
    {
        NatType.ConeOrOpen => "Cone / Açık NAT (P2P Uygun)",
        NatType.SymmetricCgnat => "Simetrik NAT / CGNAT",
        NatType.SingleStunUnknown => "Tek STUN (Tam NAT Tipi Bilinmiyor)",
        NatType.UdpBlocked => "UDP Engelli",
        _ => "Test Ediliyor...",
    };

    public static string FormatSpeed(double bytesPerSec)
    {
        // Zero, negative rates and NaN all show as 0 KB/s.
        if (bytesPerSec <= 0) return "0 KB/s";
        // Below 1 MiB/s the rate is rounded to whole KB, so 512000 gives "500 KB/s" and 1048575
        // gives "1024 KB/s".
        if (bytesPerSec < 1024 * 1024)
            return $"{Math.Round(bytesPerSec / 1024.0):0} KB/s";
        // Invariant culture keeps a dot as the decimal mark, so 1572864 gives "1.5 MB/s" on any
        // locale.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} MB/s", bytesPerSec / (1024.0 * 1024.0));
    }
}

/// <summary>
/// Every property is required and init-only, so a row must be fully built in one object initializer
/// and cannot change afterwards.
/// </summary>
public sealed class PeerRowViewModel
{
    public required string PeerDeviceId { get; init; }
    public required string PeerDeviceName { get; init; }
    public required string PeerSlug { get; init; }
    public required string StatusBadge { get; init; }
    public required string SpeedSummary { get; init; }
    public required string AclSummary { get; init; }
    public required string Diagnostic { get; init; }
    public required PeerAclScope OutboundAcl { get; init; }
    public required bool KeepAlive { get; init; }
}
