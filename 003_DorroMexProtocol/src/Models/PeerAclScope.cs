namespace DorroMex.Protocol.Models;

/// <summary>
/// Which published services a peer may reach. ValidUntilUtc is set only for membership grants,
/// which end at that time.
/// </summary>
public sealed record PeerAclScope(
    bool AllSharedServices,
    List<string> AllowedServiceSlugs,
    DateTimeOffset? ValidUntilUtc = null)
{
    public bool AllowsService(string slug) =>
        AllSharedServices || AllowedServiceSlugs.Any(s => string.Equals(s.Trim(), slug, StringComparison.OrdinalIgnoreCase));
}
