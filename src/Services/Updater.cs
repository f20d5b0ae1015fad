/*
 * Finds a newer release, fetches its setup executable and hands control over to it. CheckAsync
 * tries each source in turn and returns the first answer, whether that is an UpdateInfo or null; a
 * source only gives way to the next one when it throws. The caller passes the UpdateInfo to
 * DownloadAsync, which empties the download folder, streams the file there with progress reports
 * and returns its path. That path then goes to InstallAndExit. Versions are compared numerically
 * through Parse, so a leading v and any suffix are ignored.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace VpnKnapp.Services;

/// <summary>Information about a newer version.</summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// Compared with the running version through IsNewer; a string Parse cannot read counts as 0.0
    /// and so is never newer.
    /// </summary>
    public required string Version { get; init; }
    public required string DownloadUrl { get; init; }
    public string Notes { get; init; } = "";
    public string PageUrl { get; init; } = "";
}

/// <summary>
/// Checks for a newer version and downloads/installs the setup file. The setup launches
/// silently and the application then closes.
///
/// The own version file is checked first, then the latest GitHub release.
/// </summary>
public static class Updater
{
    public const string GitHubLatest = "https://api.github.com/repos/mitetra-droid/VpnKnapp/releases/latest";
    public const string RalroDex = "https://ralrodex.example/program/vpnknapp/version.json";
    private const string SetupPrefix = "VpnKnapp-Setup";

    /// <summary>
    /// Holds only downloaded setup files, because RemoveDownloads deletes every file in it before
    /// each new download.
    /// </summary>
    private static string DownloadFolder => Path.Combine(AppInfo.DataFolder, "uppdatering");

    // The configured address if there is one, otherwise the own version file and then GitHub.
    private static IEnumerable<string> Sources => string.IsNullOrWhiteSpace(AppSettings.Current.UpdateUrl)
        ? new[] { RalroDex, GitHubLatest }
        : new[] { AppSettings.Current.UpdateUrl.Trim() };

    /// <summary>
    /// Each request gets a fresh client that the caller disposes; GitHub's API refuses requests
    /// that carry no User-Agent header.
    /// </summary>
    private static HttpClient CreateClient(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("VpnKnapp", AppInfo.Version));
        return http;
    }

    /// <summary>True if the candidate version is newer than the current one.</summary>
    public static bool IsNewer(string candidate, string current) => Parse(candidate) > Parse(current);

    /// <summary>
    /// Example: "v1.2.3-beta" loses the v and everything from the hyphen, giving 1.2.3. A string
    /// that still fails to parse becomes 0.0, so a malformed candidate never wins.
    /// </summary>
    private static Version Parse(string v)
    {
        v = v.Trim().TrimStart('v', 'V');
        var cut = v.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut >= 0) v = v[..cut];
        return Version.TryParse(v, out var parsed) ? parsed : new Version(0, 0);
    }

    /// <summary>null if the current version is still the newest.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        // Keeps only the most recent failure, so the final message explains why the last source
        // failed.
        Exception? lastError = null;
        foreach (var source in Sources)
        {
            try
            {
                // The first source that answers decides: a null result is returned as it is, and
                // the remaining sources are not asked.
                return await CheckSourceAsync(source, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation by the caller stops the search at once; a timeout also surfaces as
                // OperationCanceledException but without ct set, so it falls through to the next
                // source.
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // Reached only when every source threw, so null from CheckAsync always means the check
        // succeeded and found nothing newer.
        throw new InvalidOperationException("Ingen versionsinformation kunde hämtas. " + lastError?.Message);
    }

    private static async Task<UpdateInfo?> CheckSourceAsync(string source, CancellationToken ct)
    {
        using var http = CreateClient(TimeSpan.FromSeconds(20));
        // The t parameter with the current tick count keeps caches from serving a stale answer; it
        // is joined with & when the address already has a query.
        using var resp = await http.GetAsync(source + (source.Contains('?') ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException("Versionsfilen finns inte (än).");
        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;

        UpdateInfo info;
        // A GitHub release is recognised by tag_name; any other JSON is read as the own version
        // file, where a missing version or url makes GetProperty throw.
        if (root.TryGetProperty("tag_name", out var tag))
        {
            // GitHub
            string? url = null;
            if (root.TryGetProperty("assets", out var assets))
                foreach (var a in assets.EnumerateArray())
                {
                    var name = a.GetProperty("name").GetString() ?? "";
                    // Takes the first asset named VpnKnapp-Setup…exe, ignoring case; a release
                    // without one yields null.
                    if (name.StartsWith(SetupPrefix, StringComparison.OrdinalIgnoreCase) &&
                        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        url = a.GetProperty("browser_download_url").GetString();
                        break;
                    }
                }
            if (url is null) return null;
            info = new UpdateInfo
            {
                Version = (tag.GetString() ?? "").TrimStart('v'),
                DownloadUrl = url,
                Notes = root.TryGetProperty("body", out var b) ? b.GetString() ?? "" : "",
                PageUrl = root.TryGetProperty("html_url", out var h) ? h.GetString() ?? "" : "",
            };
        }
        else
        {
            // Own version file
            info = new UpdateInfo
            {
                Version = root.GetProperty("version").GetString() ?? "",
                DownloadUrl = root.GetProperty("url").GetString() ?? "",
                Notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "",
                PageUrl = root.TryGetProperty("page", out var p) ? p.GetString() ?? "" : "",
            };
        }

        // A missing address or one that is not HTTPS is refused.
        if (string.IsNullOrEmpty(info.DownloadUrl) || !info.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;
        // Example: 2.1.0 against a running 2.0.5 returns the info, while an equal version returns
        // null.
        return IsNewer(info.Version, AppInfo.Version) ? info : null;
    }

    /// <summary>Downloads the setup file and returns its path.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<(double fraction, string text)> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(DownloadFolder);
        RemoveDownloads();
        // The name includes the version, e.g. VpnKnapp-Setup-2.1.0.exe.
        var file = Path.Combine(DownloadFolder, $"VpnKnapp-Setup-{info.Version}.exe");

        using var http = CreateClient(TimeSpan.FromMinutes(30));
        // ResponseHeadersRead lets the body be streamed in 64 KB chunks instead of being buffered
        // whole in memory.
        using var resp = await http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // This is -1 when the server sends no length; progress then reports fraction 0 with only
        // the megabytes read.
        var total = resp.Content.Headers.ContentLength ?? -1;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using (var dst = File.Create(file))
        {
            var buffer = new byte[64 * 1024];
            long read = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;
                // Reports at most about every 150 ms. Example: 52,428,800 of 104,857,600 bytes
                // gives fraction 0.5 and "50 av 100 MB".
                if (sw.ElapsedMilliseconds > 150)
                {
                    sw.Restart();
                    var mb = read / 1048576.0;
                    progress.Report(total > 0
                        ? ((double)read / total, $"Laddar ner … {mb:0} av {total / 1048576.0:0} MB")
                        : (0, $"Laddar ner … {mb:0} MB"));
                }
            }
        }

        // A plausibility check: not an HTML page or a truncated file.
        var head = new byte[2];
        // The write stream is already closed here, so the file can be reopened for reading.
        await using (var chk = File.OpenRead(file)) await chk.ReadAsync(head, ct);
        // Rejects files under 1,000,000 bytes or not starting with M and Z, the Windows executable
        // header; the file is deleted before the error is thrown.
        if (new FileInfo(file).Length < 1_000_000 || head[0] != 'M' || head[1] != 'Z')
        {
            File.Delete(file);
            throw new InvalidOperationException("Filen som laddades ner är inte en installationsfil.");
        }
        progress.Report((1, "Klart"));
        return file;
    }

    /// <summary>
    /// Best effort: files that cannot be deleted, for example ones still in use, are skipped and
    /// every error is swallowed.
    /// </summary>
    public static void RemoveDownloads()
    {
        try
        {
            if (!Directory.Exists(DownloadFolder)) return;
            foreach (var f in Directory.GetFiles(DownloadFolder))
            {
                try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }

    /// <summary>Starts the setup silently and closes the application.</summary>
    public static void InstallAndExit(string setupFile)
    {
        // Settings are written before Environment.Exit ends the process.
        AppSettings.Current.Save();
        // The switches ask the setup to run without dialogs or message boxes, without a restart,
        // and to close applications holding its files.
        Process.Start(new ProcessStartInfo(setupFile)
        {
            UseShellExecute = true,
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS",
        });
        Environment.Exit(0);
    }
}
