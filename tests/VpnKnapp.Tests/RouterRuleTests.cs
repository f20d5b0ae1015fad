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
