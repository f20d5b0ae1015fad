using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VpnKnapp;

/// <summary>
/// Inställningarna i settings.json i programmets datamapp. Lösenordet sparas krypterat för den
/// inloggade Windows-användaren (DPAPI), aldrig i klartext.
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static string FilePath => Path.Combine(AppInfo.DataFolder, "settings.json");

    public static AppSettings Current { get; } = Load();

    public string RouterAddress { get; set; } = "";
    public string Username { get; set; } = "";
    public string ProfileName { get; set; } = "";
    public bool ShowNotifications { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public int StatusIntervalMinutes { get; set; } = 5;
    public string? SkippedVersion { get; set; }
    public string UpdateUrl { get; set; } = "";
    public string RouterCertificate { get; set; } = "";

    [JsonInclude]
    private string ProtectedPassword { get; set; } = "";

    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(RouterAddress) && !string.IsNullOrWhiteSpace(Username)
                                && !string.IsNullOrEmpty(ProtectedPassword);

    private static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new(); }
        catch { return new(); }
    }

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));

    public void SetPassword(string password) => ProtectedPassword = Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    public string GetPassword() => string.IsNullOrEmpty(ProtectedPassword) ? "" : Encoding.UTF8.GetString(
        ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser));
}
