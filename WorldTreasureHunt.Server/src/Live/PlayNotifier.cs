using Microsoft.AspNetCore.SignalR;

namespace WorldTreasureHunt.Server.Live;

/// <summary>Addressing side of the live channel: services notify, the hub delivers.</summary>
public interface IPlayNotifier
{
    /// <summary>Everybody playing the event does a state check.</summary>
    Task EventChanged(Guid eventId, string? notice = null);

    /// <summary>Tells a player's connection that a new link is using it.</summary>
    Task SessionSuperseded(long playerId, int epoch);
}

/// <summary>The notifier, over SignalR.</summary>
public class PlayNotifier(IHubContext<PlayHub> _hub, ILogger<PlayNotifier> _logger) : IPlayNotifier
{
    /// <inheritdoc />
    public Task EventChanged(Guid eventId, string? notice = null) =>
        Send(() => _hub.Clients.Group(PlayHub.EventGroup(eventId))
            .SendAsync(PlayHub.ChangedMethod, notice));

    /// <inheritdoc />
    public Task SessionSuperseded(long playerId, int epoch) =>
        Send(() => _hub.Clients.Group(PlayHub.PlayerGroup(playerId))
            .SendAsync(PlayHub.SupersededMethod, epoch));

    /// <summary>A failed notification must not fail the request it came with.</summary>
    private async Task Send(Func<Task> send)
    {
        // Notifications are best effort: the page is expected to resync on its next state check,
        // so a lost message is logged but never fails the request.
        try
        {
            await send();
        }
        catch (Exception e)
        {
            // Every exception is swallowed here, including cancellation, because callers await the
            // notifier inside their own requests.
            _logger.LogWarning(e, "Live: notification not sent.");
        }
    }
}
