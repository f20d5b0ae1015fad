using System.Text.Json;
using VpnKnapp.Services;

namespace VpnKnapp.Tests;

[Collection("settings")]
public sealed class SettingsTests
{
    [Fact]
    public void SavedSettingsReadBackWithTheEncryptedPassword()
    {
        var s = AppSettings.Current;
        Assert.StartsWith(Path.GetTempPath(), AppInfo.DataFolder);
        s.RouterAddress = "http://127.0.0.1:1";
        s.Username = "admin";
        s.StatusIntervalMinutes = 15;
        s.SetPassword("hemligt-lösen");
        s.Save();

        var text = File.ReadAllText(Path.Combine(AppInfo.DataFolder, "settings.json"));
        Assert.DoesNotContain("hemligt", text);
        var read = JsonSerializer.Deserialize<AppSettings>(text)!;
        Assert.Equal(("http://127.0.0.1:1", "admin", 15), (read.RouterAddress, read.Username, read.StatusIntervalMinutes));
        Assert.Equal("hemligt-lösen", read.GetPassword());
        Assert.True(read.IsConfigured);
    }

    [Fact]
    public void IsConfiguredNeedsAddressUserAndStoredPassword()
    {
        var s = new AppSettings { RouterAddress = "http://127.0.0.1:1", Username = "admin" };
        Assert.False(s.IsConfigured);
        Assert.Equal("", s.GetPassword());
        s.SetPassword("x");
        Assert.True(s.IsConfigured);
        s.Username = " ";
        Assert.False(s.IsConfigured);
    }

    [Fact]
    public async Task UnconfiguredRefreshGivesNotConfigured()
    {
        var s = AppSettings.Current;
        var saved = s.RouterAddress;
        s.RouterAddress = "";
        try
        {
            var status = await new VpnController().RefreshAsync();
            Assert.Equal(VpnState.NotConfigured, status.State);
        }
        finally { s.RouterAddress = saved; }
    }
}
