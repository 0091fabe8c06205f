namespace RemoteConnect.Windows.Ipc;

/// <summary>Tray → service: identifies the connecting session.</summary>
internal sealed record TrayHello(int SessionId);

/// <summary>Service → tray: a host-side connection attempt needs the user's approval.</summary>
internal sealed record TrayApprovalRequest(string Token, string PeerName, int TimeoutSeconds);

/// <summary>Tray → service: the user's answer.</summary>
internal sealed record TrayApprovalResponse(string Token, bool Approve, bool AlwaysAllow);

/// <summary>Tray → service: in-session agent status.</summary>
internal sealed record AgentStatus(string Capture, string Encoder, string Desktop, string Error);

/// <summary>Service → tray: state for the tray window.</summary>
internal sealed record ServiceStatus(
    string DeviceId, string DeviceName, bool RelayOnline, bool PasswordSet,
    int TrustedCount, string? ActivePeer, bool AgentRunning,
    string? Capture, string? Encoder, string Version,
    string? UpdateVersion = null, string UpdateState = "Idle", string? UpdateError = null,
    bool NameChosen = true);
