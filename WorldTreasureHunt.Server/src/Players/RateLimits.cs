/*
 * Registers two named fixed-window limiters that endpoints select by the Token and Answer names,
 * with per-minute limits read from configuration (20 and 30 by default). The Answer policy keys on
 * the player-id claim, which context.User carries only if authentication runs before the rate
 * limiter; otherwise it falls back to the client IP.
 */
using Microsoft.AspNetCore.RateLimiting;
using System.Threading.RateLimiting;

namespace WorldTreasureHunt.Server.Players;

/// Per-IP limit on token requests and a per-player (else per-IP) limit on answers.
public static class RateLimits
{
    public const string Token = "token";
    public const string Answer = "answer";

    public static IServiceCollection AddPlayRateLimits(
        this IServiceCollection services, IConfiguration configuration)
    {
        var tokenPerMinute = configuration.GetValue("RateLimits:TokenPerMinute", 20);
        var answerPerMinute = configuration.GetValue("RateLimits:AnswerPerMinute", 30);

        return services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Every request without a known remote address shares the single "unknown" partition
            // and its one budget.
            options.AddPolicy(Token, context =>
                RateLimitPartition.GetFixedWindowLimiter(
                    context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                    _ => Window(tokenPerMinute)));
            options.AddPolicy(Answer, context =>
                RateLimitPartition.GetFixedWindowLimiter(
                    context.User.FindFirst(PlayerSession.PlayerIdClaim)?.Value
                        ?? context.Connection.RemoteIpAddress?.ToString()
                        ?? "unknown",
                    _ => Window(answerPerMinute)));
        });
    }

    /// <summary>
    /// QueueLimit 0 rejects excess requests at once; with 30 permits, the 31st answer within the
    /// same minute gets 429.
    /// </summary>
    private static FixedWindowRateLimiterOptions Window(int permits) => new()
    {
        PermitLimit = permits,
        Window = TimeSpan.FromMinutes(1),
        QueueLimit = 0,
    };
}
