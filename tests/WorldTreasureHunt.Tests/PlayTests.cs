/*
 * Plays hunts end to end as invited players over HTTP and the live hub, with the test clock moved
 * to cross start times and answer intervals. NewEvent creates the sample hunt, an event and one
 * invitation per name through the administrator's API, and the pages are cookie-carrying clients
 * from TestApp.Play. Finish answers each remaining half-step with the sample's exact coordinates
 * until progress reports completion. The tests cover redeeming and answering, automatic closure,
 * session supersession and link revocation, live notices to teammates, and rate limits read from
 * per-test settings.
 */
using WorldTreasureHunt.Domain.Events;
using WorldTreasureHunt.Server.Admin;
using WorldTreasureHunt.Server.Game;

namespace WorldTreasureHunt.Tests;

public class PlayTests
{
    /// <summary>An event of the sample hunt, starting at the given offset from now, with these players invited.</summary>
    private static async Task<(EventDetail Event, List<PlayerInvitation> Players)> NewEvent(
        TestApp app, HttpClient admin, EventMode mode, TimeSpan startsIn, params string[] names)
    {
        // Each event gets its own new hunt, so tests never share a hunt between events.
        var hunt = await admin.Send<HuntDetail>(HttpMethod.Post, "/api/hunts", Samples.Hunt());
        var ev = await admin.Send<EventDetail>(HttpMethod.Post, "/api/events",
            new EventCreate { HuntId = hunt.Id, Name = "Evening", Mode = mode, StartsAt = app.Clock.UtcNow + startsIn });
        // Invitations come back in the order of the names, so players[i] matches names[i].
        List<PlayerInvitation> players = [];
        foreach (var name in names)
            players.Add(await admin.Send<PlayerInvitation>(HttpMethod.Post, $"/api/events/{ev.Id}/players", new PlayerCreate { Name = name }));
        return (ev, players);
    }

    /// <summary>Answers every remaining half-step right, the clock moving past the What interval in between.</summary>
    private static async Task<PlayState> Finish(TestApp app, HttpClient page)
    {
        var state = await page.Send<PlayState>(HttpMethod.Get, "/api/play/state");
        // Each pass answers one half-step: Where while the phase is Where, otherwise What, until
        // Completed is set.
        while (!state.Progress.Completed)
        {
            var index = state.Progress.StepIndex;
            // The sample is rebuilt on each pass only to read the right answer for the current
            // step index.
            var step = Samples.Hunt().Steps[index];
            state = state.Progress.Phase == StepPhase.Where
                ? (await page.Send<WhereAnswer>(HttpMethod.Post, "/api/play/where", new WhereRequest { StepIndex = index, Latitude = step.WhereLatitude, Longitude = step.WhereLongitude })).State
                : (await page.Send<WhatAnswer>(HttpMethod.Post, "/api/play/what", new WhatRequest { StepIndex = index, Latitude = step.TargetLatitude, Longitude = step.TargetLongitude, Heading = 90 })).State;
            // Moving five seconds after each answer keeps consecutive answers apart in time, as
            // the helper's summary requires.
            app.Clock.Now += TimeSpan.FromSeconds(5);
        }
        return state;
    }

    [Fact]
    public async Task A_player_redeems_the_invitation_and_plays_to_completion()
    {
        using var app = new TestApp();
        var admin = app.Admin();
        // Starting one minute from now leaves the event Scheduled at first, so the early checks
        // can see it refuse play.
        var (ev, players) = await NewEvent(app, admin, EventMode.Competitive, TimeSpan.FromMinutes(1), "Anna", "Ben");

        var invitation = await app.CreateClient().Send<Invitation>(HttpMethod.Get, $"/api/play/invitation/{players[0].Token}");
        Assert.Equal(("Evening", "Two capitals", "Anna", EventMode.Competitive, EventStatus.Scheduled),
            (invitation.EventName, invitation.Title, invitation.PlayerName, invitation.Mode, invitation.Status));

        var anna = await app.Play(players[0].Token);
        // No riddle before the start.
        Assert.Null((await anna.Send<PlayState>(HttpMethod.Get, "/api/play/state")).Progress.WhereText);
        // The event has not started, so even the correct coordinates of the first step are refused
        // with 403 and the server's message.
        Assert.Equal((403, "L'evento non è in corso."), await anna.Call(HttpMethod.Post, "/api/play/where", new WhereRequest { Latitude = 41.8902, Longitude = 12.4922 }));
        // Two minutes passes the one-minute start, so the event is now Running.
        app.Clock.Now += TimeSpan.FromMinutes(2);

        var state = await anna.Send<PlayState>(HttpMethod.Get, "/api/play/state");
        Assert.Equal(("Gladiators", null, EventStatus.Running), (state.Progress.WhereText, state.Progress.WhatText, state.Event.Status));
        Assert.Equal(204, (await anna.Call(HttpMethod.Put, "/api/play/position", new PositionRequest { Latitude = 41.9, Longitude = 12.5, Heading = 370, Pitch = 100 })).Status);
        // A latitude of 91 lies outside the valid range of -90 to 90, so the position update gets
        // 400.
        Assert.Equal(400, (await anna.Call(HttpMethod.Put, "/api/play/position", new PositionRequest { Latitude = 91 })).Status);

        // About 0.036 degrees of latitude north of the arena, roughly 4 km, which is outside the 1
        // km tolerance but counts as Hot, and leaves two attempts after this one miss.
        var wrong = await anna.Send<WhereAnswer>(HttpMethod.Post, "/api/play/where", new WhereRequest { StepIndex = 0, Latitude = 41.9262, Longitude = 12.4922 });
        Assert.Equal((WhereOutcome.Wrong, DistanceBand.Hot, 2), (wrong.Outcome, wrong.Band, wrong.AttemptsLeft));
        var right = await anna.Send<WhereAnswer>(HttpMethod.Post, "/api/play/where", new WhereRequest { StepIndex = 0, Latitude = 41.8902, Longitude = 12.4922 });
        // A correct Where reveals the What text and a destination at the arena's coordinates.
        Assert.Equal((WhereOutcome.Correct, StepPhase.What, "Arena", 41.8902), (right.Outcome, right.State.Progress.Phase, right.State.Progress.WhatText, right.State.Progress.Destination!.Latitude));
        Assert.Equal((41.9, 10d, 90d), (right.State.Position!.Latitude, right.State.Position.Heading, right.State.Position.Pitch));

        var what = await anna.Send<WhatAnswer>(HttpMethod.Post, "/api/play/what", new WhatRequest { StepIndex = 0, Latitude = 41.8902, Longitude = 12.4922, Heading = 90 });
        Assert.Equal((WhatOutcome.Correct, 1, "Iron lady"), (what.Outcome, what.State.Progress.StepIndex, what.State.Progress.WhereText));
        // After her first full step, Anna ranks first and is flagged as the caller, while Ben, who
        // has done nothing, ranks second.
        Assert.Equal([(1, true), (2, false)], what.State.Leaderboard.Select(e => (e.Rank, e.IsMe)));

        state = await Finish(app, anna);
        // The event stays Running after Anna completes because Ben has not finished.
        Assert.Equal((true, EventStatus.Running), (state.Progress.Completed, state.Event.Status));

        var logout = await anna.PostAsync("/api/play/logout", null);
        // Logout clears the session by sending the cookie back with an empty value.
        Assert.Contains("wth_session=;", logout.Headers.GetValues("Set-Cookie").Single());
    }

    [Fact]
    public async Task The_event_closes_when_every_team_with_an_active_player_has_finished()
    {
        using var app = new TestApp();
        var admin = app.Admin();
        // A zero offset makes the event Running straight away.
        var (ev, players) = await NewEvent(app, admin, EventMode.Competitive, TimeSpan.Zero, "Anna", "Ben", "Carl");
        // Carl is revoked before anyone plays, so his team does not keep the event open.
        await admin.Send<PlayerStatusInfo>(HttpMethod.Post, $"/api/events/{ev.Id}/players/{players[2].Player.Id}/revoke");

        var anna = await app.Play(players[0].Token);
        // With Ben still unfinished, Anna's completion leaves the event Running.
        Assert.Equal(EventStatus.Running, (await Finish(app, anna)).Event.Status);
        var ben = await app.Play(players[1].Token);
        // Ben's completion is the last one among teams with an active player, so his final answer
        // closes the event.
        Assert.Equal(EventStatus.Closed, (await Finish(app, ben)).Event.Status);

        var closed = await admin.Send<EventDetail>(HttpMethod.Get, $"/api/events/{ev.Id}");
        Assert.Equal(EventClosure.AllFinished, closed.ClosedReason);
        // Once the event is closed, answers are refused with 403.
        Assert.Equal(403, (await anna.Call(HttpMethod.Post, "/api/play/where", new WhereRequest())).Status);
    }

    [Fact]
    public async Task A_new_start_supersedes_the_old_session_and_revoked_or_replaced_links_are_refused()
    {
        using var app = new TestApp();
        var admin = app.Admin();
        var (ev, players) = await NewEvent(app, admin, EventMode.Competitive, TimeSpan.Zero, "Anna", "Ben");

        var firstPage = await app.Play(players[0].Token);
        // Only the first page listens on the hub, so it can be told when a later start replaces
        // its session.
        var (connection, _, superseded) = await app.Live(firstPage);
        var secondPage = await app.Play(players[0].Token);
        // The second start raises the session epoch to 2, and the first page's connection receives
        // that number.
        Assert.Equal(2, await superseded.Next());
        // The first page's cookie now belongs to an older epoch, so it gets 409 rather than 401.
        Assert.Equal(409, (await firstPage.Call(HttpMethod.Get, "/api/play/state")).Status);
        Assert.Equal(2, (await secondPage.Send<PlayState>(HttpMethod.Get, "/api/play/state")).SessionEpoch);
        await connection.DisposeAsync();

        await admin.Send<PlayerStatusInfo>(HttpMethod.Post, $"/api/events/{ev.Id}/players/{players[0].Player.Id}/revoke");
        // Revocation invalidates the current session outright (401), unlike supersession (409).
        Assert.Equal(401, (await secondPage.Call(HttpMethod.Get, "/api/play/state")).Status);
        Assert.Equal((404, "Invito non valido o revocato."), await app.CreateClient().Call(HttpMethod.Get, $"/api/play/invitation/{players[0].Token}"));

        var benPage = await app.Play(players[1].Token);
        // Regenerating Ben's token ends his open session with 409 and makes the old token unknown
        // at start (404), while the new token starts normally.
        var renewed = await admin.Send<PlayerInvitation>(HttpMethod.Post, $"/api/events/{ev.Id}/players/{players[1].Player.Id}/token");
        Assert.Equal(409, (await benPage.Call(HttpMethod.Get, "/api/play/state")).Status);
        Assert.Equal(404, (await app.CreateClient().Call(HttpMethod.Post, "/api/play/start", new StartRequest { Token = players[1].Token })).Status);
        await app.Play(renewed.Token);
    }

    [Fact]
    public async Task Teammates_pages_hear_of_answers_and_administrator_changes()
    {
        using var app = new TestApp();
        var admin = app.Admin();
        var (ev, players) = await NewEvent(app, admin, EventMode.Collaborative, TimeSpan.Zero, "Anna", "Ben");
        var anna = await app.Play(players[0].Token);
        var ben = await app.Play(players[1].Token);
        // Ben listens while Anna answers; collaborative mode puts both in one team, so her answers
        // reach his page.
        var (connection, changed, _) = await app.Live(ben);

        await anna.Send<WhereAnswer>(HttpMethod.Post, "/api/play/where", new WhereRequest { StepIndex = 0, Latitude = 0, Longitude = 0 });
        // A wrong answer still sends a change, but with a null notice.
        Assert.Null(await changed.Next());
        await anna.Send<WhereAnswer>(HttpMethod.Post, "/api/play/where", new WhereRequest { StepIndex = 0, Latitude = 41.8902, Longitude = 12.4922 });
        // A correct Where sends a notice built from the player's name and the step's Where text.
        Assert.Equal("Anna ha trovato il luogo: Gladiators", await changed.Next());
        // An administrator's close also reaches the page as a change with no notice.
        await admin.Send<EventDetail>(HttpMethod.Post, $"/api/events/{ev.Id}/close");
        Assert.Null(await changed.Next());

        var state = await ben.Send<PlayState>(HttpMethod.Get, "/api/play/state");
        // Anna's correct Where moved the shared team progress to What, which Ben's own state
        // reflects.
        Assert.Equal((StepPhase.What, EventStatus.Closed), (state.Progress.Phase, state.Event.Status));
        // The teammate list flags only the caller, here Ben, as IsMe.
        Assert.Equal([("Anna", false), ("Ben", true)], state.Teammates.Select(t => (t.Name, t.IsMe)));
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task Token_requests_are_limited_per_address_and_answers_per_player()
    {
        // Settings made small enough to hit within one test: four token requests a minute and one
        // answer a minute.
        using var app = new TestApp(("RateLimits:TokenPerMinute", "4"), ("RateLimits:AnswerPerMinute", "1"));
        var (_, players) = await NewEvent(app, app.Admin(), EventMode.Competitive, TimeSpan.Zero, "Anna", "Ben");
        var anna = await app.Play(players[0].Token);
        var ben = await app.Play(players[1].Token);

        // The two start calls inside app.Play used two of the four token requests, so the unknown
        // lookup is the third even though it fails with 404, the valid lookup is the fourth, and
        // the fifth gets 429.
        Assert.Equal(404, (await anna.Call(HttpMethod.Get, "/api/play/invitation/unknown")).Status);
        Assert.Equal(200, (await anna.Call(HttpMethod.Get, $"/api/play/invitation/{players[0].Token}")).Status);
        Assert.Equal(429, (await anna.Call(HttpMethod.Get, $"/api/play/invitation/{players[0].Token}")).Status);

        // Anna's first answer uses her one answer per minute and her second gets 429, while Ben
        // still gets 200, showing the answer limit is counted per player and not per address.
        Assert.Equal(200, (await anna.Call(HttpMethod.Post, "/api/play/where", new WhereRequest())).Status);
        Assert.Equal(429, (await anna.Call(HttpMethod.Post, "/api/play/where", new WhereRequest())).Status);
        Assert.Equal(200, (await ben.Call(HttpMethod.Post, "/api/play/where", new WhereRequest())).Status);
    }
}
