/*
 * Holds the user's launcher preferences and stores them as indented JSON in a per-user
 * application-data folder. Load falls back to defaults whenever the file is missing, unreadable or
 * invalid, and Save creates the folder and overwrites the file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace MinecraftLauncher;

public class LauncherSettings
{
    private static readonly string ConfigDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanvoRix");
    private static readonly string SettingsPath = Path.Combine(ConfigDirectory, "settings.json");

    /// <summary>
    /// Defaults to 4096 MB when the file omits this value.
    /// </summary>
    public int AllocatedMemoryMB { get; set; } = 4096;
    public string InstallationPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Sample Realm");
    public bool MinimizeToTrayOnPlay { get; set; } = true;
    public bool EnableLitematica { get; set; } = false;
    public bool EnableReplayMod { get; set; } = false;

    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // Properties absent from the JSON keep their initializer defaults, because
                // deserialization starts from the parameterless constructor; name matching is
                // case-sensitive by default.
                var settings = JsonSerializer.Deserialize<LauncherSettings>(json);
                if (settings != null)
                {
                    // An empty or whitespace path is replaced with the default folder under the
                    // user profile; other values are returned unchanged.
                    if (string.IsNullOrWhiteSpace(settings.InstallationPath))
                    {
                        settings.InstallationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Sample Realm");
                    }
                    return settings;
                }
            }
        }
        catch { }
        
        // Reached when the file is missing, holds the JSON literal null, or reading or parsing
        // throws.
        return new LauncherSettings();
    }

    public void Save()
    {
        try
        {
            if (!Directory.Exists(ConfigDirectory))
            {
                Directory.CreateDirectory(ConfigDirectory);
            }
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch (Exception ex)
        {
            // Unlike Load, Save does not swallow failures: any error is rethrown as an IOException
            // with the cause attached.
            throw new IOException($"Не удалось сохранить настройки: {ex.Message}", ex);
        }
    }
}
