using System.Linq;
using VpnKnapp.Models;

namespace VpnKnapp.Services;

/// <summary>
/// Slår VPN-profilen i routern av och på och rapporterar status.
/// Routerns status (sp.cgi) = anslutningsläge per LAN-enhet:
/// 0 = inget VPN, 1 = ansluter, 2 = anslutet. Högt tal ≠ krasch i sig.
/// </summary>
public sealed class VpnController
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public VpnStatus Status { get; private set; } = VpnStatus.Initial;
    public bool IsBusy { get; private set; }

    /// <summary>Anropas varje gång statusen ändras (UI lyssnar här).</summary>
    public event Action<VpnStatus>? StatusChanged;

    /// <summary>
    /// Status is set before the event fires, so handlers reading Status see the new value.
    /// </summary>
    private void Publish(VpnStatus s)
    {
        Status = s;
        StatusChanged?.Invoke(s);
    }

    private static VpnStatus NotConfigured() => new(
        VpnState.NotConfigured, "Ange routerns uppgifter under Inställningar", null, DateTime.Now);

    /// <summary>Läser statusen utan att ändra något (används vid start).</summary>
    public Task<VpnStatus> RefreshAsync(CancellationToken ct = default)
        => RunAsync(async (client, ct2) =>
        {
            var (profile, _, _) = await FindProfileAsync(client, ct2);
            var states = await client.GetStatusAsync(ct2);
            return Describe(profile, states) with { Raw = RawInfo(client, profile) };
        }, showBusy: false, ct);

    /// <summary>Slår VPN på eller av och väntar tills routern bekräftar det.</summary>
    public Task<VpnStatus> SetAsync(bool on, CancellationToken ct = default)
        => RunAsync(async (client, ct2) =>
        {
            var (profile, clientList, options) = await FindProfileAsync(client, ct2);
            Publish(new VpnStatus(VpnState.Connecting,
                on ? "Slår på VPN …" : "Slår av VPN …", profile.Name, DateTime.Now));
            await client.SetActiveAsync(profile, on, clientList, options, ct2);

            // Roughly 20 rounds: each poll waits 2 seconds before asking, so the first check
            // happens 2 s after the command.
            var deadline = DateTime.Now.AddSeconds(40);
            VpnStatus shown = Status;
            while (DateTime.Now < deadline)
            {
                await Task.Delay(2000, ct2);
                // The profile list is reread on every round because Active and Unit can change
                // after the switch. The status map alone is not enough.
                var now = await FindProfileAsync(client, ct2);
                var states = await client.GetStatusAsync(ct2);
                shown = Describe(now.Profile, states) with { Raw = RawInfo(client, now.Profile) };

                // Error also ends the wait when switching on, since a negative router state will
                // not turn into a connection by polling further.
                if (on && shown.State is VpnState.On or VpnState.Error) return shown;
                if (!on && shown.State == VpnState.Off) return shown;

                Publish(shown with { Text = on ? "Ansluter …" : "Kopplar ner …" });
            }

            // After the 40-second limit, switching on without reaching On becomes an error.
            // Switching off returns the last polled status whatever its state.
            return on && shown.State != VpnState.On
                ? shown with { State = VpnState.Error, Text = "VPN startade inte inom 40 sekunder – kontrollera profilen i routern" }
                : shown;
        }, showBusy: true, ct);

    public Task<VpnStatus> ToggleAsync(CancellationToken ct = default)
        => SetAsync(Status.State != VpnState.On && Status.State != VpnState.Connecting, ct);

    /// <summary>Kollar att inställningarna fungerar, godkänner routerns certifikat och listar profilerna som finns i routern.</summary>
    public static async Task<TestResult> TestAsync(string address, string user, string password,
        CancellationToken ct = default)
    {
        using var client = new RouterClient(address, acceptNewCertificate: true);
        try
        {
            await client.LoginAsync(user, password, ct);
            var (profiles, _, _) = await client.GetProfilesAsync(ct);
            // Takes the text before the first '>' in the client list. With no '>' the whole string
            // is used.
            var activeName = client.LastClientList.Split('>')[0];
            return new TestResult(profiles, client.LastListCorrupt, activeName);
        }
        finally { await client.LogoutAsync(); }
    }

    /// <summary>Lägger tillbaka profilen när routern lagt in "VPN Fusion 1" med hela hålet i namnet.</summary>
    public static async Task<TestResult> RepairAsync(string address, string user, string password,
        string name, CancellationToken ct = default)
    {
        using var client = new RouterClient(address);
        try
        {
            await client.LoginAsync(user, password, ct);
            // Enhetsnumret följer med i profilens plats; finns inget kvar tar vi VPN-enhetens 5.
            var unit = (await client.GetStatusAsync(ct)).Keys
                .FirstOrDefault(k => int.TryParse(k, out _)) ?? "5";
            await client.RepairAsync(name, unit, ct);
            // Gives the router time to apply the repair before the profile list is read back.
            await Task.Delay(3000, ct);
            var (profiles, _, _) = await client.GetProfilesAsync(ct);
            return new TestResult(profiles, client.LastListCorrupt, name);
        }
        finally { await client.LogoutAsync(); }
    }

    /// <summary>
    /// Utfallet av en test/reparation mot routern: profilerna som hittades, om namnfältet var
    /// trasigt och namnet som lämnades in.
    /// </summary>
    public sealed record TestResult(IReadOnlyList<VpnProfile> Profiles, bool Corrupt, string? CorruptName);

    // --- VPN-enheter: vilka datorer/telefoner som går via VPN:et ------------------------

    /// <summary>
    /// Datorer som routern sett i nätverket, med markering för vilka som går via VPN-profilen.
    /// Andra raden: namnet på profilen som enheterna styrs med.
    /// </summary>
    public Task<(IReadOnlyList<DeviceRow> Devices, string ProfileName)> LoadDevicesAsync(
        CancellationToken ct = default)
        => WithClientAsync(async (client, ct2) =>
        {
            var (profile, _, _) = await FindProfileAsync(client, ct2);
            var devices = await client.GetDevicesAsync(ct2);
            var (policies, _) = await client.GetDevicePoliciesAsync(ct2);

            // Only enabled rules for the managed profile's unit count, and IPs are deduplicated by
            // the set.
            var mine = policies.Where(p => p.Unit == profile.Unit && p.Enabled)
                               .Select(p => p.Ip).ToHashSet();

            var rows = devices.Select(d => new DeviceRow(d.Ip, d.Name, d.Mac, d.Online,
                mine.Contains(d.Ip))).ToList();

            // regel som VPN-enheten ska ha men som inte syns nu (t.ex. rast-telefonen utanför LAN)
            foreach (var ip in mine.Where(ip => rows.All(r => r.Ip != ip)))
                rows.Add(new DeviceRow(ip, "Okänd enhet (inte ansluten nu)", "", false, true));

            return ((IReadOnlyList<DeviceRow>)rows, profile.Name);
        }, ct);

    /// <summary>
    /// Kryssrutorna ska vara exakt det som fylls i.
    /// </summary>
    public Task SaveDevicesAsync(IReadOnlyCollection<string> ips, CancellationToken ct = default)
        => WithClientAsync(async (client, ct2) =>
        {
            var (profile, _, _) = await FindProfileAsync(client, ct2);
            // The unit comes from the profile found now, so the saved IPs go to whichever profile
            // FindProfileAsync picks at save time.
            await client.SetDevicesForUnitAsync(profile.Unit, ips, ct2);
            return true;
        }, ct);

    /// <summary>
    /// En dator som routern sett i nätverket.
    /// </summary>
    public sealed record DeviceRow(string Ip, string Name, string Mac, bool Online, bool ViaVpn);

    /// <summary>En inloggad routersession: kör jobbet, loggar ut och släpper i alla fall som händer.</summary>
    private async Task<T> WithClientAsync<T>(
        Func<RouterClient, CancellationToken, Task<T>> work, CancellationToken ct)
    {
        var settings = AppSettings.Current;
        // Throws here, while RunAsync publishes NotConfigured and returns, so callers of the
        // device methods must handle RouterException.
        if (!settings.IsConfigured)
            throw new RouterException("Ange routerns uppgifter under Inställningar först.");

        // Unlike RunAsync this waits for the gate, so device loading and saving queue behind a
        // running switch instead of being skipped.
        await _gate.WaitAsync(ct);
        try
        {
            using var client = new RouterClient(settings.RouterAddress);
            try
            {
                await client.LoginAsync(settings.Username, settings.GetPassword(), ct);
                return await work(client, ct);
            }
            finally { await client.LogoutAsync(); }
        }
        finally { _gate.Release(); }
    }

    private async Task<VpnStatus> RunAsync(
        Func<RouterClient, CancellationToken, Task<VpnStatus>> work,
        bool showBusy, CancellationToken ct)
    {
        var settings = AppSettings.Current;
        if (!settings.IsConfigured)
        {
            Publish(NotConfigured());
            return Status;
        }

        // Zero timeout: a second call while one is running returns the current status at once
        // rather than queueing, so repeated toggle clicks cannot start overlapping router
        // sessions.
        if (!await _gate.WaitAsync(0, ct)) return Status;  // redan upptaget – ignorera
        // IsBusy is set only after the gate is taken, so a rejected call never changes it.
        IsBusy = showBusy;
        try
        {
            using var client = new RouterClient(settings.RouterAddress);
            try
            {
                await client.LoginAsync(settings.Username, settings.GetPassword(), ct);
                var result = await work(client, ct);
                Publish(result);
                return result;
            }
            finally
            {
                // Logout runs even when the work throws, before the catch blocks publish the
                // error.
                await client.LogoutAsync();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (RouterException ex)
        {
            // The previous profile name is kept in the error status so the UI still shows which
            // profile was involved.
            Publish(new VpnStatus(VpnState.Error, ex.Message, Status.Profile, DateTime.Now));
            return Status;
        }
        catch (Exception ex)
        {
            Publish(new VpnStatus(VpnState.Error, "Något gick fel: " + ex.Message, Status.Profile, DateTime.Now));
            return Status;
        }
        finally
        {
            IsBusy = false;
            _gate.Release();
        }
    }

    /// <summary>
    /// Hittar profilen vi sköter (valt namn, annars den första) och profillistan och
    /// inställningslistan den lästes ur.
    /// </summary>
    private static async Task<(VpnProfile Profile, string ClientList, string Options)> FindProfileAsync(
        RouterClient client, CancellationToken ct)
    {
        var (profiles, clientList, options) = await client.GetProfilesAsync(ct);

        // A damaged profile row stops every operation here, pointing the user to the repair in the
        // settings.
        if (client.LastListCorrupt)
            throw new RouterException("Profilraden i routern ser skadad ut. Öppna VpnKnapp → Inställningar och tryck Testa – där kan den repareras.");
        if (profiles.Count == 0)
            throw new RouterException("Hittade ingen profil i VPN Fusion. Se felsökningsfilen: " + RouterClient.DiagnosticsFile);

        var preferred = AppSettings.Current.ProfileName;
        // The chosen name is matched case-insensitively. With no match, or no name set, the first
        // profile is used.
        var profile = profiles.FirstOrDefault(p => string.Equals(p.Name, preferred, StringComparison.OrdinalIgnoreCase))
                      ?? profiles[0];
        return (profile, clientList, options);
    }

    private static string RawInfo(RouterClient client, VpnProfile p)
        => $"routern: status {client.LastStatusRaw}, profil {p.Name} enhet {p.Unit} aktiv {(p.Active ? 1 : 0)}";

    private static VpnStatus Describe(VpnProfile profile, IReadOnlyDictionary<string, int> states)
    {
        // A unit absent from the status map is read as 0, so an active profile with no status
        // entry shows as waiting rather than failing.
        var state = states.TryGetValue(profile.Unit, out var s) ? s : 0;
        var now = DateTime.Now;

        if (!profile.Active)
            return new VpnStatus(VpnState.Off, "VPN är avstängt", profile.Name, now);

        // Profilen är påslagen i routern – läget under visar hur anslutningen går.
        return state switch
        {
            1          => new VpnStatus(VpnState.Connecting, "Ansluter …", profile.Name, now),
            2          => new VpnStatus(VpnState.On, "VPN är på", profile.Name, now),
            >= 0       => new VpnStatus(VpnState.Connecting, "Påslaget – väntar på anslutning", profile.Name, now),
            _          => new VpnStatus(VpnState.Error, "VPN är påslaget men kunde inte ansluta", profile.Name, now),
        };
    }
}
