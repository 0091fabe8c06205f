/*
 * The JSON control messages of a session, from the pairing handshake to files and host state,
 * with their JSON names fixed through attributes. VideoPacket alone travels as bytes: the u64
 * presentation time, a keyframe byte, then the length-prefixed sample.
 */
using System.Text.Json.Serialization;

namespace RemoteConnect.Core.Protocol;

/// <summary>The host's answer to a hello it does not admit at once.</summary>
public sealed class PairChallengeMessage
{
    [JsonPropertyName("hostDeviceID")]
    public string HostDeviceId { get; set; } = "";

    [JsonPropertyName("hostName")]
    public string HostName { get; set; } = "";

    [JsonPropertyName("agreementKey")]
    public byte[] AgreementKey { get; set; } = [];

    [JsonPropertyName("signingKey")]
    public byte[] SigningKey { get; set; } = [];

    [JsonPropertyName("salt")]
    public byte[] Salt { get; set; } = [];

    [JsonPropertyName("passwordEnabled")]
    public bool PasswordEnabled { get; set; }

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "";
}

public sealed class PairProofMessage
{
    [JsonPropertyName("proof")]
    public byte[] Proof { get; set; } = [];
}

public sealed class PairResultMessage
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>The signed ephemeral key each side sends to open the encrypted session.</summary>
public sealed class SessionInitMessage
{
    [JsonPropertyName("ephemeralKey")]
    public byte[] EphemeralKey { get; set; } = [];

    [JsonPropertyName("signature")]
    public byte[] Signature { get; set; } = [];
}

public sealed class ErrorMessage
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

public sealed class DisplayInfo
{
    [JsonPropertyName("id")]
    public uint Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("isMain")]
    public bool IsMain { get; set; }
}

public sealed class DisplayListMessage
{
    [JsonPropertyName("displays")]
    public List<DisplayInfo> Displays { get; set; } = [];

    [JsonPropertyName("selected")]
    public uint Selected { get; set; }
}

public sealed class SelectDisplayMessage
{
    [JsonPropertyName("displayID")]
    public uint DisplayId { get; set; }
}

/// <summary>What the host's stream is; parameter sets travel out of band, without start codes.</summary>
public sealed class VideoConfigMessage
{
    [JsonPropertyName("codec")]
    public string Codec { get; set; } = "h264";

    [JsonPropertyName("pixelWidth")]
    public int PixelWidth { get; set; }

    [JsonPropertyName("pixelHeight")]
    public int PixelHeight { get; set; }

    [JsonPropertyName("nalUnitHeaderLength")]
    public int NalUnitHeaderLength { get; set; } = 4;

    [JsonPropertyName("parameterSets")]
    public List<byte[]> ParameterSets { get; set; } = [];

    [JsonPropertyName("acksFrames")]
    public bool? AcksFrames { get; set; }

    [JsonPropertyName("receivesFiles")]
    public bool? ReceivesFiles { get; set; }

    [JsonPropertyName("receivesFolders")]
    public bool? ReceivesFolders { get; set; }

    [JsonPropertyName("sendsFiles")]
    public bool? SendsFiles { get; set; }
}

/// <summary>One encoded access unit.</summary>
public sealed class VideoPacket
{
    public ulong PresentationTimeMicros { get; set; }
    public bool IsKeyframe { get; set; }
    /// <summary>Length-prefixed NAL units, as <see cref="VideoConfigMessage.NalUnitHeaderLength"/> says.</summary>
    public byte[] SampleData { get; set; } = [];

    public byte[] Encode()
    {
        var w = new BigEndianWriter();
        w.UInt64(PresentationTimeMicros);
        w.Byte(IsKeyframe ? (byte)1 : (byte)0);
        w.Bytes(SampleData);
        return w.ToArray();
    }

    public static VideoPacket Decode(ReadOnlySpan<byte> data)
    {
        var r = new BigEndianReader(data);
        return new VideoPacket { PresentationTimeMicros = r.UInt64(), IsKeyframe = r.Byte() == 1, SampleData = r.Bytes(r.Remaining) };
    }
}

/// <summary>The viewer's limits for the stream; zero or null keeps the host's value.</summary>
public sealed class QualityMessage
{
    [JsonPropertyName("maxFrameRate")]
    public int MaxFrameRate { get; set; }

    [JsonPropertyName("maxBitrate")]
    public int MaxBitrate { get; set; }

    [JsonPropertyName("maxLongEdgePixels")]
    public int? MaxLongEdgePixels { get; set; }

    [JsonPropertyName("codecs")]
    public List<string>? Codecs { get; set; }

    [JsonPropertyName("hideCursor")]
    public bool? HideCursor { get; set; }

    [JsonPropertyName("reportsHostState")]
    public bool? ReportsHostState { get; set; }
}

public sealed class HostStateMessage
{
    [JsonPropertyName("screenLocked")]
    public bool ScreenLocked { get; set; }

    [JsonPropertyName("canLock")]
    public bool? CanLock { get; set; }
}

public sealed class ClipboardMessage
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = "";
}

public sealed class SpecialActionMessage
{
    [JsonPropertyName("action")]
    public string Action { get; set; } = "";
}

/// <summary>Opens one transfer: a file, or a folder when Directory is true.</summary>
public sealed class FileStartMessage
{
    [JsonPropertyName("id")]
    public uint Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("size")]
    public ulong Size { get; set; }

    [JsonPropertyName("folder")]
    public List<string>? Folder { get; set; }

    [JsonPropertyName("group")]
    public uint Group { get; set; }

    [JsonPropertyName("directory")]
    public bool? Directory { get; set; }
}

public sealed class FileEndMessage
{
    [JsonPropertyName("id")]
    public uint Id { get; set; }

    [JsonPropertyName("cancelled")]
    public bool Cancelled { get; set; }
}

/// <summary>The receiver's word on a transfer: "saved", "failed", or progress with Received.</summary>
public sealed class FileStatusMessage
{
    [JsonPropertyName("id")]
    public uint Id { get; set; }

    [JsonPropertyName("state")]
    public string State { get; set; } = "";

    [JsonPropertyName("received")]
    public ulong Received { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public sealed class FileRequestResultMessage
{
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("size")]
    public ulong Size { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
