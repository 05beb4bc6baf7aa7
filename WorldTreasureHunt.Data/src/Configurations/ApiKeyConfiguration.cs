using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WorldTreasureHunt.Domain.ApiKeys;

namespace WorldTreasureHunt.Data.Configurations;

public class ApiKeyConfiguration : IEntityTypeConfiguration<ApiKey>
{
  public void Configure(EntityTypeBuilder<ApiKey> builder)
  {
    builder.Property(k => k.Name).HasMaxLength(ApiKey.NameMaxLength);
    builder.Property(k => k.Prefix).HasMaxLength(ApiKey.PrefixLength);
    builder.Property(k => k.KeyHash).HasMaxLength(64);
    // A key created by a caller without a subject has no CreatedBy.
    builder.Property(k => k.CreatedBy).IsRequired(false);
    // Authentication looks a key up by its hash.
    builder.HasIndex(k => k.KeyHash).IsUnique();
  }
}
