using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VpnKnapp.Tests;

/// <summary>An https address for the router stand-in: TLS with a self-signed certificate of its own, passed on to the stand-in's http port.</summary>
internal sealed class TlsFront : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly int _routerPort;

    public string Address => $"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
    public string Thumbprint => _certificate.GetCertHashString(HashAlgorithmName.SHA256);

    public TlsFront(string routerAddress)
    {
        _routerPort = new Uri(routerAddress).Port;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=router.asus.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { return; }
            _ = PassOnAsync(client);
        }
    }

    private async Task PassOnAsync(TcpClient client)
    {
        using var router = new TcpClient();
        using var tls = new SslStream(client.GetStream());
        try
        {
            await tls.AuthenticateAsServerAsync(_certificate);
            await router.ConnectAsync(IPAddress.Loopback, _routerPort);
            var plain = router.GetStream();
            await Task.WhenAny(tls.CopyToAsync(plain), plain.CopyToAsync(tls));
        }
        catch (Exception e) when (e is IOException or AuthenticationException or SocketException) { }
        finally { client.Dispose(); }
    }

    public void Dispose()
    {
        _listener.Stop();
        _certificate.Dispose();
    }
}
