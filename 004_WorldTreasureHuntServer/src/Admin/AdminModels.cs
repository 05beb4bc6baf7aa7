using System.ComponentModel.DataAnnotations;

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
