namespace WorldTreasureHunt.Domain.Events;

/// <summary>Where the team is in its current step: a place to find, then a
/// view to match, then the next step's place.</summary>
public enum StepPhase
{
    Where,
    What
}

public enum WhereOutcome
{
    Correct,
    Wrong,
    CoolingDown,
    AlreadySolved
}

/// <summary>How close a wrong Where guess was. These, never a number: hot/cold
/// tells you where to look; a metric would become a trilateration oracle.</summary>
public enum DistanceBand
{
    Scorching,
    Hot,
    Warm,
    Cold,
    Freezing
}

public enum WhatOutcome
{
    Correct,
    Wrong,
    TooSoon,
    AlreadySolved
}

public record WhereResult(
    WhereOutcome Outcome,
    DistanceBand? Band,
    int AttemptsLeft,
    DateTime? CooldownUntil);

public record WhatResult(
    WhatOutcome Outcome,
    DateTime? RetryAt);

public class Team : Entity
{
    public long EventId { get; set; }
    public Event Event { get; set; } = null!;
    public string Name { get; set; } = null!;
    /// <summary>Team-level progress: only one step is live at a time, so the
    /// team shares a single progress row rather than one per player.</summary>
    public int StepIndex { get; set; }
    public StepPhase Phase { get; set; } = StepPhase.Where;
    public int WhereAttempts { get; set; }
    /// <summary>Set after WhereMaxAttempts consecutive wrong Where guesses:
    /// nobody on the team can answer Where at all until this passes.</summary>
    public DateTime? CooldownUntil { get; set; }
    /// <summary>When the team last solved a Where or a What.</summary>
    public DateTime ProgressedAt { get; set; }
    /// <summary>Set when the whole team has answered everything.</summary>
    public DateTime? CompletedAt { get; set; }
    /// <summary>Optimistic concurrency token for the team's shared progress — only
    /// one step is live at a time, so every teammate's answer competes for the same
    /// row. Two writers reading the same StepIndex would otherwise both judge and
    /// both record that step, crediting it twice on the leaderboard; a version
    /// conflict turns the loser into a safe re-read of what actually happened.</summary>
    public int Version { get; set; }
    public bool IsCompleted => CompletedAt is not null;
    public List<Player> Players { get; set; } = [];
    public List<TeamStepResult> Results { get; set; } = [];

    public WhereResult AnswerWhere(
        Event ev, int stepIndex, double latitude, double longitude, Player player, DateTime now)
    {
        // A stale step index or phase means a teammate already moved the team on; the caller gets
        // AlreadySolved rather than a judgement of the wrong riddle.
        if (IsCompleted || stepIndex != StepIndex || Phase != StepPhase.Where)
            return new WhereResult(WhereOutcome.AlreadySolved, null, AttemptsLeft(ev), null);
        // The returned attempts count is 0 while cooling down, matching AttemptsLeft.
        if (CooldownUntil is { } until && now < until)
            return new WhereResult(WhereOutcome.CoolingDown, null, 0, CooldownUntil);
        // An expired cooldown is cleared lazily on the next guess and grants a full set of
        // attempts.
        if (CooldownUntil is not null) { CooldownUntil = null; WhereAttempts = 0; }

        // Single throws if no step or two steps share this Position, so positions must be unique
        // and cover every index below the step count.
        var definition = ev.Steps.Single(s => s.Position == StepIndex);
        var tolerance = definition.WhereToleranceKm * 1000;
        var distance = Geography.GeoMath.Distance(
            latitude, longitude, definition.WhereLatitude, definition.WhereLongitude);
        // Bumped only on writes that judge a guess; the early returns above change nothing and
        // leave it alone.
        Version++;
        if (distance <= tolerance)
        {
            Phase = StepPhase.What;
            WhereAttempts = 0;
            ProgressedAt = now;
            var result = Result(StepIndex);
            result.WhereSolvedAt = now;
            result.WhereSolvedById = player.Id;
            return new WhereResult(WhereOutcome.Correct, null, ev.WhereMaxAttempts, null);
        }

        WhereAttempts++;
        // Example: with 3 attempts, the third wrong guess at 10:00 with a 300 s cooldown locks
        // Where until 10:05.
        if (WhereAttempts >= ev.WhereMaxAttempts)
            CooldownUntil = now.AddSeconds(ev.WhereCooldownSeconds);
        return new WhereResult(
            WhereOutcome.Wrong, Band(distance, tolerance), AttemptsLeft(ev), CooldownUntil);
    }

    public WhatResult AnswerWhat(
        Event ev, int stepIndex, double latitude, double longitude,
        double heading, double pitch,
        Player player, DateTime now, TimeSpan minInterval)
    {
        if (IsCompleted || stepIndex != StepIndex || Phase != StepPhase.What)
            return new WhatResult(WhatOutcome.AlreadySolved, null);
        // Throttled per player, so each teammate has their own interval; the stamp is set before
        // judging, so wrong answers also count.
        if (player.LastWhatAttemptAt is { } last && now < last + minInterval)
            return new WhatResult(WhatOutcome.TooSoon, player.LastWhatAttemptAt + minInterval);
        player.LastWhatAttemptAt = now;

        // A wrong What answer changes no team state, so Version is bumped only on the correct
        // path.
        var definition = ev.Steps.Single(s => s.Position == StepIndex);
        var positionMatch = Geography.GeoMath.Distance(
                latitude, longitude, definition.TargetLatitude, definition.TargetLongitude)
            <= definition.TargetDistanceMeters;
        var viewMatch = Geography.GeoMath.HeadingDifference(heading, definition.TargetHeading)
                <= definition.TargetAngleDegrees
            && Math.Abs(pitch - definition.TargetPitch) <= definition.TargetAngleDegrees;
        if (!positionMatch || !viewMatch)
            return new WhatResult(WhatOutcome.Wrong, now + minInterval);

        Version++;
        var result = Result(StepIndex);
        result.WhatSolvedAt = now;
        result.WhatSolvedById = player.Id;
        // The phase resets to Where and the Where throttle is cleared for the next step, so the
        // last step's lockout never carries over.
        StepIndex++;
        Phase = StepPhase.Where;
        WhereAttempts = 0;
        CooldownUntil = null;
        ProgressedAt = now;
        // Completed when the index passes the last step; a hunt with no steps never reaches this,
        // since Single would throw first.
        if (StepIndex >= ev.Steps.Count)
            CompletedAt = now;
        return new WhatResult(WhatOutcome.Correct, null);
    }

    /// <summary>Where attempts left; none while a cooldown is set.</summary>
    public int AttemptsLeft(Event ev) =>
        CooldownUntil is null ? Math.Max(0, ev.WhereMaxAttempts - WhereAttempts) : 0;

    /// <summary>Where attempts left at a given moment, resetting once a cooldown has passed — the always-fresh view a player sees.</summary>
    public int AttemptsLeftAt(Event ev, DateTime now) =>
        CooldownUntil is { } until && now >= until ? ev.WhereMaxAttempts : AttemptsLeft(ev);

    /// <summary>Distance measured against the place's tolerance, not an
    /// arbitrary scale.</summary>
    public static DistanceBand Band(double distance, double tolerance)
    {
        // A zero tolerance gives Infinity (Freezing) or NaN when the distance is also zero; NaN
        // matches no relational pattern and falls through to Freezing. Example: 4 km off with a 1
        // km tolerance is ratio 4, Hot.
        var ratio = distance / tolerance;
        return ratio switch
        {
            <= 3 => DistanceBand.Scorching,
            <= 10 => DistanceBand.Hot,
            <= 30 => DistanceBand.Warm,
            <= 100 => DistanceBand.Cold,
            _ => DistanceBand.Freezing
        };
    }

    private TeamStepResult Result(int stepIndex)
    {
        // SingleOrDefault expects at most one result per step index; a duplicate throws.
        var result = Results.SingleOrDefault(r => r.StepIndex == stepIndex);
        if (result is null)
        {
            result = new TeamStepResult { StepIndex = stepIndex };
            Results.Add(result);
        }
        return result;
    }
}

/// <summary>A team's record of one step: when each half was solved and by whom.
/// Either may stay null when nobody on the team ever got that half of the riddle right.</summary>
public class TeamStepResult : Entity
{
    public long TeamId { get; set; }
    public Team Team { get; set; } = null!;
    public int StepIndex { get; set; }
    public DateTime? WhereSolvedAt { get; set; }
    /// <summary>Which teammate solved Where.</summary>
    public long? WhereSolvedById { get; set; }
    public Player? WhereSolvedBy { get; set; }
    public DateTime? WhatSolvedAt { get; set; }
    public long? WhatSolvedById { get; set; }
    public Player? WhatSolvedBy { get; set; }
}
