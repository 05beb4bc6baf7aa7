using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.EntityFrameworkCore;
using WorldTreasureHunt.Data;
using WorldTreasureHunt.Domain.Events;
using WorldTreasureHunt.Domain.Geography;
using WorldTreasureHunt.Server.Live;
using WorldTreasureHunt.Server.Players;

namespace WorldTreasureHunt.Server.Game;

/// <summary>
/// Il backend della caccia: stato del giocatore, progressione, risposte di verifica. L'unico
/// scrittore della progressione — tempo comune e squadra lenta o distaccata dalla regia
/// sono invarianti applicati qui, non eccezioni al primo client che passa.
/// </summary>
public class GameService(WorldTreasureHuntDbContext _db, TimeProvider _time, IPlayNotifier _notifier, IConfiguration _configuration)
{
    private const int ConcurrencyRetries = 3;

    // Il TimeProvider iniettato, non DateTime.UtcNow: l'unica cosa che permette di provare
    // fine e collassi per orologio, senza attendere i tempi reali.
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    // Intervallo minimo tra due "Cosa?" della stessa squadra, su qualunque membro.
    private TimeSpan WhatMinInterval => TimeSpan.FromSeconds(_configuration.GetValue("Game:WhatMinIntervalSeconds", 4));

    /// <summary>Non serve la sessione: è ciò che la pagina d'ingresso mostra prima del nome.</summary>
    public async Task<Invitation> GetInvitation(string token, CancellationToken cancellationToken)
    {
        var player = await FindByToken(token, cancellationToken);
        var now = Now;
        return new Invitation
        {
            EventName = player.Event.Name,
            Title = player.Event.Title,
            PlayerName = player.Name,
            Mode = player.Event.Mode,
            Status = player.Event.StatusAt(now),
            StartsAt = player.Event.StartsAt,
            EndsAt = player.Event.EndsAt,
            ServerNow = now,
        };
    }

    /// <summary>Entra: ruota il segreto di sessione (la sessione precedente smette di valere).</summary>
    public async Task<(PlayState State, string CookieValue)> Start(string token, CancellationToken cancellationToken)
    {
        var player = await FindByToken(token, cancellationToken);

        var secret = PlayerTokens.Generate();
        // Incrementing the epoch and replacing the hash together invalidate every earlier session
        // cookie for this player.
        player.SessionEpoch++;
        player.SessionSecretHash = PlayerTokens.Hash(secret);
        player.Status = PlayerStatus.Active;
        player.LastSeenAt = Now;
        await _db.SaveChangesAsync(cancellationToken);

        // Notifica dopo la scrittura: se il salvataggio fallisce, la sessione resta com'era.
        await _notifier.SessionSuperseded(player.Id, player.SessionEpoch);

        // The cookie carries the plain secret; only its hash is stored.
        return (await GetState(player.Id, cancellationToken), PlayerSession.CookieValue(player, secret));
    }

    /// <summary>
    /// Cosa vede il giocatore, con il passo del tempo comune calcolato misurando contro
    /// l'orologio del server (ServerNow): la regia dell'evento è la verità.
    /// </summary>
    public async Task<PlayState> GetState(long playerId, CancellationToken cancellationToken)
    {
        var player = await _db.Players.AsNoTracking()
            .Include(p => p.Team).ThenInclude(t => t!.Results)
            .Include(p => p.Event).ThenInclude(e => e.Steps)
            .SingleAsync(p => p.Id == playerId, cancellationToken);
        var ev = player.Event;
        var team = player.Team;
        var now = Now;
        var evStatus = ev.StatusAt(now);

        var progress = new PlayProgress
        {
            StepIndex = team.StepIndex,
            StepCount = ev.Steps.Count,
            Phase = team.Phase,
            Completed = team.IsCompleted,
            CompletedAt = team.CompletedAt,
            AttemptsLeft = team.AttemptsLeftAt(ev, now),
            MaxAttempts = ev.WhereMaxAttempts,
            CooldownUntil = team.CooldownUntil > now ? team.CooldownUntil : null,
        };
        // If StepIndex matches no step, which can happen once the team has finished the last one,
        // the texts and the destination stay null.
        var step = ev.Steps.SingleOrDefault(s => s.Position == team.StepIndex);
        // Il testo della prova non si mostra prima dell'inizio dell'evento.
        if (step is not null && evStatus is not EventStatus.Scheduled)
        {
            progress.WhereText = step.WhereText; // sempre: chi recupera mid-WHAT rilegge il dove
            if (team.Phase == StepPhase.What)
            {
                progress.WhatText = step.WhatText; // il WHAT è già guadagnato: rileggilo se ricarichi
                // The destination is sent only in the What phase, after the where has been
                // answered.
                progress.Destination = new LatLng { Latitude = step.WhereLatitude, Longitude = step.WhereLongitude };
            }
        }

        var state = new PlayState
        {
            Event = new PlayEvent
            {
                Name = ev.Name,
                Title = ev.Title,
                Description = ev.Description,
                Mode = ev.Mode,
                Status = evStatus,
                StartsAt = ev.StartsAt,
                EndsAt = ev.EndsAt,
                ClosedAt = ev.ClosedAtOrEnd(now),
                ServerNow = now,
            },
            PlayerName = player.Name,
            SessionEpoch = player.SessionEpoch,
            Start = new SavedPosition { Latitude = ev.StartLatitude, Longitude = ev.StartLongitude, Heading = ev.StartHeading },
            Position = player.Latitude is null ? null : new SavedPosition
            {
                Pano = player.Pano,
                Latitude = player.Latitude.Value,
                Longitude = player.Longitude!.Value,
                Heading = player.Heading,
                Pitch = player.Pitch,
            },
            Progress = progress,
        };

        if (ev.Mode is EventMode.Competitive)
        {
            // Sorting happens in memory after ToListAsync, and the rank is the position after
            // sorting. Teams whose players have all left are excluded. Teams that tie on all three
            // keys get distinct consecutive ranks.
            state.Leaderboard = (await _db.Teams.AsNoTracking()
                .Where(t => t.EventId == ev.Id && t.Players.Any(p => p.Status != PlayerStatus.Revoked))
                .Select(t => new
                {
                    t.Id,
                    t.Name,
                    t.StepIndex,
                    t.Phase,
                    t.CompletedAt,
                    ReachedAt = t.ProgressedAt,
                })
                .ToListAsync(cancellationToken))
                .OrderByDescending(t => t.StepIndex)
                .ThenByDescending(t => t.Phase)
                // La cronologia è la terza chiave: a parità di passo e fase, chi ci è arrivato
                // prima sta più in alto.
                .ThenBy(t => t.ReachedAt)
                .Select((t, index) => new LeaderboardEntry
                {
                    Rank = index + 1,
                    Name = t.Name,
                    StepIndex = t.StepIndex,
                    Phase = t.Phase,
                    CompletedAt = t.CompletedAt,
                    IsMe = t.Id == team.Id,
                })
                .ToList();
        }
        else
        {
            state.Teammates = await _db.Players.AsNoTracking()
                .Where(p => p.TeamId == team.Id && p.Status != PlayerStatus.Revoked)
                .OrderBy(p => p.Name)
                .Select(p => new Teammate { Name = p.Name, LastSeenAt = p.LastSeenAt, IsMe = p.Id == player.Id })
                .ToListAsync(cancellationToken);
        }

        return state;
    }

    public async Task SavePosition(long playerId, PositionRequest request, CancellationToken cancellationToken)
    {
        // Coordinates are validated before any database read, so bad input costs no query.
        if (!GeoMath.IsValid(request.Latitude, request.Longitude))
            throw new HttpException(400, "Coordinate non valide.");

        var player = await _db.Players.Include(p => p.Event).SingleAsync(p => p.Id == playerId, cancellationToken);
        var now = Now;
        // Outside the running state the call returns success without writing, instead of failing.
        if (player.Event.StatusAt(now) != EventStatus.Running)
            return; // qui basta non scrivere mai fuori dal running

        player.Pano = request.Pano;
        player.Latitude = request.Latitude;
        player.Longitude = request.Longitude;
        // Heading is normalised and pitch is clamped to -90..90, so the stored values stay in
        // range whatever the client sends.
        player.Heading = GeoMath.NormalizeHeading(request.Heading);
        player.Pitch = Math.Clamp(request.Pitch, -90, 90);
        player.LastSeenAt = now;
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Caccia del tesoro pura: il primo che fa tana vince prima che il collasso lo tocchi.</summary>
    public async Task<WhereAnswer> AnswerWhere(long playerId, WhereRequest request, CancellationToken cancellationToken)
    {
        if (!GeoMath.IsValid(request.Latitude, request.Longitude))
            throw new HttpException(400, "Coordinate non valide.");

        // The lambda runs inside WithTeam and may run again on a retry, so it must do no work
        // outside the team entity.
        var (player, result) = await WithTeam(playerId, (player, now) => player.Team.AnswerWhere(
            player.Event, request.StepIndex, request.Latitude, request.Longitude, player, now), cancellationToken);

        // Il broadcast parte da qui, dove nasce l'evento.
        if (result.Outcome is WhereOutcome.Wrong or WhereOutcome.Correct
            && (player.Event.Mode is EventMode.Collaborative || result.Outcome is WhereOutcome.Correct))
        {
            // Only a correct Where in collaborative mode carries a text naming the player and the place;
            // every other broadcast has a null message.
            var whereMessage = player.Event.Mode is EventMode.Collaborative && result.Outcome is WhereOutcome.Correct
                ? $"{player.Name} ha trovato il luogo: {player.Event.Steps.Single(s => s.Position == request.StepIndex).WhereText}"
                : null;
            await _notifier.EventChanged(player.Event.PublicId, whereMessage);
        }

        return new WhereAnswer
        {
            Outcome = result.Outcome,
            Band = result.Band,
            AttemptsLeft = result.AttemptsLeft,
            CooldownUntil = result.CooldownUntil,
            State = await GetState(playerId, cancellationToken),
        };
    }

    public async Task<WhatAnswer> AnswerWhat(long playerId, WhatRequest request, CancellationToken cancellationToken)
    {
        if (!GeoMath.IsValid(request.Latitude, request.Longitude))
            throw new HttpException(400, "Coordinate non valide.");

        var (player, result) = await WithTeam(playerId, (player, now) => player.Team.AnswerWhat(
            player.Event, request.StepIndex, request.Latitude, request.Longitude, request.Heading, request.Pitch,
            player, now, WhatMinInterval), cancellationToken);

        if (result.Outcome is WhatOutcome.Correct)
        {
            var ev = player.Event;
            // The event closes only once this team is completed and no other team with at least
            // one player who has not left is still open. Teams whose players have all left do not
            // hold the event open.
            if (player.Team.IsCompleted && !await _db.Teams.AnyAsync(t =>
                    t.EventId == ev.Id && t.CompletedAt == null && t.Players.Any(p => p.Status != PlayerStatus.Revoked), cancellationToken))
            {
                // This is a second save after WithTeam's save. The team's completion is already
                // stored even if this one fails.
                ev.Close(EventClosure.AllFinished, Now);
                await _db.SaveChangesAsync(cancellationToken);
            }
            // As in AnswerWhere, only collaborative mode reveals the text of what was found.
            var message = ev.Mode is EventMode.Collaborative
                ? $"{player.Name} ha trovato: {ev.Steps.Single(s => s.Position == request.StepIndex).WhatText}"
                : null;
            await _notifier.EventChanged(ev.PublicId, message);
        }

        // State is rebuilt with a fresh untracked query, so it shows the saved outcome and any
        // closure from above.
        return new WhatAnswer { Outcome = result.Outcome, RetryAt = result.RetryAt, State = await GetState(playerId, cancellationToken) };
    }

    /// <summary>
    /// Atomicità pura del contatore e del passo: chi aggiorna prima vince, il perdente
    /// rilegge e riprova.
    /// </summary>
    private async Task<(Player Player, T Result)> WithTeam<T>(
        long playerId, Func<Player, DateTime, T> action, CancellationToken cancellationToken)
    {
        // Up to ConcurrencyRetries passes: a DbUpdateException on the last pass is not caught and
        // reaches the caller. Each pass reloads player, event, steps and team results, so the
        // action always runs on fresh data.
        for (var attempt = 1; ; attempt++)
        {
            var player = await _db.Players.Include(p => p.Event).ThenInclude(e => e.Steps)
                .Include(p => p.Team).ThenInclude(t => t!.Results)
                .SingleAsync(p => p.Id == playerId, cancellationToken);

            // The clock is read once per pass and shared by the status check, the action and
            // LastSeenAt, so all three agree on a single instant.
            var now = Now;
            if (player.Event.StatusAt(now) != EventStatus.Running)
                throw new HttpException(403, "L'evento non è in corso.");

            var result = action(player, now);
            player.LastSeenAt = now;
            try
            {
                await _db.SaveChangesAsync(cancellationToken);
                return (player, result);
            }
            catch (DbUpdateException) when (attempt < ConcurrencyRetries)
            {
                // Clearing the tracker drops the stale entities and their pending changes; without
                // it the next load would reuse the tracked copies and the same conflicting write
                // would repeat.
                _db.ChangeTracker.Clear();
            }
        }
    }

    /// <summary>
    /// Trova il giocatore dal token dell'invito: 404 se il token non è valido o il giocatore è uscito.
    /// </summary>
    private async Task<Player> FindByToken(string token, CancellationToken cancellationToken)
    {
        // Blank tokens and tokens over 100 characters are rejected before hashing; both end in the
        // same 404 as an unknown token.
        var hash = string.IsNullOrWhiteSpace(token) || token.Length > 100
            ? null
            : PlayerTokens.Hash(token);
        Player? player = hash is null
            ? null
            : await _db.Players.Include(p => p.Event).SingleOrDefaultAsync(p => p.TokenHash == hash, cancellationToken);
        // A player who has left gets the same 404 as a bad token, so the response does not reveal
        // whether the token exists.
        if (player is null || player.Status is PlayerStatus.Revoked)
            throw new HttpException(404, "Invito non valido o revocato.");
        return player;
    }
}
