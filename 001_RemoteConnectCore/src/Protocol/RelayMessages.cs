/*
 * The JSON messages exchanged with the relay server: registration and its signed challenge,
 * connect requests and joins, presence queries and wake requests.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace RemoteConnect.Core.Protocol;

/// <summary>
/// Every property carries an explicit JSON name, so renaming a C# property leaves the wire format
/// alone, while editing an attribute string changes what the server sees.
/// </summary>
public sealed class RelayRegisterMessage
{
    /// <summary>
    /// The JSON name ends in a capital ID, as in the other device-ID fields here; System.Text.Json
    /// matches names case-sensitively by default, so the exact spelling matters.
    /// </summary>
    [JsonPropertyName("deviceID")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("lanAddresses")]
    public List<string> LanAddresses { get; set; } = [];

    /// <summary>
    /// An int with no initializer, so a message lacking lanPort reads back as 0.
    /// </summary>
    [JsonPropertyName("lanPort")]
    public int LanPort { get; set; }

    [JsonPropertyName("macAddresses")]
    public List<string> MacAddresses { get; set; } = [];

    [JsonPropertyName("wakesNeighbors")]
    public bool WakesNeighbors { get; set; }

    /// <summary>
    /// System.Text.Json writes byte arrays as base64 strings, so this key, the nonce and the
    /// signature below travel as text.
    /// </summary>
    [JsonPropertyName("signingKey")]
    public byte[] SigningKey { get; set; } = [];
}

public sealed class RelayRegisterChallengeMessage
{
    [JsonPropertyName("nonce")]
    public byte[] Nonce { get; set; } = [];
}

/// <summary>
/// Context is static, and System.Text.Json serializes only instance properties, so only Signature
/// goes on the wire; whoever signs or verifies has to add the prefix.
/// </summary>
public sealed class RelayRegisterProofMessage
{
    /// <summary>Prefixed to the server's nonce before signing.</summary>
    public static readonly byte[] Context = Encoding.UTF8.GetBytes("remoteconnect-relay-register");

    [JsonPropertyName("signature")]
    public byte[] Signature { get; set; } = [];
}

public sealed class RelayConnectRequestMessage
{
    [JsonPropertyName("targetDeviceID")]
    public string TargetDeviceId { get; set; } = "";
}

public sealed class RelayHostInfoMessage
{
    [JsonPropertyName("hostName")]
    public string HostName { get; set; } = "";

    [JsonPropertyName("sessionToken")]
    public string SessionToken { get; set; } = "";

    [JsonPropertyName("lanAddresses")]
    public List<string> LanAddresses { get; set; } = [];

    [JsonPropertyName("lanPort")]
    public int LanPort { get; set; }

    /// <summary>
    /// This is the only nullable field in these relay messages: when it is absent it stays null,
    /// whereas the other strings fall back to their empty defaults.
    /// </summary>
    [JsonPropertyName("publicAddress")]
    public string? PublicAddress { get; set; }
}

public sealed class RelayIncomingMessage
{
    [JsonPropertyName("sessionToken")]
    public string SessionToken { get; set; } = "";
}

/// <summary>Role is "host" or "viewer".</summary>
public sealed class RelayJoinMessage
{
    [JsonPropertyName("sessionToken")]
    public string SessionToken { get; set; } = "";

    [JsonPropertyName("role")]
    public string Role { get; set; } = "";
}

public sealed class RelayErrorMessage
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

public sealed class RelayPresenceQueryMessage
{
    [JsonPropertyName("deviceIDs")]
    public List<string> DeviceIds { get; set; } = [];
}

public sealed class RelayPresenceMessage
{
    [JsonPropertyName("online")]
    public List<string> Online { get; set; } = [];
}

public sealed class RelayWakeRequestMessage
{
    [JsonPropertyName("deviceID")]
    public string DeviceId { get; set; } = "";
}

public sealed class RelayWakeMessage
{
    [JsonPropertyName("macAddresses")]
    public List<string> MacAddresses { get; set; } = [];
}

/// <summary>Status is "online" when the device is already there, "sent" when a neighbour was asked to wake it.</summary>
public sealed class RelayWakeResultMessage
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
}
