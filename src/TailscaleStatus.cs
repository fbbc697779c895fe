namespace FriendLauncher;

/// <summary>The tunnel's state and the Tailscale account this PC is logged in with.</summary>
public sealed record TailscaleStatus(TailscaleState State, string? LoginName);
