/*
 * The message type bytes on the pipe between the service and the in-session agent: 1–8 go from
 * the service to the agent, 101 and up from the agent to the service.
 */
namespace RemoteConnect.Windows.Ipc;

internal static class MessageTypes
{
    public const byte Start = 1, Stop = 2, RequestKeyframe = 3, InputEvent = 4, ClipboardText = 5,
        VideoAck = 6, Lock = 7, ClipboardFilesRequest = 8;

    public const byte Hello = 101, Displays = 102, VideoConfig = 103, VideoPacket = 104, Status = 105,
        ClipboardFiles = 106, CopiedText = 107;
}
