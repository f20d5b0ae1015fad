// Stand-in for an ASUS router's web interface: no router is rebuilt here. It plays the router's
// side of the requests VpnKnapp's RouterClient sends (login.cgi, appGet.cgi hooks, the VPN page,
// applyapp.cgi, Logout.asp) over HTTP on 127.0.0.1, from a JSON state kept in memory.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace AsusRouter;

public sealed class RouterState
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public Dictionary<string, string> Nvram { get; set; } = new();
    public List<LanClient> Clients { get; set; } = new();
    /// <summary>Units whose VPN connection fails once the profile is switched on.</summary>
    public List<string> FailingUnits { get; set; } = new();
    /// <summary>Answers vpnc_clientlist as empty through appGet.cgi, as some firmware does.</summary>
    public bool HookHidesClientList { get; set; }

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}

public sealed class LanClient
{
    public string Mac { get; set; } = "";
    public string Ip { get; set; } = "";
    public string Name { get; set; } = "";
    public string NickName { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string IsOnline { get; set; } = "0";
}

public sealed class RouterStub : IDisposable
{
    private const string TokenCookie = "asus_token";
    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _tokens = new();

    public RouterState State { get; }
    public string Address { get; }

    public RouterStub(RouterState state, int port)
    {
        State = state;
        Address = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Address + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            try
            {
                lock (State) Handle(ctx.Request, ctx.Response);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                Write(ctx.Response, ex.Message);
            }
        }
    }

    private void Handle(HttpListenerRequest req, HttpListenerResponse resp)
    {
        var path = req.Url!.AbsolutePath.TrimStart('/');
        var token = req.Cookies[TokenCookie]?.Value;
        var loggedIn = token is not null && _tokens.Contains(token);

        switch (path)
        {
            case "login.cgi" when req.HttpMethod == "POST":
                var auth = HttpUtility.ParseQueryString(ReadBody(req))["login_authorization"] ?? "";
                if (Base64(auth) != State.Username + ":" + State.Password)
                {
                    Write(resp, "{\"error_status\":\"3\"}");
                    return;
                }
                var fresh = Guid.NewGuid().ToString("N");
                _tokens.Add(fresh);
                resp.Headers.Add("Set-Cookie", $"{TokenCookie}={fresh}; path=/");
                Write(resp, "{}");
                return;
            case "Logout.asp":
                if (token is not null) _tokens.Remove(token);
                Write(resp, "<html></html>");
                return;
            case "appGet.cgi" or "applyapp.cgi" or "Advanced_VPNClient_Content.asp" when !loggedIn:
                resp.StatusCode = 302;
                resp.RedirectLocation = "Main_Login.asp";
                Write(resp, "");
                return;
            case "appGet.cgi":
                Write(resp, AppGet(Regex.Match(req.RawUrl ?? "", "[?&]hook=([^&]*)").Groups[1].Value));
                return;
            case "applyapp.cgi" when req.HttpMethod == "POST":
                using (var doc = JsonDocument.Parse(Uri.UnescapeDataString(ReadBody(req))))
                    foreach (var p in doc.RootElement.EnumerateObject())
                        if (p.Name is not ("action_mode" or "rc_service"))
                            State.Nvram[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText();
                Write(resp, "{\"modify\":\"0\",\"run_service\":\"1\"}");
                return;
            case "Advanced_VPNClient_Content.asp":
                Write(resp, "<html><head><script>\n" +
                            $"var vpnc_clientlist_array = decodeURIComponent(\"{Uri.EscapeDataString(Nvram("vpnc_clientlist"))}\");\n" +
                            "</script></head><body></body></html>");
                return;
            default:
                resp.StatusCode = 404;
                Write(resp, "Not Found");
                return;
        }
    }

    /// <summary>Answers a hook of calls joined by ';' with one JSON object.</summary>
    private string AppGet(string hook)
    {
        var answer = new Dictionary<string, object>();
        foreach (var call in hook.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var m = Regex.Match(call, @"^(\w+)\((.*)\)$");
            if (!m.Success) continue;
            var arg = m.Groups[2].Value;
            switch (m.Groups[1].Value)
            {
                case "nvram_get":
                    answer[arg] = Escape(arg == "vpnc_clientlist" && State.HookHidesClientList ? "" : Nvram(arg));
                    break;
                case "get_vpnc_status":
                    answer["get_vpnc_status"] = Escape(VpnStatus());
                    break;
                case "get_clientlist":
                    answer["get_clientlist"] = State.Clients.ToDictionary(c => c.Mac, c => new Dictionary<string, string>
                    {
                        ["mac"] = c.Mac, ["ip"] = c.Ip, ["name"] = Escape(c.Name), ["nickName"] = Escape(c.NickName),
                        ["vendor"] = Escape(c.Vendor), ["isOnline"] = c.IsOnline,
                    });
                    break;
            }
        }
        return JsonSerializer.Serialize(answer);
    }

    /// <summary>"state>pid>unit" for each profile: 0 off, 2 connected, 1 with a pid for a failing unit.</summary>
    private string VpnStatus() => string.Join("<", Nvram("vpnc_clientlist").Split('<')
        .Select(e => e.Split('>')).Where(f => f.Length > 5)
        .Select((f, i) =>
        {
            var unit = f.Length > 6 && f[6].Length > 0 ? f[6] : f[2];
            if (f[5] != "1") return $"0>0>{unit}";
            return $"{(State.FailingUnits.Contains(unit) ? 1 : 2)}>{1200 + i}>{unit}";
        }));

    private string Nvram(string name) => State.Nvram.GetValueOrDefault(name, "");

    // The router writes '<' and '>' in its values as character references.
    private static string Escape(string s) => s.Replace("<", "&#60;").Replace(">", "&#62;");

    private static string Base64(string s)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch (FormatException) { return ""; }
    }

    private static string ReadBody(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static void Write(HttpListenerResponse resp, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes);
        resp.Close();
    }
}
