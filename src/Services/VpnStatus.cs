/*
 * An immutable snapshot of the VPN state, with display text, an optional profile and a time.
 */
namespace VpnKnapp.Services;

/// <summary>
/// The VPN state at a given point in time.
/// </summary>
public sealed record VpnStatus(VpnState State, string Text, string? Profile, DateTime When)
{
    /// <summary>
    /// Used before any reading exists.
    /// </summary>
    public static VpnStatus Initial { get; } = new(VpnState.Unknown, "Okänt läge", null, DateTime.MinValue);

    public string Raw { get; init; } = "";
}
