namespace VpnKnapp.Models;

/// <summary>En enhet i routerns klientlista.</summary>
public sealed record NetDevice(string Mac, string Ip, string Name, bool Online);
