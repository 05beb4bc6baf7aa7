using Microsoft.AspNetCore.Mvc;
using WorldTreasureHunt.Server.Admin;

namespace WorldTreasureHunt.Server.Controllers;

/// <summary>Events and player accesses management, used by the administration SPA.</summary>
[ApiController]
[Route("api/events")]
public class EventsController(AdminService _admin) : ControllerBase {
  /// <summary>All events.</summary>
  [HttpGet]
  public Task<List<EventSummary>> ListEvents(CancellationToken cancellationToken) {
    // The controller only routes; validation, not-found handling and persistence belong to
    // AdminService.
    return _admin.ListEvents(cancellationToken);
  }

  /// <summary>One event, in detail.</summary>
  [HttpGet("{id:guid}")]
  public Task<EventDetail> GetEvent(Guid id, CancellationToken cancellationToken) {
    return _admin.GetEvent(id, cancellationToken);
  }

  /// <summary>Creates an event.</summary>
  [HttpPost]
  public Task<EventDetail> CreateEvent(EventCreate input, CancellationToken cancellationToken) {
    return _admin.CreateEvent(input, cancellationToken);
  }

  /// <summary>Updates an event.</summary>
  [HttpPut("{id:guid}")]
  public Task<EventDetail> UpdateEvent(Guid id, EventUpdate input, CancellationToken cancellationToken) {
    return _admin.UpdateEvent(id, input, cancellationToken);
  }

  /// <summary>Closes the event.</summary>
  [HttpPost("{id:guid}/close")]
  public Task<EventDetail> CloseEvent(Guid id, CancellationToken cancellationToken) {
    return _admin.CloseEvent(id, cancellationToken);
  }

  /// <summary>Deletes an event.</summary>
  [HttpDelete("{id:guid}")]
  public async Task<IActionResult> DeleteEvent(Guid id, CancellationToken cancellationToken) {
    await _admin.DeleteEvent(id, cancellationToken);
    // A successful delete returns 204 with no body.
    return NoContent();
  }

  /// <summary>Adds a player to the event and returns his invitation.</summary>
  [HttpPost("{id:guid}/players")]
  public Task<PlayerInvitation> CreatePlayer(Guid id, PlayerCreate input, CancellationToken cancellationToken) {
    // The invitation returned here carries the token the player redeems through /api/play/start.
    return _admin.CreatePlayer(id, input, cancellationToken);
  }

  /// <summary>Revokes a player access.</summary>
  [HttpPost("{id:guid}/players/{playerId:guid}/revoke")]
  public Task<PlayerStatusInfo> RevokePlayer(Guid id, Guid playerId, CancellationToken cancellationToken) {
    return _admin.RevokePlayer(id, playerId, cancellationToken);
  }

  /// <summary>Regenerates a player's invitation.</summary>
  [HttpPost("{id:guid}/players/{playerId:guid}/token")]
  public Task<PlayerInvitation> RegenerateToken(Guid id, Guid playerId, CancellationToken cancellationToken) {
    // Regenerating returns a new invitation for the same player.
    return _admin.RegenerateToken(id, playerId, cancellationToken);
  }
}
