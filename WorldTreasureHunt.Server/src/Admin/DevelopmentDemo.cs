/*
 * Maps two development endpoints that create a hunt through AdminService and can turn it into a
 * running event with one invited player. The demo endpoint always builds a fixed three-step hunt
 * and plays it. The hunts endpoint stores the caller's hunt and plays it only when a mode is
 * supplied. Play creates the event first and then the player, because the player needs the new
 * event's id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using WorldTreasureHunt.Domain.Events;
using WorldTreasureHunt.Server.Users;

namespace WorldTreasureHunt.Server.Admin;

/// <summary>
/// Development helpers: produce a playable hunt and event in one call.
/// The endpoints allow anonymous calls and are left out of the API description.
/// </summary>
public static class DevelopmentDemo
{
    public static void MapDevelopmentDemo(this WebApplication app)
    {
        // When the request omits mode, GetValueOrDefault falls back to the default EventMode
        // value, so the demo always produces a playable event.
        app.MapPost("/api/dev/demo", async (AdminService admin, TimeProvider time, EventMode? mode, CancellationToken cancellationToken) =>
        {
            HuntDetail hunt = await admin.CreateHunt(new HuntInput
            {
                Title = "Giro del mondo (demo)",
                Description = "Caccia di prova generata in sviluppo.",
                StartLatitude = 45.4642,
                StartLongitude = 9.19,
                StartHeading = 0,
                Steps = new List<StepInput>
                {
                    Step("Dove combattevano i gladiatori", 41.8902, 12.4922, 2, "Arriva davanti all'anfiteatro e premi Azione"),
                    Step("La dama di ferro", 48.8584, 2.2945, 5, "Arriva ai piedi della torre e premi Azione"),
                    Step("Vele bianche sul porto, dall'altra parte del mondo", -33.8568, 151.2153, 10, "Arriva davanti al teatro e premi Azione"),
                },
            }, cancellationToken);
            // The event name gets a local-time suffix so that repeated demo runs are easy to tell
            // apart.
            return await Play(admin, time, hunt.Id, $"Demo {time.GetLocalNow():dd/MM HH:mm}", mode.GetValueOrDefault(), cancellationToken);
        })
        .AllowAnonymous()
        .ExcludeFromDescription();

        app.MapPost("/api/dev/hunts", async (AdminService admin, TimeProvider time, HuntInput input, EventMode? mode, CancellationToken cancellationToken) =>
        {
            HuntDetail hunt = await admin.CreateHunt(input, cancellationToken);
            // If mode is null, only the hunt is created and playable stays null.
            PlayerInvitation? playable = mode is { } chosen
                ? await Play(admin, time, hunt.Id, $"{hunt.Title} {time.GetLocalNow():dd/MM HH:mm}", chosen, cancellationToken)
                : null;
            // The response is an anonymous object; playable is null unless a mode was chosen.
            return new { huntId = hunt.Id, playable };
        })
        .AllowAnonymous()
        .ExcludeFromDescription();
    }

    /// <summary>Starts the event now and invites one player - the quickest way from a hunt to a session.</summary>
    private static async Task<PlayerInvitation> Play(
        AdminService admin, TimeProvider time, Guid huntId, string name, EventMode mode, CancellationToken cancellationToken)
    {
        // StartsAt is set one minute before the current UTC time, so the event has already started
        // by the time the player is invited.
        EventDetail gameEvent = await admin.CreateEvent(new EventCreate
        {
            HuntId = huntId,
            Name = name,
            Mode = mode,
            StartsAt = time.GetUtcNow().UtcDateTime.AddMinutes(-1),
            WhereMaxAttempts = 3,
            WhereCooldownSeconds = 60,
        }, cancellationToken);

        return await admin.CreatePlayer(gameEvent.Id, new PlayerCreate { Name = "Giocatore" }, cancellationToken);
    }

    /// <summary>
    /// Each step reuses one coordinate pair for both the where check and the target, with a fixed
    /// 400-metre target distance.
    /// </summary>
    private static StepInput Step(string where, double latitude, double longitude, double toleranceKm, string what) =>
        new()
        {
            WhereText = where,
            WhereLatitude = latitude,
            WhereLongitude = longitude,
            WhereToleranceKm = toleranceKm,
            WhatText = what,
            TargetLatitude = latitude,
            TargetLongitude = longitude,
            TargetDistanceMeters = 400,
            TargetAngleDegrees = 180,
        };
}
