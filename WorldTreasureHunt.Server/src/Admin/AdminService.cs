using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.EntityFrameworkCore;
using WorldTreasureHunt.Data;
using WorldTreasureHunt.Domain.Events;
using WorldTreasureHunt.Domain.Geography;
using WorldTreasureHunt.Domain.Hunts;
using WorldTreasureHunt.Server.Live;
using WorldTreasureHunt.Server.Players;

namespace WorldTreasureHunt.Server.Admin;

/// <summary>Logica di dominio amministrativa; gli endpoint restano sottili sopra questa classe.</summary>
public class AdminService
{
    /// <summary>
    /// The invitation path is this prefix with the plain token added straight after it.
    /// </summary>
    public const string InvitationPath = "/gioca/";

    private readonly WorldTreasureHuntDbContext db;
    private readonly TimeProvider time;
    private readonly IPlayNotifier notifier;

    public AdminService(WorldTreasureHuntDbContext db, TimeProvider time, IPlayNotifier notifier)
    {
        this.db = db;
        this.time = time;
        this.notifier = notifier;
    }

    /// <summary>
    /// All timestamps come from the injected clock and are in UTC.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /** Lista delle cacce, ordinata per titolo. */
    public Task<List<HuntSummary>> ListHunts(CancellationToken cancellationToken)
    {
        return db.Hunts.AsNoTracking()
            .OrderBy(h => h.Title)
            .Select(h => new HuntSummary
            {
                Id = h.PublicId,
                Title = h.Title,
                Version = h.Version,
                StepCount = h.Steps.Count,
                UpdatedAt = h.UpdatedAt
            })
            .ToListAsync(cancellationToken);
    }

    /** Dettaglio completo, step inclusi, per l'editor. */
    public async Task<HuntDetail> GetHunt(Guid id, CancellationToken cancellationToken)
    {
        Hunt hunt = await FindHunt(id, cancellationToken);
        return ToDetail(hunt);
    }

    /** Crea una caccia dall'editor; gli step seguono l'ordine con cui arrivano. */
    public async Task<HuntDetail> CreateHunt(HuntInput input, CancellationToken cancellationToken)
    {
        Validate(input);
        DateTime now = Now;
        var hunt = new Hunt { CreatedAt = now, UpdatedAt = now };
        Apply(hunt, input);
        db.Hunts.Add(hunt);
        await db.SaveChangesAsync(cancellationToken);
        return ToDetail(hunt);
    }

    /** Aggiorna una caccia: sostituisce gli step e aumenta la versione. */
    public async Task<HuntDetail> UpdateHunt(Guid id, HuntInput input, CancellationToken cancellationToken)
    {
        Validate(input);
        Hunt hunt = await FindHunt(id, cancellationToken);
        // The old steps are deleted and saved before Apply re-adds them from position 0, because
        // new rows would otherwise share a (hunt, position) slot with rows still in the table. Both
        // saves run in one transaction, so if the second save fails the removal is rolled back and
        // the hunt keeps its old steps.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        db.HuntSteps.RemoveRange(hunt.Steps);
        hunt.Steps.Clear();
        // Persistiamo la rimozione prima di reinserire: niente conflitti di chiave.
        await db.SaveChangesAsync(cancellationToken);
        Apply(hunt, input);
        // The version only goes up on update and never on create. Events store the HuntVersion
        // they were frozen from, so a later edit shows up as a mismatch with the hunt instead of
        // changing events that already exist.
        hunt.Version++;
        hunt.UpdatedAt = Now;
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return ToDetail(hunt);
    }

    public async Task DeleteHunt(Guid id, CancellationToken cancellationToken)
    {
        db.Hunts.Remove(await FindHunt(id, cancellationToken));
        await db.SaveChangesAsync(cancellationToken);
    }

    private async Task<Hunt> FindHunt(Guid id, CancellationToken cancellationToken)
    {
        return await db.Hunts.Include(h => h.Steps).SingleOrDefaultAsync(h => h.PublicId == id, cancellationToken)
            ?? throw new HttpException(404, "Caccia non trovata.");
    }

    private static void Apply(Hunt hunt, HuntInput input)
    {
        hunt.Title = input.Title.Trim();
        hunt.Description = input.Description?.Trim();
        hunt.StartLatitude = input.StartLatitude;
        hunt.StartLongitude = input.StartLongitude;
        // Headings are normalised when saved, so what gets stored can differ from what was sent
        // in.
        hunt.StartHeading = GeoMath.NormalizeHeading(input.StartHeading);
        for (int i = 0; i < input.Steps.Count; i++)
        {
            StepInput step = input.Steps[i];
            hunt.Steps.Add(new HuntStep
            {
                Position = i,
                WhereText = step.WhereText.Trim(),
                WhereLatitude = step.WhereLatitude,
                WhereLongitude = step.WhereLongitude,
                WhereToleranceKm = step.WhereToleranceKm,
                WhatText = step.WhatText.Trim(),
                TargetPano = step.TargetPano,
                TargetLatitude = step.TargetLatitude,
                TargetLongitude = step.TargetLongitude,
                TargetHeading = GeoMath.NormalizeHeading(step.TargetHeading),
                TargetPitch = step.TargetPitch,
                TargetDistanceMeters = step.TargetDistanceMeters > 0 ? step.TargetDistanceMeters : StepDefinition.DefaultTargetDistanceMeters,
                TargetAngleDegrees = step.TargetAngleDegrees > 0 ? step.TargetAngleDegrees : StepDefinition.DefaultTargetAngleDegrees
            });
        }
    }

    private static void Validate(HuntInput input)
    {
        if (!GeoMath.IsValid(input.StartLatitude, input.StartLongitude))
            throw new HttpException(400, "Punto di partenza non valido.");
        for (int i = 0; i < input.Steps.Count; i++)
        {
            StepInput step = input.Steps[i];
            if (string.IsNullOrWhiteSpace(step.WhereText) || string.IsNullOrWhiteSpace(step.WhatText))
                throw new HttpException(400, $"Step {i + 1}: testi \"Dove\" e \"Cosa\" obbligatori.");
            if (!GeoMath.IsValid(step.WhereLatitude, step.WhereLongitude)
                || !GeoMath.IsValid(step.TargetLatitude, step.TargetLongitude))
                throw new HttpException(400, $"Step {i + 1}: coordinate non valide.");
            // Written as !(x > 0) so that a NaN tolerance is rejected as well. An angle has to be
            // between 0 and 180 inclusive, and 0 is turned into the default later.
            if (!(step.WhereToleranceKm > 0) || step.TargetDistanceMeters < 0 || step.TargetAngleDegrees < 0 || step.TargetAngleDegrees > 180)
                throw new HttpException(400, $"Step {i + 1}: tolleranze non valide.");
        }
    }

    private static HuntDetail ToDetail(Hunt hunt)
    {
        return new HuntDetail
        {
            Id = hunt.PublicId,
            Title = hunt.Title,
            Description = hunt.Description,
            StartLatitude = hunt.StartLatitude,
            StartLongitude = hunt.StartLongitude,
            StartHeading = hunt.StartHeading,
            Version = hunt.Version,
            CreatedAt = hunt.CreatedAt,
            UpdatedAt = hunt.UpdatedAt,
            Steps = hunt.Steps.OrderBy(s => s.Position).Select(s => new StepInput
            {
                WhereText = s.WhereText,
                WhereLatitude = s.WhereLatitude,
                WhereLongitude = s.WhereLongitude,
                WhereToleranceKm = s.WhereToleranceKm,
                WhatText = s.WhatText,
                TargetPano = s.TargetPano,
                TargetLatitude = s.TargetLatitude,
                TargetLongitude = s.TargetLongitude,
                TargetHeading = s.TargetHeading,
                TargetPitch = s.TargetPitch,
                TargetDistanceMeters = s.TargetDistanceMeters,
                TargetAngleDegrees = s.TargetAngleDegrees
            }).ToList()
        };
    }

    // ---------------------------------------------------------------- eventi

    /** Lista degli eventi; gli stati sono calcolati, non scritti in tabella. */
    public async Task<List<EventSummary>> ListEvents(CancellationToken cancellationToken)
    {
        DateTime now = Now;
        var counts = await db.Events.AsNoTracking()
            .OrderByDescending(e => e.StartsAt)
            .Select(e => new { Event = e, PlayerCount = e.Players.Count(p => p.Status != PlayerStatus.Revoked) })
            .ToListAsync(cancellationToken);
        return counts.Select(e => new EventSummary
        {
            Id = e.Event.PublicId, Name = e.Event.Name, Title = e.Event.Title, Mode = e.Event.Mode,
            Status = e.Event.StatusAt(now), StartsAt = e.Event.StartsAt, EndsAt = e.Event.EndsAt,
            PlayerCount = e.PlayerCount
        }).ToList();
    }

    public async Task<EventDetail> GetEvent(Guid id, CancellationToken cancellationToken)
    {
        Event ev = await FindEvent(id, cancellationToken);
        return ToDetail(ev);
    }

    /** Crea un evento copiando la caccia nella sua forma congelata. */
    public async Task<EventDetail> CreateEvent(EventCreate input, CancellationToken cancellationToken)
    {
        ValidateSchedule(input.StartsAt, input.EndsAt, input.WhereMaxAttempts, input.WhereCooldownSeconds);
        Hunt hunt = await FindHunt(input.HuntId, cancellationToken);
        // A hunt with no steps is valid to save but cannot be turned into an event.
        if (hunt.Steps.Count == 0) throw new HttpException(400, "La caccia non ha step.");
        DateTime now = Now;
        var ev = Event.FromHunt(hunt, now);
        ev.Name = input.Name.Trim();
        ev.Mode = input.Mode;
        ev.StartsAt = input.StartsAt;
        ev.EndsAt = input.EndsAt;
        ev.WhereMaxAttempts = input.WhereMaxAttempts;
        ev.WhereCooldownSeconds = input.WhereCooldownSeconds;
        // Collaborative mode starts with one shared team that has the same name as the event, and
        // CreatePlayer puts every player into it.
        if (ev.Mode == EventMode.Collaborative)
            ev.Teams.Add(new Team { Name = ev.Name, ProgressedAt = now });
        db.Events.Add(ev);
        await db.SaveChangesAsync(cancellationToken);
        return ToDetail(ev);
    }

    /** Modifica nome, orari e politica, mai la forma. */
    public async Task<EventDetail> UpdateEvent(Guid id, EventUpdate input, CancellationToken cancellationToken)
    {
        ValidateSchedule(input.StartsAt, input.EndsAt, input.WhereMaxAttempts, input.WhereCooldownSeconds);
        Event ev = await FindEvent(id, cancellationToken);
        ev.Name = input.Name.Trim();
        ev.StartsAt = input.StartsAt;
        ev.EndsAt = input.EndsAt;
        ev.WhereMaxAttempts = input.WhereMaxAttempts;
        ev.WhereCooldownSeconds = input.WhereCooldownSeconds;
        await db.SaveChangesAsync(cancellationToken);
        await notifier.EventChanged(ev.PublicId, null);
        return ToDetail(ev);
    }

    /** Chiude l'evento sull'istante. */
    public async Task<EventDetail> CloseEvent(Guid id, CancellationToken cancellationToken)
    {
        Event ev = await FindEvent(id, cancellationToken);
        ev.Close(EventClosure.Manual, Now);
        await db.SaveChangesAsync(cancellationToken);
        await notifier.EventChanged(ev.PublicId, null);
        return ToDetail(ev);
    }

    /** Elimina l'evento e tutto ciò che lo riguarda. */
    public async Task DeleteEvent(Guid id, CancellationToken cancellationToken)
    {
        Event ev = await FindEvent(id, cancellationToken);
        // Team results and players are removed and saved before the event itself is removed, so
        // rows that point at the event are gone before its row is deleted. Teams and steps are not
        // removed here and are left to whatever the delete of the event does to them. Both saves
        // run in one transaction, so a failed second save leaves the event whole.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        db.TeamStepResults.RemoveRange(ev.Teams.SelectMany(t => t.Results));
        db.Players.RemoveRange(ev.Players);
        await db.SaveChangesAsync(cancellationToken);
        db.Events.Remove(ev);
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /** Nomina un giocatore: in gara ha un gruppo tutto suo, in squadra entra in quello condiviso. */
    public async Task<PlayerInvitation> CreatePlayer(Guid eventId, PlayerCreate input, CancellationToken cancellationToken)
    {
        Event ev = await FindEvent(eventId, cancellationToken);
        string name = input.Name.Trim();
        // Names are compared while ignoring case under the current culture, and revoked players do
        // not count. A revoked player's name can be used again, but "Anna" and "anna" cannot both
        // be active.
        if (ev.Players.Any(p => p.Status != PlayerStatus.Revoked
                && string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            throw new HttpException(409, "C'è già un giocatore con questo nome.");
        DateTime now = Now;
        // In competitive mode every player gets a new team of their own named after them. In collaborative mode
        // there must be exactly one shared team, the one CreateEvent adds, and Single throws if
        // there are none or more than one.
        Team team = ev.Mode != EventMode.Collaborative
            ? new Team { Event = ev, Name = name, ProgressedAt = now }
            : ev.Teams.Single();
        // Only the hash of the token is stored. The plain token goes back to the caller once,
        // inside the invitation, and cannot be read again later. RegenerateToken is the only way
        // to get a new one.
        string token = PlayerTokens.Generate();
        var player = new Player
        {
            Event = ev, Team = team, Name = name, TokenHash = PlayerTokens.Hash(token),
            Status = PlayerStatus.New, CreatedAt = now
        };
        ev.Players.Add(player);
        await db.SaveChangesAsync(cancellationToken);
        await notifier.EventChanged(ev.PublicId, null);
        return Invitation(player, team, token);
    }

    /** Estromette il giocatore e chiude la sua sessione. */
    public async Task<PlayerStatusInfo> RevokePlayer(Guid eventId, Guid playerId, CancellationToken cancellationToken)
    {
        var player = await FindPlayer(eventId, playerId, cancellationToken);
        player.Status = PlayerStatus.Revoked;
        player.SessionSecretHash = null;
        // Bumping SessionEpoch and clearing the session secret make any session that is already
        // open stale. The notifier gets the new epoch so that connected clients of the old session
        // can be told they have been replaced. Saving happens first, so nobody is notified about a
        // change that never took effect.
        player.SessionEpoch++;
        await db.SaveChangesAsync(cancellationToken);
        await notifier.SessionSuperseded(player.Id, player.SessionEpoch);
        await notifier.EventChanged(player.Event.PublicId, null);
        return ToStatus(player, player.Team);
    }

    /** Nuovo token: la sessione in corso viene chiusa e il giocatore torna in attesa. */
    public async Task<PlayerInvitation> RegenerateToken(Guid eventId, Guid playerId, CancellationToken cancellationToken)
    {
        var player = await FindPlayer(eventId, playerId, cancellationToken);
        string token = PlayerTokens.Generate();
        player.TokenHash = PlayerTokens.Hash(token);
        // The player goes back to New even if they were Revoked, so renewing the token also
        // brings a revoked player back.
        player.Status = PlayerStatus.New;
        player.SessionSecretHash = null;
        player.SessionEpoch++;
        await db.SaveChangesAsync(cancellationToken);
        await notifier.SessionSuperseded(player.Id, player.SessionEpoch);
        await notifier.EventChanged(player.Event.PublicId, null);
        return Invitation(player, player.Team, token);
    }

    private async Task<Event> FindEvent(Guid id, CancellationToken cancellationToken)
    {
        // Split query keeps the several collection includes from multiplying rows in a single
        // join. Every event operation here reads the full graph.
        return await db.Events.AsSplitQuery()
                   .Include(e => e.Hunt)
                   .Include(e => e.Steps)
                   .Include(e => e.Teams).ThenInclude(t => t.Results)
                   .Include(e => e.Players)
                   .SingleOrDefaultAsync(e => e.PublicId == id, cancellationToken)
               ?? throw new HttpException(404, "Evento non trovato.");
    }

    private async Task<Player> FindPlayer(Guid eventId, Guid playerId, CancellationToken cancellationToken)
    {
        // The player is matched together with the event id, so a player id that belongs to another
        // event gives a 404.
        return await db.Players.Include(p => p.Event).Include(p => p.Team)
                   .SingleOrDefaultAsync(p => p.PublicId == playerId && p.Event.PublicId == eventId, cancellationToken)
               ?? throw new HttpException(404, "Giocatore non trovato.");
    }

    private static void ValidateSchedule(DateTime startsAt, DateTime? endsAt, int maxAttempts, int cooldownSeconds)
    {
        // An event with no end date is open-ended. If there is an end, it must come strictly after
        // the start, so an end equal to the start is rejected.
        if (endsAt.HasValue && endsAt <= startsAt) throw new HttpException(400, "La fine deve seguire l'inizio.");
        // There must be at least one attempt. A cooldown of zero is allowed and means no waiting
        // between attempts.
        if (maxAttempts < 1 || cooldownSeconds < 0)
            throw new HttpException(400, "Tentativi o cooldown non validi.");
    }

    private EventDetail ToDetail(Event ev)
    {
        DateTime now = Now;
        return new EventDetail
        {
            Id = ev.PublicId, Name = ev.Name, Title = ev.Title, Mode = ev.Mode, Status = ev.StatusAt(now),
            StartsAt = ev.StartsAt, EndsAt = ev.EndsAt, PlayerCount = ev.Players.Count(p => p.Status != PlayerStatus.Revoked),
            HuntId = ev.Hunt?.PublicId, HuntVersion = ev.HuntVersion,
            ClosedAt = ev.ClosedAt, ClosedReason = ev.ClosedReason,
            WhereMaxAttempts = ev.WhereMaxAttempts, WhereCooldownSeconds = ev.WhereCooldownSeconds,
            StepCount = ev.Steps.Count,
            Teams = ev.Teams.OrderBy(t => t.Name).Select(t => new TeamStatus
            {
                Id = t.PublicId, Name = t.Name, StepIndex = t.StepIndex, Phase = t.Phase,
                WhereAttempts = t.WhereAttempts, CooldownUntil = t.CooldownUntil, CompletedAt = t.CompletedAt
            }).ToList(),
            Players = ev.Players.OrderBy(p => p.Name).Select(p => ToStatus(p, p.Team)).ToList()
        };
    }

    private static PlayerStatusInfo ToStatus(Player player, Team team)
    {
        return new PlayerStatusInfo
        {
            Id = player.PublicId, TeamId = team.PublicId, Name = player.Name,
            Status = player.Status, LastSeenAt = player.LastSeenAt
        };
    }

    private static PlayerInvitation Invitation(Player player, Team team, string token)
    {
        return new PlayerInvitation { Player = ToStatus(player, team), Token = token, Path = $"{InvitationPath}{token}" };
    }
}
