/*
 * Holds the handshake fields each peer sends first and fixes their JSON names through attributes;
 * System.Text.Json carries the two key arrays as base64 strings.
 */
using System.Text.Json.Serialization;

namespace RemoteConnect.Core.Protocol;

/// <summary>The first frame each peer sends, identifying the device and its public keys.</summary>
public sealed class HelloMessage
{
    /// <summary>
    /// Stays 1 when the JSON omits it. Platform alone may be null, and the other strings and arrays
    /// start empty.
    /// </summary>
    [JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; set; } = ProtocolInfo.ProtocolVersion;

    [JsonPropertyName("deviceID")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = "";

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    /// <summary>Agreement public key, raw bytes.</summary>
    [JsonPropertyName("agreementKey")]
    public byte[] AgreementKey { get; set; } = [];

    /// <summary>Signature verifying key, raw bytes.</summary>
    [JsonPropertyName("signingKey")]
    public byte[] SigningKey { get; set; } = [];
}
