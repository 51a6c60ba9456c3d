/*
 * Checks that LauncherSettings round-trips its five values through settings.json and falls back to
 * defaults on bad input, with the config folder moved to a temporary location.
 */
using System;
using System.IO;
using Xunit;

namespace MinecraftLauncher.Tests;

public class LauncherSettingsTests
{
    // ApplicationData follows XDG_CONFIG_HOME on Linux (when that folder exists): point it at
    // a temporary folder before LauncherSettings reads it, so the user's settings.json stays untouched.
    private static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "lanvorix-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Both tests use this one file; xUnit runs the tests of one class one at a time, so their
    /// writes do not interleave.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(ConfigHome, "LanvoRix", "settings.json");

    static LauncherSettingsTests()
    {
        Directory.CreateDirectory(ConfigHome);
        // Set in the static constructor so it is in place before any test loads or saves settings;
        // it stays set for the rest of the test process.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    [Fact]
    public void SaveThenLoad_GivesBackAllFiveSettings()
    {
        new LauncherSettings
        {
            AllocatedMemoryMB = 6144,
            InstallationPath = Path.Combine(ConfigHome, "Game"),
            MinimizeToTrayOnPlay = false,
            EnableLitematica = true,
            EnableReplayMod = true
        }.Save();

        var loaded = LauncherSettings.Load();

        Assert.Equal(6144, loaded.AllocatedMemoryMB);
        Assert.Equal(Path.Combine(ConfigHome, "Game"), loaded.InstallationPath);
        Assert.False(loaded.MinimizeToTrayOnPlay);
        Assert.True(loaded.EnableLitematica);
        Assert.True(loaded.EnableReplayMod);
    }

    [Fact]
    public void Load_FallsBackToDefaults_ForBlankPathOrBrokenFile()
    {
        var defaults = new LauncherSettings();
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);

        // A whitespace path is replaced by the default while the other fields from the same file
        // are kept, so a blank path does not discard the whole file.
        File.WriteAllText(SettingsFile, "{\"AllocatedMemoryMB\": 2048, \"InstallationPath\": \"  \", \"EnableReplayMod\": true}");
        var blankPath = LauncherSettings.Load();
        Assert.Equal(defaults.InstallationPath, blankPath.InstallationPath);
        Assert.Equal(2048, blankPath.AllocatedMemoryMB);
        Assert.True(blankPath.EnableReplayMod);

        // JSON that cannot be parsed gives a fully default object instead of an exception.
        File.WriteAllText(SettingsFile, "not json");
        var broken = LauncherSettings.Load();
        Assert.Equal(defaults.AllocatedMemoryMB, broken.AllocatedMemoryMB);
        Assert.Equal(defaults.InstallationPath, broken.InstallationPath);
        Assert.Equal(defaults.EnableReplayMod, broken.EnableReplayMod);
    }
}
