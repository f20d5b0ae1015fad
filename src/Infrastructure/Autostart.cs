using Microsoft.Win32;

namespace VpnKnapp.Infrastructure;

/// <summary>Start med Windows: programmets värde under HKCU\...\Run, som startar det med --tray.</summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(AppInfo.Name) is string;
        }
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            key.SetValue(AppInfo.Name, $"\"{Environment.ProcessPath}\" --tray");
        else
            key.DeleteValue(AppInfo.Name, throwOnMissingValue: false);
    }
}
