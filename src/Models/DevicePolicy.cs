namespace VpnKnapp.Models;

/// <summary>En rad i vpnc_dev_policy_list; Fields är radens alla fält som de lästes.</summary>
public sealed record DevicePolicy(bool Enabled, string Ip, string Unit, string[] Fields);
