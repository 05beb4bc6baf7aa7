using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WorldTreasureHunt.Data.Conventions;

/// <summary>
/// SQLite keeps no time zone: every DateTime is stored as written and read back as UTC.
/// </summary>
public class UtcDateTimeConverter() : ValueConverter<DateTime, DateTime>(
  value => value,
  value => DateTime.SpecifyKind(value, DateTimeKind.Utc));
