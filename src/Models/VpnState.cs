namespace VpnKnapp.Models;

public enum VpnState
{
    Unknown,
    NotConfigured,
    Off,
    Connecting,
    On,
    Error,
}
