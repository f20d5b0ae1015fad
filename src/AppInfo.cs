using System.Reflection;
using System.Runtime.InteropServices;

namespace VpnKnapp;

public static class AppInfo
{
    private static readonly Assembly Asm = typeof(AppInfo).Assembly;

    public static string Name => "VpnKnapp";
    /// <summary>
    /// Computed once, when the class is first used.
    /// </summary>
    public static string Version { get; } = ReadVersion();
    public static string DisplayVersion => $"v{Version}";
    public static DateTime BuildDate { get; } = ReadBuildDate();
    public static string Copyright => Asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
    public static string Description => Asm.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";
    public static string Runtime => RuntimeInformation.FrameworkDescription;
    public static string DataFolder
    {
        get
        {
            // Each read creates the folder under local application data if it is missing, so
            // callers can write into it directly.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VpnKnapp");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
    public const string RepoUrl = "https://github.com/example-owner/VpnKnapp";
    public const string DownloadPage = "https://downloads.example/program/vpnknapp/";

    private static string ReadVersion()
    {
        // The informational version wins, with anything from '+' on removed, so 1.4.2+abc gives
        // 1.4.2. Otherwise the first three parts of the assembly version are used, or 0.0.0 when
        // there is none.
        var informational = Asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');   // ta bort ev. +commit-hash
            return plus >= 0 ? informational[..plus] : informational;
        }
        var v = Asm.GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    private static DateTime ReadBuildDate()
    {
        try
        {
            // The executable's last-write time stands in for the build date. With no process path
            // or on any error, the current time is used.
            var path = Environment.ProcessPath;
            return string.IsNullOrEmpty(path) ? DateTime.Now : File.GetLastWriteTime(path);
        }
        catch
        {
            return DateTime.Now;
        }
    }
}
