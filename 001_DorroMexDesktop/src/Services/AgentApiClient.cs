/*
 * Wraps the agent's HTTP API on the loopback address for the desktop app. Each public method
 * builds its request through CreateRequest, sends it on one shared HttpClient and maps the
 * response to a DTO, an empty default, null or an exception. The admin token is read lazily from
 * tokens.json in the agent data directory, unwrapped with Windows DPAPI when marked protected, and
 * cached in a field so later requests carry it in a header. Status, config and logs return null or
 * an empty list on an error status. The other calls throw, either HttpRequestException from
 * EnsureSuccessStatusCode or InvalidOperationException carrying the agent's error text from
 * ExtractErrorAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using DorroMex.Core.Storage;
using DorroMex.Protocol;
using DorroMex.Protocol.Models;

namespace DorroMex.Desktop.Services;

public sealed class AgentApiClient : IDisposable
{
    /// <summary>
    /// A single client serves every call, so the 35-second timeout applies to each request, and
    /// Dispose releases it together with the handler it was built on.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _dataDir;
    /// <summary>
    /// Stays null until a token is loaded, and CreateRequest retries the load while it is null or
    /// blank, so a token file that appears after construction is still picked up.
    /// </summary>
    private string? _adminToken;

    /// <summary>
    /// True when the port passed in differs from the default local API port; it is set only in the
    /// constructor.
    /// </summary>
    public bool IsIsolated { get; }

    public AgentApiClient(int apiPort = ProtocolConstants.DefaultLocalApiPort, string? dataDir = null)
    {
        IsIsolated = apiPort != ProtocolConstants.DefaultLocalApiPort;
        // Without an explicit directory the token file is looked up under the machine-wide common
        // application data folder, so the path does not depend on the current user.
        _dataDir = dataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorroMex", "agent");
        
        var handler = new HttpClientHandler { UseProxy = false };
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri($"http://127.0.0.1:{apiPort}"),
            Timeout = TimeSpan.FromSeconds(35)
        };
    }

    /// <summary>
    /// Returns true only when the file exists, parses and yields a non-blank AdminToken. A missing
    /// property, bad Base64, malformed JSON or a DPAPI failure is swallowed and reported as false.
    /// </summary>
    public bool TryLoadAdminToken()
    {
        var path = Path.Combine(_dataDir, "tokens.json");
        if (!File.Exists(path)) return false;

        try
        {
            var json = File.ReadAllText(path);
            var root = JsonDocument.Parse(json).RootElement;
            var isProtected = root.GetProperty("Protected").GetBoolean();
            var b64 = root.GetProperty("PayloadBase64").GetString()!;
            var bytes = Convert.FromBase64String(b64);

            // DPAPI is used only when the file says Protected and the process runs on Windows;
            // otherwise the decoded bytes are read as plain UTF-8 JSON. LocalMachine scope lets
            // any account on the same machine unprotect the data.
            byte[] unprotectedBytes = isProtected && OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine)
                : bytes;

            var payloadJson = System.Text.Encoding.UTF8.GetString(unprotectedBytes);
            var payloadRoot = JsonDocument.Parse(payloadJson).RootElement;
            _adminToken = payloadRoot.GetProperty("AdminToken").GetString();
            return !string.IsNullOrWhiteSpace(_adminToken);
        }
        catch { return false; }
    }

    /// <summary>
    /// The token header is added only when a token is present, so a call made before the token file
    /// is readable goes out without it. Bodies use the same SignalingJson options that most
    /// responses are read with.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string path, object? body = null)
    {
        if (string.IsNullOrWhiteSpace(_adminToken)) TryLoadAdminToken();
        var req = new HttpRequestMessage(method, path);
        if (!string.IsNullOrWhiteSpace(_adminToken)) req.Headers.Add(ProtocolConstants.AdminTokenHeader, _adminToken);
        if (body != null) req.Content = JsonContent.Create(body, options: SignalingJson.Options);
        return req;
    }

    public async Task<AgentStatusDto?> GetStatusAsync()
    {
        using var req = CreateRequest(HttpMethod.Get, "/api/v1/status");
        using var resp = await _http.SendAsync(req);
        // Null covers only an error status; a refused connection or a timeout still throws from
        // SendAsync.
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<AgentStatusDto>(SignalingJson.Options);
    }

    public async Task<List<PeerStatusDto>> GetPeersAsync()
    {
        using var req = CreateRequest(HttpMethod.Get, "/api/v1/peers");
        using var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        // A JSON null body becomes an empty list, while an error status throws
        // HttpRequestException.
        return await resp.Content.ReadFromJsonAsync<List<PeerStatusDto>>(SignalingJson.Options) ?? new();
    }

    public async Task<ServicesOverviewDto> GetServicesAsync()
    {
        using var req = CreateRequest(HttpMethod.Get, "/api/v1/services");
        using var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        // A null body falls back to an overview built from two empty collections.
        return await resp.Content.ReadFromJsonAsync<ServicesOverviewDto>(SignalingJson.Options)
               ?? new ServicesOverviewDto(new(), new());
    }

    public async Task<AgentConfigRecord?> GetConfigAsync()
    {
        using var req = CreateRequest(HttpMethod.Get, "/api/v1/admin/config");
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<AgentConfigRecord>(SignalingJson.Options);
    }

    public async Task SaveConfigAsync(AgentConfigRecord cfg)
    {
        // Posts the whole record, replacing what the agent holds; an error status throws
        // HttpRequestException.
        using var req = CreateRequest(HttpMethod.Post, "/api/v1/admin/config", cfg);
        using var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
    }

    public async Task RefreshConnectionsAsync()
    {
        using var req = CreateRequest(HttpMethod.Post, "/api/v1/admin/refresh");
        using var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<string> GetAppTokenAsync()
    {
        using var req = CreateRequest(HttpMethod.Get, "/api/v1/admin/tokens");
        using var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        // Read without SignalingJson.Options, and "appToken" is matched exactly. A missing
        // property throws KeyNotFoundException, and a JSON null value gives an empty string.
        var obj = await resp.Content.ReadFromJsonAsync<JsonElement>();
        return obj.GetProperty("appToken").GetString() ?? string.Empty;
    }

    public async Task<List<string>> GetLogsAsync()
    {
        using var req = CreateRequest(HttpMethod.Get, "/api/v1/admin/logs");
        using var resp = await _http.SendAsync(req);
        // An error status gives an empty list instead of an exception, and the body is read with
        // default JSON options.
        if (!resp.IsSuccessStatusCode) return new();
        return await resp.Content.ReadFromJsonAsync<List<string>>() ?? new();
    }

    public async Task<PairCreatedPayload?> CreatePairingCodeAsync(PeerAclScope scope)
    {
        using var req = CreateRequest(HttpMethod.Post, "/api/v1/admin/pair/create", scope);
        using var resp = await _http.SendAsync(req);
        // The exception message is the agent's own error text, so callers can show it directly.
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(await ExtractErrorAsync(resp));
        return await resp.Content.ReadFromJsonAsync<PairCreatedPayload>(SignalingJson.Options);
    }

    public async Task<PairAcceptedPayload?> AcceptPairingCodeAsync(string code)
    {
        using var req = CreateRequest(HttpMethod.Post, "/api/v1/admin/pair/accept", new PairAcceptPayload(code));
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(await ExtractErrorAsync(resp));
        return await resp.Content.ReadFromJsonAsync<PairAcceptedPayload>(SignalingJson.Options);
    }

    public async Task UpdatePeerAclAsync(string peerId, PeerAclScope scope, bool keepAlive)
    {
        // Only the two scope fields plus keepAlive are sent. The peer id is escaped so characters
        // such as '/' stay inside one path segment.
        using var req = CreateRequest(HttpMethod.Put, $"/api/v1/admin/peers/{Uri.EscapeDataString(peerId)}/acl", 
            new { scope.AllSharedServices, scope.AllowedServiceSlugs, keepAlive });
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(await ExtractErrorAsync(resp));
    }

    public async Task RevokePeerAsync(string peerId)
    {
        using var req = CreateRequest(HttpMethod.Delete, $"/api/v1/admin/peers/{Uri.EscapeDataString(peerId)}");
        using var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
    }

    public async Task UpsertServiceAsync(string id, string name, string slug, string targetHost, int targetPort, ServiceProtocol protocol, bool enabled, bool acceptSelfSigned)
    {
        // The self-signed flag goes out as acceptSelfSignedUpstreamTls; the other property names
        // follow the parameter names, cased by SignalingJson.Options.
        using var req = CreateRequest(HttpMethod.Post, "/api/v1/admin/services", new { id, name, slug, targetHost, targetPort, protocol, enabled, acceptSelfSignedUpstreamTls = acceptSelfSigned });
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(await ExtractErrorAsync(resp));
    }

    public async Task DeleteServiceAsync(string id)
    {
        using var req = CreateRequest(HttpMethod.Delete, $"/api/v1/admin/services/{Uri.EscapeDataString(id)}");
        using var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
    }

    public async Task ConnectPeerAsync(string peerId)
    {
        using var req = CreateRequest(HttpMethod.Post, $"/api/v1/tunnels/{Uri.EscapeDataString(peerId)}/connect");
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(await ExtractErrorAsync(resp));
    }

    public async Task SetRemotePortAsync(string peerId, string slug, int localPort)
    {
        // Both the peer id and the slug are escaped separately, keeping each within its own path
        // segment.
        using var req = CreateRequest(HttpMethod.Put, $"/api/v1/admin/remote-services/{Uri.EscapeDataString(peerId)}/{Uri.EscapeDataString(slug)}/port", new { localPort });
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(await ExtractErrorAsync(resp));
    }

    /// <summary>
    /// Prefers a string "error" property, then "detail", from a JSON body; a non-JSON body, or a
    /// non-string value, falls through the empty catch. Example: a 404 with an empty body gives
    /// "HTTP 404", and a plain-text body is returned unchanged.
    /// </summary>
    private static async Task<string> ExtractErrorAsync(HttpResponseMessage resp)
    {
        var body = await resp.Content.ReadAsStringAsync();
        try
        {
            var elem = JsonDocument.Parse(body).RootElement;
            if (elem.TryGetProperty("error", out var err)) return err.GetString() ?? body;
            if (elem.TryGetProperty("detail", out var det)) return det.GetString() ?? body;
        }
        catch { }
        return string.IsNullOrWhiteSpace(body) ? $"HTTP {(int)resp.StatusCode}" : body;
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
