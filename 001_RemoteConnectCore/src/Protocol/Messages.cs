/*
 * Shared wire identifiers: frame type codes, pointer buttons, modifier flags and fixed protocol
 * constants.
 */
namespace RemoteConnect.Core.Protocol;

/// <summary>
/// Each frame type is one byte. Codes form blocks: handshake and encryption 1–6, session traffic
/// 16–37, relay 40–55. Values in the gaps are not defined here.
/// </summary>
public enum FrameType : byte
{
    Hello = 1, PairChallenge = 2, PairProof = 3, PairResult = 4, SessionInit = 5, Encrypted = 6,
    DisplayList = 16, SelectDisplay = 17, VideoConfig = 18, VideoFrame = 19, InputEvents = 20,
    Clipboard = 21, Quality = 22, Ping = 23, Pong = 24, ErrorMessage = 25, Disconnect = 26,
    SpecialAction = 27, VideoAck = 28, HostState = 29, Diagnostics = 30,
    FileStart = 31, FileData = 32, FileEnd = 33, FileStatus = 34, FileRequest = 35,
    FileRequestResult = 36, FileCancel = 37,
    RelayRegister = 40, RelayConnectRequest = 41, RelayIncoming = 42, RelayJoin = 43, RelayJoined = 44,
    RelayError = 45, RelayHeartbeat = 46,
    RelayRegistered = 47, RelayHostInfo = 48, RelayPresenceQuery = 49, RelayPresence = 50,
    RelayWakeRequest = 51, RelayWake = 52, RelayWakeResult = 53,
    RelayRegisterChallenge = 54, RelayRegisterProof = 55,
}

public enum PointerButton : byte { Left = 0, Right = 1, Middle = 2 }

[Flags]
public enum KeyModifiers : byte
{
    None = 0, Shift = 1, Control = 2, Option = 4, Command = 8, Function = 16,
}

public static class ProtocolInfo
{
    /// <summary>
    /// A single integer version number for the protocol.
    /// </summary>
    public const int ProtocolVersion = 1;
    public const string BonjourType = "_remoteconnect._tcp";
    /// <summary>
    /// Platform name this side reports.
    /// </summary>
    public const string Platform = "windows";
}
