/*
 * Unit tests of the game rules on plain objects, with no database or HTTP. A fixed UTC clock and a
 * 4-second interval between what answers make every time exact. They cover copying a hunt into an
 * event, where answers with bands and cooldowns, stale answers, per-player throttling of what
 * answers, completion, and event status and closing.
 */
using WorldTreasureHunt.Domain.Events;
using WorldTreasureHunt.Domain.Hunts;

namespace WorldTreasureHunt.Tests;

/// <summary>The game rules every play job rests on.</summary>
public class DomainTests
{
    /// <summary>
    /// A fixed UTC instant, so each expected time can be written as Now plus an offset.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);
    private static readonly TimeSpan WhatInterval = TimeSpan.FromSeconds(4);

    /// <summary>Rome then Paris, listed out of order: Position decides.</summary>
    private static Hunt TwoStepHunt() => new()
    {
        Title = "Two capitals",
        Version = 3,
        Steps =
        [
            new HuntStep { Position = 1, WhereText = "Iron lady", WhereLatitude = 48.8584, WhereLongitude = 2.2945, WhereToleranceKm = 1, WhatText = "Tower", TargetLatitude = 48.8584, TargetLongitude = 2.2945, TargetHeading = 90 },
            new HuntStep { Position = 0, WhereText = "Gladiators", WhereLatitude = 41.8902, WhereLongitude = 12.4922, WhereToleranceKm = 1, WhatText = "Arena", TargetLatitude = 41.8902, TargetLongitude = 12.4922, TargetHeading = 350 },
        ]
    };

    /// <summary>
    /// Builds an event from the hunt that allows 2 where attempts before a 300-second cooldown, one
    /// team, and a player with Id 7 so results record who solved.
    /// </summary>
    private static (Event Event, Team Team, Player Player) NewGame()
    {
        var ev = Event.FromHunt(TwoStepHunt(), Now);
        ev.StartsAt = Now;
        ev.WhereMaxAttempts = 2;
        ev.WhereCooldownSeconds = 300;
        var team = new Team { Name = "Team", ProgressedAt = Now };
        var player = new Player { Id = 7, Name = "Anna", Team = team };
        return (ev, team, player);
    }

    [Fact]
    public void FromHunt_copies_start_and_steps_in_position_order()
    {
        // The steps are sorted by Position and renumbered 0 and 1. Title, hunt version 3 and the
        // creation time are copied from the hunt.
        var ev = Event.FromHunt(TwoStepHunt(), Now);

        Assert.Equal(["Gladiators", "Iron lady"], ev.Steps.Select(s => s.WhereText));
        Assert.Equal([0, 1], ev.Steps.Select(s => s.Position));
        Assert.Equal(("Two capitals", 3, Now), (ev.Title, ev.HuntVersion, ev.CreatedAt));
    }

    [Fact]
    public void AnswerWhere_correct_moves_the_team_to_what_and_records_the_solver()
    {
        var (ev, team, player) = NewGame();
        // One attempt already used. The correct answer moves the team to the what phase, resets
        // attempts to 0, raises Version to 1 and records step 0, the time and solver 7.
        team.WhereAttempts = 1;

        var result = team.AnswerWhere(ev, 0, 41.895, 12.49, player, Now);

        Assert.Equal(WhereOutcome.Correct, result.Outcome);
        Assert.Equal((StepPhase.What, 0, 1), (team.Phase, team.WhereAttempts, team.Version));
        var record = Assert.Single(team.Results);
        Assert.Equal((0, Now, 7L), (record.StepIndex, record.WhereSolvedAt, record.WhereSolvedById));
    }

    [Fact]
    public void AnswerWhere_wrong_guesses_give_a_band_then_a_cooldown_that_expires_with_full_attempts()
    {
        var (ev, team, player) = NewGame();

        // About 4 km north of the arena, with a 1 km tolerance: Hot.
        var first = team.AnswerWhere(ev, 0, 41.9262, 12.4922, player, Now);
        // The first of 2 attempts is used, so 1 is left and no cooldown starts yet.
        Assert.Equal((WhereOutcome.Wrong, DistanceBand.Hot, 1, (DateTime?)null), (first.Outcome, first.Band, first.AttemptsLeft, first.CooldownUntil));

        // The second wrong answer uses the last attempt: the band is Freezing and the cooldown
        // runs to Now + 300 s.
        var last = team.AnswerWhere(ev, 0, 0, 0, player, Now);
        Assert.Equal((WhereOutcome.Wrong, DistanceBand.Freezing, 0, Now.AddSeconds(300)), (last.Outcome, last.Band, last.AttemptsLeft, last.CooldownUntil));

        // Even a right answer waits for the cooldown.
        var cooling = team.AnswerWhere(ev, 0, 41.8902, 12.4922, player, Now.AddMinutes(1));
        // At Now + 5 min, that is 300 s, the cooldown is over and attempts are back to the full 2.
        Assert.Equal((WhereOutcome.CoolingDown, 0), (cooling.Outcome, cooling.AttemptsLeft));
        Assert.Equal(2, team.AttemptsLeftAt(ev, Now.AddMinutes(5)));

        // After the reset a wrong answer leaves 1 of 2.
        var again = team.AnswerWhere(ev, 0, 0, 0, player, Now.AddMinutes(5));
        Assert.Equal((WhereOutcome.Wrong, 1), (again.Outcome, again.AttemptsLeft));
    }

    [Fact]
    public void Stale_answers_are_already_solved_and_change_nothing()
    {
        var (ev, team, player) = NewGame();

        // The team is at step 0 in the where phase. A where answer for step 1 and a what answer
        // for step 0 both return AlreadySolved, and StepIndex, Phase and Version stay as they
        // were.
        Assert.Equal(WhereOutcome.AlreadySolved, team.AnswerWhere(ev, 1, 48.8584, 2.2945, player, Now).Outcome);
        Assert.Equal(WhatOutcome.AlreadySolved, team.AnswerWhat(ev, 0, 41.8902, 12.4922, 350, 0, player, Now, WhatInterval).Outcome);
        Assert.Equal((0, StepPhase.Where, 0), (team.StepIndex, team.Phase, team.Version));
    }

    [Fact]
    public void AnswerWhat_needs_position_and_view_is_throttled_per_player_and_completes_after_the_last_step()
    {
        var (ev, team, anna) = NewGame();
        var ben = new Player { Id = 8, Name = "Ben", Team = team };
        // Anna solves the where phase, so both players can now answer the what phase.
        team.AnswerWhere(ev, 0, 41.8902, 12.4922, anna, Now);

        // Right place, wrong direction.
        var wrong = team.AnswerWhat(ev, 0, 41.8902, 12.4922, 170, 0, anna, Now, WhatInterval);
        // A wrong what answer still sets RetryAt to Now + 4 s for Anna.
        Assert.Equal((WhatOutcome.Wrong, Now + WhatInterval), (wrong.Outcome, wrong.RetryAt));
        // Right view, 100 m away from the 25 m target.
        Assert.Equal(WhatOutcome.Wrong, team.AnswerWhat(ev, 0, 41.8911, 12.4922, 350, 0, ben, Now, WhatInterval).Outcome);

        // Two seconds later Anna is TooSoon even with a right answer, and RetryAt stays at Now + 4
        // s. Ben's wrong answer above was not throttled, so the interval is per player.
        var tooSoon = team.AnswerWhat(ev, 0, 41.8902, 12.4922, 355, 0, anna, Now.AddSeconds(2), WhatInterval);
        Assert.Equal((WhatOutcome.TooSoon, Now + WhatInterval), (tooSoon.Outcome, tooSoon.RetryAt));

        // Heading 355 against 350 and across north: within 10 degrees.
        var right = team.AnswerWhat(ev, 0, 41.8902, 12.4922, 355, 5, anna, Now.AddSeconds(4), WhatInterval);
        Assert.Equal(WhatOutcome.Correct, right.Outcome);
        // Step 0 is done, and the team moves to the where phase of step 1 without completing.
        Assert.Equal((1, StepPhase.Where, false), (team.StepIndex, team.Phase, team.IsCompleted));

        team.AnswerWhere(ev, 1, 48.8584, 2.2945, ben, Now.AddMinutes(1));
        // Heading 95 against 90 solves the last step, so CompletedAt is that answer's time. The
        // what solvers are 7 and 8 in step order.
        team.AnswerWhat(ev, 1, 48.8584, 2.2945, 95, 0, ben, Now.AddMinutes(2), WhatInterval);
        Assert.Equal(Now.AddMinutes(2), team.CompletedAt);
        Assert.Equal([7L, 8L], team.Results.Select(r => r.WhatSolvedById!.Value));
    }

    [Fact]
    public void Event_status_follows_the_clock_and_closes_once()
    {
        var ev = new Event { StartsAt = Now, EndsAt = Now.AddHours(2) };

        // StartsAt counts as Running, and EndsAt already counts as Closed.
        Assert.Equal(EventStatus.Scheduled, ev.StatusAt(Now.AddSeconds(-1)));
        Assert.Equal(EventStatus.Running, ev.StatusAt(Now));
        Assert.Equal(EventStatus.Closed, ev.StatusAt(Now.AddHours(2)));
        // ClosedAtOrEnd is null while the event runs and gives EndsAt once that time has passed.
        Assert.Null(ev.ClosedAtOrEnd(Now.AddHours(1)));
        Assert.Equal(Now.AddHours(2), ev.ClosedAtOrEnd(Now.AddHours(3)));

        ev.Close(EventClosure.Manual, Now.AddHours(1));
        // The second close is ignored: the first time and reason stay, and the close time wins
        // over EndsAt.
        ev.Close(EventClosure.AllFinished, Now.AddHours(1.5));
        Assert.Equal((Now.AddHours(1), EventClosure.Manual), (ev.ClosedAt, ev.ClosedReason));
        Assert.Equal(Now.AddHours(1), ev.ClosedAtOrEnd(Now.AddHours(3)));

        // A close after the end has passed changes nothing.
        var ended = new Event { StartsAt = Now, EndsAt = Now.AddHours(1) };
        ended.Close(EventClosure.Manual, Now.AddHours(2));
        Assert.Null(ended.ClosedAt);
    }
}
