namespace WorldTreasureHunt.Server.Live;

public interface IPlayNotifier
{
    Task EventChanged(Guid eventId, string? notice = null);

    Task SessionSuperseded(long playerId, int epoch);
}
