using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace WorldTreasureHunt.Data.Conventions;

/// <summary>
/// Runs the PRAGMAs every SQLite connection needs as soon as it opens: foreign keys enforced, so
/// the delete behaviours hold, and write-ahead logging, so readers go on while an answer is written.
/// </summary>
public class SqlitePragmaInterceptor : DbConnectionInterceptor
{
  public static readonly SqlitePragmaInterceptor Instance = new();

  private const string Pragmas = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;";

  public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
  {
    using var command = connection.CreateCommand();
    command.CommandText = Pragmas;
    command.ExecuteNonQuery();
  }

  public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
  {
    await using var command = connection.CreateCommand();
    command.CommandText = Pragmas;
    await command.ExecuteNonQueryAsync(cancellationToken);
  }
}
