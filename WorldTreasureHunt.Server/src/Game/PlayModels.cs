using System.ComponentModel.DataAnnotations;
using WorldTreasureHunt.Domain.Events;

namespace WorldTreasureHunt.Server.Game;

/// <summary>What an invitation token gives access to, shown on the landing page.</summary>
public class Invitation {
  /// <summary>The technical name of the event.</summary>
  public string EventName { get; set; } = null!;

  /// <summary>The name shown to the players.</summary>
  public string? Title { get; set; }

  /// <summary>The invited player's name.</summary>
  public string PlayerName { get; set; } = null!;

  /// <summary>The event mode.</summary>
  public EventMode Mode { get; set; }

  /// <summary>The event status at answer time.</summary>
  public EventStatus Status { get; set; }

  /// <summary>Beginning of the event.</summary>
  public DateTime StartsAt { get; set; }

  /// <summary>End of the event, if it has one.</summary>
  public DateTime? EndsAt { get; set; }

  /// <summary>The server clock, so the client can align its countdowns.</summary>
  public DateTime ServerNow { get; set; }
}

/// <summary>A request to redeem an invitation token.</summary>
public class StartRequest {
  /// <summary>The invitation token.</summary>
  [Required]
  public string Token { get; set; } = null!;
}

/// <summary>A point on the globe, in degrees.</summary>
public class LatLng {
  /// <summary>
  /// Nothing here checks the range; values are used as sent.
  /// </summary>
  public double Latitude { get; set; }

  public double Longitude { get; set; }
}

/// <summary>A street-level viewpoint: panorama, location and camera direction.</summary>
public class SavedPosition {
  public string? Pano { get; set; }

  public double Latitude { get; set; }

  public double Longitude { get; set; }

  public double Heading { get; set; }

  public double Pitch { get; set; }
}

/// <summary>Everything the player can see of his game.</summary>
public class PlayState {
  public PlayEvent Event { get; set; } = null!;

  public string PlayerName { get; set; } = null!;

  /// <summary>
  /// The session epoch sent to the client alongside the state.
  /// </summary>
  public int SessionEpoch { get; set; }

  /// <summary>The start point of the hunt.</summary>
  public SavedPosition? Start { get; set; }

  /// <summary>The last saved position of the player, if any.</summary>
  public SavedPosition? Position { get; set; }

  public PlayProgress Progress { get; set; } = null!;

  public List<LeaderboardEntry> Leaderboard { get; set; } = [];

  public List<Teammate> Teammates { get; set; } = [];
}

/// <summary>The event as seen by a player.</summary>
public class PlayEvent {
  public string Name { get; set; } = null!;

  public string? Title { get; set; }

  public string? Description { get; set; }

  public EventMode Mode { get; set; }

  public EventStatus Status { get; set; }

  public DateTime StartsAt { get; set; }

  public DateTime? EndsAt { get; set; }

  public DateTime? ClosedAt { get; set; }

  public DateTime ServerNow { get; set; }
}

/// <summary>The player's progress through the hunt.</summary>
public class PlayProgress {
  /// <summary>
  /// Combined with StepCount this locates the player in the hunt; the two are not checked against
  /// each other here.
  /// </summary>
  public int StepIndex { get; set; }

  public int StepCount { get; set; }

  public StepPhase Phase { get; set; }

  public bool Completed { get; set; }

  public DateTime? CompletedAt { get; set; }

  public string? WhereText { get; set; }

  public string? WhatText { get; set; }

  public LatLng? Destination { get; set; }

  /// <summary>
  /// Reported alongside MaxAttempts and CooldownUntil for the current phase.
  /// </summary>
  public int AttemptsLeft { get; set; }

  public int MaxAttempts { get; set; }

  public DateTime? CooldownUntil { get; set; }
}

/// <summary>One row of the event leaderboard.</summary>
public class LeaderboardEntry {
  /// <summary>
  /// Rank as computed by the game service; ties are not resolved here.
  /// </summary>
  public int Rank { get; set; }

  public string Name { get; set; } = null!;

  public int StepIndex { get; set; }

  public StepPhase Phase { get; set; }

  public DateTime? CompletedAt { get; set; }

  /// <summary>
  /// Set on the caller's own row, so the client can highlight it without knowing other players'
  /// ids.
  /// </summary>
  public bool IsMe { get; set; }
}

/// <summary>Another player sharing the same access.</summary>
public class Teammate {
  public string Name { get; set; } = null!;

  /// <summary>
  /// Null when no activity has been recorded for that teammate.
  /// </summary>
  public DateTime? LastSeenAt { get; set; }

  public bool IsMe { get; set; }
}

/// <summary>The player's current viewpoint, to save.</summary>
public class PositionRequest {
  /// <summary>
  /// Only the panorama id is length-limited; coordinates, heading and pitch are not range-checked
  /// here.
  /// </summary>
  [MaxLength(200)]
  public string? Pano { get; set; }

  public double Latitude { get; set; }

  public double Longitude { get; set; }

  public double Heading { get; set; }

  public double Pitch { get; set; }
}

/// <summary>A where answer: the location the player claims for the step.</summary>
public class WhereRequest {
  /// <summary>
  /// The step the answer is meant for, sent by the client.
  /// </summary>
  public int StepIndex { get; set; }

  public double Latitude { get; set; }

  public double Longitude { get; set; }
}

/// <summary>The verdict on a where answer.</summary>
public class WhereAnswer {
  public WhereOutcome Outcome { get; set; }

  /// <summary>
  /// Nullable, so a verdict can come without a distance band.
  /// </summary>
  public DistanceBand? Band { get; set; }

  public int AttemptsLeft { get; set; }

  public DateTime? CooldownUntil { get; set; }

  /// <summary>
  /// The updated state travels with the verdict, so the client needs no second state call.
  /// </summary>
  public PlayState State { get; set; } = null!;
}

/// <summary>A what answer: the viewpoint the player frames for the step.</summary>
public class WhatRequest {
  public int StepIndex { get; set; }

  /// <summary>
  /// Same 200-character limit as a saved position's panorama id.
  /// </summary>
  [MaxLength(200)]
  public string? Pano { get; set; }

  public double Latitude { get; set; }

  public double Longitude { get; set; }

  public double Heading { get; set; }

  public double Pitch { get; set; }

  public double Zoom { get; set; }
}

/// <summary>The verdict on a what answer.</summary>
public class WhatAnswer {
  public WhatOutcome Outcome { get; set; }

  /// <summary>
  /// Set when the answer cannot be retried yet; the time the client may try again.
  /// </summary>
  public DateTime? RetryAt { get; set; }

  public PlayState State { get; set; } = null!;
}
