// STAND-IN, not the real sign-in provider: the OIDC provider of the administrators is a host these
// machines lack. This plain stand-in publishes a discovery document and its signing key, and issues
// a signed token for the name given to it (GET /token?name=...), with "sub" and the administrator role.
// Start: dotnet run --project stubs/OidcProvider --urls http://127.0.0.1:5090
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var app = WebApplication.CreateBuilder(args).Build();

// The audience the server expects (its Authentication:Oidc:Audience).
var audience = app.Configuration["Audience"] ?? "world-treasure-hunt";
// A new key at every start: tokens from an earlier run no longer validate.
var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };

// The issuer is the address the stand-in is called on, which is the server's Authority.
string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => new Dictionary<string, object>
{
    ["issuer"] = Issuer(request),
    ["jwks_uri"] = $"{Issuer(request)}/jwks",
    ["token_endpoint"] = $"{Issuer(request)}/token",
    ["id_token_signing_alg_values_supported"] = new[] { SecurityAlgorithms.RsaSha256 },
});

app.MapGet("/jwks", () =>
{
    var parameters = key.Rsa.ExportParameters(false);
    return new
    {
        keys = new[]
        {
            new { kty = "RSA", use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = key.KeyId, n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent) }
        }
    };
});

app.MapGet("/token", (HttpRequest request, string name) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
{
    Issuer = Issuer(request),
    Audience = audience,
    Expires = DateTime.UtcNow.AddHours(8),
    Claims = new Dictionary<string, object> { ["sub"] = name, ["application/role"] = "administrator" },
    SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
}));

app.Run();
