/*
 * The Windows calls the service, agent and tray make directly: terminal-services sessions and
 * message boxes, tokens and launching a process into a user's session, input desktops, locking
 * the workstation and the secure attention sequence, and the pointer the agent draws into its picture.
 */
using System.Runtime.InteropServices;

namespace RemoteConnect.Windows.Interop;

internal static class Native
{
    /// <summary>
    /// Passing IntPtr.Zero as the server handle makes the WTS calls act on the local machine.
    /// </summary>
    public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

    /// <summary>
    /// Asks for whatever access the caller's rights allow, instead of a fixed set of rights.
    /// </summary>
    public const uint MAXIMUM_ALLOWED = 0x02000000;
    /// <summary>
    /// Token rights needed to duplicate a token, make it a primary token, query it, change its
    /// defaults, and move it to another session with SetTokenInformation.
    /// </summary>
    public const uint TOKEN_ASSIGN_PRIMARY = 0x0001, TOKEN_DUPLICATE = 0x0002, TOKEN_QUERY = 0x0008,
        TOKEN_ADJUST_DEFAULT = 0x0080, TOKEN_ADJUST_SESSIONID = 0x0100;
    /// <summary>
    /// These values are passed to DuplicateTokenEx as the impersonation level and token type, and
    /// to SetTokenInformation as the information class; TokenSessionId is the class that changes
    /// which session a token belongs to.
    /// </summary>
    public const int SecurityImpersonation = 2;
    public const int TokenPrimary = 1;
    public const int TokenSessionId = 12;
    /// <summary>
    /// CREATE_UNICODE_ENVIRONMENT must be set whenever a block from CreateEnvironmentBlock is
    /// passed, because that block is UTF-16.
    /// </summary>
    public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400, NORMAL_PRIORITY_CLASS = 0x00000020,
        CREATE_NO_WINDOW = 0x08000000;
    /// <summary>
    /// Makes GetUserObjectInformation return an object's name, such as the name of the input
    /// desktop.
    /// </summary>
    public const int UOI_NAME = 2;
    /// <summary>
    /// The style of the WTSSendMessageW question box; IDYES is the response it gives back when the
    /// user answers yes.
    /// </summary>
    public const uint MB_YESNO = 0x00000004, MB_ICONQUESTION = 0x00000020, MB_SETFOREGROUND = 0x00010000;
    public const int IDYES = 6;
    /// <summary>
    /// The bit in CURSORINFO.flags that is set while the pointer is visible.
    /// </summary>
    public const int CURSOR_SHOWING = 0x00000001;
    /// <summary>
    /// Makes DrawIconEx draw both the mask and the image of the icon.
    /// </summary>
    public const uint DI_NORMAL = 0x0003;

    /// <summary>
    /// ActiveSessions keeps only the sessions that are in this state.
    /// </summary>
    private const int WTSActive = 0;

    /// <summary>
    /// Mirrors STARTUPINFOW; cb must hold Marshal.SizeOf of this struct, and lpDesktop names the
    /// window station and desktop that the new process starts on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public uint dwProcessId, dwThreadId;
    }

    /// <summary>
    /// The fixed string lengths must match the native struct, or every field after the names would
    /// be read at the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WTSINFOEX_LEVEL1
    {
        public uint SessionId;
        public int SessionState;
        public int SessionFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)] public string DomainName;
        public long LogonTime, ConnectTime, DisconnectTime, LastInputTime, CurrentTime;
        public uint IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames, IncomingCompressedBytes, OutgoingCompressedBytes;
    }

    /// <summary>
    /// Level must be 1 for Level1 to be the member that is filled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WTSINFOEX
    {
        public uint Level;
        public WTSINFOEX_LEVEL1 Level1;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO
    {
        /// <summary>
        /// cbSize must be set to Marshal.SizeOf&lt;CURSORINFO&gt;() before GetCursorInfo is called,
        /// or the call fails.
        /// </summary>
        public int cbSize, flags;
        public IntPtr hCursor;
        public int x, y; // ptScreenPos
    }

    /// <summary>
    /// GetIconInfo creates both bitmaps it returns, so the caller owns hbmMask and hbmColor;
    /// hbmColor is zero for a monochrome pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO
    {
        /// <summary>
        /// The hotspot is the pixel of the image that sits at the pointer's screen position, so the
        /// image is drawn at that position minus the hotspot.
        /// </summary>
        public int fIcon, xHotspot, yHotspot;
        public IntPtr hbmMask, hbmColor;
    }

    /// <summary>
    /// WTSEnumerateSessions returns an array of these; WinStationName points into that same buffer,
    /// so it has to be copied before the buffer is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public string? WinStationName;
        public int State;
    }

    /// <summary>
    /// Gives 0xFFFFFFFF when no session is attached to the physical console.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Returns a pseudo-handle, which needs no CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Succeeds only for a caller that holds the TCB privilege, such as a LocalSystem service; the
    /// token it returns must be closed.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    /// <summary>
    /// The buffer is allocated by the WTS API and must be given back through WTSFreeMemory.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass,
        out IntPtr buffer, out uint bytesReturned);

    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>
    /// Both lengths are in bytes, not characters; with wait set to true, the call blocks until the
    /// user answers or the timeout ends.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool WTSSendMessageW(IntPtr server, uint sessionId, string title, int titleLength,
        string message, int messageLength, uint style, int timeoutSeconds, out int response, bool wait);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version,
        out IntPtr sessions, out int count);

    /// <summary>The sessions in the active state: the console's and remote ones with a user at them.</summary>
    public static List<uint> ActiveSessions()
    {
        var active = new List<uint>();
        // If enumeration fails, the result is an empty list and no error is raised.
        if (!WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, out var buffer, out var count)) return active;
        try
        {
            // The entries are spaced size bytes apart, so entry 2 is read at buffer + 2 * size.
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                // Marshalling copies WinStationName into a managed string here, before the finally
                // block frees the buffer it points into.
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(buffer + i * size);
                // Sessions that are disconnected, listening or in any other state are skipped.
                if (info.State == WTSActive) active.Add(info.SessionId);
            }
        }
        finally { WTSFreeMemory(buffer); }
        return active;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    /// <summary>
    /// Turns a user or process token into a primary token, which is the kind CreateProcessAsUser
    /// accepts.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    /// <summary>
    /// With TokenSessionId, this moves a duplicated token into another session; it needs the TCB
    /// privilege.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint information, int length);

    /// <summary>
    /// The native call may write into the command line; the hProcess and hThread handles it returns
    /// must both be closed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, string commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    /// <summary>
    /// Builds the environment of the token's user; the block must be freed with
    /// DestroyEnvironmentBlock.
    /// </summary>
    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool DestroyEnvironmentBlock(IntPtr environment);

    /// <summary>
    /// Opens whichever desktop is receiving input right now, either the default desktop or the
    /// secure Winlogon desktop; close it with CloseDesktop.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

    /// <summary>
    /// Fails if the calling thread already owns windows or hooks on its current desktop.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetThreadDesktop(IntPtr desktop);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool CloseDesktop(IntPtr desktop);

    /// <summary>
    /// length is in bytes; when the buffer is too small, needed gives the number of bytes required.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool GetUserObjectInformation(IntPtr handle, int index, [Out] char[] buffer, int length, out int needed);

    /// <summary>
    /// Works only from a process running in the interactive session.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool LockWorkStation();

    [DllImport("user32.dll")]
    public static extern bool MessageBeep(uint type);

    /// <summary>
    /// Sends Ctrl+Alt+Del; a service must pass asUser as false, and policy must allow services to
    /// send it.
    /// </summary>
    [DllImport("sas.dll")]
    public static extern void SendSAS(bool asUser);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetCursorInfo(ref CURSORINFO info);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);

    /// <summary>
    /// A width or height of 0 draws the icon at its own size.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr icon, int width, int height, uint step,
        IntPtr flickerFreeBrush, uint flags);

    /// <summary>
    /// Flushes batched GDI drawing, so the pointer drawn into a bitmap is there before that
    /// bitmap's pixels are read.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool GdiFlush();
}
