/*
 * Tests the demo endpoints. An anonymous client gets an invitation and can play with it at once;
 * the custom-hunt endpoint returns a playable invitation only when a mode is given. In Production
 * the demo endpoints answer 404.
 */
using WorldTreasureHunt.Server.Admin;
using WorldTreasureHunt.Server.Game;

namespace WorldTreasureHunt.Tests;

public class DemoTests
{
    [Fact]
    public async Task The_demo_gives_an_invitation_to_play_at_once_in_development_only()
    {
        using var app = new TestApp();
        var anonymous = app.CreateClient();

        // No sign-in needed: the demo hands out a collaborative game of 3 steps, with a single
        // teammate called "Giocatore".
        var invitation = await anonymous.Send<PlayerInvitation>(HttpMethod.Post, "/api/dev/demo?mode=Collaborative");
        var state = await (await app.Play(invitation.Token)).Send<PlayState>(HttpMethod.Get, "/api/play/state");
        Assert.Equal(("Dove combattevano i gladiatori", 3), (state.Progress.WhereText, state.Progress.StepCount));
        Assert.Equal("Giocatore", Assert.Single(state.Teammates).Name);

        // With a mode, the posted hunt comes back with an invitation to its 2 steps; without one,
        // Playable is null.
        var custom = await anonymous.Send<DevHunt>(HttpMethod.Post, "/api/dev/hunts?mode=Competitive", Samples.Hunt());
        Assert.Equal(2, (await (await app.Play(custom.Playable!.Token)).Send<PlayState>(HttpMethod.Get, "/api/play/state")).Progress.StepCount);
        Assert.Null((await anonymous.Send<DevHunt>(HttpMethod.Post, "/api/dev/hunts", Samples.Hunt())).Playable);

        // The same request under the Production environment finds no endpoint and answers 404.
        using var production = new TestApp(("environment", "Production"));
        Assert.Equal(404, (await production.Admin().Call(HttpMethod.Post, "/api/dev/demo")).Status);
    }

    /// <summary>
    /// The reply of the custom-hunt endpoint: the hunt's id and, when a mode was given, an
    /// invitation.
    /// </summary>
    private record DevHunt(Guid HuntId, PlayerInvitation? Playable);
}
