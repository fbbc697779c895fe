// Stands in for SPT's spt-common.dll (its AssemblyVersion, set by ./build, is what mods reference).
public static class SptCommon
{
    public static string Name = "spt-common";
}
