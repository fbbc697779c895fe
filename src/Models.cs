/*
 * Defines the records of a pack manifest for System.Text.Json; ContentEntry serializes Path and
 * Size under the short JSON names "P" and "S".
 */
namespace FriendLauncher;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record ContentEntry([property: JsonPropertyName("P")] string Path, [property: JsonPropertyName("S")] long Size);
public sealed record PackFile(string Name, string Kind, long Size, string Sha256, List<ContentEntry>? Contents);
public sealed record Manifest(string PackVersion, string ServerName, string ServerAddress, SptRelease SptRelease, List<PackFile> Files, List<string>? LiteExclude = null, List<PackFile>? RemovedMods = null);
