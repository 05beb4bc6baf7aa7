using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using WorldTreasureHunt.Data;
using WorldTreasureHunt.Domain.ApiKeys;

namespace WorldTreasureHunt.Server.ApiKeys;

/// <summary>Authenticates <c>X-Api-Key</c> and <c>Authorization: Bearer wth_…</c> headers against stored keys.</summary>
/// <remarks>A header carrying a secret that does not match any active key is refused outright, not forwarded as anonymous.</remarks>
public class ApiKeyAuthenticationHandler(
  IOptionsMonitor<AuthenticationSchemeOptions> options,
  ILoggerFactory logger,
  UrlEncoder encoder,
  WorldTreasureHuntDbContext _db) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder) {
  /// <summary>
  /// The scheme name is also the identity's authentication type on the ticket.
  /// </summary>
  public const string SchemeName = "ApiKey";
  public const string HeaderName = "X-Api-Key";

  /// <summary>Claim carrying the key's scope, deliberately not a <c>role</c>.</summary>
  public const string ScopeClaimType = "worldtreasurehunt/scope";

  /// <summary>
  /// No key header gives NoResult, so other schemes can still authenticate the request.
  /// </summary>
  protected override async Task<AuthenticateResult> HandleAuthenticateAsync() {
    string? secret = ReadSecret(Request);
    if (secret is null) {
      return AuthenticateResult.NoResult();
    }

    // The incoming secret is hashed the same way as at creation, so the stored hash can be looked
    // up directly.
    string keyHash = ApiKeySecrets.Hash(secret);

    ApiKey? key = await _db.ApiKeys.AsNoTracking().SingleOrDefaultAsync(apiKey => apiKey.KeyHash == keyHash, Context.RequestAborted);

    // Constant-time comparison of the hashes, after the indexed lookup.
    if (key is null || key.RevokedAt is not null || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(key.KeyHash), Encoding.ASCII.GetBytes(keyHash))) {
      // Missing, revoked and mismatching keys all fail the same way, so the response does not tell
      // them apart.
      return AuthenticateResult.Fail("Invalid or revoked API key.");
    }

    // The "sub" claim is prefixed with "api-key:", so it cannot collide with a user subject;
    // "name" is set as the name claim type.
    ClaimsIdentity identity = new([
      new Claim("sub", $"api-key:{key.PublicId}"),
      new Claim("name", key.Name),
      new Claim(ScopeClaimType, key.Scope.ToString().ToLowerInvariant()),
    ], SchemeName, "name", null);

    return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
  }

  /// <summary>Reads the secret from either the dedicated header or the <c>Authorization: Bearer</c> form.</summary>
  private static string? ReadSecret(HttpRequest request) {
    // The dedicated header wins over Authorization; a blank X-Api-Key falls through to the bearer
    // form.
    if (request.Headers.TryGetValue(HeaderName, out Microsoft.Extensions.Primitives.StringValues headerValue) && !string.IsNullOrWhiteSpace(headerValue)) {
      return headerValue.ToString().Trim();
    }

    // A missing Authorization header gives an empty string, which FromBearer turns into null.
    return ApiKeySecrets.FromBearer(request.Headers.Authorization.ToString());
  }
}
