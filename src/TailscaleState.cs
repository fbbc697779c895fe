namespace FriendLauncher;

/// <summary>What Tailscale says about the tunnel.</summary>
public enum TailscaleState
{
    NotInstalled,
    NotRunning,
    NeedsLogin,
    Disconnected,
    ServerNotShared,
    Ready,
}
