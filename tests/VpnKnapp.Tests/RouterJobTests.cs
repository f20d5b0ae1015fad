using System.Diagnostics;
using VpnKnapp.Services;

namespace VpnKnapp.Tests;

[Collection("settings")]
public sealed class RouterJobTests
{
    [Fact]
    public async Task TestLoginListsTheProfiles()
    {
        using var router = new Router();
        var result = await VpnController.TestAsync(router.Address, Router.User, Router.Password);
        Assert.False(result.Corrupt);
        Assert.Equal(new[] { ("Hemma WG", "5", false), ("Jobbet", "1", true) },
            result.Profiles.Select(p => (p.Name, p.Unit, p.Active)));

        var wrong = await Assert.ThrowsAsync<RouterException>(() => VpnController.TestAsync(router.Address, Router.User, "fel"));
        Assert.Contains("Fel användarnamn eller lösenord", wrong.Message);
    }

    [Fact]
    public async Task HttpsRouterIsTrustedOnlyWithTheCertificateFirstAccepted()
    {
        using var router = new Router();
        var settings = AppSettings.Current;
        settings.RouterCertificate = "";
        using (var first = new TlsFront(router.Address))
        {
            settings.RouterAddress = first.Address;
            Assert.Equal(VpnState.Off, (await new VpnController().RefreshAsync()).State);
            Assert.Equal(first.Thumbprint, settings.RouterCertificate);
        }

        using var other = new TlsFront(router.Address);
        settings.RouterAddress = other.Address;
        var refused = await new VpnController().RefreshAsync();
        Assert.Equal(VpnState.Error, refused.State);
        Assert.Contains("certifikat", refused.Text);

        await VpnController.TestAsync(other.Address, Router.User, Router.Password);
        Assert.Equal(other.Thumbprint, settings.RouterCertificate);
        Assert.Equal(VpnState.Off, (await new VpnController().RefreshAsync()).State);
    }

    [Fact]
    public async Task TestLoginFallsBackToThePageWhenTheHookWithholdsTheList()
    {
        using var router = new Router(s => s.HookHidesClientList = true);
        var result = await VpnController.TestAsync(router.Address, Router.User, Router.Password);
        Assert.Equal(new[] { "Hemma WG", "Jobbet" }, result.Profiles.Select(p => p.Name));
    }

    [Fact]
    public async Task DamagedProfileRowIsReportedAndRepaired()
    {
        using var router = new Router(s => s.Nvram["vpnc_clientlist"] = "Hemma\u0006WG>WireGuard>5>wguser>wgpass>0>5>>>0>0>Web");
        File.Delete(RouterClient.DiagnosticsFile);

        var test = await VpnController.TestAsync(router.Address, Router.User, Router.Password);
        Assert.True(test.Corrupt);
        Assert.Equal("Hemma\u0006WG", test.CorruptName);
        var diagnostics = File.ReadAllText(RouterClient.DiagnosticsFile);
        Assert.Contains(">***>***>", diagnostics);
        Assert.DoesNotContain("wgpass", diagnostics);

        var status = await new VpnController().RefreshAsync();
        Assert.Equal(VpnState.Error, status.State);
        Assert.Contains("repareras", status.Text);

        var repaired = await VpnController.RepairAsync(router.Address, Router.User, Router.Password, "Hemma WG");
        Assert.False(repaired.Corrupt);
        Assert.Equal(Router.WireGuard, router.Nvram("vpnc_clientlist"));
        Assert.Equal(("Hemma WG", "WireGuard", false), (repaired.Profiles.Single().Name, repaired.Profiles[0].Type, repaired.Profiles[0].Active));
    }

    [Fact]
    public async Task StatusFollowsTheChosenProfile()
    {
        using var router = new Router();
        var vpn = new VpnController();
        var first = await vpn.RefreshAsync();
        Assert.Equal((VpnState.Off, "Hemma WG"), (first.State, first.Profile));

        AppSettings.Current.ProfileName = "JOBBET";
        Assert.Equal(VpnState.On, (await vpn.RefreshAsync()).State);

        router.State.FailingUnits.Add("1");
        Assert.Equal(VpnState.Error, (await vpn.RefreshAsync()).State);
    }

    [Fact]
    public async Task SwitchOnAndToggleOffChangeOnlyTheProfilesActiveField()
    {
        using var router = new Router();
        var vpn = new VpnController();

        Assert.Equal(VpnState.On, (await vpn.SetAsync(true)).State);
        Assert.Equal(Router.WireGuard.Replace(">>>0>5>", ">>>1>5>") + "<" + Router.OpenVpn, router.Nvram("vpnc_clientlist"));

        Assert.Equal(VpnState.Off, (await vpn.ToggleAsync()).State);
        Assert.Equal(Router.WireGuard + "<" + Router.OpenVpn, router.Nvram("vpnc_clientlist"));
    }

    [Fact]
    public async Task SwitchingOnAFailingUnitEndsAtTheFirstPoll()
    {
        using var router = new Router(s => s.FailingUnits.Add("5"));
        var watch = Stopwatch.StartNew();
        var status = await new VpnController().SetAsync(true);
        Assert.Equal(VpnState.Error, status.State);
        Assert.InRange(watch.Elapsed.TotalSeconds, 0, 10);
    }

    [Fact]
    public async Task DevicesLoadAndSaveForTheProfilesUnit()
    {
        using var router = new Router();
        var vpn = new VpnController();

        var (devices, profile) = await vpn.LoadDevicesAsync();
        Assert.Equal("Hemma WG", profile);
        Assert.Equal(new[] { "192.168.50.20", "192.168.50.99" }, devices.Where(d => d.ViaVpn).Select(d => d.Ip).Order());
        Assert.StartsWith("Okänd enhet", devices.Single(d => d.Ip == "192.168.50.99").Name);
        Assert.Equal("Apple <iPad>", devices.Single(d => d.Ip == "192.168.50.21").Name);

        await vpn.SaveDevicesAsync(new[] { "192.168.50.21", "192.168.50.22" });
        Assert.Equal("1>192.168.50.31>>1><1>192.168.50.21>x>5>extra<1>192.168.50.22>>5>", router.Nvram("vpnc_dev_policy_list"));
    }

    [Fact]
    public async Task NoProfileInTheRouterGivesErrorAndDiagnostics()
    {
        using var router = new Router(s => s.Nvram["vpnc_clientlist"] = "");
        File.Delete(RouterClient.DiagnosticsFile);
        var status = await new VpnController().RefreshAsync();
        Assert.Equal(VpnState.Error, status.State);
        Assert.Contains(RouterClient.DiagnosticsFile, status.Text);
        Assert.True(File.Exists(RouterClient.DiagnosticsFile));
    }
}
