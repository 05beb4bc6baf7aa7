using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using WorldTreasureHunt.Server.Game;
using WorldTreasureHunt.Server.Players;
using WorldTreasureHunt.Server.Users;

namespace WorldTreasureHunt.Server.Controllers;

/// <summary>The player's game API, used by the SPA.</summary>
/// <remarks>
/// Everything is under <c>/api/play</c> and guarded by the Player policy: <c>invitation</c> and
/// <c>start</c> exchange the invitation token for a session, the others work on the authenticated
/// player. Token exchanges and answers are rate-limited.
/// </remarks>
[ApiController]
[Route("api/play")]
[Authorize(Policy = Policies.Player)]
public class PlayController(GameService _game) : ControllerBase {
  /// <summary>Invitation summary for the landing page.</summary>
  [HttpGet("invitation/{token}")]
  [AllowAnonymous]
  [EnableRateLimiting(RateLimits.Token)]
  public Task<Invitation> GetInvitation(string token, CancellationToken cancellationToken) {
    // Anonymous because the visitor has no session yet; the "token" limiter throttles guessing
    // tokens on this route.
    return _game.GetInvitation(token, cancellationToken);
  }

  /// <summary>Redeems the invitation token for a play session and sets the session cookie.</summary>
  [HttpPost("start")]
  [AllowAnonymous]
  [EnableRateLimiting(RateLimits.Token)]
  public async Task<PlayState> Start(StartRequest request, CancellationToken cancellationToken) {
    (PlayState state, string token) = await _game.Start(request.Token, cancellationToken);

    // The session token goes only into the cookie, not the body; the cookie options are built per
    // request by PlayerSession.
    Response.Cookies.Append(PlayerSession.CookieName, token, PlayerSession.CookieOptions(Request));

    return state;
  }

  /// <summary>What the player can see of his game.</summary>
  [HttpGet("state")]
  public Task<PlayState> GetState(CancellationToken cancellationToken) {
    // The player id comes from the authenticated session, never from the request, so a player can
    // read only his own game.
    return _game.GetState(PlayerSession.PlayerId(User), cancellationToken);
  }

  /// <summary>Saves the player's position, so the game can resume where he left off.</summary>
  [HttpPut("position")]
  public async Task<IActionResult> SavePosition(PositionRequest request, CancellationToken cancellationToken) {
    await _game.SavePosition(PlayerSession.PlayerId(User), request, cancellationToken);
    return NoContent();
  }

  /// <summary>Where answer: the verdict on where the player is.</summary>
  [HttpPost("where")]
  [EnableRateLimiting(RateLimits.Answer)]
  public Task<WhereAnswer> AnswerWhere(WhereRequest request, CancellationToken cancellationToken) {
    // The "answer" limiter caps how fast answers can be submitted, on top of any attempt limits
    // the game applies.
    return _game.AnswerWhere(PlayerSession.PlayerId(User), request, cancellationToken);
  }

  /// <summary>What answer: identification of what the player frames.</summary>
  [HttpPost("what")]
  [EnableRateLimiting(RateLimits.Answer)]
  public Task<WhatAnswer> AnswerWhat(WhatRequest request, CancellationToken cancellationToken) {
    return _game.AnswerWhat(PlayerSession.PlayerId(User), request, cancellationToken);
  }

  /// <summary>Ends the guest session: clears the cookie.</summary>
  [HttpPost("logout")]
  [AllowAnonymous]
  public IActionResult Logout() {
    // Deleting needs the same cookie options as setting it, or the browser keeps the cookie;
    // anonymous so an expired session can still log out.
    Response.Cookies.Delete(PlayerSession.CookieName, PlayerSession.CookieOptions(Request));
    return NoContent();
  }
}
