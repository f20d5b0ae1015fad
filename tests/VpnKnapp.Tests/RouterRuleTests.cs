using VpnKnapp.Services;

namespace VpnKnapp.Tests;

public sealed class RouterRuleTests
{
    [Theory]
    [InlineData("192.168.50.1", "http://192.168.50.1/")]
    [InlineData(" router.local:8443/ ", "https://router.local:8443/")]
    [InlineData("https://10.0.0.1:8443", "https://10.0.0.1:8443/")]
    public void NormalizeAddressAddsTheScheme(string address, string expected)
        => Assert.Equal(expected, RouterClient.NormalizeAddress(address).ToString());

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("ftp://192.168.50.1")]
    [InlineData("http://bad host")]
    public void NormalizeAddressRefusesEmptyAndMalformed(string address)
        => Assert.Throws<RouterException>(() => RouterClient.NormalizeAddress(address));
}

public sealed class RouterParsingTests
{
    [Theory]
    [InlineData("a&#60;b&#62;c", "a<b>c")]
    [InlineData("&#x3e;&#X3C;", "><")]
    [InlineData("a&#60b", "a<b")]
    [InlineData("&#1005", "d5")]
    [InlineData("&#625", ">5")]
    [InlineData("&#12x", "&#12x")]
    [InlineData("&amp;", "&")]
    public void DecodeReadsTheRoutersCharacterReferences(string raw, string expected)
        => Assert.Equal(expected, RouterClient.Decode(raw));

    [Theory]
    [InlineData("", false)]
    [InlineData(Router.WireGuard + "<" + Router.OpenVpn, false)]
    [InlineData("WG\u0006>WireGuard>5>>>0>5", true)]
    [InlineData("WG>WireGuard>5>>>2>5", true)]
    [InlineData("WG>WireGuard>x>>>0>5", true)]
    [InlineData("WG>WireGuard>5", true)]
    public void LooksCorruptFindsDamagedRows(string list, bool corrupt)
        => Assert.Equal(corrupt, RouterClient.LooksCorrupt(list));

    [Fact]
    public void ParsePoliciesKeepsOnlyRowsWithAnIPv4Address()
    {
        var policies = RouterClient.ParsePolicies("1>192.168.50.20>>5><0>192.168.50.21>>1><1>fe80::1>>5><1>192.168.50>>5><1>10.0.0.1>");
        Assert.Equal(new[] { (true, "192.168.50.20", "5"), (false, "192.168.50.21", "1") },
            policies.Select(p => (p.Enabled, p.Ip, p.Unit)));
        Assert.False(RouterClient.IsIp("1.2.3"));
    }
}
