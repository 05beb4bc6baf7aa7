using WorldTreasureHunt.Domain.Hunts;

namespace WorldTreasureHunt.Domain.Events;

public enum EventMode
{
    Competitive,
    Collaborative
}

public enum EventStatus
{
    Scheduled,
    Running,
    Closed
}

public enum EventClosure
{
    AllFinished,
    Manual
}

public class Event : Entity
{
    /// <summary>
    /// The event copies these onto its own rules, so teams in one event share one attempt limit and
    /// cooldown.
    /// </summary>
    public const int DefaultWhereMaxAttempts = 3;
    public const int DefaultWhereCooldownSeconds = 300;

    public string Name { get; set; } = null!;
    /// <summary>The hunt this event was launched from, if any.</summary>
    public long? HuntId { get; set; }
    public Hunt? Hunt { get; set; }
    /// <summary>The source hunt's version this event's copied content snapshot reflects.</summary>
    public int HuntVersion { get; set; }
    // Start state, snapshotted from the hunt at start.
    public string Title { get; set; } = null!;
    public string? Description { get; set; }
    public double StartLatitude { get; set; }
    public double StartLongitude { get; set; }
    public double StartHeading { get; set; }

    public List<EventStep> Steps { get; set; } = [];

    public EventMode Mode { get; set; }
    public int WhereMaxAttempts { get; set; } = DefaultWhereMaxAttempts;
    public int WhereCooldownSeconds { get; set; } = DefaultWhereCooldownSeconds;

    /// <summary>When the event opens.</summary>
    public DateTime StartsAt { get; set; }
    /// <summary>When the event ends, if it has a fixed end.</summary>
    public DateTime? EndsAt { get; set; }
    /// <summary>Set when the event closes.</summary>
    public DateTime? ClosedAt { get; set; }
    public EventClosure? ClosedReason { get; set; }
    public DateTime CreatedAt { get; set; }

    public List<Team> Teams { get; set; } = [];
    public List<Player> Players { get; set; } = [];

    /// <summary>Time-derived, never stored: scheduled until StartsAt, then running,
    /// then closed once ClosedAt is set or EndsAt has passed.</summary>
    public EventStatus StatusAt(DateTime now) =>
        ClosedAt is not null || (EndsAt is not null && now >= EndsAt) ? EventStatus.Closed :
        now < StartsAt ? EventStatus.Scheduled : EventStatus.Running;

    /// <summary>The instant a close is attributed to: the manual close if it came no later
    /// than EndsAt, otherwise the reached EndsAt, otherwise ClosedAt.</summary>
    public DateTime? ClosedAtOrEnd(DateTime now) =>
        ClosedAt is not null && (EndsAt is null || ClosedAt <= EndsAt) ? ClosedAt :
        EndsAt is not null && now >= EndsAt ? EndsAt : ClosedAt;

    /// <summary>Closes the event unless it is already closed; the reason tells whether
    /// the event ran its course (AllFinished) or was stopped.</summary>
    public void Close(EventClosure reason, DateTime now)
    {
        // Without this guard a second close, or a close after EndsAt passed, would overwrite the
        // recorded time and reason.
        if (StatusAt(now) == EventStatus.Closed) return;
        ClosedAt = now;
        ClosedReason = reason;
    }

    /// <summary>Creates an event from a hunt, snapshotting its start state and steps.</summary>
    public static Event FromHunt(Hunt hunt, DateTime now)
    {
        // HuntId is left for the ORM to fill from the Hunt navigation.
        var ev = new Event
        {
            Hunt = hunt,
            HuntVersion = hunt.Version,
            Title = hunt.Title,
            Description = hunt.Description,
            StartLatitude = hunt.StartLatitude,
            StartLongitude = hunt.StartLongitude,
            StartHeading = hunt.StartHeading,
            CreatedAt = now
        };
        // Steps are copied in Position order, so the event list is ordered even if the hunt's list
        // is not; the Position values are kept.
        foreach (var definition in hunt.Steps.OrderBy(s => s.Position))
        {
            var step = new EventStep();
            step.CopyFrom(definition);
            ev.Steps.Add(step);
        }
        return ev;
    }
}

/// <summary>A step snapshotted from the hunt when an event starts: editing the
/// hunt later never changes a running event.</summary>
public class EventStep : StepDefinition
{
    public long EventId { get; set; }
    public Event Event { get; set; } = null!;
}
