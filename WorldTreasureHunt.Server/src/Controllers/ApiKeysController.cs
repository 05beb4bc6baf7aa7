using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WorldTreasureHunt.Data;
using WorldTreasureHunt.Domain.ApiKeys;
using WorldTreasureHunt.Server.ApiKeys;

namespace WorldTreasureHunt.Server.Controllers;

/// <summary>Creates, lists and revokes API keys.</summary>
/// <remarks>
/// There is no "update" here: a key's scope and hash never change.
/// </remarks>
[ApiController]
[Route("api/api-keys")]
public class ApiKeysController(WorldTreasureHuntDbContext _db, TimeProvider _time, ILogger<ApiKeysController> _logger) : ControllerBase {
  /// <summary>The administrator behind the call, for attribution.</summary>
  private string? Subject => User.FindFirst("sub")?.Value;

  /// <summary>All keys, oldest first. The plaintext secret is never part of the result.</summary>
  [HttpGet]
  public async Task<List<ApiKeyInfo>> ListApiKeys(CancellationToken cancellationToken) {
    // Sorting by creation time keeps the list stable across calls; AsNoTracking fits because
    // nothing here is modified.
    List<ApiKey> keys = await _db.ApiKeys.AsNoTracking().OrderBy(key => key.CreatedAt).ToListAsync(cancellationToken);

    // Mapping through ApiKeyInfo.From drops the hash, so neither the hash nor the secret ever
    // leaves this endpoint.
    return keys.Select(ApiKeyInfo.From).ToList();
  }

  /// <summary>Creates a key. The plaintext secret appears only in the result of this call.</summary>
  [HttpPost]
  public async Task<CreatedApiKey> CreateApiKey(ApiKeyCreate input, CancellationToken cancellationToken) {
    // The name is trimmed before the length check, so "  " counts as empty and is refused with
    // 400.
    string? name = input?.Name?.Trim();
    if (string.IsNullOrEmpty(name) || name.Length > ApiKey.NameMaxLength) {
      throw new HttpException(400, $"Il nome deve avere da 1 a {ApiKey.NameMaxLength} caratteri.");
    }

    // An omitted scope becomes Mcp; Generate throws for any scope it has no prefix for.
    ApiKeyScope scope = input!.Scope ?? ApiKeyScope.Mcp;

    // The plaintext exists only in memory and in the response; only its hash and display prefix
    // are stored.
    string secret = ApiKeySecrets.Generate(scope);

    ApiKey key = new() {
      Name = name,
      KeyHash = ApiKeySecrets.Hash(secret),
      Prefix = ApiKeySecrets.DisplayPrefix(secret),
      Scope = scope,
      CreatedAt = _time.GetUtcNow().UtcDateTime,
      CreatedBy = Subject
    };

    _db.ApiKeys.Add(key);
    // The key is saved before the log line and the response, so a secret is never handed out for a
    // key that failed to persist.
    await _db.SaveChangesAsync(cancellationToken);

    _logger.LogInformation("API key {ApiKeyId} ({Name}, scope {Scope}) created by {Subject}.", key.PublicId, key.Name, key.Scope, Subject);

    return new CreatedApiKey { Key = ApiKeyInfo.From(key), Secret = secret };
  }

  /// <summary>Revokes a key so it no longer authenticates. The row is kept for auditing.</summary>
  [HttpDelete("{id:guid}")]
  public async Task<IActionResult> RevokeApiKey(Guid id, CancellationToken cancellationToken) {
    // Lookup is by the public Guid, never by the internal row key; an unknown id gives 404.
    ApiKey key = await _db.ApiKeys.SingleOrDefaultAsync(apiKey => apiKey.PublicId == id, cancellationToken)
      ?? throw new HttpException(404, "Chiave non trovata.");

    // Revoking twice is a no-op returning 204, and the first revocation time is kept.
    if (key.RevokedAt is null) {
      key.RevokedAt = _time.GetUtcNow().UtcDateTime;
      await _db.SaveChangesAsync(cancellationToken);

      _logger.LogInformation("API key {ApiKeyId} revoked by {Subject}.", key.PublicId, Subject);
    }

    return NoContent();
  }
}

/// <summary>A request to create an API key. Omitting the scope yields an MCP key.</summary>
public class ApiKeyCreate {
  /// <summary>A human-readable label, to recognize the key in the list.</summary>
  public string? Name { get; set; }

  /// <summary>Which API the key can call. Defaults to <see cref="ApiKeyScope.Mcp" />.</summary>
  public ApiKeyScope? Scope { get; set; }
}

/// <summary>Key metadata. Contains no secret: the secret is never readable after creation.</summary>
public class ApiKeyInfo {
  /// <summary>The stable public id.</summary>
  public Guid Id { get; set; }

  /// <summary>The human-readable label.</summary>
  public string? Name { get; set; }

  /// <summary>The first characters of the secret, to tell keys apart; not usable on its own.</summary>
  public string? Prefix { get; set; }

  /// <summary>Which API the key can call.</summary>
  public ApiKeyScope Scope { get; set; }

  /// <summary>When the key was created.</summary>
  public DateTime CreatedAt { get; set; }

  /// <summary>Who created the key, for attribution. <c>null</c> for a key created without a subject.</summary>
  public string? CreatedBy { get; set; }

  /// <summary>When the key was revoked, if it was; a revoked key no longer authenticates.</summary>
  public DateTime? RevokedAt { get; set; }

  /// <summary>Builds the safe view of a key, without its hash.</summary>
  public static ApiKeyInfo From(ApiKey key) {
    return new ApiKeyInfo { Id = key.PublicId, Name = key.Name, Prefix = key.Prefix, Scope = key.Scope, CreatedAt = key.CreatedAt, CreatedBy = key.CreatedBy, RevokedAt = key.RevokedAt };
  }
}

/// <summary>Result of a creation: the stored metadata plus the secret, returned exactly once.</summary>
public class CreatedApiKey {
  /// <summary>The key's metadata.</summary>
  public ApiKeyInfo Key { get; set; } = null!;

  /// <summary>The plaintext secret — <b>save it now</b>: it is never readable afterwards.</summary>
  public string Secret { get; set; } = null!;
}
