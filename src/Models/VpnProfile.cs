namespace VpnKnapp.Models;

/// <summary>En rad i routerns profillista (vpnc_clientlist); EntryIndex är radens plats i listan.</summary>
public sealed record VpnProfile(int EntryIndex, string Name, string Type, string Unit, bool Active);
