/*
 * Maps hunts and their steps. Hunt steps and event steps take their shared text and place columns
 * from StepDefinitionConfiguration, and each step type then adds its own unique index on owner and
 * position.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WorldTreasureHunt.Domain.Hunts;

namespace WorldTreasureHunt.Data.Configurations;

public class HuntConfiguration : IEntityTypeConfiguration<Hunt>
{
  public void Configure(EntityTypeBuilder<Hunt> builder)
  {
    builder.Property(h => h.Title).HasMaxLength(200);
    builder.Property(h => h.Description).HasMaxLength(4000);
  }
}

public class HuntStepConfiguration : IEntityTypeConfiguration<HuntStep>
{
  public void Configure(EntityTypeBuilder<HuntStep> builder)
  {
    StepDefinitionConfiguration.Configure(builder);
    // A hunt has at most one step per position.
    builder.HasIndex(s => new { s.HuntId, s.Position }).IsUnique();
  }
}

/// <summary>The columns a hunt's step and an event's step share.</summary>
public static class StepDefinitionConfiguration
{
  /// <summary>
  /// Generic over the step type, so the one set of lengths is applied to both entity builders.
  /// </summary>
  public static void Configure<TStep>(EntityTypeBuilder<TStep> builder) where TStep : StepDefinition
  {
    builder.Property(s => s.WhereText).HasMaxLength(2000);
    builder.Property(s => s.WhatText).HasMaxLength(2000);
    builder.Property(s => s.TargetPano).HasMaxLength(200);
  }
}
