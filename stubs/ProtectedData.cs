// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist
// on Linux. The tests compile it in place of the package. It encrypts with AES-GCM under a key
// derived from the current user name and refuses bytes it did not protect.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private static readonly byte[] Magic = "DPST"u8.ToArray();
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope) => SHA256.HashData(
        Encoding.UTF8.GetBytes($"{scope}:{Environment.UserName}:{Convert.ToBase64String(entropy ?? [])}"));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[Magic.Length + NonceSize + TagSize + userData.Length];
        Magic.CopyTo(result, 0);
        var nonce = result.AsSpan(Magic.Length, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(Magic.Length + NonceSize + TagSize), result.AsSpan(Magic.Length + NonceSize, TagSize));
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < Magic.Length + NonceSize + TagSize || !encryptedData.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("The data was not protected by this stand-in.");
        var plain = new byte[encryptedData.Length - Magic.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(Magic.Length, NonceSize), encryptedData.AsSpan(Magic.Length + NonceSize + TagSize),
            encryptedData.AsSpan(Magic.Length + NonceSize, TagSize), plain);
        return plain;
    }
}
