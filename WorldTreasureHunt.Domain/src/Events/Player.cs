namespace WorldTreasureHunt.Domain.Events;

public enum PlayerStatus
{
    New,
    Active,
    Revoked
}

public class Player : Entity
{
    public long EventId { get; set; }
    public Event Event { get; set; } = null!;
    public long TeamId { get; set; }
    public Team Team { get; set; } = null!;
    public string Name { get; set; } = null!;
    /// <summary>Hash of the login token; the token itself is never stored.</summary>
    public string TokenHash { get; set; } = null!;
    /// <summary>
    /// A Revoked player keeps the row, so solved-by references in results stay valid.
    /// </summary>
    public PlayerStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>Session epoch; a session must carry the current epoch to stay valid.</summary>
    public int SessionEpoch { get; set; }
    /// <summary>Hash of the current session secret.</summary>
    public string? SessionSecretHash { get; set; }
    /// <summary>
    /// The later members are the player's live camera state, overwritten as they move.
    /// </summary>
    public DateTime? LastSeenAt { get; set; }
    /// <summary>Per-player throttle on "What?" submissions: a correct answer
    /// advances the whole team, so without this a script could race one player
    /// through the hunt. Distinct from the team's Where cooldown, which punishes
    /// a wrong guess rather than spacing out a script's correct ones.</summary>
    public DateTime? LastWhatAttemptAt { get; set; }
    /// <summary>The panorama this player is currently in.</summary>
    public string? Pano { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    /// <summary>The player's current camera heading/pitch within <see cref="Pano"/>.</summary>
    public double Heading { get; set; } = 0;
    public double Pitch { get; set; } = 0;
}
