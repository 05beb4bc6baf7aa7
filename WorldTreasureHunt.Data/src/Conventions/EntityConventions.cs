/*
 * Runs once the model is final and renames every table and column to snake_case, so "KeyHash"
 * becomes the column "key_hash" seen in the migrations. It also gives any entity that has a
 * PublicId a unique index on it.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using WorldTreasureHunt.Domain;

namespace WorldTreasureHunt.Data.Conventions;

/// <summary>
/// What every entity shares: snake_case table and column names, and a unique index on PublicId.
/// </summary>
public class EntityConventions : IModelFinalizingConvention
{
  public void ProcessModelFinalizing(IConventionModelBuilder modelBuilder, IConventionContext<IConventionModelBuilder> context)
  {
    foreach (var entityType in modelBuilder.Metadata.GetEntityTypes())
    {
      entityType.SetTableName(SnakeCase(entityType.ClrType.Name));
      // Clears any schema, so each table is known by its snake_case name alone.
      entityType.SetSchema(null);
      foreach (var property in entityType.GetProperties())
        property.SetColumnName(SnakeCase(property.Name));
      // Only entities that have a PublicId property get the index; the null-conditional skips
      // IsUnique when the builder refuses the index.
      if (entityType.FindProperty(nameof(Entity.PublicId)) is { } publicId)
        entityType.Builder.HasIndex([publicId])?.IsUnique(true);
    }
  }

  /// <summary>"TeamStepResult" becomes "team_step_result".</summary>
  private static string SnakeCase(string name) =>
    Regex.Replace(name, "(?<!^)([A-Z])", "_$1").ToLowerInvariant();
}
