/*
 * End-to-end tests of the administrator API. Each test starts its own TestApp and signs in an
 * administrator client. Send reads the JSON body, while Call returns the status and the error
 * message. The tests cover hunts, events, player invitations, API keys and the errors the API
 * answers with.
 */
using Microsoft.Data.Sqlite;
using WorldTreasureHunt.Domain.Events;
using WorldTreasureHunt.Server.Admin;
using WorldTreasureHunt.Server.Controllers;

namespace WorldTreasureHunt.Tests;

public class AdminTests
{
    [Fact]
    public async Task Hunts_are_created_listed_read_replaced_and_deleted()
    {
        using var app = new TestApp();
        var admin = app.Admin();
        var input = Samples.Hunt();
        // Headings out of range are normalised to 0–360: 370 becomes 10 and −10 becomes 350, as
        // asserted below.
        input.StartHeading = 370;
        input.Steps[0].TargetHeading = -10;

        var hunt = await admin.Send<HuntDetail>(HttpMethod.Post, "/api/hunts", input);
        Assert.Equal((10d, 350d, 25d, 10d), (hunt.StartHeading, hunt.Steps[0].TargetHeading, hunt.Steps[0].TargetDistanceMeters, hunt.Steps[0].TargetAngleDegrees));
        // A hunt with no steps is accepted; it serves as the second entry in the list.
        await admin.Send<HuntDetail>(HttpMethod.Post, "/api/hunts", new HuntInput { Title = "A short one" });

        var list = await admin.Send<List<HuntSummary>>(HttpMethod.Get, "/api/hunts");
        // The list reports each hunt's step count, 0 for the empty one, in the order asserted.
        Assert.Equal([("A short one", 0), ("Two capitals", 2)], list.Select(h => (h.Title, h.StepCount)));
        var read = await admin.Send<HuntDetail>(HttpMethod.Get, $"/api/hunts/{hunt.Id}");
        // Steps are read back in position order.
        Assert.Equal(["Gladiators", "Iron lady"], read.Steps.Select(s => s.WhereText));

        // The PUT replaces the whole step list: reversed, plus a third step. The version goes from
        // 1 to 2, and the new order is the one read back.
        input.Steps.Reverse();
        input.Steps.Add(new StepInput { WhereText = "Sails", WhereLatitude = -33.8568, WhereLongitude = 151.2153, WhereToleranceKm = 10, WhatText = "Opera" });
        var updated = await admin.Send<HuntDetail>(HttpMethod.Put, $"/api/hunts/{hunt.Id}", input);
        Assert.Equal(2, updated.Version);
        Assert.Equal(["Iron lady", "Gladiators", "Sails"], (await admin.Send<HuntDetail>(HttpMethod.Get, $"/api/hunts/{hunt.Id}")).Steps.Select(s => s.WhereText));

        // After the delete, a read answers 404 with the not-found message.
        Assert.Equal(204, (await admin.Call(HttpMethod.Delete, $"/api/hunts/{hunt.Id}")).Status);
        Assert.Equal((404, "Caccia non trovata."), await admin.Call(HttpMethod.Get, $"/api/hunts/{hunt.Id}"));
    }

    [Fact]
    public async Task A_replacement_whose_new_steps_fail_to_save_keeps_the_old_ones()
    {
        using var app = new TestApp();
        var admin = app.Admin();
        var hunt = await admin.Send<HuntDetail>(HttpMethod.Post, "/api/hunts", Samples.Hunt());
        // A separate connection to the app's SQLite file adds a trigger that aborts every insert
        // into hunt_step, so the replacement fails while writing its new steps.
        using (var database = new SqliteConnection($"Filename={app.DatabasePath}"))
        {
            database.Open();
            using var failing = database.CreateCommand();
            failing.CommandText = "CREATE TRIGGER failing_insert BEFORE INSERT ON hunt_step BEGIN SELECT RAISE(ABORT, 'disk full'); END;";
            failing.ExecuteNonQuery();
        }

        // The failed PUT answers 500, yet the hunt still has version 1 and its two old steps, so
        // the update is undone as a whole.
        Assert.Equal(500, (await admin.Call(HttpMethod.Put, $"/api/hunts/{hunt.Id}", Samples.Hunt())).Status);
        var read = await admin.Send<HuntDetail>(HttpMethod.Get, $"/api/hunts/{hunt.Id}");
        Assert.Equal((1, 2), (read.Version, read.Steps.Count));
    }

    [Fact]
    public async Task Events_play_a_frozen_copy_and_are_listed_updated_closed_and_deleted()
    {
        using var app = new TestApp();
        var admin = app.Admin();
        var hunt = await admin.Send<HuntDetail>(HttpMethod.Post, "/api/hunts", Samples.Hunt());
        // The test clock, used so that start, end and close times can be compared exactly.
        var now = app.Clock.UtcNow;

        // Started an hour ago, so the event is Running. The collaborative mode creates one team
        // named after the event, and the event takes the defaults of 3 attempts and a 300-second
        // cooldown.
        var evening = await admin.Send<EventDetail>(HttpMethod.Post, "/api/events",
            new EventCreate { HuntId = hunt.Id, Name = "Evening", Mode = EventMode.Collaborative, StartsAt = now.AddHours(-1) });
        Assert.Equal((EventStatus.Running, 2, 3, 300, "Evening"), (evening.Status, evening.StepCount, evening.WhereMaxAttempts, evening.WhereCooldownSeconds, Assert.Single(evening.Teams).Name));
        // Starts tomorrow, so the event is Scheduled; the competitive mode creates no team until
        // players are invited.
        var tomorrow = await admin.Send<EventDetail>(HttpMethod.Post, "/api/events",
            new EventCreate { HuntId = hunt.Id, Name = "Tomorrow", Mode = EventMode.Competitive, StartsAt = now.AddDays(1) });
        Assert.Equal((EventStatus.Scheduled, 0), (tomorrow.Status, tomorrow.Teams.Count));

        // Replacing the hunt leaves the events' copies alone.
        await admin.Send<HuntDetail>(HttpMethod.Put, $"/api/hunts/{hunt.Id}", new HuntInput { Title = "Emptied" });
        var list = await admin.Send<List<EventSummary>>(HttpMethod.Get, "/api/events");
        Assert.Equal(["Tomorrow", "Evening"], list.Select(e => e.Name));
        // Emptying the hunt leaves the event with its 2 copied steps, hunt version 1 and the old
        // title.
        Assert.Equal((2, 1, "Two capitals"), await admin.Send<EventDetail>(HttpMethod.Get, $"/api/events/{evening.Id}") is var read ? (read.StepCount, read.HuntVersion, read.Title) : default);

        // EndsAt, the attempts and the cooldown can all be changed; a cooldown of 0 is accepted.
        var updated = await admin.Send<EventDetail>(HttpMethod.Put, $"/api/events/{evening.Id}",
            new EventUpdate { Name = "Late evening", StartsAt = now.AddHours(-1), EndsAt = now.AddHours(3), WhereMaxAttempts = 5, WhereCooldownSeconds = 0 });
        Assert.Equal(("Late evening", now.AddHours(3), 5, 0), (updated.Name, updated.EndsAt, updated.WhereMaxAttempts, updated.WhereCooldownSeconds));

        // A manual close is stamped with the clock's current time.
        var closed = await admin.Send<EventDetail>(HttpMethod.Post, $"/api/events/{evening.Id}/close");
        Assert.Equal((EventStatus.Closed, EventClosure.Manual, now), (closed.Status, closed.ClosedReason, closed.ClosedAt));

        // An event that already has a player can still be deleted.
        await admin.Send<PlayerInvitation>(HttpMethod.Post, $"/api/events/{evening.Id}/players", new PlayerCreate { Name = "Anna" });
        Assert.Equal(204, (await admin.Call(HttpMethod.Delete, $"/api/events/{evening.Id}")).Status);
        Assert.Equal((404, "Evento non trovato."), await admin.Call(HttpMethod.Get, $"/api/events/{evening.Id}"));
    }

    [Fact]
    public async Task Players_are_invited_into_teams_by_mode_revoked_and_invited_again()
    {
        using var app = new TestApp();
        var admin = app.Admin();
        var hunt = await admin.Send<HuntDetail>(HttpMethod.Post, "/api/hunts", Samples.Hunt());
        // Creates an event in the given mode starting now, invites Anna and Ben, and reads the
        // event back so its teams and counts are current.
        async Task<(EventDetail Event, PlayerInvitation Anna, PlayerInvitation Ben)> Invite(EventMode mode)
        {
            var ev = await admin.Send<EventDetail>(HttpMethod.Post, "/api/events", new EventCreate { HuntId = hunt.Id, Name = $"{mode}", Mode = mode, StartsAt = app.Clock.UtcNow });
            var anna = await admin.Send<PlayerInvitation>(HttpMethod.Post, $"/api/events/{ev.Id}/players", new PlayerCreate { Name = "Anna" });
            var ben = await admin.Send<PlayerInvitation>(HttpMethod.Post, $"/api/events/{ev.Id}/players", new PlayerCreate { Name = "Ben" });
            return (await admin.Send<EventDetail>(HttpMethod.Get, $"/api/events/{ev.Id}"), anna, ben);
        }

        var (competitive, anna, ben) = await Invite(EventMode.Competitive);
        // An invitation's path is "/gioca/" followed by its token, and a new player starts in the
        // New status.
        Assert.Equal(("/gioca/" + anna.Token, PlayerStatus.New), (anna.Path, anna.Player.Status));
        // In competitive mode each player gets a team named after them.
        Assert.Equal(["Anna", "Ben"], competitive.Teams.Select(t => t.Name));
        Assert.NotEqual(anna.Player.TeamId, ben.Player.TeamId);

        var (collaborative, anna2, ben2) = await Invite(EventMode.Collaborative);
        // In collaborative mode both players join the event's single team.
        Assert.Equal([collaborative.Teams.Single().Id], new[] { anna2.Player.TeamId, ben2.Player.TeamId }.Distinct());

        // Revoking takes the player out of PlayerCount: 2 becomes 1.
        var revoked = await admin.Send<PlayerStatusInfo>(HttpMethod.Post, $"/api/events/{competitive.Id}/players/{anna.Player.Id}/revoke");
        Assert.Equal(PlayerStatus.Revoked, revoked.Status);
        Assert.Equal(1, (await admin.Send<EventDetail>(HttpMethod.Get, $"/api/events/{competitive.Id}")).PlayerCount);
        // A revoked player's name is free again.
        await admin.Send<PlayerInvitation>(HttpMethod.Post, $"/api/events/{competitive.Id}/players", new PlayerCreate { Name = "anna" });

        // Issuing a new token keeps the player id, resets the status to New and replaces the
        // token.
        var again = await admin.Send<PlayerInvitation>(HttpMethod.Post, $"/api/events/{competitive.Id}/players/{anna.Player.Id}/token");
        Assert.Equal((anna.Player.Id, PlayerStatus.New), (again.Player.Id, again.Player.Status));
        Assert.NotEqual(anna.Token, again.Token);
        // A player id of another event is not found there.
        Assert.Equal(404, (await admin.Call(HttpMethod.Post, $"/api/events/{competitive.Id}/players/{ben2.Player.Id}/revoke")).Status);
    }

    [Fact]
    public async Task Api_keys_show_their_secret_once_and_are_revoked()
    {
        using var app = new TestApp();
        var admin = app.Admin("carla");

        // The name is trimmed. The secret starts with "wth_mcp_", its first 12 characters become
        // the stored prefix, and CreatedBy is the admin's subject, "carla".
        var created = await admin.Send<CreatedApiKey>(HttpMethod.Post, "/api/api-keys", new ApiKeyCreate { Name = " Assistant " });
        Assert.StartsWith("wth_mcp_", created.Secret);
        Assert.Equal(("Assistant", created.Secret[..12], "carla"), (created.Key.Name, created.Key.Prefix, created.Key.CreatedBy));

        // Read as raw text so the checks cover the whole body: the prefix is listed, the secret is
        // not, and no field name contains "hash".
        var listed = await admin.GetStringAsync("/api/api-keys");
        Assert.Contains(created.Key.Prefix!, listed);
        Assert.DoesNotContain(created.Secret, listed);
        Assert.DoesNotContain("hash", listed, StringComparison.OrdinalIgnoreCase);

        // Revoking is a DELETE. The second DELETE answers 204 too and keeps the first RevokedAt.
        Assert.Equal(204, (await admin.Call(HttpMethod.Delete, $"/api/api-keys/{created.Key.Id}")).Status);
        var revokedAt = (await admin.Send<List<ApiKeyInfo>>(HttpMethod.Get, "/api/api-keys")).Single().RevokedAt;
        Assert.NotNull(revokedAt);
        Assert.Equal(204, (await admin.Call(HttpMethod.Delete, $"/api/api-keys/{created.Key.Id}")).Status);
        Assert.Equal(revokedAt, (await admin.Send<List<ApiKeyInfo>>(HttpMethod.Get, "/api/api-keys")).Single().RevokedAt);
    }

    [Fact]
    public async Task Admin_mistakes_answer_with_their_status_and_message()
    {
        using var app = new TestApp();
        var admin = app.Admin();
        var hunt = await admin.Send<HuntDetail>(HttpMethod.Post, "/api/hunts", Samples.Hunt());
        var empty = await admin.Send<HuntDetail>(HttpMethod.Post, "/api/hunts", new HuntInput { Title = "Empty" });
        var ev = await admin.Send<EventDetail>(HttpMethod.Post, "/api/events", new EventCreate { HuntId = hunt.Id, Name = "E", StartsAt = app.Clock.UtcNow });
        await admin.Send<PlayerInvitation>(HttpMethod.Post, $"/api/events/{ev.Id}/players", new PlayerCreate { Name = "Anna" });
        var badPlace = Samples.Hunt();
        badPlace.Steps[1].TargetLatitude = 91;
        var badTolerance = Samples.Hunt();
        badTolerance.Steps[0].WhereToleranceKm = 0;

        // No token gives 401; a signed-in user without the administrator role gives 403.
        Assert.Equal(401, (await app.CreateClient().Call(HttpMethod.Get, "/api/hunts")).Status);
        Assert.Equal(403, (await app.Admin("mallory", administrator: false).Call(HttpMethod.Get, "/api/hunts")).Status);
        // Each mistake maps to a status and a message. Step numbers in messages count from 1, so
        // Steps[1] is "Step 2". A latitude of 91 and a tolerance of 0 are rejected.
        Assert.Equal((404, "Caccia non trovata."), await admin.Call(HttpMethod.Put, $"/api/hunts/{Guid.NewGuid()}", Samples.Hunt()));
        Assert.Equal((400, "Step 2: coordinate non valide."), await admin.Call(HttpMethod.Post, "/api/hunts", badPlace));
        Assert.Equal((400, "Step 1: tolleranze non valide."), await admin.Call(HttpMethod.Post, "/api/hunts", badTolerance));
        // An event needs a hunt with at least one step, and its end must come strictly after its
        // start: equal times are refused.
        Assert.Equal((400, "La caccia non ha step."), await admin.Call(HttpMethod.Post, "/api/events", new EventCreate { HuntId = empty.Id, Name = "E" }));
        Assert.Equal((400, "La fine deve seguire l'inizio."), await admin.Call(HttpMethod.Put, $"/api/events/{ev.Id}", new EventUpdate { Name = "E", StartsAt = app.Clock.UtcNow, EndsAt = app.Clock.UtcNow }));
        // "ANNA " clashes with "Anna", so names are compared after trimming and without regard to
        // case.
        Assert.Equal((409, "C'è già un giocatore con questo nome."), await admin.Call(HttpMethod.Post, $"/api/events/{ev.Id}/players", new PlayerCreate { Name = "ANNA " }));
        // A name of only spaces trims to nothing and fails the 1-to-100 length rule.
        Assert.Equal((400, "Il nome deve avere da 1 a 100 caratteri."), await admin.Call(HttpMethod.Post, "/api/api-keys", new ApiKeyCreate { Name = "  " }));
    }
}
