namespace WorldTreasureHunt.Domain.Hunts;

/// <summary>
/// The content of one riddle: where-riddle and what-riddle, their answers and
/// answer tolerances. Shared by <see cref="HuntStep"/> (the library blueprint) and
/// <see cref="Events.EventStep"/> (the snapshot a running event plays from).
/// </summary>
public abstract class StepDefinition : Entity
{
    public const double DefaultTargetDistanceMeters = 25;
    public const double DefaultTargetAngleDegrees = 10;

    /// <summary>The panorama the target view is taken in.</summary>
    public string? TargetPano { get; set; }

    /// <summary>
    /// Zero-based step index: a team at StepIndex n plays the step whose Position is n, and the
    /// team completes once StepIndex reaches the step count.
    /// </summary>
    public int Position { get; set; }

    // Where-riddle: a place hint the click must hit within a tolerance.
    public string WhereText { get; set; } = null!;
    public double WhereLatitude { get; set; }
    public double WhereLongitude { get; set; }
    /// <summary>
    /// Kilometres, unlike the target tolerance in metres; judging multiplies it by 1000, so 2.5
    /// means 2,500 m.
    /// </summary>
    public double WhereToleranceKm { get; set; }

    // What-riddle: a viewpoint and the field of view round it players must match.
    public string WhatText { get; set; } = null!;
    public double TargetLatitude { get; set; }
    public double TargetLongitude { get; set; }
    public double TargetHeading { get; set; }
    /// <summary>
    /// Compared by plain difference with no wrap, unlike heading.
    /// </summary>
    public double TargetPitch { get; set; }
    /// <summary>Maximum distance in meters from the target; 0 means just the same place.</summary>
    public double TargetDistanceMeters { get; set; } = DefaultTargetDistanceMeters;
    /// <summary>Maximum deviation in degrees, in heading and in pitch, from the target view.</summary>
    public double TargetAngleDegrees { get; set; } = DefaultTargetAngleDegrees;

    /// <summary>
    /// Copies content only: Id, PublicId and the owner link stay the copy's own. A field added here
    /// must be added to this list, or snapshots silently drop it.
    /// </summary>
    public void CopyFrom(StepDefinition source)
    {
        Position = source.Position;
        WhereText = source.WhereText;
        WhereLatitude = source.WhereLatitude;
        WhereLongitude = source.WhereLongitude;
        WhereToleranceKm = source.WhereToleranceKm;
        WhatText = source.WhatText;
        TargetPano = source.TargetPano;
        TargetLatitude = source.TargetLatitude;
        TargetLongitude = source.TargetLongitude;
        TargetHeading = source.TargetHeading;
        TargetPitch = source.TargetPitch;
        TargetDistanceMeters = source.TargetDistanceMeters;
        TargetAngleDegrees = source.TargetAngleDegrees;
    }
}
