/*
 * Gives a device a lasting Ed25519 key pair, an ID derived from the public key, and base64 sign
 * and verify helpers. Every factory funnels into the private constructor, so the public key, its
 * base64 form and DeviceId always come from the one private key. LoadOrCreate keeps the private
 * key in a JSON file. On Windows that key can be wrapped with DPAPI, and on other systems the file
 * is limited to the owner. VerifyBase64 needs no instance, so any peer's signature can be checked
 * from its base64 public key alone.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace DorroMex.Protocol.Crypto;

public sealed class DeviceIdentity
{
    private readonly Ed25519PrivateKeyParameters _privateKey;
    private readonly byte[] _publicKeyBytes;

    public string DeviceId { get; }
    public string PublicKeyBase64 { get; }

    /// <summary>
    /// All derived values are computed here once from the private key, so no factory can produce an
    /// identity whose ID or public key disagrees with its key.
    /// </summary>
    private DeviceIdentity(Ed25519PrivateKeyParameters privateKey)
    {
        _privateKey = privateKey;
        var publicKey = privateKey.GeneratePublicKey();
        _publicKeyBytes = publicKey.GetEncoded();
        PublicKeyBase64 = Convert.ToBase64String(_publicKeyBytes);
        DeviceId = DeriveDeviceId(_publicKeyBytes);
    }

    public static DeviceIdentity Generate()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var keyPair = generator.GenerateKeyPair();
        return new DeviceIdentity((Ed25519PrivateKeyParameters)keyPair.Private);
    }

    public static DeviceIdentity FromPrivateKeyBytes(byte[] privateKeyBytes)
    {
        // Any length other than the library's Ed25519 key size (32 bytes) is rejected before the
        // bytes are read from offset 0.
        if (privateKeyBytes.Length != Ed25519PrivateKeyParameters.KeySize)
        {
            throw new ArgumentException("Invalid Ed25519 private key length.", nameof(privateKeyBytes));
        }

        return new DeviceIdentity(new Ed25519PrivateKeyParameters(privateKeyBytes, 0));
    }

    /// <summary>
    /// When the file exists, the protectWithDpapi and useLocalMachineScope arguments are ignored,
    /// and the flags stored in the file decide how it is read. Otherwise a new key is generated,
    /// its directory is created and the file is written.
    /// </summary>
    public static DeviceIdentity LoadOrCreate(string filePath, bool protectWithDpapi = true, bool useLocalMachineScope = false)
    {
        if (File.Exists(filePath))
        {
            var storedJson = File.ReadAllText(filePath);
            var stored = JsonSerializer.Deserialize<StoredIdentity>(storedJson)
                         ?? throw new InvalidDataException("Stored identity file is corrupted.");

            var protectedBlob = Convert.FromBase64String(stored.PrivateKeyBlobBase64);
            byte[] privateKeyBytes;
            // DPAPI unwrapping runs only when the file is marked protected and the process is on
            // Windows. In every other case the decoded bytes go straight to FromPrivateKeyBytes,
            // whose length check then applies.
            if (stored.Protected && OperatingSystem.IsWindows())
            {
                // Unprotect must use the same scope that Protect used, which is why the scope is
                // recorded in the file.
                var scope = stored.LocalMachineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
                privateKeyBytes = ProtectedData.Unprotect(protectedBlob, null, scope);
            }
            else
            {
                privateKeyBytes = protectedBlob;
            }

            return FromPrivateKeyBytes(privateKeyBytes);
        }

        var parent = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        var identity = Generate();
        var rawPrivateKey = identity._privateKey.GetEncoded();

        var protect = false;
        byte[] blobToStore = rawPrivateKey;

        if (protectWithDpapi && OperatingSystem.IsWindows())
        {
            protect = true;
            var scope = useLocalMachineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
            blobToStore = ProtectedData.Protect(rawPrivateKey, null, scope);
        }

        // DeviceId and PublicKeyBase64 are stored for reference only, because loading re-derives
        // both from the private key.
        var payload = new StoredIdentity(
            Version: 1,
            Protected: protect,
            LocalMachineScope: useLocalMachineScope,
            DeviceId: identity.DeviceId,
            PublicKeyBase64: identity.PublicKeyBase64,
            PrivateKeyBlobBase64: Convert.ToBase64String(blobToStore));

        File.WriteAllText(filePath, JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true
        }));

        // The permissions are narrowed only after the file has been written.
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch
            {
                // best effort only
            }
        }

        return identity;
    }

    /// <summary>
    /// A new signer is built on every call, so calls share no signer state.
    /// </summary>
    public string SignBase64(ReadOnlySpan<byte> data)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _privateKey);
        var payload = data.ToArray();
        signer.BlockUpdate(payload, 0, payload.Length);
        var signatureBytes = signer.GenerateSignature();
        return Convert.ToBase64String(signatureBytes);
    }

    /// <summary>
    /// Blank input, bad base64, a key that is not 32 bytes, a signature that is not 64 bytes or any
    /// exception from the library all give false, never an exception.
    /// </summary>
    public static bool VerifyBase64(string publicKeyBase64, ReadOnlySpan<byte> data, string signatureBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64) || string.IsNullOrWhiteSpace(signatureBase64))
        {
            return false;
        }

        try
        {
            var publicKeyBytes = Convert.FromBase64String(publicKeyBase64);
            var signatureBytes = Convert.FromBase64String(signatureBase64);
            if (publicKeyBytes.Length != Ed25519PublicKeyParameters.KeySize || signatureBytes.Length != 64)
            {
                return false;
            }

            var publicKey = new Ed25519PublicKeyParameters(publicKeyBytes, 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey);
            var payload = data.ToArray();
            verifier.BlockUpdate(payload, 0, payload.Length);
            return verifier.VerifySignature(signatureBytes);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// For example, the first 16 of the 32 SHA-256 bytes become 32 lowercase hex characters, so
    /// every ID is "odx_" plus 32 characters, 36 in all.
    /// </summary>
    public static string DeriveDeviceId(byte[] publicKeyBytes)
    {
        var hash = SHA256.HashData(publicKeyBytes);
        return "odx_" + Convert.ToHexStringLower(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// The JSON layout of the identity file. Version is written as 1 and is not checked when the
    /// file is read.
    /// </summary>
    private sealed record StoredIdentity(
        int Version,
        bool Protected,
        bool LocalMachineScope,
        string DeviceId,
        string PublicKeyBase64,
        string PrivateKeyBlobBase64);
}
