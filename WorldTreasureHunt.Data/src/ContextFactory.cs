  /*
   * Gives EF Core design-time tooling a context built from an in-memory configuration, whose
   * ':memory:' SQLite string passes the context's Filename check and carries no {appDataPath}
   * token.
   */
  using Microsoft.EntityFrameworkCore.Design;
  using Microsoft.Extensions.Configuration;

  namespace WorldTreasureHunt.Data;

  public class ContextFactory : IDesignTimeDbContextFactory<WorldTreasureHuntDbContext>
  {
    public WorldTreasureHuntDbContext CreateDbContext(string[] args)
    {
      var configBuilder = new ConfigurationBuilder();
      configBuilder.AddInMemoryCollection(new Dictionary<string, string?>
      {
        { "ConnectionStrings:DataBase", "Filename=:memory:" }
      });

      var config = configBuilder.Build();

      return new WorldTreasureHuntDbContext(config);
    }
  }
