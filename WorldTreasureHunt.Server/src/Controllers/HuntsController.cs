using Microsoft.AspNetCore.Mvc;
using WorldTreasureHunt.Server.Admin;

namespace WorldTreasureHunt.Server.Controllers;

/// <summary>Hunts management, used by the administration SPA.</summary>
[ApiController]
[Route("api/hunts")]
public class HuntsController(AdminService _admin) : ControllerBase {
  /// <summary>All hunts.</summary>
  [HttpGet]
  public Task<List<HuntSummary>> ListHunts(CancellationToken cancellationToken) {
    // Like EventsController, this only forwards to AdminService; any rules live there.
    return _admin.ListHunts(cancellationToken);
  }

  /// <summary>One hunt, in detail.</summary>
  [HttpGet("{id:guid}")]
  public Task<HuntDetail> GetHunt(Guid id, CancellationToken cancellationToken) {
    return _admin.GetHunt(id, cancellationToken);
  }

  /// <summary>Creates a hunt and returns what was stored.</summary>
  [HttpPost]
  public Task<HuntDetail> CreateHunt(HuntInput input, CancellationToken cancellationToken) {
    return _admin.CreateHunt(input, cancellationToken);
  }

  /// <summary>Updates a hunt.</summary>
  [HttpPut("{id:guid}")]
  public Task<HuntDetail> UpdateHunt(Guid id, HuntInput input, CancellationToken cancellationToken) {
    return _admin.UpdateHunt(id, input, cancellationToken);
  }

  /// <summary>Deletes a hunt.</summary>
  [HttpDelete("{id:guid}")]
  public async Task<IActionResult> DeleteHunt(Guid id, CancellationToken cancellationToken) {
    await _admin.DeleteHunt(id, cancellationToken);
    // A successful delete returns 204 with no body.
    return NoContent();
  }
}
