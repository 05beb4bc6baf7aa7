namespace WorldTreasureHunt.Domain.ApiKeys;

/// <summary>A capability an API key carries.</summary>
public enum ApiKeyScope
{
    /// <summary>Access to the MCP endpoint.</summary>
    Mcp
}

/// <summary>
/// A long-lived, admin-issued credential for a non-human client. Only its
/// <see cref="KeyHash"/> is kept, never the key itself.
/// </summary>
public class ApiKey : Entity
{
    /// <summary>
    /// The maximum length of an admin-given Name.
    /// </summary>
    public const int NameMaxLength = 100;
    /// <summary>Leading characters of the raw key stored in the clear so an admin can tell
    /// keys apart in the list — never enough to authenticate with.</summary>
    public const int PrefixLength = 12;

    public string Name { get; set; } = null!;
    /// <summary>Hash of the raw key; the key itself is never stored.</summary>
    public string KeyHash { get; set; } = null!;
    /// <summary>
    /// The first PrefixLength characters of the raw key, shown to admins so keys can be told apart.
    /// </summary>
    public string Prefix { get; set; } = null!;
    public ApiKeyScope Scope { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>Who minted it.</summary>
    public string CreatedBy { get; set; } = null!;
    /// <summary>Non-null once revoked.</summary>
    public DateTime? RevokedAt { get; set; }
}
