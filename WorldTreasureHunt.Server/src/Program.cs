/*
 * Builds and runs the server. It registers the database context, the game and admin services,
 * controllers, SignalR, rate limits, an updater hosted service and an MCP server with its hunt
 * tools. There are three authentication schemes: JWT bearer for administrators, a player session,
 * and API keys. An authorization policy is built on each, and the administrator policy is also the
 * fallback. Pending migrations are applied before the pipeline starts, and the middleware order
 * decides what each later step can see.
 */
using Cloud.Dralenex.Shared.Web.Middlewares;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using WorldTreasureHunt.Data;
using WorldTreasureHunt.Server.Admin;
using WorldTreasureHunt.Server.ApiKeys;
using WorldTreasureHunt.Server.Game;
using WorldTreasureHunt.Server.Live;
using WorldTreasureHunt.Server.Mcp;
using WorldTreasureHunt.Server.Players;
using WorldTreasureHunt.Server.Services;
using WorldTreasureHunt.Server.Users;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<WorldTreasureHuntDbContext>();
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddScoped<AdminService>();
builder.Services.AddScoped<GameService>();
builder.Services.AddSingleton<IPlayNotifier, PlayNotifier>();
builder.Services.AddControllers();
builder.Services.AddSignalR();
builder.Services.AddPlayRateLimits(builder.Configuration);
builder.Services.AddHttpContextAccessor();
builder.Services.AddHostedService<UpdaterService>();
builder.Services.AddMcpServer(options => options.ServerInstructions = HuntTools.Instructions)
    .WithHttpTransport()
    .WithTools<HuntTools>();

builder.Services.AddAuthentication()
    .AddJwtBearer(options =>
    {
        // Administrators sign in at the OIDC provider: tokens are checked against the keys its authority publishes.
        var oidc = builder.Configuration.GetSection("Authentication:Oidc");
        options.Authority = oidc["Authority"];
        options.Audience = oidc["Audience"];
        // Only in Development may the authority publish its metadata over plain http.
        options.RequireHttpsMetadata = !builder.Environment.IsDevelopment();
        // Claims keep the names they were issued with: "sub", Roles.ClaimType.
        options.MapInboundClaims = false;
    })
    .AddScheme<AuthenticationSchemeOptions, PlayerSessionHandler>(PlayerSession.Scheme, null)
    .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthenticationHandler>(ApiKeyAuthenticationHandler.SchemeName, null);

// Bound to the JWT scheme: a player session or an API key never satisfies it, and a signed-in user
// without the administrator role gets 403, as the tests check.
var administrator = new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme)
    .RequireAuthenticatedUser()
    .RequireClaim(Roles.ClaimType, Roles.Administrator)
    .Build();
// The fallback covers every endpoint that carries no policy of its own, so player and MCP
// endpoints must name theirs.
builder.Services.AddAuthorizationBuilder()
    .AddPolicy(Policies.Administrator, administrator)
    // Whatever is not marked otherwise is for administrators.
    .SetFallbackPolicy(administrator)
    .AddPolicy(Policies.Player, policy => policy
        .AddAuthenticationSchemes(PlayerSession.Scheme)
        .RequireAuthenticatedUser())
    .AddPolicy(Policies.McpApiKey, policy => policy
        .AddAuthenticationSchemes(ApiKeyAuthenticationHandler.SchemeName)
        .RequireClaim(ApiKeyAuthenticationHandler.ScopeClaimType, "mcp"));

var app = builder.Build();

// The context is scoped, so a scope is created here to migrate the database before the first
// request is served.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<WorldTreasureHuntDbContext>().Database.Migrate();
}

// Added first, so it wraps everything that runs after it.
app.UseHttpException();
app.UseAuthentication();
app.UseAuthorization();
// After authorization, which signs the player in: the answer limiter partitions by the player claim.
app.UseRateLimiter();
app.MapControllers();
app.MapHub<PlayHub>(PlayHub.Path);
// The MCP endpoint names the API-key policy, which takes the place of the administrator fallback.
app.MapMcp("/api/mcp").RequireAuthorization(Policies.McpApiKey);
// The demo endpoints exist only in Development; in Production they answer 404.
if (app.Environment.IsDevelopment())
{
    app.MapDevelopmentDemo();
}

app.Run();
