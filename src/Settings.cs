using System;
using System.IO;
using System.Text.Json;

namespace FriendLauncher;

/// <summary>
/// Préférences persistées en JSON dans AppContext.BaseDirectory, pour ne pas retaper
/// l'URL du pack ni le chemin d'installation à chaque lancement.
/// </summary>
public sealed class Settings
{
    public const string DefaultPackUrl = "http://203.0.113.5:8080/";

    public string PackUrl { get; set; } = DefaultPackUrl;

    public string InstallDir { get; set; } = DefaultInstallDir();

    /// <summary>
    /// Mode performance. Désactivé par défaut.
    /// </summary>
    public bool LowSpec { get; set; }

    private static string DefaultInstallDir() =>
        Directory.Exists(@"D:\") ? @"D:\SPT" : @"C:\SPT";

    private static string FilePath =>
        Path.Combine(AppContext.BaseDirectory, "Launcher-SPT.json");

    public static Settings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings()
                : new Settings();
        }
        catch (JsonException)
        {
            return new Settings();
        }
    }

    public void Save() =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
