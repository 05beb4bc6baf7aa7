/*
 * Authenticates players from a session cookie of the form id.epoch.secret by checking each part
 * against the player's stored row, then builds a principal with player id, event id and epoch
 * claims. When the epoch is stale, the authenticate step marks the request in Context.Items. The
 * challenge step reads that mark and answers 409 with a JSON reason instead of a bare 401, so the
 * mark matters only when authentication ran earlier in the same request.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using WorldTreasureHunt.Data;
using WorldTreasureHunt.Domain.Events;

namespace WorldTreasureHunt.Server.Players;

public class PlayerSessionHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private WorldTreasureHuntDbContext dbContext;
    public PlayerSessionHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        WorldTreasureHuntDbContext db
    ) : base(options, logger, encoder)
    {
        dbContext = db;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Cookies.TryGetValue(PlayerSession.CookieName, out var cookie) ||
            string.IsNullOrEmpty(cookie))
            return AuthenticateResult.NoResult();

        // For example, "<32 hex digits>.7.<secret>" yields three parts; the "N" format accepts
        // only 32 hex digits without hyphens, and a non-integer epoch fails.
        var parts = cookie.Split('.');
        if (parts.Length != 3 ||
            !Guid.TryParseExact(parts[0], "N", out var playerId) ||
            !int.TryParse(parts[1], out var epoch))
            return AuthenticateResult.Fail("Malformed session cookie.");

        // Projects only the needed columns without tracking; SingleOrDefaultAsync yields null when
        // no player matches and throws if two rows share the PublicId.
        var player = await dbContext.Players.AsNoTracking()
            .Where(p => p.PublicId == playerId)
            .Select(p => new { p.Id, p.Status, p.SessionEpoch, p.SessionSecretHash, EventId = p.Event.PublicId })
            .SingleOrDefaultAsync(Context.RequestAborted);

        if (player == null || player.Status == PlayerStatus.Revoked)
            return AuthenticateResult.Fail("Unknown or revoked player.");

        // A superseded device carries a stale epoch: reject it, flagged so
        // HandleChallengeAsync answers 409 instead of 401.
        if (epoch != player.SessionEpoch)
        {
            Context.Items[PlayerSession.SupersededItem] = true;
            return AuthenticateResult.Fail("Superseded session.");
        }

        if (!PlayerTokens.Matches(parts[2], player.SessionSecretHash))
            return AuthenticateResult.Fail("Invalid session secret.");

        // The player-id claim holds the internal Id, not the PublicId from the cookie, while the
        // event id is written in "N" form.
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(PlayerSession.PlayerIdClaim, player.Id.ToString()),
            new Claim(PlayerSession.EventIdClaim, player.EventId.ToString("N")),
            new Claim(PlayerSession.EpochClaim, epoch.ToString()),
        }, PlayerSession.Scheme);

        return AuthenticateResult.Success(
            new AuthenticationTicket(new ClaimsPrincipal(identity), PlayerSession.Scheme));
    }

    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // A missing flag covers both a lack of cookie and any other failure, and both end in a
        // plain 401 with no body.
        if (Context.Items.ContainsKey(PlayerSession.SupersededItem))
        {
            Response.StatusCode = StatusCodes.Status409Conflict;
            await Response.WriteAsJsonAsync(new { reason = "Sessione ripresa su un altro dispositivo." });
            return;
        }
        Response.StatusCode = StatusCodes.Status401Unauthorized;
    }
}
