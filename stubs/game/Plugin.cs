// Stands in for a BepInEx plugin (Fika.Core.dll or another mod): it references spt-common,
// whose version IncompatibleMods reads.
public static class Plugin
{
    public static string Needs = SptCommon.Name;
}
