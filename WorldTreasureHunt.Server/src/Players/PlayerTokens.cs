using System.Security.Cryptography;
using System.Text;

namespace WorldTreasureHunt.Server.Players;

/// Cookie secrets: 256-bit random, base64url in the cookie, SHA-256 hex at rest.
/// SHA-256 is safe here because the input is full-entropy and verification is a
/// constant-time compare, not a password check.
public static class PlayerTokens
{
    public static string Generate() => Base64Url(RandomNumberGenerator.GetBytes(32));

    public static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// A null stored hash never matches. Both sides are 64-char lowercase hex, so the fixed-time
    /// compare sees equal lengths.
    /// </summary>
    public static bool Matches(string value, string? hash) =>
        hash != null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Hash(value)), Encoding.ASCII.GetBytes(hash));

    /// <summary>
    /// Base64url without padding: 32 bytes give 43 characters, safe inside a cookie value.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
