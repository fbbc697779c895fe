namespace FriendLauncher;

// A mod whose build doesn't match the game.
public sealed record IncompatibleMod(string Path, Version BuiltFor);

// What the pre-match cleanup did, stated to the player before the game opens
public sealed record SetAsideResult(
    string Folder,
    IReadOnlyList<string> Moved,
    IReadOnlyList<(string Entry, string Reason)> Failed);

public sealed record SetAsideItem(string Entry, bool Whole, IReadOnlyList<IncompatibleMod> Mods);
