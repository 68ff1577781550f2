using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorroMex.Protocol.Models;

/// <summary>Kimlik panosu — Durum API alt kümesi.</summary>
public sealed record AgentStatusDto(
    string DeviceId,
    string DeviceName,
    string ServerUrl,
    bool ServerConnected,
    string? ServerError,
    NatType NatType,
    string NatDiagnosticTr,
    string? PublicMappedEndpoint,
    int HostRouterPort,
    bool HostRouterFallbackActive,
    int ActiveTunnelCount,
    double TotalRxBytesPerSec,
    double TotalTxBytesPerSec);

/// <summary>Eşler panosu satırı.</summary>
public sealed record PeerStatusDto(
    string PeerDeviceId,
    string PeerDeviceName,
    string PeerSlug,
    bool OnlineOnServer,
    PeerConnectionKind ConnectionKind,
    double? RttMs,
    double RxBytesPerSec,
    double TxBytesPerSec,
    string? LastDiagnosticTr,
    PeerAclScope OutboundAcl,
    bool KeepAlive,
    List<RemoteServiceDescriptor> RemoteServices);

/// <summary>Servisler paneli — API için basit dizi sarmalayıcı.</summary>
public sealed record ServicesOverviewDto(
    List<LocalServiceRecord> PublishedServices,
    List<RemoteServiceBindingDto> RemoteServices);
