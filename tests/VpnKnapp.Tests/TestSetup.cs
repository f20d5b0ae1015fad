using System.Runtime.CompilerServices;

namespace VpnKnapp.Tests;

internal static class TestSetup
{
    /// <summary>Keeps AppInfo.DataFolder, and so the settings file, out of the user's real folders.</summary>
    [ModuleInitializer]
    internal static void KeepDataInTemp()
    {
        var dir = Path.Combine(Path.GetTempPath(), "VpnKnapp.Tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}

/// <summary>Tests that change AppSettings.Current run one at a time.</summary>
[CollectionDefinition("settings")]
public sealed class SettingsCollection;
