using DorroMex.Protocol.Models;
using System.Net;

namespace DorroMex.Core.Network;

/// <summary>İstemci tarafı STUN probundan gelen sonuç.</summary>
public sealed record NatProbeResult(
    NatType Type,
    IPEndPoint? PrimaryMapped,
    IPEndPoint? SecondaryMapped,
    string DiagnosticMessageTr,
    bool PrimaryWasHairpinLan = false);
