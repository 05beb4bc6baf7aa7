using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using WorldTreasureHunt.Server.Players;
using WorldTreasureHunt.Server.Users;

namespace WorldTreasureHunt.Server.Live;

/// <summary>Live channel to the players: one event group for everybody, one group per player.</summary>
[Authorize(Policies.Player)]
public class PlayHub : Hub
{
    /// <summary>Hub address.</summary>
    public const string Path = "/api/play/live";

    /// <summary>Method called in the page when something changed: "do a state check".</summary>
    public const string ChangedMethod = "changed";

    /// <summary>Method called when the player's session was closed by a new link.</summary>
    public const string SupersededMethod = "superseded";

    /// <summary>The event group, for admin notices.</summary>
    public static string EventGroup(Guid eventId) => $"event:{eventId:N}";

    /// <summary>The player group, for superseded.</summary>
    public static string PlayerGroup(long playerId) => $"player:{playerId}";

    public override async Task OnConnectedAsync()
    {
        // The Player policy guarantees an authenticated principal, and the "wth:event" claim is
        // expected in the compact N Guid format; without it the null-forgiving Value or ParseExact
        // throws and the connection fails.
        ClaimsPrincipal p = Context.User!;
        await Groups.AddToGroupAsync(Context.ConnectionId,
            EventGroup(Guid.ParseExact(p.FindFirst(PlayerSession.EventIdClaim)!.Value, "N")));
        // The per-player group lets a new link close only this player's older connections without
        // reaching teammates.
        await Groups.AddToGroupAsync(Context.ConnectionId, PlayerGroup(PlayerSession.PlayerId(p)));
        // The base call comes last, after both groups are joined, so no notice sent for this
        // connection misses it.
        await base.OnConnectedAsync();
    }
}
