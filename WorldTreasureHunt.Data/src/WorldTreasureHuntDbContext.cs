/*
 * Maps the treasure-hunt domain types to a SQLite database through EF Core. The connection string
 * is read from the injected configuration when the context is configured. It must be a SQLite
 * Filename string, and any {appDataPath} token in it is expanded to a folder that is created on
 * demand. Model conventions store enums as text and pass DateTime values through a UTC converter,
 * and entity mappings come from configuration classes in this assembly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.Extensions.Configuration;
using WorldTreasureHunt.Data.Conventions;
using WorldTreasureHunt.Domain.ApiKeys;
using WorldTreasureHunt.Domain.Events;
using WorldTreasureHunt.Domain.Hunts;

namespace WorldTreasureHunt.Data;

public class WorldTreasureHuntDbContext : DbContext
{
  private readonly IConfiguration _configuration;

  public DbSet<Hunt> Hunts { get; set; } = null!;

  public DbSet<HuntStep> HuntSteps { get; set; } = null!;

  public DbSet<Event> Events { get; set; } = null!;

  public DbSet<EventStep> EventSteps { get; set; } = null!;

  public DbSet<Team> Teams { get; set; } = null!;

  public DbSet<TeamStepResult> TeamStepResults { get; set; } = null!;

  public DbSet<Player> Players { get; set; } = null!;

  public DbSet<ApiKey> ApiKeys { get; set; } = null!;

  public WorldTreasureHuntDbContext(IConfiguration configuration)
  {
    _configuration = configuration;
  }

  /// <summary>
  /// Absolute path to the writable folder the SQLite database lives in.
  /// Substituted for <c>{appDataPath}</c> tokens in connection strings.
  /// </summary>
  public static string AppDataPath =>
    Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
      "WorldTreasureHunt");

  /// <summary>
  /// Resolves <c>{appDataPath}</c> tokens in a SQLite filename and ensures
  /// the target directory exists. Values without the token pass through untouched.
  /// </summary>
  public static string ResolveAppDataPath(string value)
  {
    if (!value.Contains("{appDataPath}")) return value;
    // The directory is created before the path is returned, so SQLite can create its file there.
    // For example, "Filename={appDataPath}/hunt.db" becomes a path under
    // CommonApplicationData/WorldTreasureHunt, and every occurrence of the token is replaced.
    Directory.CreateDirectory(AppDataPath);
    return value.Replace("{appDataPath}", AppDataPath);
  }

  protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
  {
    var rawConnectionString = _configuration.GetConnectionString("DataBase");

    // The prefix check ignores case: "filename=x.db" passes, while "Data Source=x.db" or a missing
    // entry throws.
    if (rawConnectionString is null
      || !rawConnectionString.StartsWith("Filename", StringComparison.InvariantCultureIgnoreCase))
    {
      throw new InvalidOperationException(
        "World Treasure Hunt only supports SQLite ('Filename=...' connection strings).");
    }

    var connectionString = ResolveAppDataPath(rawConnectionString);

    optionsBuilder
      .UseSqlite(connectionString)
      .AddInterceptors(SqlitePragmaInterceptor.Instance);
  }

  protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
  {
    // Enums are stored as their member names, so renaming an enum member changes the values
    // written to and expected from the database.
    configurationBuilder.Properties<Enum>().HaveConversion<string>();
    configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
    configurationBuilder.Conventions.Add(_ => new EntityConventions());
  }

  protected override void OnModelCreating(ModelBuilder modelBuilder)
  {
    modelBuilder.ApplyConfigurationsFromAssembly(typeof(WorldTreasureHuntDbContext).Assembly);
  }
}
