using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using WorldTreasureHunt.Domain.Events;

namespace WorldTreasureHunt.Server.Players;
/// <summary>
/// How a <see cref="Player"/> proves, on the next visit, that he is the same player:
/// a cookie holding his public id, his session epoch and a secret.
/// </summary>
public static class PlayerSession
{
    /// <summary>
    /// Scheme key.
    /// </summary>
    public const string Scheme = "PlayerSession";
    /// <summary>
    /// Cookie name string.
    /// </summary>
    public const string CookieName = "wth_session";
    /// <summary>
    /// The cookie path to use - just the play api.
    /// </summary>
    public const string CookiePath = "/api/play";

    /// <summary>
    /// The claim type to use for the Player ID.
    /// </summary>
    public const string PlayerIdClaim = "wth:player";
    /// <summary>
    /// The claim type to use for the Event ID.
    /// </summary>
    public const string EventIdClaim = "wth:event";
    /// <summary>
    /// The claim type used to pass through the session epoch.
    /// </summary>
    public const string EpochClaim = "wth:epoch";

    /// <summary>
    /// HttpContext.Items key for a session cookie that is no longer honoured.
    /// </summary>
    internal const string SupersededItem = "wth:superseded";

    /// <summary>The cookie value the client should hold: <c>{publicId:N}.{sessionEpoch}.{secret}</c>.</summary>
    public static string CookieValue(Player player, string secret)
    {
        // N format writes the id as 32 hex digits with no hyphens, so the only dots in the value
        // are the two separators.
        return $"{player.PublicId:N}.{player.SessionEpoch}.{secret}";
    }

    /// <summary>The cookie as the server sets it.</summary>
    public static CookieOptions CookieOptions(HttpRequest request) => new()
    {
        HttpOnly = true,
        Secure = request.IsHttps,
        SameSite = SameSiteMode.Strict,
        Path = CookiePath,
        MaxAge = TimeSpan.FromDays(60),
        IsEssential = true,
    };

    /// <summary>The PlayerId from the given principal</summary>
    public static long PlayerId(this ClaimsPrincipal user)
    {
        // Throws when the claim is absent or not a number, so call it only on a principal signed
        // in with this scheme.
        return long.Parse(user.FindFirstValue(PlayerIdClaim)!);
    }

}
