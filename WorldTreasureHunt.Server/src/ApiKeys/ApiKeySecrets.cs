using System.Security.Cryptography;
using System.Text;
using domain = WorldTreasureHunt.Domain.ApiKeys;

namespace WorldTreasureHunt.Server.ApiKeys;

/// <summary>Generation and hashing of API key secrets.</summary>
public static class ApiKeySecrets {
  /// <summary>Prefix shared by every key, used to recognize a key in a bearer header.</summary>
  public const string CommonPrefix = "wth_";

  /// <summary>Prefix of the keys of the MCP scope.</summary>
  public const string McpPrefix = "wth_mcp_";

  /// <summary>Generates a new plaintext secret; it is shown once and never stored as is.</summary>
  public static string Generate(domain.ApiKeyScope scope) {
    return scope switch {
      domain.ApiKeyScope.Mcp => McpPrefix + Base64Url(RandomNumberGenerator.GetBytes(32)),
      _ => throw new ArgumentOutOfRangeException(nameof(scope))
    };
  }

  /// <summary>The at-rest form of a secret: SHA-256 in lowercase hexadecimal.</summary>
  public static string Hash(string secret) {
    // Unsalted SHA-256 is deterministic, which is what lets authentication find a key by an
    // indexed hash lookup.
    return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
  }

  /// <summary>The displayable fingerprint of a secret, shown in the administration UI; it cannot be used as a key.</summary>
  public static string DisplayPrefix(string secret) {
    // 12 characters are "wth_mcp_" plus the first 4 random ones; shorter input is returned whole
    // instead of throwing.
    return secret[..Math.Min(domain.ApiKey.PrefixLength, secret.Length)];
  }

  /// <summary>Extracts a key from an <c>Authorization: Bearer</c> header, if that is its shape.</summary>
  public static string? FromBearer(string authorization) {
    // The scheme word is matched case-insensitively, as HTTP allows, but the key prefix below must
    // match exactly.
    if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) {
      return null;
    }

    string token = authorization["Bearer ".Length..].Trim();
    // Bearer tokens without "wth_" are left to other schemes, such as OIDC access tokens.
    if (!token.StartsWith(CommonPrefix, StringComparison.Ordinal)) {
      return null;
    }

    return token;
  }

  private static string Base64Url(byte[] bytes) {
    // URL-safe alphabet without padding, so the secret needs no escaping in headers or URLs.
    return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  }
}
