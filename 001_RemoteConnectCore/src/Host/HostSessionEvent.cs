namespace RemoteConnect.Core.Host;

/// <summary>A change in the host's session state, with the peer's name where there is one.</summary>
public sealed record HostSessionEvent(HostSessionState State, string? PeerName);
