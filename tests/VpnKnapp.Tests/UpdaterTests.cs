/*
 * Tests the update checker and downloader against a local web server. Each check stores a JSON
 * body under /version.json, points the shared update URL in AppSettings.Current at it and calls
 * the checker. Download tests serve raw bytes and capture the progress reports.
 */
using System.Text;
using VpnKnapp.Services;

namespace VpnKnapp.Tests;

/// <summary>
/// xUnit runs tests in the same named collection one at a time, which keeps tests that change the
/// global settings from overlapping.
/// </summary>
[Collection("settings")]
public sealed class UpdaterTests : IDisposable
{
    private readonly WebServer _web = new();

    public void Dispose() => _web.Dispose();

    /// <summary>
    /// The body is stored before the check runs, so a second call in the same test replaces what
    /// the checker reads.
    /// </summary>
    private Task<UpdateInfo?> CheckAsync(string json)
    {
        _web.Files["/version.json"] = Encoding.UTF8.GetBytes(json);
        AppSettings.Current.UpdateUrl = _web.Address + "/version.json";
        return Updater.CheckAsync();
    }

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON, and only {{...}} is interpolated.
    /// </summary>
    private static string VersionFile(string version, string url)
        => $$"""{"version":"{{version}}","url":"{{url}}","notes":"# VpnKnapp\n- Snabbare","page":"https://downloads.invalid/"}""";

    [Fact]
    public async Task OwnVersionFileOffersOnlyANewerHttpsVersion()
    {
        var info = await CheckAsync(VersionFile("99.1.0", "https://downloads.invalid/VpnKnapp-Setup.exe"));
        Assert.Equal(("99.1.0", "https://downloads.invalid/VpnKnapp-Setup.exe", "# VpnKnapp\n- Snabbare"),
            (info!.Version, info.DownloadUrl, info.Notes));

        // A version equal to the running one, an older one, and a plain http download URL each
        // yield no update.
        Assert.Null(await CheckAsync(VersionFile(AppInfo.Version, "https://downloads.invalid/a.exe")));
        Assert.Null(await CheckAsync(VersionFile("0.0.1", "https://downloads.invalid/a.exe")));
        Assert.Null(await CheckAsync(VersionFile("99.1.0", "http://downloads.invalid/a.exe")));
    }

    [Fact]
    public async Task GitHubReleaseNeedsASetupAsset()
    {
        // GitHub release format: the tag "v99.2.0" becomes version 99.2.0, and NAME is replaced by
        // the asset file name.
        const string release = """{"tag_name":"v99.2.0","body":"","html_url":"","assets":[{"name":"NAME","browser_download_url":"https://downloads.invalid/NAME"}]}""";
        Assert.Equal("99.2.0", (await CheckAsync(release.Replace("NAME", "VpnKnapp-Setup-99.2.0.exe")))!.Version);
        // With only a .zip asset the check finds no update.
        Assert.Null(await CheckAsync(release.Replace("NAME", "VpnKnapp-99.2.0.zip")));
    }

    [Fact]
    public async Task MissingVersionFileIsAnError()
    {
        // Nothing is stored under this path, so the check must throw with this message.
        AppSettings.Current.UpdateUrl = _web.Address + "/saknas.json";
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.CheckAsync());
        Assert.StartsWith("Ingen versionsinformation kunde hämtas", ex.Message);
    }

    [Fact]
    public async Task DownloadSavesTheSetupFile()
    {
        // A 1.2 MB buffer that begins with the "MZ" executable header and is zero after it.
        var setup = new byte[1_200_000];
        "MZ"u8.CopyTo(setup);
        _web.Files["/setup.exe"] = setup;
        var progress = new Reports();

        var file = await Updater.DownloadAsync(new UpdateInfo { Version = "99.1.0", DownloadUrl = _web.Address + "/setup.exe" }, progress, default);
        Assert.StartsWith(AppInfo.DataFolder, file);
        Assert.Equal(setup, File.ReadAllBytes(file));
        // The final progress report must be fraction 1 with the text "Klart".
        Assert.Equal((1, "Klart"), progress.Last);
    }

    [Fact]
    public async Task DownloadRefusesAnHtmlPage()
    {
        _web.Files["/setup.exe"] = Encoding.UTF8.GetBytes("<html><body>Sidan finns inte</body></html>");
        var info = new UpdateInfo { Version = "99.1.1", DownloadUrl = _web.Address + "/setup.exe" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.DownloadAsync(info, new Reports(), default));
        // A refused download must leave no file behind in the update folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(AppInfo.DataFolder, "uppdatering")));
    }

    /// <summary>
    /// A leading "v" is accepted, a beta of the same version is not newer, a beta of a higher patch
    /// version is, and a non-numeric "ny" is not newer.
    /// </summary>
    [Theory]
    [InlineData("v1.2.0", "1.1.9", true)]
    [InlineData("1.2.0-beta", "1.2.0", false)]
    [InlineData("1.2.1-beta", "1.2.0", true)]
    [InlineData("ny", "0.0.1", false)]
    public void IsNewerComparesTheVersionNumbers(string candidate, string current, bool newer)
        => Assert.Equal(newer, Updater.IsNewer(candidate, current));

    /// <summary>
    /// Keeps only the most recent progress value, because each Report call overwrites it.
    /// </summary>
    private sealed class Reports : IProgress<(double, string)>
    {
        public (double, string) Last { get; private set; }
        public void Report((double, string) value) => Last = value;
    }
}
