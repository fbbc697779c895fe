namespace FriendLauncher;

/// <summary>
/// Métadonnées de la version SPT servie par le pack.
/// </summary>
public sealed record SptRelease(string Url, string Md5Base64, int ClientVersion, string? PatchIndexUrl);
