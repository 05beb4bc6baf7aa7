/*
 * Maps the event-side entities to the database: column lengths, unique indexes, delete behaviours
 * and a concurrency token. Each class handles one entity, and EF Core applies them when the model
 * is built. Event steps reuse the column rules they share with hunt steps, then add their own
 * index. The unique indexes keep one row per position, per team and step, and per token hash. The
 * delete behaviours decide what survives when a hunt or a player is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WorldTreasureHunt.Domain.Events;

namespace WorldTreasureHunt.Data.Configurations;

public class EventConfiguration : IEntityTypeConfiguration<Event>
{
  public void Configure(EntityTypeBuilder<Event> builder)
  {
    builder.Property(e => e.Name).HasMaxLength(200);
    builder.Property(e => e.Title).HasMaxLength(200);
    builder.Property(e => e.Description).HasMaxLength(4000);
    // Deleting a hunt keeps the events launched from it: they play their own copy.
    builder.HasOne(e => e.Hunt).WithMany().HasForeignKey(e => e.HuntId).OnDelete(DeleteBehavior.SetNull);
  }
}

public class EventStepConfiguration : IEntityTypeConfiguration<EventStep>
{
  public void Configure(EntityTypeBuilder<EventStep> builder)
  {
    StepDefinitionConfiguration.Configure(builder);
    // An event holds at most one step per position, so the position order copied from the hunt
    // cannot hold duplicates.
    builder.HasIndex(s => new { s.EventId, s.Position }).IsUnique();
  }
}

public class TeamConfiguration : IEntityTypeConfiguration<Team>
{
  public void Configure(EntityTypeBuilder<Team> builder)
  {
    builder.Property(t => t.Name).HasMaxLength(200);
    // EF Core adds Version to the WHERE clause of each update, so a save made from a stale copy of
    // the team fails rather than overwriting a newer answer.
    builder.Property(t => t.Version).IsConcurrencyToken();
  }
}

public class TeamStepResultConfiguration : IEntityTypeConfiguration<TeamStepResult>
{
  public void Configure(EntityTypeBuilder<TeamStepResult> builder)
  {
    // A team has at most one result row per step index.
    builder.HasIndex(r => new { r.TeamId, r.StepIndex }).IsUnique();
    // Deleting the solving player keeps the result and only clears who solved it; the next line
    // does the same for the what phase.
    builder.HasOne(r => r.WhereSolvedBy).WithMany().HasForeignKey(r => r.WhereSolvedById).OnDelete(DeleteBehavior.SetNull);
    builder.HasOne(r => r.WhatSolvedBy).WithMany().HasForeignKey(r => r.WhatSolvedById).OnDelete(DeleteBehavior.SetNull);
  }
}

public class PlayerConfiguration : IEntityTypeConfiguration<Player>
{
  public void Configure(EntityTypeBuilder<Player> builder)
  {
    builder.Property(p => p.Name).HasMaxLength(100);
    builder.Property(p => p.Pano).HasMaxLength(200);
    builder.Property(p => p.TokenHash).HasMaxLength(64);
    builder.Property(p => p.SessionSecretHash).HasMaxLength(64);
    builder.HasIndex(p => p.TokenHash).IsUnique();
    // Restrict blocks deleting a team that still has players, so its players must be removed
    // first.
    builder.HasOne(p => p.Team).WithMany(t => t.Players).HasForeignKey(p => p.TeamId).OnDelete(DeleteBehavior.Restrict);
  }
}
