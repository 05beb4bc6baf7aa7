namespace WorldTreasureHunt.Server.Users;

/// <summary>
/// The authorisation policies used in this application
/// </summary>
public static class Policies
{
    /// <summary>
    /// nameof makes each policy name equal to its member name. Policy names are separate from the
    /// role values below.
    /// </summary>
    public const string Administrator = nameof(Administrator);
    public const string Player = nameof(Player);

    /// <summary>
    /// Grants access to an external client that authenticates with an API key instead of a user account.
    /// </summary>
    public const string McpApiKey = nameof(McpApiKey);
}

/// <summary>
/// Role names and their claim type, defined once
/// </summary>
public static class Roles
{
    /// <summary>
    /// Role claims are stored under this application-specific claim type.
    /// </summary>
    public const string ClaimType = "application/role";
    public const string Administrator = "administrator";
}
