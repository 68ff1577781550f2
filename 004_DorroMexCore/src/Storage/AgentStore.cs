/*
 * Keeps an agent's settings, trusted peers, published services and preferred local ports for
 * remote services in one SQLite file, and keeps short-lived services in memory only. Each public
 * method that touches the database takes the single semaphore, opens a fresh connection, runs one
 * statement and releases the lock in a finally block. Ephemeral services live in a concurrent
 * dictionary outside that lock. They are merged behind the stored services whenever services are
 * listed or looked up, and expired entries are pruned first. Slugs pass through NormalizeSlug
 * before every write and lookup, so differently spelled inputs reach the same row.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DorroMex.Protocol;
using DorroMex.Protocol.Models;

namespace DorroMex.Core.Storage;

/// <summary>
/// Meant to be shared as one instance, because the semaphore only orders calls made through the
/// same object.
/// </summary>
public sealed class AgentStore
{
    /// <summary>
    /// Built once in the constructor and reused by every OpenConnection call.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// A count of one lets only one database method run at a time; the ephemeral dictionary below
    /// is not guarded by it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Keyed by service Id, compared case-insensitively, so registering "ABC" replaces an entry
    /// stored as "abc"; nothing here is written to disk, so entries are lost when the process ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, LocalServiceRecord> _ephemeralServices =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The path's folder is created first so that SQLite can create the file in it.
    /// </summary>
    public AgentStore(string databasePath)
    {
        // For a bare file name such as "agent.db" this yields an empty string, so no folder is
        // created and the path resolves against the current directory.
        var dir = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // ReadWriteCreate creates the database file when it is missing.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        }.ToString();

        // Runs once per construction without the semaphore; the IF NOT EXISTS clauses make it
        // harmless against a file that already has the tables.
        InitializeSchema();
    }

    /// <summary>
    /// Returns an open connection that the caller must dispose; every method here does so with a
    /// using declaration.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var pragma = conn.CreateCommand();
        // Sent on every open; WAL mode is stored in the database file, so after the first time it
        // leaves the mode as it is.
        pragma.CommandText = "PRAGMA journal_mode=WAL;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    private void InitializeSchema()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // The UNIQUE slug in published_services makes an upsert fail when a second id carries an
        // already used normalized slug, and remote_port_bindings holds at most one port per peer
        // and slug pair.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS kv_config (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS peer_trusts (
                peer_device_id TEXT PRIMARY KEY,
                peer_device_name TEXT NOT NULL,
                peer_slug TEXT NOT NULL,
                peer_public_key_b64 TEXT NOT NULL,
                outbound_acl_json TEXT NOT NULL,
                keep_alive INTEGER NOT NULL DEFAULT 1,
                paired_at_utc TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS published_services (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                slug TEXT NOT NULL UNIQUE,
                target_host TEXT NOT NULL,
                target_port INTEGER NOT NULL,
                protocol TEXT NOT NULL,
                enabled INTEGER NOT NULL DEFAULT 1,
                accept_self_signed_tls INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS remote_port_bindings (
                peer_device_id TEXT NOT NULL,
                service_slug TEXT NOT NULL,
                local_port INTEGER NOT NULL,
                PRIMARY KEY (peer_device_id, service_slug)
            );
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing row, blank text or JSON that deserializes to null all lead to the built-in
    /// defaults.
    /// </summary>
    public AgentConfigRecord GetConfig()
    {
        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM kv_config WHERE key = 'agent_config';";
            var json = cmd.ExecuteScalar() as string;
            if (!string.IsNullOrWhiteSpace(json))
            {
                var loaded = JsonSerializer.Deserialize<AgentConfigRecord>(json, SignalingJson.Options);
                if (loaded is not null)
                {
                    return loaded;
                }
            }

            // The defaults are returned but not stored, so each call before SaveConfig builds them
            // again, with DeviceName taken from the current machine name.
            return new AgentConfigRecord(
                DeviceName: Environment.MachineName,
                ServerUrl: "wss://signal.relayhub.example/ws",
                InviteToken: string.Empty,
                PrimaryStunHost: "stun.relay.example",
                PrimaryStunPort: ProtocolConstants.DefaultStunPort,
                EnableSecondaryStun: true,
                SecondaryStunHost: ProtocolConstants.DefaultSecondaryStunHost,
                SecondaryStunPort: ProtocolConstants.DefaultSecondaryStunPort,
                HostRouterPrimaryPort: ProtocolConstants.DefaultHostRouterPrimaryPort,
                HostRouterFallbackPort: ProtocolConstants.DefaultHostRouterFallbackPort);
        }
        finally
        {
            _lock.Release();
        }
    }

    public void SaveConfig(AgentConfigRecord config)
    {
        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // The fixed key 'agent_config' plus ON CONFLICT keeps exactly one config row that each
            // save overwrites.
            cmd.CommandText = """
                INSERT INTO kv_config (key, value) VALUES ('agent_config', $v)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value;
                """;
            cmd.Parameters.AddWithValue("$v", JsonSerializer.Serialize(config, SignalingJson.Options));
            cmd.ExecuteNonQuery();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Inserts a new peer or updates an existing one by device id; paired_at_utc is left out of the
    /// update list, so pairing the same device again keeps its first pairing time.
    /// </summary>
    public void UpsertPeerTrust(PeerTrustRecord peer)
    {
        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO peer_trusts (peer_device_id, peer_device_name, peer_slug, peer_public_key_b64, outbound_acl_json, keep_alive, paired_at_utc)
                VALUES ($id, $name, $slug, $pk, $acl, $ka, $at)
                ON CONFLICT(peer_device_id) DO UPDATE SET
                    peer_device_name = excluded.peer_device_name,
                    peer_slug = excluded.peer_slug,
                    peer_public_key_b64 = excluded.peer_public_key_b64,
                    outbound_acl_json = excluded.outbound_acl_json,
                    keep_alive = excluded.keep_alive;
                """;
            cmd.Parameters.AddWithValue("$id", peer.PeerDeviceId);
            cmd.Parameters.AddWithValue("$name", peer.PeerDeviceName);
            // Stored normalized, so ReadPeer returns the normalized slug rather than the caller's
            // spelling.
            cmd.Parameters.AddWithValue("$slug", NormalizeSlug(peer.PeerSlug));
            cmd.Parameters.AddWithValue("$pk", peer.PeerPublicKeyBase64);
            cmd.Parameters.AddWithValue("$acl", JsonSerializer.Serialize(peer.OutboundAcl, SignalingJson.Options));
            cmd.Parameters.AddWithValue("$ka", peer.KeepAlive ? 1 : 0);
            // The round-trip "O" format keeps the offset and full precision, which
            // DateTimeOffset.Parse in ReadPeer reads back.
            cmd.Parameters.AddWithValue("$at", peer.PairedAtUtc.ToString("O"));
            cmd.ExecuteNonQuery();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns null when no peer has this id.
    /// </summary>
    public PeerTrustRecord? GetPeerTrust(string peerDeviceId)
    {
        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT peer_device_id, peer_device_name, peer_slug, peer_public_key_b64, outbound_acl_json, keep_alive, paired_at_utc FROM peer_trusts WHERE peer_device_id = $id;";
            cmd.Parameters.AddWithValue("$id", peerDeviceId);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            return ReadPeer(reader);
        }
        finally
        {
            _lock.Release();
        }
    }

    public List<PeerTrustRecord> ListPeerTrusts()
    {
        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // Peers come back sorted by device name.
            cmd.CommandText = "SELECT peer_device_id, peer_device_name, peer_slug, peer_public_key_b64, outbound_acl_json, keep_alive, paired_at_utc FROM peer_trusts ORDER BY peer_device_name;";
            using var reader = cmd.ExecuteReader();
            var list = new List<PeerTrustRecord>();
            while (reader.Read())
            {
                list.Add(ReadPeer(reader));
            }

            return list;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns false when no peer matches the id; a null keepAlive leaves the stored keep_alive
    /// value untouched, and the ACL is replaced in both cases.
    /// </summary>
    public bool UpdatePeerAcl(string peerDeviceId, PeerAclScope acl, bool? keepAlive = null)
    {
        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            if (keepAlive is null)
            {
                cmd.CommandText = "UPDATE peer_trusts SET outbound_acl_json = $acl WHERE peer_device_id = $id;";
                cmd.Parameters.AddWithValue("$acl", JsonSerializer.Serialize(acl, SignalingJson.Options));
            }
            else
            {
                cmd.CommandText = "UPDATE peer_trusts SET outbound_acl_json = $acl, keep_alive = $ka WHERE peer_device_id = $id;";
                cmd.Parameters.AddWithValue("$acl", JsonSerializer.Serialize(acl, SignalingJson.Options));
                cmd.Parameters.AddWithValue("$ka", keepAlive.Value ? 1 : 0);
            }

            cmd.Parameters.AddWithValue("$id", peerDeviceId);
            // The affected row count is at most 1 because peer_device_id is the primary key.
            return cmd.ExecuteNonQuery() > 0;
        }
        finally
        {
            _lock.Release();
        }
    }

    public bool DeletePeerTrust(string peerDeviceId)
    {
        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM peer_trusts WHERE peer_device_id = $id;";
            cmd.Parameters.AddWithValue("$id", peerDeviceId);
            return cmd.ExecuteNonQuery() > 0;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Upserts by id, and every column except id is overwritten on conflict.
    /// </summary>
    public void UpsertPersistentService(LocalServiceRecord service)
    {
        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO published_services (id, name, slug, target_host, target_port, protocol, enabled, accept_self_signed_tls)
                VALUES ($id, $name, $slug, $host, $port, $proto, $en, $tls)
                ON CONFLICT(id) DO UPDATE SET
                    name = excluded.name,
                    slug = excluded.slug,
                    target_host = excluded.target_host,
                    target_port = excluded.target_port,
                    protocol = excluded.protocol,
                    enabled = excluded.enabled,
                    accept_self_signed_tls = excluded.accept_self_signed_tls;
                """;
            cmd.Parameters.AddWithValue("$id", service.Id);
            cmd.Parameters.AddWithValue("$name", service.Name);
            cmd.Parameters.AddWithValue("$slug", NormalizeSlug(service.Slug));
            cmd.Parameters.AddWithValue("$host", service.TargetHost);
            cmd.Parameters.AddWithValue("$port", service.TargetPort);
            // The enum is stored by name; the listing reads it back with a case-insensitive
            // Enum.Parse.
            cmd.Parameters.AddWithValue("$proto", service.Protocol.ToString());
            cmd.Parameters.AddWithValue("$en", service.Enabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$tls", service.AcceptSelfSignedUpstreamTls ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
        finally
        {
            _lock.Release();
        }
    }

    public bool DeletePersistentService(string id)
    {
        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM published_services WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            return cmd.ExecuteNonQuery() > 0;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Touches neither the database nor the semaphore. The record is copied with a normalized slug,
    /// forced ephemeral, and given an expiry of now plus DefaultEphemeralServiceTtlSeconds when the
    /// caller set none; a second call with the same id replaces the first.
    /// </summary>
    public LocalServiceRecord RegisterEphemeralService(LocalServiceRecord service)
    {
        var eph = service with
        {
            Slug = NormalizeSlug(service.Slug),
            IsEphemeral = true,
            ExpiresAtUtc = service.ExpiresAtUtc ?? DateTimeOffset.UtcNow.AddSeconds(ProtocolConstants.DefaultEphemeralServiceTtlSeconds),
        };

        _ephemeralServices[eph.Id] = eph;
        return eph;
    }

    /// <summary>
    /// True only when an entry with this id was present and this call removed it.
    /// </summary>
    public bool RemoveEphemeralService(string id) =>
        _ephemeralServices.TryRemove(id, out _);

    /// <summary>
    /// Enumerating a ConcurrentDictionary while removing from it is allowed. The count covers only
    /// entries this call removed, so one that another thread took first is not counted.
    /// </summary>
    public int PruneExpiredEphemeralServices()
    {
        var now = DateTimeOffset.UtcNow;
        var removed = 0;
        foreach (var kvp in _ephemeralServices)
        {
            // The bound is inclusive: an expiry equal to now counts as expired, while an entry
            // without an expiry is never pruned.
            if (kvp.Value.ExpiresAtUtc is { } exp && exp <= now)
            {
                if (_ephemeralServices.TryRemove(kvp.Key, out _))
                {
                    removed++;
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Pruning runs first so that expired ephemeral services never appear here or in the two slug
    /// lookups built on this list.
    /// </summary>
    public List<LocalServiceRecord> ListAllPublishedServices()
    {
        PruneExpiredEphemeralServices();
        var persistent = new List<LocalServiceRecord>();

        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT id, name, slug, target_host, target_port, protocol, enabled, accept_self_signed_tls
                FROM published_services ORDER BY name;
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The slug is read as stored, which is already normalized by
                // UpsertPersistentService.
                persistent.Add(new LocalServiceRecord(
                    Id: reader.GetString(0),
                    Name: reader.GetString(1),
                    Slug: reader.GetString(2),
                    TargetHost: reader.GetString(3),
                    TargetPort: reader.GetInt32(4),
                    Protocol: Enum.Parse<ServiceProtocol>(reader.GetString(5), ignoreCase: true),
                    Enabled: reader.GetInt32(6) != 0,
                    IsEphemeral: false,
                    AcceptSelfSignedUpstreamTls: reader.GetInt32(7) != 0));
            }
        }
        finally
        {
            _lock.Release();
        }

        // Runs after the lock is released, because the dictionary does not depend on it.
        foreach (var eph in _ephemeralServices.Values)
        {
            // The check runs against the growing list, so a stored service hides an ephemeral one
            // with the same slug even when the stored one is disabled, and among ephemeral
            // services with one slug only the first enumerated is kept.
            if (persistent.Any(s => string.Equals(s.Slug, eph.Slug, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            persistent.Add(eph);
        }

        return persistent;
    }

    /// <summary>
    /// The input is normalized first, so "My App" finds a service stored as "my-app". Each call
    /// reads the whole table and prunes again, and stored services win because they come first in
    /// the list.
    /// </summary>
    public LocalServiceRecord? FindServiceBySlug(string slug)
    {
        var norm = NormalizeSlug(slug);
        return ListAllPublishedServices().FirstOrDefault(s =>
            string.Equals(s.Slug, norm, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Since a disabled stored service hides an enabled ephemeral one with the same slug, this
    /// returns null in that case.
    /// </summary>
    public LocalServiceRecord? FindEnabledPublishedServiceBySlug(string slug)
    {
        var norm = NormalizeSlug(slug);
        return ListAllPublishedServices().FirstOrDefault(s =>
            s.Enabled && string.Equals(s.Slug, norm, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null when no port is saved for this peer and slug.
    /// </summary>
    public int? GetPreferredRemotePort(string peerDeviceId, string serviceSlug)
    {
        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT local_port FROM remote_port_bindings WHERE peer_device_id = $p AND service_slug = $s;";
            cmd.Parameters.AddWithValue("$p", peerDeviceId);
            cmd.Parameters.AddWithValue("$s", NormalizeSlug(serviceSlug));
            var value = cmd.ExecuteScalar();
            // SQLite hands integers back as long, so the value is cast down to int; any other
            // result, including no row, becomes null.
            return value is long l ? (int)l : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Keeps one port per peer and normalized slug, and a later call overwrites the earlier port.
    /// </summary>
    public void SetPreferredRemotePort(string peerDeviceId, string serviceSlug, int localPort)
    {
        _lock.Wait();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO remote_port_bindings (peer_device_id, service_slug, local_port) VALUES ($p, $s, $port)
                ON CONFLICT(peer_device_id, service_slug) DO UPDATE SET local_port = excluded.local_port;
                """;
            cmd.Parameters.AddWithValue("$p", peerDeviceId);
            cmd.Parameters.AddWithValue("$s", NormalizeSlug(serviceSlug));
            cmd.Parameters.AddWithValue("$port", localPort);
            cmd.ExecuteNonQuery();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Trims and lowercases the input, turns every character that is not a letter, digit or hyphen
    /// into a hyphen, strips hyphens from the ends and collapses hyphen runs. Example: "  My App!!
    /// " becomes "my app!!", then "my-app--", and finally "my-app". An input of "!!!" ends up empty
    /// and yields "app".
    /// </summary>
    public static string NormalizeSlug(string input)
    {
        var s = (input ?? string.Empty).Trim().ToLowerInvariant();
        // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so those are kept as
        // they are.
        s = new string(s.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray()).Trim('-');
        // One Replace pass turns "---" into "--", so the loop repeats until no pair is left.
        while (s.Contains("--"))
        {
            s = s.Replace("--", "-");
        }

        // Results longer than 32 characters are cut to the first 32.
        return string.IsNullOrEmpty(s) ? "app" : s.Length > 32 ? s[..32] : s;
    }

    /// <summary>
    /// Column positions must match the SELECT lists in GetPeerTrust and ListPeerTrusts. An ACL
    /// column holding JSON null becomes a scope of false with an empty list.
    /// </summary>
    private static PeerTrustRecord ReadPeer(SqliteDataReader r)
    {
        var aclJson = r.GetString(4);
        var acl = JsonSerializer.Deserialize<PeerAclScope>(aclJson, SignalingJson.Options)
                  ?? new PeerAclScope(false, new List<string>());

        return new PeerTrustRecord(
            r.GetString(0),
            r.GetString(1),
            r.GetString(2),
            r.GetString(3),
            acl,
            r.GetInt32(5) != 0,
            DateTimeOffset.Parse(r.GetString(6)));
    }
}
