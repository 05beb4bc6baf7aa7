using System.ComponentModel.DataAnnotations;
using WorldTreasureHunt.Domain.Events;

namespace WorldTreasureHunt.Server.Admin;

/// <summary>A hunt, as listed by the administration UI, without its steps.</summary>
public class HuntSummary {
  /// <summary>The hunt id, used to address it later.</summary>
  public Guid Id { get; set; }

  /// <summary>The hunt title.</summary>
  public string Title { get; set; } = null!;

  /// <summary>The hunt version.</summary>
  public int Version { get; set; }

  /// <summary>How many steps the hunt has, for the list column.</summary>
  public int StepCount { get; set; }

  /// <summary>When the hunt was last modified.</summary>
  public DateTime UpdatedAt { get; set; }
}

/// <summary>A hunt to create or update: its title, its start point, and its ordered steps.</summary>
public class HuntInput {
  /// <summary>Required, up to 200 characters.</summary>
  [Required]
  [MaxLength(200)]
  public string Title { get; set; } = null!;

  /// <summary>Up to 4000 characters.</summary>
  [MaxLength(4000)]
  public string? Description { get; set; }

  /// <summary>Latitude of the start point, in degrees.</summary>
  public double StartLatitude { get; set; }

  /// <summary>Longitude of the start point, in degrees.</summary>
  public double StartLongitude { get; set; }

  /// <summary>Initial camera direction, in degrees.</summary>
  public double StartHeading { get; set; }

  /// <summary>The steps, in order.</summary>
  public List<StepInput> Steps { get; set; } = [];
}

/// <summary>One step of a hunt: the Where riddle and its answer, the What riddle and its target view.</summary>
public class StepInput {
  /// <summary>The Where riddle. Required, up to 2000 characters.</summary>
  [Required]
  [MaxLength(2000)]
  public string WhereText { get; set; } = null!;

  /// <summary>Latitude of the Where answer, in degrees.</summary>
  public double WhereLatitude { get; set; }

  /// <summary>Longitude of the Where answer, in degrees.</summary>
  public double WhereLongitude { get; set; }

  /// <summary>How far from the Where answer a pin is still correct, in kilometres.</summary>
  public double WhereToleranceKm { get; set; }

  /// <summary>The What riddle. Required, up to 2000 characters.</summary>
  [Required]
  [MaxLength(2000)]
  public string WhatText { get; set; } = null!;

  /// <summary>The panorama the target view was set from. Up to 200 characters.</summary>
  [MaxLength(200)]
  public string? TargetPano { get; set; }

  /// <summary>Latitude of the target view, in degrees.</summary>
  public double TargetLatitude { get; set; }

  /// <summary>Longitude of the target view, in degrees.</summary>
  public double TargetLongitude { get; set; }

  /// <summary>Direction of the target view, in degrees from north.</summary>
  public double TargetHeading { get; set; }

  /// <summary>Pitch of the target view, in degrees.</summary>
  public double TargetPitch { get; set; }

  /// <summary>Maximum distance from the target, in meters; 0 takes the default.</summary>
  public double TargetDistanceMeters { get; set; }

  /// <summary>Maximum deviation from the target view, in degrees; 0 takes the default.</summary>
  public double TargetAngleDegrees { get; set; }
}

/// <summary>A hunt as stored: what was sent in, plus what the server adds.</summary>
public class HuntDetail : HuntInput {
  /// <summary>The hunt id.</summary>
  public Guid Id { get; set; }

  /// <summary>The hunt version, raised by every update.</summary>
  public int Version { get; set; }

  /// <summary>When the hunt was created.</summary>
  public DateTime CreatedAt { get; set; }

  /// <summary>When the hunt was last modified.</summary>
  public DateTime UpdatedAt { get; set; }
}

/// <summary>An event, as listed by the administration UI.</summary>
public class EventSummary {
  /// <summary>The event id.</summary>
  public Guid Id { get; set; }

  /// <summary>The event name, shown to the players.</summary>
  public string Name { get; set; } = null!;

  /// <summary>The title of the hunt it was copied from.</summary>
  public string Title { get; set; } = null!;

  /// <summary>Competitive or collaborative.</summary>
  public EventMode Mode { get; set; }

  /// <summary>The status now, computed from the clock.</summary>
  public EventStatus Status { get; set; }

  /// <summary>When the event opens.</summary>
  public DateTime StartsAt { get; set; }

  /// <summary>When the event ends, if it has a fixed end.</summary>
  public DateTime? EndsAt { get; set; }

  /// <summary>How many players are not revoked.</summary>
  public int PlayerCount { get; set; }
}

/// <summary>An event with its settings, teams and players.</summary>
public class EventDetail : EventSummary {
  /// <summary>The hunt it was copied from, while that hunt exists.</summary>
  public Guid? HuntId { get; set; }

  /// <summary>The hunt version its copy reflects.</summary>
  public int HuntVersion { get; set; }

  /// <summary>When the event was closed, if it was.</summary>
  public DateTime? ClosedAt { get; set; }

  /// <summary>Why the event was closed.</summary>
  public EventClosure? ClosedReason { get; set; }

  /// <summary>Where attempts before the cooldown.</summary>
  public int WhereMaxAttempts { get; set; }

  /// <summary>Cooldown after the last attempt, in seconds.</summary>
  public int WhereCooldownSeconds { get; set; }

  /// <summary>How many steps the event plays.</summary>
  public int StepCount { get; set; }

  /// <summary>The teams and their progress.</summary>
  public List<TeamStatus> Teams { get; set; } = [];

  /// <summary>The players.</summary>
  public List<PlayerStatusInfo> Players { get; set; } = [];
}

/// <summary>A team's progress through the event.</summary>
public class TeamStatus {
  /// <summary>The team id.</summary>
  public Guid Id { get; set; }

  /// <summary>The team name.</summary>
  public string Name { get; set; } = null!;

  /// <summary>The step the team plays.</summary>
  public int StepIndex { get; set; }

  /// <summary>Where or What.</summary>
  public StepPhase Phase { get; set; }

  /// <summary>Wrong Where guesses since the last reset.</summary>
  public int WhereAttempts { get; set; }

  /// <summary>When the team may answer Where again.</summary>
  public DateTime? CooldownUntil { get; set; }

  /// <summary>When the team answered everything.</summary>
  public DateTime? CompletedAt { get; set; }
}

/// <summary>The settings of an event that can change.</summary>
public class EventUpdate {
  /// <summary>Required, up to 200 characters.</summary>
  [Required]
  [MaxLength(200)]
  public string Name { get; set; } = null!;

  /// <summary>When the event opens.</summary>
  public DateTime StartsAt { get; set; }

  /// <summary>When the event ends; none for an open end.</summary>
  public DateTime? EndsAt { get; set; }

  /// <summary>Where attempts before the cooldown, at least 1.</summary>
  [Range(1, int.MaxValue)]
  public int WhereMaxAttempts { get; set; } = Event.DefaultWhereMaxAttempts;

  /// <summary>Cooldown after the last attempt, in seconds, at least 0.</summary>
  [Range(0, int.MaxValue)]
  public int WhereCooldownSeconds { get; set; } = Event.DefaultWhereCooldownSeconds;
}

/// <summary>An event to create from a hunt.</summary>
public class EventCreate : EventUpdate {
  /// <summary>The hunt to copy.</summary>
  public Guid HuntId { get; set; }

  /// <summary>Competitive or collaborative; it cannot change later.</summary>
  public EventMode Mode { get; set; }
}

/// <summary>A player to add to an event.</summary>
public class PlayerCreate {
  /// <summary>Required, up to 100 characters, unique among the active players.</summary>
  [Required]
  [MaxLength(100)]
  public string Name { get; set; } = null!;
}

/// <summary>A player's invitation: the token is shown only this once.</summary>
public class PlayerInvitation {
  /// <summary>The invited player.</summary>
  public PlayerStatusInfo Player { get; set; } = null!;

  /// <summary>The invitation token.</summary>
  public string Token { get; set; } = null!;

  /// <summary>The invitation page, relative to the site.</summary>
  public string Path { get; set; } = null!;
}

/// <summary>A player, as the administration UI shows it.</summary>
public class PlayerStatusInfo {
  /// <summary>The player id.</summary>
  public Guid Id { get; set; }

  /// <summary>The player's team.</summary>
  public Guid TeamId { get; set; }

  /// <summary>The player name.</summary>
  public string Name { get; set; } = null!;

  /// <summary>New, active or revoked.</summary>
  public PlayerStatus Status { get; set; }

  /// <summary>The player's last activity.</summary>
  public DateTime? LastSeenAt { get; set; }
}
