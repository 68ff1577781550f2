using System.Net;

namespace DorroMex.Agent.Api;

/// <summary>Checks a published service's target before it is stored.</summary>
public static class TargetValidator
{
    /// <summary>With loopbackOnly, only localhost, 127.0.0.0/8 or ::1 are accepted.</summary>
    public static bool IsValidTarget(string? host, int port, bool loopbackOnly, out string? error)
    {
        var h = (host ?? string.Empty).Trim();
        error = null;
        if (port is < 1 or > 65535)
            error = "Hedef port 1-65535 arasında olmalıdır.";
        else if (Uri.CheckHostName(h) == UriHostNameType.Unknown)
            error = "Hedef adres geçerli bir ana bilgisayar adı veya IP adresi olmalıdır.";
        else if (loopbackOnly && !h.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                 && !(IPAddress.TryParse(h, out var ip) && IPAddress.IsLoopback(ip)))
            error = "Hedef adres yalnızca bu bilgisayar olabilir (127.0.0.1 veya localhost).";
        return error is null;
    }
}
