/*
 * Checks server infrastructure: the anonymous system endpoints, EF Core migrations against the
 * model, and the settings applied to each SQLite connection. The migration and connection tests
 * use a TestApp only for its temporary database path and open their own context through Open,
 * which builds it from an in-memory configuration holding just the connection string.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using WorldTreasureHunt.Data;
using WorldTreasureHunt.Domain.Hunts;

namespace WorldTreasureHunt.Tests;

public class SystemTests
{
    [Fact]
    public async Task System_endpoints_answer_anonymously_from_the_settings()
    {
        using var app = new TestApp();
        var client = app.CreateClient();

        // The version comes from the server's settings and is returned as plain text.
        Assert.Equal("20261214.1", await client.GetStringAsync("/api/system/version"));
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/system/heartbeat")).StatusCode);
        var config = await client.GetFromJsonAsync<Dictionary<string, string>>("/api/system/client-config");
        Assert.Equal("world-treasure-hunt", config!["audience"]);
        // Both the set of keys and their order are fixed, so adding or reordering a client setting
        // breaks this test.
        Assert.Equal(["authority", "audience", "clientId", "googleApiKey", "cesiumIonToken"], config.Keys);
    }

    [Fact]
    public void Migrations_create_the_schema_the_model_expects()
    {
        // The design-time factory that the EF tools use; the empty array stands for no
        // command-line arguments.
        var design = new ContextFactory().CreateDbContext([]);
        // EF migration ids begin with a 14-digit timestamp and an underscore, so skipping 15
        // characters leaves just the migration name.
        Assert.Equal(["Initial", "ApiKeys"], design.Database.GetMigrations().Select(m => m[15..]));
        // Fails if the model has changed since the last migration and no new one was added.
        Assert.False(design.Database.HasPendingModelChanges());

        using var app = new TestApp();
        using var db = Open(app.DatabasePath);
        db.Database.Migrate();

        foreach (var entity in db.Model.GetEntityTypes())
        {
            var table = entity.GetTableName()!;
            var columns = db.Database.SqlQuery<string>($"SELECT name AS Value FROM pragma_table_info({table})").ToList();
            // Both sides are sorted, so only the set of column names must match, not their order.
            Assert.Equal(entity.GetProperties().Select(p => p.GetColumnName()).Order(), columns.Order());
        }
    }

    [Fact]
    public async Task Connections_use_the_pragmas_and_read_times_back_as_utc()
    {
        using var app = new TestApp();
        using (var db = Open(app.DatabasePath))
        {
            db.Database.Migrate();
            Assert.Equal(1, db.Database.SqlQuery<int>($"SELECT foreign_keys AS Value FROM pragma_foreign_keys").Single());
            Assert.Equal("wal", db.Database.SqlQuery<string>($"SELECT journal_mode AS Value FROM pragma_journal_mode").Single());
            db.Hunts.Add(new Hunt { Title = "t", CreatedAt = new DateTime(2026, 1, 1), UpdatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        // A separate context makes the value come back from the file and not from the first
        // context's change tracker.
        using var reread = Open(app.DatabasePath);
        Assert.Equal(DateTimeKind.Utc, reread.Hunts.Single().CreatedAt.Kind);
    }

    private static WorldTreasureHuntDbContext Open(string path) =>
        new(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:DataBase"] = $"Filename={path}" })
            .Build());
}
