/*
 * Logs in to a home router over HTTP or HTTPS, reads its VPN client profile list, connection
 * status, connected devices and per-device policy list, and writes changes back. Every request
 * goes through one HttpClient whose cookie container holds the session token that LoginAsync
 * obtains, so LoginAsync must succeed before any read or write. The TLS callback pins the router
 * certificate's SHA-256 hash in the shared app settings. ReadClientListAsync tries JSON hooks and
 * then falls back to scraping pages, and ParseProfiles turns the '<'-separated list into profiles
 * that remember their entry position. The write methods rebuild the whole list text from what was
 * read, refuse to write text that looks corrupt, and post it through PostApplyAsync.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace VpnKnapp.Services;

/// <summary>
/// Talar med en ASUS-router på hemnätet: loggar in med samma lösenord som på webbgränssnittet
/// och läser/ändrar routerns lista med VPN-profiler (den som Advanced_VPNClient_Content.asp visar).
/// </summary>
public sealed class RouterClient : IDisposable
{
    /// <summary>
    /// Position of the on/off field inside a '&gt;'-separated profile entry. IsValidEntry requires
    /// it to be "0" or "1", and SetActiveAsync rewrites only this field.
    /// </summary>
    private const int ActiveField = 5;
    /// <summary>
    /// Always ends with '/', because NormalizeAddress appends one, so relative names such as
    /// "login.cgi" resolve under the router root.
    /// </summary>
    private readonly Uri _base;
    private readonly HttpClient _http;
    /// <summary>
    /// Holds the session token cookie. HasToken inspects it, and the handler sends it with every
    /// later request.
    /// </summary>
    private readonly CookieContainer _cookies = new();
    /// <summary>
    /// Set by the certificate callback when a pinned hash does not match, so LoginAsync can tell a
    /// rejected certificate apart from an unreachable router.
    /// </summary>
    private bool _certificateChanged;

    /// <summary>Senast lästa statussträngen (rå, otolkad).</summary>
    public string LastStatusRaw { get; private set; } = "";
    /// <summary>
    /// The decoded profile list from the latest GetProfilesAsync call, kept even when it parses to
    /// no profiles.
    /// </summary>
    public string LastClientList { get; private set; } = "";

    /// <summary>Felsökningsinfo (användarnamn och lösenord i profilerna döljs).</summary>
    public StringBuilder Diagnostics { get; } = new();

    /// <summary>
    /// With acceptNewCertificate set, a certificate that differs from the pinned one replaces it.
    /// Without it, a changed certificate makes the TLS handshake fail.
    /// </summary>
    public RouterClient(string address, bool acceptNewCertificate = false)
    {
        // Throws RouterException for an empty or malformed address before any handler is built.
        _base = NormalizeAddress(address);
        // Captured so the callback relaxes validation only for this host. A certificate with
        // policy errors from any other host is rejected.
        var routerHost = _base.Host;
        // Redirects are not followed, so a redirect to the login page arrives as a 3xx status,
        // which the read and write paths treat as a lost session.
        var handler = new HttpClientHandler
        {
            CookieContainer = _cookies,
            UseCookies = true,
            AllowAutoRedirect = false,
            // Routern använder sitt eget (självsignerade) certifikat, så certifikatet godtas bara
            // för routerns egen värd och bara om det är samma som godkändes första gången.
            ServerCertificateCustomValidationCallback = (req, cert, _, errors) =>
                errors == SslPolicyErrors.None ||
                string.Equals(req.RequestUri?.Host, routerHost, StringComparison.OrdinalIgnoreCase) && cert != null &&
                TrustCertificate(cert.GetCertHashString(HashAlgorithmName.SHA256), acceptNewCertificate),
        };
        // A request that runs past 15 seconds ends in TaskCanceledException. LoginAsync reports it
        // as "did not respond" when the caller did not cancel.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) VpnKnapp/" + AppInfo.Version);
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json, text/javascript, */*; q=0.01");
    }

    /// <summary>
    /// Disposes the client and the handler it owns. It does not log out, so callers that want to
    /// end the session call LogoutAsync first.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>Det första certifikatet (eller det som godkänns med Testa) sparas och krävs sedan.</summary>
    private bool TrustCertificate(string hash, bool acceptNew)
    {
        // Runs inside the TLS callback and reads and writes the shared settings. Example: with no
        // stored hash, the first hash is saved and accepted. With a stored hash and a different
        // incoming one, the connection is rejected and the flag is set, unless acceptNew is true,
        // in which case the new hash overwrites the old and is saved.
        var settings = AppSettings.Current;
        // Compared case-insensitively because the same hash may be written as hex in either case.
        if (string.Equals(settings.RouterCertificate, hash, StringComparison.OrdinalIgnoreCase)) return true;
        // An empty stored hash means nothing is pinned yet, so execution falls through and stores
        // the current hash.
        if (settings.RouterCertificate.Length > 0 && !acceptNew)
        {
            _certificateChanged = true;
            return false;
        }
        settings.RouterCertificate = hash;
        settings.Save();
        return true;
    }

    public static Uri NormalizeAddress(string address)
    {
        var a = (address ?? "").Trim().TrimEnd('/');
        if (a.Length == 0) throw new RouterException("Ange routerns adress, t.ex. https://192.168.50.1:8443.");
        if (!a.Contains("://")) a = (a.EndsWith(":8443") ? "https://" : "http://") + a;
        if (!Uri.TryCreate(a + "/", UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            throw new RouterException("Routerns adress \"" + address + "\" ser inte rätt ut.");
        return uri;
    }

    // ------------------------------ Inloggning ------------------------------

    public async Task LoginAsync(string user, string password, CancellationToken ct = default)
    {
        // The password is checked only for emptiness, so a password made of spaces is still sent.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
            throw new RouterException("Ange användarnamn och lösenord till routern under Inställningar.");

        // The credentials are sent as base64 of "user:password" in the login_authorization form
        // field.
        var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "login.cgi"))
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["group_id"] = "",
                ["action_mode"] = "",
                ["action_script"] = "",
                ["action_wait"] = "5",
                ["current_page"] = "Main_Login.asp",
                ["next_page"] = "index.asp",
                ["login_authorization"] = auth,
            }),
        };
        req.Headers.Referrer = new Uri(_base, "Main_Login.asp");

        // The status code of the login response is never checked. Success is judged only by
        // whether a token cookie ends up in the container.
        string body;
        try
        {
            using var resp = await _http.SendAsync(req, ct);
            body = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (HttpRequestException) when (_certificateChanged)
        {
            // This filtered catch must stay above the general HttpRequestException catch, or a
            // pinned-certificate rejection would be reported as an unreachable router.
            throw new RouterException($"Routern på {_base.GetLeftPart(UriPartial.Authority)} visar ett annat certifikat än det som godkändes förut, så VpnKnapp loggar inte in. Har routern fått ett nytt certifikat godkänner du det med Testa under Inställningar.");
        }
        catch (HttpRequestException ex)
        {
            throw new RouterException($"Kunde inte nå routern på {_base.GetLeftPart(UriPartial.Authority)}. Kontrollera adressen och att datorn är ansluten till hemnätet.\n({ex.Message})");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException without caller cancellation is the client's 15-second
            // timeout. A real cancellation is not caught and propagates unchanged.
            throw new RouterException("Routern på " + _base.GetLeftPart(UriPartial.Authority) + " svarade inte.");
        }

        // When no token arrived through Set-Cookie, the body is searched for a JSON property with
        // either token name.
        if (!HasToken())
        {
            // Kom ingen token som cookie kan den finnas i svaret i stället.
            var m = Regex.Match(body, "\"(asus_s_token|asus_token)\"\\s*:\\s*\"([^\"]+)\"");
            if (m.Success)
            {
                // The cookie name depends on the scheme, and both names are accepted by HasToken.
                var tokenName = _base.Scheme == "https" ? "asus_s_token" : "asus_token";
                // Path "/" makes the added cookie go with every later request to the router.
                _cookies.Add(_base, new Cookie(tokenName, m.Groups[2].Value, "/"));
            }
        }

        // Still no token, so the body is mined for an error code to build a readable message.
        if (!HasToken()) throw new RouterException(ExplainLoginError(body));
    }

    /// <summary>
    /// Only non-empty values count, so a blank token cookie left by a failed login is not treated
    /// as a session.
    /// </summary>
    private bool HasToken() => _cookies.GetCookies(_base).Cast<Cookie>().Any(c =>
        c.Name is "asus_token" or "asus_s_token" && c.Value.Length > 0);

    private static string ExplainLoginError(string body)
    {
        // Matches error_status followed by ':' or '=' with optional quotes. Both
        // 'error_status":"3"' and 'error_status=3' yield "3".
        var m = Regex.Match(body, "error_status\"?\\s*[:=]\\s*\"?(\\d+)");
        if (m.Success)
        {
            string msg = m.Groups[1].Value switch
            {
                "3" => "Fel användarnamn eller lösenord till routern.",
                "7" or "10" => "Routern har tillfälligt spärrat inloggningen efter för många försök. Vänta några minuter och försök igen.",
                "9" => "Routern kräver att du loggar in med en kontrollkod (captcha) i webbläsaren. Logga in där en gång och försök sedan igen.",
                var c => "Routern godtog inte inloggningen (felkod " + c + ").",
            };
            return msg;
        }
        // Used when the body carries no error code at all.
        return "Inloggningen på routern misslyckades. Kontrollera användarnamn och lösenord.";
    }

    public async Task LogoutAsync()
    {
        // Without a token there is no session to end, so no request is made.
        if (!HasToken()) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, "Logout.asp"));
            req.Headers.Referrer = new Uri(_base, "index.asp");
            // This timeout is independent of any caller token, so logging out waits at most five
            // seconds. Errors are swallowed below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var resp = await _http.SendAsync(req, cts.Token);
        }
        catch { /* spela ingen roll – sessionen avslutas ändå av routern efter en stund */ }
    }

    // ------------------------------ Läsa ------------------------------

    private async Task<JsonDocument> GetHookAsync(string hook, CancellationToken ct)
    {
        // The hook text goes into the query string as given. Callers pass only fixed hook strings.
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, "appGet.cgi?hook=" + hook));
        req.Headers.Referrer = new Uri(_base, "Advanced_VPNClient_Content.asp");
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        // A 3xx status (redirects are not followed) or a body that mentions the login page means
        // the session is gone, so this throws before attempting to parse.
        if (resp.StatusCode is >= HttpStatusCode.MultipleChoices and < HttpStatusCode.BadRequest ||
            text.Contains("Main_Login", StringComparison.OrdinalIgnoreCase))
            throw new RouterException("Routern loggade ut sessionen. Försök igen.");
        // The returned JsonDocument must be disposed by the caller, and every caller wraps it in a
        // using.
        try { return JsonDocument.Parse(text); }
        catch (JsonException) { throw new RouterException("Routern svarade på ett oväntat sätt. Programvaran i routern kan ha ändrats."); }
    }

    /// <summary>
    /// Returns "" when the root is not an object, the property is missing, or it is not a string,
    /// so callers treat absence and a wrong type the same way.
    /// </summary>
    private static string Str(JsonDocument doc, string name) =>
        doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? ""
            : "";

    /// <summary>
    /// Avkodar teckenreferenser (&amp;#..; och &amp;#x..;, även utan semikolon) och övriga
    /// HTML-entiteter i värden från routern.
    /// </summary>
    public static string Decode(string s)
    {
        // Hex references with a semicolon come first, e.g. "&#x41;" becomes "A". A value outside
        // the Unicode range makes ConvertFromUtf32 throw.
        if (string.IsNullOrEmpty(s)) return "";

        s = Regex.Replace(s, "&#[xX]([0-9a-fA-F]{1,6});", m => char.ConvertFromUtf32(Convert.ToInt32(m.Groups[1].Value, 16)));
        // Decimal references with a semicolon, e.g. "&#62;" becomes ">".
        s = Regex.Replace(s, "&#([0-9]{1,7});", m => char.ConvertFromUtf32(int.Parse(m.Groups[1].Value)));
        // Forms without a semicolon: "&#62a" gives ">a", "&#1005" takes 100 whole and gives "d5",
        // "&#6212" gives ">" followed by "12", and "&#150" (code 15, below 32) is left as it is.
        s = Regex.Replace(s, "&#([0-9]{2,3})", m =>
        {
            var ds = m.Groups[1].Value;
            // En tresiffrig kod mellan 100 och 126 tolkas hel, annars bara de två första siffrorna.
            if (ds.Length == 3 && int.Parse(ds) is >= 100 and <= 126)
                return ((char)int.Parse(ds)).ToString();
            var code = int.Parse(ds[..2]);
            return code is < 32 or > 99 ? m.Value : (char)code + ds[2..];
        });
        // Named entities are decoded last, so "&amp;#62;" ends as the literal "&#62;" and is not
        // decoded a second time.
        return WebUtility.HtmlDecode(s);
    }

    /// <summary>Känner igen när routern har svarat med en utskriven delsträng av listan i stället för listan.</summary>
    public static bool LooksCorrupt(string clientList)
    {
        // An empty list is a router with no profiles, not a corrupt one.
        if (clientList.Length == 0) return false;
        // Formatet är ASCII-taggar och ort>nr>ja/nej. En utskriven sträng har t.ex. 0x06.
        if (clientList.Any(c => c is < ' ' or > '~')) return true;
        // Empty pieces, such as the one before a leading '<', are skipped. Every other piece must
        // pass IsValidEntry, so one bad entry marks the whole list corrupt.
        foreach (var entry in clientList.Split('<'))
        {
            if (entry.Length == 0) continue;
            if (!IsValidEntry(entry.Split('>'))) return true;
        }
        return false;
    }

    /// <summary>
    /// Requires at least seven fields, a non-empty name, "0" or "1" in the status field, an integer
    /// in field 2, and only printable ASCII. For example, "Home&gt;X&gt;5&gt;&gt;&gt;1&gt;5"
    /// passes.
    /// </summary>
    private static bool IsValidEntry(string[] f) =>
        f.Length > 6 && f[0].Length > 0 && f[ActiveField] is "0" or "1" && int.TryParse(f[2], out _) &&
        f.All(x => x.All(c => c is >= ' ' and <= '~'));

    /// <summary>Om den senast lästa profillistan såg trasig ut.</summary>
    public bool LastListCorrupt { get; private set; }

    private void Diag(string text) => Diagnostics.AppendLine(text);

    /// <summary>
    /// Replaces non-empty fields 3 and 4 of each entry and cuts the text at 600 characters. For
    /// example, "Home&gt;X&gt;5&gt;user&gt;secret&gt;1&gt;5" becomes
    /// "Home&gt;X&gt;5&gt;***&gt;***&gt;1&gt;5".
    /// </summary>
    private static string Describe(string decoded)
    {
        if (decoded.Length == 0) return "(tomt)";
        // Användarnamn och lösenord (fält 3–4) döljs – de behövs inte för att se om tolkningen lyckas.
        var safe = decoded.Split('<')
            .Select(e => { var f = e.Split('>'); for (int i = 3; i <= 4 && i < f.Length; i++) if (f[i].Length > 0) f[i] = "***"; return string.Join(">", f); });
        var text = string.Join("<", safe);
        return text.Length > 600 ? text[..600] + " …" : text;
    }

    /// <summary>
    /// Returns status and body without any checks, leaving the caller to decide what counts as a
    /// lost session.
    /// </summary>
    private async Task<(int status, string body)> GetRawAsync(string path, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, path));
        req.Headers.Referrer = new Uri(_base, "Advanced_VPNClient_Content.asp");
        using var resp = await _http.SendAsync(req, ct);
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(ct));
    }

    private async Task<(string list, string options)> ReadClientListAsync(CancellationToken ct)
    {
        // Each value is filled by the first source that yields a non-empty string.
        string list = "", options = "";

        // 1. Profilerna i vpnc_clientlist, inställningarna i vpnc_pptp_options_x_list –
        //    först båda i samma anrop, sedan var för sig.
        foreach (var hook in new[]
        {
            "nvram_get(vpnc_clientlist);nvram_get(vpnc_pptp_options_x_list)",
            "nvram_get(vpnc_clientlist)",
            "nvram_get(vpnc_pptp_options_x_list)",
        })
        {
            // The single-key hooks run only for a value the combined hook did not deliver.
            if (list.Length > 0 && hook == "nvram_get(vpnc_clientlist)") continue;
            if (options.Length > 0 && hook == "nvram_get(vpnc_pptp_options_x_list)") continue;
            try
            {
                var (status, body) = await GetRawAsync("appGet.cgi?hook=" + hook, ct);
                // A lost session is rethrown to abort the whole read. Parse or network errors are
                // only logged, and the next hook is tried.
                if (status is >= (int)HttpStatusCode.MultipleChoices and < (int)HttpStatusCode.BadRequest ||
                    body.Contains("Main_Login", StringComparison.OrdinalIgnoreCase))
                    throw new RouterException("Routern loggade ut sessionen. Försök igen.");
                using var doc = JsonDocument.Parse(body);
                // Only property names, value kinds and lengths are logged, never the values, so
                // credentials inside the lists stay out of the diagnostics.
                var keys = doc.RootElement.ValueKind == JsonValueKind.Object
                    ? string.Join(", ", doc.RootElement.EnumerateObject().Select(p => $"{p.Name} ({p.Value.ValueKind}, {p.Value.ToString().Length} tecken)"))
                    : doc.RootElement.ValueKind.ToString();
                Diag($"appGet.cgi?hook={hook} → HTTP {status}, {body.Length} tecken, nycklar: {keys}");
                if (list.Length == 0) list = Decode(Str(doc, "vpnc_clientlist"));
                if (options.Length == 0) options = Decode(Str(doc, "vpnc_pptp_options_x_list"));
            }
            catch (RouterException) { throw; }
            catch (Exception ex) { Diag("appGet.cgi?hook=" + hook + " → fel: " + ex.Message); }
        }
        Diag("vpnc_clientlist via appGet: " + Describe(list));
        // The hook result is used only if it yields at least one valid profile. A non-empty but
        // unparseable list still goes on to the page fallback.
        if (ParseProfiles(list).Count > 0) return (list, options);

        // 2. Gav hook-en ingen lista plockar vi värdet ur fliksidan i stället.
        foreach (var page in new[] { "Advanced_VPNClient_Content.asp", "VPN_client.asp", "Advanced_VPN_Fusion.asp" })
        {
            try
            {
                // A login page or error page carries no list, fails the checks below, and is
                // skipped.
                var (status, body) = await GetRawAsync(page, ct);
                Diag($"{page} → HTTP {status}, {body.Length} tecken");
                if (status != 200) continue;

                var fromPage = FindInPage(body, "vpnc_clientlist");
                Diag("vpnc_clientlist i " + page + ": " + Describe(fromPage));
                // A page value is taken only when it parses to at least one profile.
                if (ParseProfiles(fromPage).Count == 0) continue;
                list = fromPage;
                // Options are read from the page only when no hook supplied them.
                if (options.Length == 0) options = FindInPage(body, "vpnc_pptp_options_x_list");
                return (list, options);
            }
            catch (Exception ex) { Diag(page + " → fel: " + ex.Message); }
        }
        // Reached when no page helped. The hook's list, possibly non-empty and broken, is returned
        // so that LooksCorrupt can flag it.
        return (list, options);
    }

    /// <summary>
    /// Each line mentioning the name is tried in order, and the first quoted string after the name
    /// is taken. For example, a line with vpnc_clientlist = '&lt;%...%&gt;' is skipped as an
    /// unrendered template.
    /// </summary>
    private static string FindInPage(string html, string name)
    {
        // Letar upp raderna där namnet förekommer och plockar ut strängen inom citattecken.
        foreach (Match line in Regex.Matches(html, "[^\\n]*" + Regex.Escape(name) + "[^\\n]*"))
        {
            var text = line.Value;
            var m = Regex.Match(text, Regex.Escape(name) + "[^'\"]*?['\"]([^'\"]*)['\"]");
            if (!m.Success) continue;
            var raw = m.Groups[1].Value;
            if (raw.Contains("<%")) continue;
            // URL-kodade värden avkodas först.
            if (text.Contains("decodeURIComponent", StringComparison.Ordinal) || raw.Contains('%'))
                try { raw = Uri.UnescapeDataString(raw); } catch { }
            var value = Decode(raw);
            // Values without '>' (an empty string, for instance) are ignored, and the search goes
            // on to the next line.
            if (value.Contains('>')) return value; // ser ut som en profillista
        }
        return "";
    }

    public async Task<(IReadOnlyList<VpnProfile> profiles, string clientList, string options)> GetProfilesAsync(CancellationToken ct = default)
    {
        // Callers keep the returned list text and pass it unchanged to SetActiveAsync, which
        // relies on the entry positions matching.
        var (list, options) = await ReadClientListAsync(ct);
        var profiles = ParseProfiles(list);
        LastClientList = list;
        // A list can be flagged corrupt and still yield profiles, because ParseProfiles skips bad
        // entries. One valid and one broken entry give one profile and true here.
        LastListCorrupt = LooksCorrupt(list);
        // The diagnostics file is written only when reading went wrong.
        if (profiles.Count == 0 || LastListCorrupt) WriteDiagnostics();
        return (profiles, list, options);
    }

    /// <summary>Felsökningsfilen i programmets datamapp.</summary>
    public static string DiagnosticsFile => Path.Combine(AppInfo.DataFolder, "felsokning.txt");

    /// <summary>
    /// Overwrites the file each time, with every line Diagnostics has gathered on this instance.
    /// Write errors are swallowed so they never break reading.
    /// </summary>
    private void WriteDiagnostics()
    {
        try
        {
            File.WriteAllText(DiagnosticsFile,
                $"VpnKnapp {AppInfo.Version} – {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n" +
                $"Router: {_base}\r\n" +
                "Användarnamn och lösenord i profilerna är dolda (***).\r\n\r\n" +
                Diagnostics?.ToString());
        }
        catch { }
    }

    /// <summary>
    /// The index stored is the position in the raw split, counting empty and invalid pieces.
    /// "&lt;A&gt;..." splits into an empty piece and "A&gt;...", so profile A gets index 1, which
    /// SetActiveAsync uses to find the same entry.
    /// </summary>
    public static IReadOnlyList<VpnProfile> ParseProfiles(string clientList)
    {
        var result = new List<VpnProfile>();
        var entries = clientList.Split('<');
        for (int i = 0; i < entries.Length; i++)
        {
            var f = entries[i].Split('>');
            if (!IsValidEntry(f)) continue;
            // Field 6 is passed when non-empty, otherwise field 2.
            var server = f[6].Length > 0 ? f[6] : f[2];
            result.Add(new VpnProfile(i, f[0], f[1], server, f[ActiveField] == "1"));
        }
        return result;
    }

    // ------------------------------ Status & ändring ------------------------------

    /// <summary>Status per profilnamn.</summary>
    public async Task<IReadOnlyDictionary<string, int>> GetStatusAsync(CancellationToken ct = default)
    {
        // Entries have the form "code>pid>name". For example, "1>0>Home" gives Home=1, "2>77>Home"
        // gives Home=2, and "0>77>Home" gives Home=-1.
        using var doc = await GetHookAsync("get_vpnc_status()", ct);
        var raw = Decode(Str(doc, "get_vpnc_status"));
        LastStatusRaw = raw;
        var result = new Dictionary<string, int>();
        foreach (var entry in raw.Split('<', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = entry.Split('>');
            if (f.Length >= 3 && int.TryParse(f[0], out var code))
            {
                int.TryParse(f[1], out var pid);
                // A pid that fails to parse counts as 0. A later entry with the same name
                // overwrites an earlier one.
                result[f[2]] = code != 2 && pid != 0 ? -1 : code;
            }
        }
        return result;
    }

    // ------------------------------ Enheter på nätverket ------------------------------

    /// <summary>
    /// Enheterna på hemnätet enligt routerns klientlista, med smeknamn, namn eller tillverkare
    /// som visningsnamn.
    /// </summary>
    public async Task<IReadOnlyList<NetDevice>> GetDevicesAsync(CancellationToken ct = default)
    {
        // The root is an object whose values are objects of device entries. An entry's own key is
        // the fallback for a missing mac.
        using var doc = await GetHookAsync("get_clientlist()", ct);
        // ToString turns numbers and booleans into text before decoding, so isOnline works whether
        // the router sends 1, "1" or true.
        string S(JsonElement o, string n) =>
            o.TryGetProperty(n, out var p) ? Decode(p.ToString()).Trim() : "";
        var list = new List<NetDevice>();
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return list;
        foreach (var ip in doc.RootElement.EnumerateObject())
        {
            if (ip.Value.ValueKind != JsonValueKind.Object) continue;
            foreach (var dev in ip.Value.EnumerateObject())
            {
                var e = dev.Value;
                if (e.ValueKind != JsonValueKind.Object) continue;
                var addr = S(e, "ip");
                // Entries without a dotted IPv4 address are dropped.
                if (!IsIp(addr)) continue;
                var mac = S(e, "mac");
                if (mac.Length == 0) mac = dev.Name;
                var display = new[] { S(e, "nickName"), S(e, "name"), S(e, "vendor") }.FirstOrDefault(s => s.Length > 0) ?? addr;
                var online = S(e, "isOnline") is "1" or "true" or "True";
                list.Add(new NetDevice(mac.ToUpperInvariant(), addr, display, online));
            }
        }
        // One device per IP is kept, preferring an online entry. The list is then sorted online
        // first, then by name, ignoring case.
        return list.GroupBy(d => d.Ip).Select(g => g.OrderByDescending(x => x.Online).First())
            .OrderByDescending(d => d.Online).ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static bool IsIp(string s) =>
        IPAddress.TryParse(s, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && s.Count(c => c == '.') == 3;

    /// <summary>Enhetspolicylistan, tolkad och rå.</summary>
    public async Task<(IReadOnlyList<DevicePolicy> policies, string raw)> GetDevicePoliciesAsync(CancellationToken ct = default)
    {
        using var doc = await GetHookAsync("nvram_get(vpnc_dev_policy_list)", ct);
        var raw = Decode(Str(doc, "vpnc_dev_policy_list"));
        return (ParsePolicies(raw), raw);
    }

    /// <summary>
    /// An entry needs at least four fields and an IPv4 address in field 1. Field 0 "1" means
    /// enabled, and field 3 is the unit compared in SetDevicesForUnitAsync. The full field array is
    /// kept so it can be written back unchanged.
    /// </summary>
    public static IReadOnlyList<DevicePolicy> ParsePolicies(string raw)
    {
        var list = new List<DevicePolicy>();
        foreach (var entry in raw.Split('<'))
        {
            var f = entry.Split('>');
            if (f.Length >= 4 && IsIp(f[1])) list.Add(new DevicePolicy(f[0] == "1", f[1], f[3], f));
        }
        return list;
    }

    /// <summary>
    /// Kopplar exakt <em>ips</em> till <em>unit</em>: övriga rader för uppkopplingen tas bort,
    /// befintliga rader för de valda IP-numren behålls (påslagna) och nya läggs till.
    /// Listan sparas med action_mode=apply och rc_service=restart_vpnc_dev_policy;.
    /// </summary>
    public async Task SetDevicesForUnitAsync(string unit, IReadOnlyCollection<string> ips, CancellationToken ct = default)
    {
        // Re-reads the list just before writing, so the change is built on the router's current
        // state.
        var (policies, raw) = await GetDevicePoliciesAsync(ct);
        // Refuses to write when the text has non-printable characters, or looks like a list yet
        // yields no policy.
        if (raw.Length > 0 &&
            (raw.Any(c => c is < ' ' or > '~') || (policies.Count == 0 && raw.Contains('>'))))
            throw new RouterException("Enhetslistan i routern ser inte ut som väntat, så VpnKnapp ändrar ingenting.");

        // Keeps every entry that is not an IP row for this unit, including rows for other units
        // and unrecognised rows. Empty pieces are dropped.
        var rest = raw.Split('<').Where(e => e.Length > 0)
                      .Where(e => { var f = e.Split('>'); return !(f.Length >= 4 && IsIp(f[1]) && f[3] == unit); });
        var added = ips.Where(IsIp).Distinct().Select(ip =>
        {
            var existing = policies.FirstOrDefault(p => p.Unit == unit && p.Ip == ip);
            return existing == null ? $"1>{ip}>>{unit}>" : string.Join(">", existing.Fields.Select((x, i) => i == 0 ? "1" : x));
        });
        var newList = string.Join("<", rest.Concat(added));
        if (newList.Any(c => c is < ' ' or > '~')) throw new RouterException("Ogiltiga tecken i enhetslistan.");

        var payload = new Dictionary<string, object>
        {
            ["action_mode"] = "apply",
            ["rc_service"] = "restart_vpnc_dev_policy;",
            ["vpnc_dev_policy_list"] = newList,
        };
        await PostApplyAsync(payload, ct);
    }

    /// <summary>
    /// Ändrar bara statusfältet för profilen i fälten den hade när den lästes och skriver tillbaka
    /// hela listan i övrigt oförändrad.
    /// </summary>
    public async Task SetActiveAsync(VpnProfile profile, bool on, string clientList, string optionsList, CancellationToken ct = default)
    {
        // Om profillistan ändrades medan sidan var öppen ska vi inte rota runt där.
        var entries = clientList.Split('<');
        // EntryIndex comes from ParseProfiles on the same clientList text, so a shorter list means
        // the profile has gone.
        if (profile.EntryIndex >= entries.Length)
            throw new RouterException("Profilen finns inte längre i routern.");
        var f = entries[profile.EntryIndex].Split('>');
        // Comparing the name catches a list that was reordered between reading and writing.
        if (f.Length <= ActiveField || f[0] != profile.Name)
            throw new RouterException("Profilen har ändrats i routern. Försök igen.");
        // Only the status field changes. All other entries, empty pieces included, are joined back
        // unchanged, so the result differs from the input by one character.
        f[ActiveField] = on ? "1" : "0";
        entries[profile.EntryIndex] = string.Join(">", f);
        var newList = string.Join("<", entries);
        if (LooksCorrupt(newList))
            throw new RouterException("Profillistan från routern ser inte rätt ut, så VpnKnapp ändrar ingenting. Se felsökningsfilen.");
        // Enabling sends "restart_vpnc", and disabling sends "stop_vpnc".
        await ApplyClientListAsync(newList, optionsList, on ? "restart_vpnc" : "stop_vpnc", ct);
    }

    /// <summary>
    /// Ersätter routerns profillista med en enda avstängd WireGuard-profil.
    /// </summary>
    public async Task RepairAsync(string name, string unit, CancellationToken ct = default)
    {
        // An empty name, a non-printable character, or a '<' or '>' that would break the entry
        // layout all fall back to the fixed name.
        if (name.Length == 0 || name.Any(c => c is < ' ' or > '~' || c is '<' or '>'))
            name = "Wireguard";
        if (!int.TryParse(unit, out _)) unit = "5";
        // The entry has 12 fields with the unit in fields 2 and 6 and "0" in the status field, so
        // IsValidEntry accepts it and ParseProfiles reads it as a profile that is off.
        var entry = $"{name}>WireGuard>{unit}>>>0>{unit}>>>0>0>Web";
        await ApplyClientListAsync(entry, "<auto", "stop_vpnc", ct);
    }

    private async Task ApplyClientListAsync(string newList, string optionsList, string service, CancellationToken ct)
    {
        // vpnc_unit is boxed as an int, so it serializes as the JSON number 0 rather than a
        // string.
        var payload = new Dictionary<string, object>
        {
            ["action_mode"] = "apply",
            ["rc_service"] = service,
            ["vpnc_unit"] = 0,
            ["vpnc_clientlist"] = newList,
            ["vpnc_pptp_options_x_list"] = optionsList,
        };
        await PostApplyAsync(payload, ct);
    }

    private async Task PostApplyAsync(Dictionary<string, object> payload, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "applyapp.cgi"))
        {
            Content = new StringContent(Uri.EscapeDataString(json), Encoding.UTF8),
        };
        // Replaces StringContent's default text/plain content type with the form type.
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded") { CharSet = "UTF-8" };
        req.Headers.Referrer = new Uri(_base, "Advanced_VPNClient_Content.asp");
        req.Headers.TryAddWithoutValidation("Origin", _base.GetLeftPart(UriPartial.Authority));

        using var resp = await _http.SendAsync(req, ct);
        // The body is read to check whether the login page came back.
        var body = await resp.Content.ReadAsStringAsync(ct);
        // Ett felkodssvar eller inloggningssidan betyder att ändringen inte togs emot.
        if (!resp.IsSuccessStatusCode || body.Contains("Main_Login", StringComparison.OrdinalIgnoreCase))
            throw new RouterException($"Routern tog inte emot ändringen (svar {(int)resp.StatusCode}).");
    }
}
