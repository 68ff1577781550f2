/*
 * Loads or creates a pair of random agent tokens kept in a data directory. LoadOrCreate reads
 * tokens.json, decrypts it with machine-scope DPAPI when the record is flagged and the process
 * runs on Windows, and returns the pair if both tokens are non-blank, rewriting app-token.txt if
 * it is missing. Otherwise it generates a fresh pair, wraps the serialized pair in a versioned
 * record, writes that record, and restricts its permissions through ApplyRestrictiveOwnerAcl
 * before writing the clear app token.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace DorroMex.Agent.Api;

/// <summary>
/// The pair is serialized as JSON inside the stored payload, and a loaded pair is accepted only
/// when both members are non-blank.
/// </summary>
public sealed record AgentTokens(string AdminToken, string AppToken);

public static class TokenStore
{
    /// <summary>
    /// On-disk envelope: Version is written as 1, and Protected records whether PayloadBase64 holds
    /// DPAPI output or plain UTF-8 JSON bytes.
    /// </summary>
    private sealed record StoredTokens(int Version, bool Protected, string PayloadBase64);

    public static AgentTokens LoadOrCreate(string dataDir, bool protectWithDpapi = true)
    {
        Directory.CreateDirectory(dataDir);
        var path = Path.Combine(dataDir, "tokens.json");
        var appTokenPath = Path.Combine(dataDir, "app-token.txt");

        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);
            var stored = JsonSerializer.Deserialize<StoredTokens>(json);
            if (stored is not null)
            {
                string raw;
                // Decryption follows the stored flag, not the protectWithDpapi argument, so a file
                // written without protection still loads when protection is requested.
                if (stored.Protected && OperatingSystem.IsWindows())
                {
                    var bytes = ProtectedData.Unprotect(
                        Convert.FromBase64String(stored.PayloadBase64),
                        null,
                        DataProtectionScope.LocalMachine);
                    raw = Encoding.UTF8.GetString(bytes);
                }
                else
                {
                    raw = Encoding.UTF8.GetString(Convert.FromBase64String(stored.PayloadBase64));
                }

                var tokens = JsonSerializer.Deserialize<AgentTokens>(raw);
                if (tokens is not null && !string.IsNullOrWhiteSpace(tokens.AdminToken) &&
                    !string.IsNullOrWhiteSpace(tokens.AppToken))
                {
                    // The file is only recreated when it is missing, so an existing app-token.txt
                    // is left untouched even if its contents differ.
                    if (!File.Exists(appTokenPath))
                    {
                        try { File.WriteAllText(appTokenPath, tokens.AppToken); }
                        catch { /* best-effort */ }
                    }
                    return tokens;
                }
            }
        }

        // Persist both tokens encrypted (host-bound); the app token is also written in clear
        // to app-token.txt so native clients can read it without DPAPI.
        var newTokens = new AgentTokens(
            "odx_adm_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
            "odx_app_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)));

        // This point is reached when tokens.json is absent, deserializes to null, or holds a blank
        // token, and the file is then overwritten with a new pair. Each generated token is its
        // prefix plus 48 lowercase hex characters taken from 24 random bytes.
        var clearBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(newTokens));
        var isProtected = false;
        var payload = clearBytes;
        if (protectWithDpapi && OperatingSystem.IsWindows())
        {
            isProtected = true;
            payload = ProtectedData.Protect(clearBytes, null, DataProtectionScope.LocalMachine);
        }

        var storedTokens = new StoredTokens(1, isProtected, Convert.ToBase64String(payload));
        File.WriteAllText(path, JsonSerializer.Serialize(storedTokens, new JsonSerializerOptions { WriteIndented = true }));
        ApplyRestrictiveOwnerAcl(path);

        // app-token.txt is not passed to ApplyRestrictiveOwnerAcl, so it keeps whatever
        // permissions new files get in the directory.
        File.WriteAllText(appTokenPath, newTokens.AppToken);
        return newTokens;
    }

    internal static void ApplyRestrictiveOwnerAcl(string filePath)
    {
        // On other platforms only the owner may read and write the file.
        if (!OperatingSystem.IsWindows())
        {
            try { File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
            catch { /* best-effort */ }
            return;
        }

        try
        {
            var info = new FileInfo(filePath);
            var security = info.GetAccessControl();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            // SYSTEM, Administrators and the current user get full control; inherited rules are dropped.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            // If the process identity has no user SID, only SYSTEM and Administrators are granted
            // access.
            var currentUser = WindowsIdentity.GetCurrent().User;
            if (currentUser is not null)
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    currentUser,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
            }

            // Any exception in this block is swallowed, so callers cannot tell whether the
            // permissions were applied.
            info.SetAccessControl(security);
        }
        catch
        {
            // Best-effort.
        }
    }
}
