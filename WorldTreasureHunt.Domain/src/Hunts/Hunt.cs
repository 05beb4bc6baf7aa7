namespace WorldTreasureHunt.Domain.Hunts;

public class Hunt : Entity
{
    public string Title { get; set; } = null!;
    public string? Description { get; set; }
    public double StartLatitude { get; set; }
    public double StartLongitude { get; set; }
    public double StartHeading { get; set; }
    /// <summary>
    /// Starts at 1; an event records which version its copied snapshot came from.
    /// </summary>
    public int Version { get; set; } = 1;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Order by Position, not list order; Position is the step index events play by.
    /// </summary>
    public List<HuntStep> Steps { get; set; } = [];
}

/// <summary>
/// A step as authored in the hunt library. Its content fields are copied onto an
/// event's own <see cref="Events.EventStep"/> at start, so editing the blueprint
/// later never changes a running game.
/// </summary>
public class HuntStep : StepDefinition
{
    public long HuntId { get; set; }
    public Hunt Hunt { get; set; } = null!;
}
