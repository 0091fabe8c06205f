/*
 * Holds a device's long-term X25519 and Ed25519 keys and its display name, derives the numeric
 * device ID from the signing public key, and builds the hello message that announces them.
 * LoadOrCreate reads the keys back from identity.bin in the given directory through an
 * ISecretProtector. On first run it generates new keys and writes them there instead, so the ID
 * stays the same across launches.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteConnect.Core.Protocol;

namespace RemoteConnect.Core.Crypto;

public sealed class DeviceIdentity
{
    public DeviceIdentity(Curve25519.AgreementKey agreementKey, Curve25519.SigningKey signingKey, string deviceName)
    {
        AgreementKey = agreementKey;
        SigningKey = signingKey;
        DeviceName = deviceName;
    }

    public Curve25519.AgreementKey AgreementKey { get; }
    public Curve25519.SigningKey SigningKey { get; }
    public string DeviceName { get; }

    public string DeviceId => DeviceIdFor(SigningKey.PublicKey);

    /// Stable 9 digit identifier derived from the signing key.
    public static string DeviceIdFor(byte[] signingPublicKey)
    {
        // Takes the first 8 bytes of the SHA-256 digest as a little-endian integer and keeps it
        // modulo one billion. A result of 42 becomes "000000042" after D9 padding.
        var value = BinaryPrimitives.ReadUInt64LittleEndian(SHA256.HashData(signingPublicKey)) % 1_000_000_000;
        return value.ToString("D9");
    }

    /// Display form for a 9 digit ID.
    public static string Format(string deviceId) =>
        deviceId.Length == 9
            ? $"{deviceId[..3]} {deviceId.Substring(3, 3)} {deviceId[6..]}"
            : deviceId;

    /// <summary>
    /// Platform is fixed to "windows" whatever system runs the code.
    /// </summary>
    public HelloMessage HelloMessage() => new()
    {
        DeviceId = DeviceId,
        DeviceName = DeviceName,
        AgreementKey = AgreementKey.PublicKey,
        SigningKey = SigningKey.PublicKey,
        Platform = ProtocolInfo.Platform,
    };

    /// Restores the host identity, generating and persisting one on first run.
    public static DeviceIdentity LoadOrCreate(string directory, string defaultName, ISecretProtector protector)
    {
        var path = Path.Combine(directory, "identity.bin");
        if (File.Exists(path))
        {
            // Once the file exists, the stored name is used and defaultName is ignored. A JSON
            // null gives InvalidDataException.
            var stored = JsonSerializer.Deserialize<Stored>(protector.Unprotect(File.ReadAllBytes(path)))
                         ?? throw new InvalidDataException($"empty identity file {path}");
            return new DeviceIdentity(
                new Curve25519.AgreementKey(stored.AgreementKey),
                new Curve25519.SigningKey(stored.SigningKey),
                stored.DeviceName);
        }

        var identity = new DeviceIdentity(
            Curve25519.AgreementKey.Generate(),
            Curve25519.SigningKey.Generate(),
            defaultName);
        Directory.CreateDirectory(directory);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Stored
        {
            AgreementKey = identity.AgreementKey.Raw,
            SigningKey = identity.SigningKey.Raw,
            DeviceName = defaultName,
        });
        // Identity files are written atomically: a truncated private key would
        // silently change the device ID on the next launch.
        AtomicFile.Write(path, protector.Protect(payload));
        return identity;
    }

    /// <summary>
    /// System.Text.Json writes the byte[] properties as Base64 strings.
    /// </summary>
    private sealed class Stored
    {
        [JsonPropertyName("agreementKey")]
        public byte[] AgreementKey { get; set; } = Array.Empty<byte>();
        [JsonPropertyName("signingKey")]
        public byte[] SigningKey { get; set; } = Array.Empty<byte>();
        [JsonPropertyName("deviceName")]
        public string DeviceName { get; set; } = "";
    }
}

internal static class AtomicFile
{
    public static void Write(string path, byte[] data)
    {
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, data);
        // If the first write fails, any existing file at path stays intact, with at most a stray
        // .tmp file beside it.
        File.Move(temp, path, overwrite: true);
    }
}
