namespace VpnKnapp.Models;

/// <summary>Ett fel mot routern, med en text som kan visas för användaren.</summary>
public sealed class RouterException(string message) : Exception(message);
