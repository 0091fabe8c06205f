namespace RemoteConnect.Core.Host;

/// <summary>The viewer's capture settings; the encoder is expected to ride out a rate it can't hold.</summary>
public sealed record StreamSettings(int MaxFrameRate, int Bitrate, int MaxLongEdge, bool HideCursor = false)
{
    /// <summary>60 fps, 8 Mbit, a long edge of at most 2048, cursor visible.</summary>
    public static readonly StreamSettings Default = new(60, 8_000_000, 2048);
}
