namespace RemoteConnect.Core.Host;

/// <summary>The capture/encode and input-injection seam, implemented per platform; the session core owns the rest.</summary>
public interface IHostMedia
{
    /// <summary>The machine's displays, in arrangement order.</summary>
    IReadOnlyList<Protocol.DisplayInfo> GetDisplays();

    /// <summary>Start capturing <paramref name="displayId"/>; encoded access units go to <paramref name="sink"/> until
    /// <see cref="Stop"/>.</summary>
    void Start(uint displayId, StreamSettings settings, IVideoSink sink);

    /// <summary>Stop capturing and encoding.</summary>
    void Stop();

    /// <summary>Make the encoder produce a keyframe on the next frame.</summary>
    void RequestKeyframe();

    /// <summary>Inject input received from the viewer.</summary>
    void ApplyInput(IReadOnlyList<Protocol.InputEvent> events);

    /// <summary>Put <paramref name="text"/> on the host machine's clipboard.</summary>
    void SetClipboard(string text);

    /// <summary>Carry out a special action the viewer asked for.</summary>
    void PerformSpecialAction(string action);

    /// <summary>The host machine's clipboard text changed.</summary>
    event Action<string> ClipboardChanged { add { } remove { } }

    /// <summary>The viewer decoded and displayed the access unit carrying <paramref name="pts"/>; ignored by default.</summary>
    void VideoAcked(ulong pts) { }

    #region Host state
    /// <summary>Whether the host screen is currently locked — what the viewer's lock control shows: locked if true,
    /// unlocked if false, unshown if null. Null by default.</summary>
    bool? ScreenLocked => null;

    /// <summary>The screen state changed.</summary>
    event Action HostStateChanged { add { } remove { } }

    /// <summary>Whether this machine can lock its own screen; false by default.</summary>
    bool CanLock => false;

    /// <summary>Lock the host screen — the viewer's lock control; a no-op by default.</summary>
    void LockScreen() { }
    #endregion

    /// <summary>A snapshot of this backend's health for the host's own diagnostic log. Null where there's nothing to
    /// report.</summary>
    string? CollectDiagnostics() => null;
}
